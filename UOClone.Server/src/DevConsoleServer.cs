/*
 * Runs staff commands and the admin control panel on the server. Typed lines arrive as
 * DevCommandMsg, are split on spaces and dispatched by Execute against the caller's mobile; panel
 * requests arrive as AdminRequestMsg and are dispatched by op code, with answers sent back through
 * Reply as AdminResultMsg. ServerStart must run first: it stores the WorldSim that every handler
 * checks for null and registers the handlers, including the panel ones through AdminServerStart.
 * Update drives two throttled pushes, a stats snapshot each second to _panelWatchers and the
 * spawner table every two seconds to _spawnerWatchers, and both sets are pruned of connection ids
 * that have left. Spawner edits change the ServerCombatTicker and the spawners table together, so
 * the running world and the next boot agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Mirror;
using UOClone.Persistence;
using UOClone.Sim;
using UOClone.Shared;

namespace UOClone.Server
{
    /// <summary>
    /// In-world commands, typed in the HUD prompt. Server-side and
    /// authoritative — the client only sends the line.
    ///
        ///   heal [player]        full hits / stamina / mana
        ///   kill [radius]        destroy every live NPC near you (default 12)
        ///   summon Name [n]      spawn an NPC at your feet (brigand, orc, revenant…)
        ///   spawn Name [n]       same, tagged as a respawner
    ///   give 0xGGGG [amount] [player]   create an item in a pack
    ///   tele X Y             move to a walkable tile near X,Y (stairs aware)
    ///   where                your tile, elevation and health
    ///   stat / set STR|DEX|INT n [player]
    ///   save                 write the world now
    ///   shutdown             save and stop the server
    /// </summary>
    /// <summary>The admin control panel's server half: this menu
    /// driving it — summon, templates, town markers, item tools. It lives on
    /// the same NetworkServer as the dev console, so every handler checks
    /// Allowed() before it does anything.</summary>
    public sealed partial class DevConsoleServer : MonoBehaviour
    {
        /// <summary>
        /// Set by ServerStart. Every message handler and Update return at once while it is null, so
        /// nothing here acts before the server has started.
        /// </summary>
        WorldSim _sim;
        /// <summary>
        /// NetworkTime moment before which Update sends no spawner table; each push moves it
        /// WatcherPushSeconds ahead.
        /// </summary>
        double _nextWatcherPush;
        const double WatcherPushSeconds = 2.0;
        /// <summary>
        /// Connection ids with the spawner window open. OnSpawnerView adds and removes them, and
        /// PushSpawnerList drops any id that is no longer in NetworkServer.connections.
        /// </summary>
        readonly HashSet<int> _spawnerWatchers = new HashSet<int>();
        /// <summary>
        /// Filled on first use by the Ticker property from a component on this same GameObject.
        /// </summary>
        ServerCombatTicker _ticker;

        /// <summary>
        /// Clearing the watcher set first means a server that is started again does not push to ids
        /// from an earlier run. The handlers are registered with requireAuthentication, and each
        /// one still checks rights itself through Allowed.
        /// </summary>
        public void ServerStart(WorldSim sim)
        {
            _sim = sim;
            _spawnerWatchers.Clear();
            NetworkServer.RegisterHandler<DevCommandMsg>(OnCommand, requireAuthentication: true);
            NetworkServer.RegisterHandler<AdminSpawnerViewMsg>(OnSpawnerView, requireAuthentication: true);
            NetworkServer.RegisterHandler<AdminSpawnerOpMsg>(OnSpawnerOp, requireAuthentication: true);
            // Registers the panel and sheet handlers and seeds the map-areas table. It relies on
            // _sim already being set, because seeding snaps points to ground through the world
            // map.
            AdminServerStart();
        }

        /// <summary>Game-master rights or better.</summary>
        static bool Allowed(NetworkConnectionToClient conn)
            => Access.AtLeast(conn, AccessLevel.GameMaster);

        /// <summary>
        /// Flow: check rights, find the caller's mobile, split the line, run Execute, and always
        /// send one DevReplyMsg, except when the server has not started or the line is blank.
        /// </summary>
        void OnCommand(NetworkConnectionToClient conn, DevCommandMsg msg)
        {
            if (_sim == null) return;
            if (!Allowed(conn))
            {
                conn.Send(new DevReplyMsg { text = "You do not have permission to use that." });
                return;
            }
            // Every command acts relative to the caller, so a connection whose player object has
            // no mobile in the world is refused before parsing.
            SimMobile me = MobileOf(conn);
            if (me == null) { conn.Send(new DevReplyMsg { text = "You have no character in the world yet." }); return; }

            string line = (msg.text ?? "").Trim();
            // A blank line gets no reply at all.
            if (line.Length == 0) return;
            // RemoveEmptyEntries keeps doubled spaces from making empty arguments. Because the
            // trimmed line is not empty, a always has at least one element, which Execute needs
            // for a[0].
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string reply;
            // Number parsing inside Execute throws on bad input, for example "kill abc" or "give
            // zz". The catch turns any such exception into an "error: " reply instead of letting
            // it leave the handler. The caller's access level is passed so shutdown can require
            // Administrator.
            try { reply = Execute(me, a, Access.Of(conn)); }
            catch (Exception e) { reply = "error: " + e.Message; }
            conn.Send(new DevReplyMsg { text = reply });
        }

        /// <summary>
        /// Returns the reply text. a[0] is the command, matched in lower case, and each command
        /// reads its arguments from fixed positions. Where a command takes an optional player,
        /// TargetOrMe reads it from a given index and falls back to the caller.
        /// </summary>
        string Execute(SimMobile me, string[] a, AccessLevel access)
        {
            string cmd = a[0].ToLowerInvariant();
            switch (cmd)
            {
                case "help":
                    // The help line is a fixed string, so a command added to the switch appears
                    // here only if it is also written in.
                    return "godmode [0|1] [player] | heal [player] | kill [radius] | summon <creature> [n] | spawn <creature> [n] (respawning) | give <graphicHex> [amount] [player] | tele <x> <y> | where | stat <str|dex|int> <n> [player] | setskill <name> <n> [player] | mana [player] | stam [player] | sethue <serial|self> <hue> | save | shutdown";

                case "save":
                    // The result of SaveNow is echoed. If this GameObject has no UONetworkManager,
                    // the reply reads "no server".
                    return "world saved: " + (Manager()?.SaveNow() ?? "no server") + ".";

                case "shutdown":
                {
                    // The one command that ends the whole shard, so administrator
                    // and not merely Staff. Save first, because the Unity Editor's
                    // Stop button is a hard kill that saves nothing at all.
                    if (access < AccessLevel.Administrator)
                        return "shutting the shard down takes administrator rights.";
                    UONetworkManager m = Manager();
                    if (m == null) return "no server.";
                    // The save runs before the stop is requested, so its result can be logged and
                    // put in the reply.
                    string saved = m.SaveNow();
                    Debug.Log($"Shutdown requested by '{me.Name}': {saved}");
                    m.ShutdownAfterThisFrame();
                    return "world saved (" + saved + "); server stopping.";
                }

                case "godmode":
                {
                    // The optional player sits at index 2 because a[1] is the on/off flag. Tracing
                    // the code: "godmode 0 Bob" turns it off for Bob, and a bare "godmode" turns
                    // it on for the caller. "godmode Bob" reads "Bob" as the flag, so it turns
                    // godmode off for the caller.
                    SimMobile who = TargetOrMe(me, a, 2, out string err);
                    if (who == null) return err;
                    // ParseBool matches "1", "on", "true" and "yes" exactly and in lower case; any
                    // other word means off.
                    bool on = a.Length < 2 || ParseBool(a[1]);
                    who.Invulnerable = on;
                    if (on)
                    {
                        who.Hits = who.HitsMax;   // back to full, since damage is now ignored
                        // Sends the restored hit points out, the same way the heal command does.
                        _sim.RaiseHealthChanged(who);
                    }
                    return Label(who, me) + "godmode " + (on ? "ON — damage ignored" : "off") + ".";
                }

                case "heal":
                {
                    // The optional player is at index 1, so "heal Bob" heals Bob and a bare "heal"
                    // heals the caller.
                    SimMobile who = TargetOrMe(me, a, 1, out string err);
                    if (who == null) return err;
                    who.Hits = who.HitsMax; who.Stam = who.StamMax; who.Mana = who.ManaMax;
                    // Both events are raised: the health event for the hit bar and the stats event
                    // for stamina and mana.
                    _sim.RaiseHealthChanged(who);
                    _sim.RaiseStatsChanged(who);
                    return $"{Label(who, me)}healed: {who.Hits}/{who.HitsMax} hits, " +
                           $"{who.Stam} stam, {who.Mana} mana.";
                }

                case "mana":
                {
                    // Refills only mana, and only the stats event is raised because hit points do
                    // not change.
                    SimMobile who = TargetOrMe(me, a, 1, out string err);
                    if (who == null) return err;
                    who.Mana = who.ManaMax;
                    _sim.RaiseStatsChanged(who);
                    return $"{Label(who, me)}mana {who.Mana}/{who.ManaMax}.";
                }

                case "stam":
                {
                    // Refills only stamina, and like mana it raises just the stats event.
                    SimMobile who = TargetOrMe(me, a, 1, out string err);
                    if (who == null) return err;
                    who.Stam = who.StamMax;
                    _sim.RaiseStatsChanged(who);
                    return $"{Label(who, me)}stamina {who.Stam}/{who.StamMax}.";
                }

                case "kill":
                {
                    // The radius defaults to 12 tiles. Text that is not a number makes int.Parse
                    // throw, and OnCommand turns that into an error reply.
                    int radius = a.Length > 1 ? int.Parse(a[1]) : 12;
                    int n = 0;
                    // Victims are gathered first and damaged in a second pass, so the Mobiles
                    // dictionary is not being walked while ApplyDamage acts on its members.
                    var victims = new List<SimMobile>();
                    foreach (SimMobile m in _sim.Mobiles.Values)
                        if (m.IsNpc && !m.IsDead && WorldSim.Distance(m.Location, me.Location) <= radius)
                            victims.Add(m);
                    foreach (SimMobile v in victims)
                    {
                        // A deliberate command bypasses invulnerability.
                        bool wasInvulnerable = v.Invulnerable;
                        v.Invulnerable = false;
                        // The damage equals the victim's current hit points and is credited to the
                        // caller.
                        _sim.ApplyDamage(v, v.Hits, me);
                        // Restoring the flag puts back an NPC's own invulnerability after the
                        // forced kill.
                        v.Invulnerable = wasInvulnerable;
                        n++;
                    }
                    return $"killed {n} within {radius} tiles.";
                }

                case "summon":
                case "spawn":
                {
                    // The same block serves both words. Summon makes one-off creatures at the
                    // caller's feet, while spawn makes persistent respawners placed around the
                    // caller.
                    bool summon = a[0].ToLowerInvariant() == "summon";
                    if (a.Length < 2)
                        return a[0] + " <creature> [n] — creatures: " + string.Join(", ", NpcCatalog.Names);
                    // Creature names are matched in lower case, and an unknown name replies with
                    // the NpcCatalog list.
                    var make = NpcTemplates.TryByName(a[1].ToLowerInvariant());
                    if (make == null)
                        return $"unknown creature '{a[1]}' — try: {string.Join(", ", NpcCatalog.Names)}";
                    // The count is held to 1..20, so "summon orc 50" makes 20 and "summon orc 0"
                    // makes 1.
                    int count = a.Length > 2 ? Mathf.Clamp(int.Parse(a[2]), 1, 20) : 1;
                    // The lookup is done again on each call rather than through the cached Ticker.
                    // When it finds nothing, the ticker?. calls below do nothing.
                    var ticker = FindAnyObjectByType<ServerCombatTicker>();
                    // The respawn delay for the spawn form; one-off summons pass 20 seconds
                    // instead.
                    const double seconds = 60;
                    string template = a[1].ToLowerInvariant();
                    for (int i = 0; i < count; i++)
                    {
                        // Spawned creatures fill a grid that starts 2 tiles east and south of the
                        // caller, four columns wide: i % 4 steps along X and i / 4 steps along Y.
                        // For example i = 5 lands at (+3, +3). Each spot is snapped to walkable
                        // ground.
                        Point3D there = summon ? me.Location :
                            _sim.WorldMap.FindWalkableNear(me.Location.X + 2 + i % 4, me.Location.Y + 2 + i / 4,
                                int.MinValue);
                        if (summon)
                        {
                            // A one-off at your feet, with no table row.
                            ticker?.AddSpawner(there, make, persistent: false, respawnSeconds: 20);
                        }
                        else
                        {
                            // A respawner is a row in the spawners table: it comes
                            // back after the previous one dies, across restarts.
                            long id = UONetworkManager.Repository.InsertSpawner(there.X, there.Y, there.Z,
                                template, seconds);
                            // The database id makes the spawner persistent. BuildSpawnerList lists
                            // only spawners with a nonzero Id, so this row shows up in the admin
                            // window.
                            ticker?.AddSpawner(there, make, persistent: true, databaseId: id,
                                template: template, respawnSeconds: seconds);
                        }
                    }
                    // Open spawner windows see the new rows at once rather than on the next
                    // two-second push.
                    if (!summon) PushSpawnerList();
                    return summon
                        ? $"summoned {count} {a[1]}."
                        : $"spawned {count} respawning {a[1]} (persistent — the admin window edits or removes them).";
                }

                case "give":
                {
                    if (a.Length < 2) return "give <graphicHex> [amount] [player]  e.g. give 0EED 100";
                    // The text is read as hex after any "0x" is removed, so "0EED" and "0x0EED"
                    // give the same graphic.
                    ushort graphic = ushort.Parse(a[1].Replace("0x", ""), NumberStyles.HexNumber);
                    int idx = 2; ushort amount = 1;
                    // If the third word parses as a ushort, it is the amount and the player name
                    // moves to the next position. So "give 0EED Bob" gives one item to Bob, while
                    // a player whose name is a number would be read as an amount.
                    if (a.Length > idx && ushort.TryParse(a[idx], out ushort n)) { amount = n; idx++; }
                    SimMobile who = TargetOrMe(me, a, idx, out string err);
                    if (who == null) return err;
                    // SpawnItemInBackpack returns null when it could not make the item.
                    SimItem item = _sim.SpawnItemInBackpack(who, graphic, amount);
                    if (item == null) return "could not create that.";
                    // The reply prints the item serial in decimal, the form that sethue reads with
                    // uint.Parse.
                    return $"{Label(who, me)}gave {amount} x {graphic:x4} (serial {item.Serial}).";
                }

                case "sethue":
                {
                    // "sethue <serial> <hue>" — set a hue by hand, so a guard's look
                    // can be chosen in the world instead of only recompiled. The
                    // serial is the item serial from the "give" reply, or "self"
                    // for your own body.
                    if (a.Length < 3) return "sethue <serial|self> <hue>   (give prints item serials)";
                    // The hue is read as a decimal number, not hex.
                    ushort hue = ushort.Parse(a[2]);
                    if (string.Equals(a[1], "self", StringComparison.OrdinalIgnoreCase))
                    {
                        me.Hue = hue;
                        // The sim mobile and its network view are both changed, so observing
                        // clients see the new hue as well as the server.
                        if (NetworkMobile.ServerViews.TryGetValue(me.Serial, out var nm)) nm.Networkhue = hue;
                        return $"your body is hued {hue}.";
                    }
                    // The serial is looked up among items first, then among mobiles.
                    uint serial = uint.Parse(a[1]);
                    if (_sim.Items.TryGetValue(serial, out SimItem item))
                    {
                        item.Hue = hue;
                        // Items announce the change through the sim's item event, while mobiles
                        // below change their network view directly.
                        _sim.RaiseItemChanged(item);
                        return $"item {serial} ({item.Graphic:x4}) hued {hue}.";
                    }
                    if (_sim.Mobiles.TryGetValue(serial, out SimMobile mob))
                    {
                        mob.Hue = hue;
                        if (NetworkMobile.ServerViews.TryGetValue(serial, out var nm)) nm.Networkhue = hue;
                        return $"{mob.Name ?? "mobile"} {serial} hued {hue}.";
                    }
                    return $"nothing with serial {serial}.";
                }

                case "tele":
                {
                    if (a.Length < 3) return "tele <x> <y>";
                    // With no z given, the target is snapped to walkable ground. If
                    // FindWalkableNear throws, OnCommand reports it as an error.
                    Point3D p = _sim.WorldMap.FindWalkableNear(int.Parse(a[1]), int.Parse(a[2]));
                    me.Location = p;
                    // Clearing queued steps keeps moves that were queued at the old position from
                    // being played out from the new one.
                    me.StepQueue.Clear();
                    // The network view is told the new position and facing, so clients see the
                    // move.
                    if (NetworkMobile.ServerViews.TryGetValue(me.Serial, out var nm))
                        nm.ServerSetState(p, me.Facing);
                    return $"moved to {p.X},{p.Y},{p.Z}.";
                }

                case "stuck":
                {
                    Point3D exit = default;
                    // The eight Direction values are tried in turn. If any legal step exists, the
                    // mobile is left where it is.
                    for (int d = 0; d < 8; d++)
                        if (_sim.WorldMap.CanStep(me.Location, (Direction)d, out exit))
                            return "not stuck: a legal step exists.";
                    // Only a mobile with no legal step is moved, to walkable ground near its own
                    // tile and height.
                    Point3D p = _sim.WorldMap.FindWalkableNear(me.Location.X, me.Location.Y, me.Location.Z);
                    me.Location = p;
                    me.StepQueue.Clear();
                    if (NetworkMobile.ServerViews.TryGetValue(me.Serial, out var nm))
                        nm.ServerSetState(p, me.Facing);
                    return $"freed to {p.X},{p.Y},{p.Z}.";
                }

                case "where":
                    return $"{me.Location.X},{me.Location.Y},{me.Location.Z} " +
                           $"hits {me.Hits}/{me.HitsMax} god={me.Invulnerable}";

                case "stat":
                {
                    if (a.Length < 3) return "stat <str|dex|int> <value> [player]";
                    // The optional player is at index 3, after the stat name and the value.
                    SimMobile who = TargetOrMe(me, a, 3, out string err);
                    if (who == null) return err;
                    // The value is held to 1..1000, so "stat str 5000" sets 1000. This sets the
                    // live Str, Dex or Int directly, while the sheet editor's SaveToLiveCharacter
                    // keeps item and spell bonuses on top of the base.
                    int v = Mathf.Clamp(int.Parse(a[2]), 1, 1000);
                    switch (a[1].ToLowerInvariant())
                    {
                        case "str": who.Str = v; break;
                        case "dex": who.Dex = v; break;
                        case "int": who.Int = v; break;
                        // An unknown stat name returns the usage text before any event is raised.
                        default: return "stat <str|dex|int> <value> [player]";
                    }
                    _sim.RaiseStatsChanged(who);
                    return $"{Label(who, me)}{a[1]} = {v}.";
                }

                case "skill":
                case "setskill":
                {
                    if (a.Length < 3) return "setskill <name> <value> [player]   e.g. setskill Magery 100";
                    // Skill names match without regard to case, so "magery" works. Enum.TryParse
                    // also accepts a numeric string, which names the skill by its number.
                    if (!Enum.TryParse<SkillName>(a[1], ignoreCase: true, out SkillName skill))
                        return $"unknown skill '{a[1]}'";
                    SimMobile who = TargetOrMe(me, a, 3, out string err);
                    if (who == null) return err;
                    // InvariantCulture makes "87.5" parse the same in any server locale. The value
                    // is held to 0..120, so 150 becomes 120; the offline sheet save in
                    // SaveToOfflineCharacter holds skills to 0..100 instead.
                    double v = Math.Clamp(double.Parse(a[2], CultureInfo.InvariantCulture), 0.0, 120.0);
                    who.SetSkill(skill, v);
                    // The snapshot carries the live skill view for the skills
                    // gump — a bare setskill should move the live bar, not
                    // need a relog to show the new value.
                    _sim.RaiseStatsChanged(who);
                    return $"{Label(who, me)}{skill} = {v:0.0}.";
                }

                default:
                    return $"unknown command '{a[0]}' — try help";
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "ON" or "Yes" count as off.
        /// </summary>
        static bool ParseBool(string s) => s == "1" || s == "on" || s == "true" || s == "yes";

        /// <summary>Resolve an optional trailing player name to a mobile; falls
        /// back to the caller. Returns null (with <paramref name="error"/> set)
        /// when the named player is not online.</summary>
        SimMobile TargetOrMe(SimMobile me, string[] a, int index, out string error)
        {
            error = null;
            // When the argument is absent, the caller is the target and error stays null.
            if (a.Length <= index) return me;
            string name = a[index];
            // NPCs are skipped and names are compared without regard to case. The first player in
            // dictionary order with that name is returned.
            foreach (SimMobile m in _sim.Mobiles.Values)
                if (!m.IsNpc && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                    return m;
            error = $"no player named '{name}'.";
            return null;
        }

        /// <summary>Prefix for "Name: " messages when acting on someone else.</summary>
        static string Label(SimMobile who, SimMobile me) => who == me ? "" : $"{who.Name}: ";

        /// <summary>
        /// Null when this GameObject has no UONetworkManager, which the save and shutdown commands
        /// report as "no server".
        /// </summary>
        UONetworkManager Manager() => GetComponent<UONetworkManager>();

        /// <summary>
        /// The player object's NetworkMobile serial is the key into the world's mobile table. It
        /// reads the static UONetworkManager.World rather than _sim, which lets static callers such
        /// as BuildStats use it too.
        /// </summary>
        static SimMobile MobileOf(NetworkConnectionToClient conn)
        {
            if (conn?.identity == null) return null;
            NetworkMobile nm = conn.identity.GetComponent<NetworkMobile>();
            WorldSim w = UONetworkManager.World;
            return nm != null && w != null && w.Mobiles.TryGetValue(nm.serial, out SimMobile mob) ? mob : null;
        }

        ServerCombatTicker Ticker
        {
            get
            {
                // The lookup is retried on each get while it is still null.
                if (_ticker == null) _ticker = GetComponent<ServerCombatTicker>();
                return _ticker;
            }
        }

        void Update()
        {
            if (_sim == null || !NetworkServer.active) return;
            // Runs every frame so the frame-rate sampling sees each frame; the panel push inside
            // has its own one-second throttle.
            AdminPanelTick();
            // Nothing is sent while nobody watches. The timer only moves when a push happens, so
            // after a quiet spell the next watcher's push comes on the next frame.
            if (_spawnerWatchers.Count == 0 || NetworkTime.time < _nextWatcherPush) return;
            _nextWatcherPush = NetworkTime.time + WatcherPushSeconds;
            PushSpawnerList();
        }

        /// <summary>The spawner table for the admin window. Permanent spawners
        /// only: a one-off summon has no database row, so there is nothing to
        /// edit or delete.</summary>
        AdminSpawnerData[] BuildSpawnerList()
        {
            // With no ticker there are no spawners to list.
            if (Ticker == null) return Array.Empty<AdminSpawnerData>();
            var rows = new List<AdminSpawnerData>();
            foreach (MonsterSpawner s in Ticker.Spawners)
            {
                if (s.Id == 0) continue; // persistent means it has a database row to edit
                rows.Add(new AdminSpawnerData
                {
                    id = s.Id, x = s.Home.X, y = s.Home.Y, z = s.Home.Z,
                    template = s.TemplateName ?? "?", respawnSeconds = (float)s.RespawnSeconds,
                    alive = s.Alive, respawnIn = (float)s.RespawnRemaining(_sim.Now)
                });
            }
            return rows.ToArray();
        }

        /// <summary>Send the spawner list to everyone watching, with one
        /// requester told their last op's outcome.</summary>
        void PushSpawnerList(NetworkConnectionToClient requester = null, string result = null)
        {
            // The table is built once per push and the same array goes to every watcher.
            AdminSpawnerData[] rows = BuildSpawnerList();
            // Pruning first ensures every id in the loop below is still a key of
            // NetworkServer.connections, so the indexer finds it.
            _spawnerWatchers.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
            foreach (int id in _spawnerWatchers)
            {
                var conn = NetworkServer.connections[id];
                conn.Send(new AdminSpawnerListMsg { viewOn = true,
                    result = conn == requester ? result ?? "" : "", spawners = rows });
            }
            // A requester without the window open still gets the result line, marked viewOn false
            // so its client knows the view is closed. Other watchers get the table with an empty
            // result.
            if (requester != null && !_spawnerWatchers.Contains(requester.connectionId))
                requester.Send(new AdminSpawnerListMsg { viewOn = false, result = result ?? "", spawners = rows });
        }

        void OnSpawnerView(NetworkConnectionToClient conn, AdminSpawnerViewMsg msg)
        {
            if (_sim == null) return;
            if (!Allowed(conn))
            {
                conn.Send(new AdminSpawnerListMsg { viewOn = false,
                    result = "You do not have permission to use that.", spawners = Array.Empty<AdminSpawnerData>() });
                return;
            }
            // The set ignores a repeated open and a close that was never opened.
            if (msg.on) _spawnerWatchers.Add(conn.connectionId);
            else _spawnerWatchers.Remove(conn.connectionId);
            // Opening gets the full table at once; closing gets an empty one.
            conn.Send(new AdminSpawnerListMsg { viewOn = msg.on, result = "",
                spawners = msg.on ? BuildSpawnerList() : Array.Empty<AdminSpawnerData>() });
        }

        /// <summary>
        /// Op codes on the wire. Any other byte replies "unknown spawner op".
        /// </summary>
        const byte OpAdd = 1, OpUpdate = 2, OpDelete = 3, OpSpawnOnce = 4;

        void OnSpawnerOp(NetworkConnectionToClient conn, AdminSpawnerOpMsg msg)
        {
            if (_sim == null) return;
            if (!Allowed(conn))
            {
                conn.Send(new DevReplyMsg { text = "You do not have permission to use that." });
                return;
            }
            var repo = UONetworkManager.Repository;
            var ticker = Ticker;
            // Without a repository or ticker the op is dropped with no reply at all.
            if (repo == null || ticker == null) return;

            string result;
            switch (msg.op)
            {
                case OpAdd:
                case OpUpdate:
                case OpSpawnOnce:
                {
                    // Templates are trimmed and lower-cased to match NpcTemplates names, but the
                    // error text quotes what was sent.
                    string template = (msg.template ?? "").Trim().ToLowerInvariant();
                    var make = NpcTemplates.TryByName(template);
                    if (make == null) { result = "unknown template '" + msg.template + "'."; break; }
                    // A zero or negative delay becomes 60 seconds.
                    double seconds = msg.respawnSeconds > 0 ? msg.respawnSeconds : 60;

                    Point3D ground;
                    // The requested point is snapped to walkable ground. If there is none,
                    // InvalidOperationException becomes the result line and nothing changes.
                    try { ground = _sim.WorldMap.FindWalkableNear(msg.x, msg.y, msg.z); }
                    catch (InvalidOperationException e)
                    { result = $"no walkable ground at {msg.x},{msg.y}: {e.Message}"; break; }

                    if (msg.op == OpSpawnOnce)
                    {
                        // A one-off, like the dev console's "summon": no table row
                        // at all — and none to go stale beside the admin's
                        // permanent spawners on their next boot.
                        ticker.AddSpawner(ground, make, persistent: false, respawnSeconds: 20);
                        result = $"spawned one {template} at {ground.X},{ground.Y},{ground.Z} — one-time, no spawner.";
                    }
                    else if (msg.op == OpAdd)
                    {
                        // The row is inserted first because its id is what the ticker's spawner
                        // carries, and BuildSpawnerList needs that id to list it.
                        long id = repo.InsertSpawner(ground.X, ground.Y, ground.Z, template, seconds);
                        ticker.AddSpawner(ground, make, persistent: true, databaseId: id,
                            template: template, respawnSeconds: seconds);
                        result = $"added spawner {id}: {template} at {ground.X},{ground.Y},{ground.Z} every {seconds:0}s.";
                    }
                    else
                    {
                        // Keep the spawner's identity: the row is updated in
                        // place under the same id.
                        if (!ticker.RemoveSpawner(msg.id))
                        { result = $"no spawner {msg.id}."; break; }
                        // The table row is rewritten only after the ticker has removed a spawner
                        // with that id, so an unknown id leaves the table untouched.
                        repo.UpdateSpawner(msg.id, ground.X, ground.Y, ground.Z, template, seconds);
                        ticker.AddSpawner(ground, make, persistent: true, databaseId: msg.id,
                            template: template, respawnSeconds: seconds);
                        result = $"updated spawner {msg.id}: {template} at {ground.X},{ground.Y},{ground.Z} every {seconds:0}s.";
                    }
                    break;
                }
                case OpDelete:
                    // The ticker is asked first, so an id it does not know leaves any table row in
                    // place.
                    if (!ticker.RemoveSpawner(msg.id)) { result = $"no spawner {msg.id}."; break; }
                    repo.DeleteSpawner(msg.id);
                    result = $"deleted spawner {msg.id}.";
                    break;
                default:
                    result = "unknown spawner op.";
                    break;
            }
            // Each branch sets result, and every watcher gets a fresh table while the sender also
            // gets the result line.
            PushSpawnerList(conn, result);
        }

        // ---- the menu -------------------------------------------------------------

        readonly HashSet<int> _panelWatchers = new HashSet<int>();
        /// <summary>
        /// Reused for each summon-everyone request and cleared at its start.
        /// </summary>
        readonly List<SimMobile> _summonRoster = new List<SimMobile>();
        /// <summary>
        /// A copy of a player's followers taken before any are moved, so moving them cannot change
        /// the collection being read.
        /// </summary>
        readonly List<SimMobile> _summonFollowers = new List<SimMobile>();
        /// <summary>
        /// Filled by ItemsServer from a scene search.
        /// </summary>
        ItemSyncServer _itemsServer;
        /// <summary>
        /// NetworkTime moment before which AdminPanelTick sends no stats, moved one second ahead on
        /// each push.
        /// </summary>
        double _nextPanelPush;
        const double PanelPushSeconds = 1.0;
        /// <summary>
        /// Smoothed frames per second from SampleFrame; 0 until the first sample.
        /// </summary>
        float _fps;
        /// <summary>
        /// The largest average tick time seen since the last reset in SampleFrame.
        /// </summary>
        float _tickPeakMs;
        /// <summary>
        /// Realtime moment when the tick peak is next reset to zero, every ten seconds.
        /// </summary>
        double _peakResetAt;

        /// <summary>Reply code for the resupply editor's save.</summary>
        const AdminOp ResupplySavedOp = AdminOp.Resupply;

        /// <summary>
        /// Summon notices go out on the System chat channel.
        /// </summary>
        const byte SummonNoticeChannel = (byte)ChatChannel.System;

        void AdminServerStart()
        {
            // Cleared so a restarted server does not push stats to ids from an earlier run.
            _panelWatchers.Clear();
            NetworkServer.RegisterHandler<AdminRequestMsg>(OnAdminRequest, requireAuthentication: true);
            NetworkServer.RegisterHandler<AdminSheetMsg>(OnAdminSheet, requireAuthentication: true);
            NetworkServer.RegisterHandler<AdminResupplySaveMsg>(OnAdminResupplySave, requireAuthentication: true);
            SeedMapAreas();
        }

        /// <summary>Seed the map-areas table the first time it is needed: the
        /// towns the shard already knows by hand. Every later run reads the
        /// table, so an admin's renames and additions survive.</summary>
        void SeedMapAreas()
        {
            SqliteWorldRepository repo = UONetworkManager.Repository;
            // Once the table has any area, nothing is seeded, so renames and additions made by
            // admins stay.
            if (repo == null || repo.HasAreas()) return;
            UONetworkManager mgr = GetComponent<UONetworkManager>();
            if (mgr != null)
            {
                // The bank and graveyard points come from the network manager's fields when it is
                // attached.
                repo.SaveArea("Britain (bank)", Ground(mgr.spawnX, mgr.spawnY));
                repo.SaveArea("Britain graveyard", Ground(mgr.graveyardX, mgr.graveyardY));
            }
            // A fixed coordinate pair for Trinsic, snapped to ground like the rest.
            repo.SaveArea("Trinsic", Ground(1867, 2780));
            // Every town plaza becomes an area named after its town.
            foreach (TownPopulation.Plaza p in TownPopulation.Plazas)
                repo.SaveArea(p.Town, Ground(p.X, p.Y));
            Debug.Log("admin: seeded the map-areas table from the town go-points.");
        }

        Point3D Ground(int x, int y)
        {
            // When there is no walkable ground, the point is kept with z 0 so seeding still goes
            // on.
            try { return _sim.WorldMap.FindWalkableNear(x, y); }
            catch (InvalidOperationException) { return new Point3D(x, y, 0); }
        }

        void AdminPanelTick()
        {
            // Nothing is sampled or sent while nobody watches the panel.
            if (_panelWatchers.Count == 0) return;
            SampleFrame();
            // SampleFrame runs on every frame, but the stats push runs at most once per
            // PanelPushSeconds.
            if (NetworkTime.time < _nextPanelPush) return;
            _nextPanelPush = NetworkTime.time + PanelPushSeconds;
            PushStats();
        }

        void PushStats()
        {
            // Leavers are dropped first, and if none remain the snapshot is not built at all.
            _panelWatchers.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
            if (_panelWatchers.Count == 0) return;
            AdminStatsMsg msg = BuildStats();
            // Every watcher gets the same snapshot; the messages are small.
            foreach (int id in _panelWatchers)
                NetworkServer.connections[id].Send(msg);
        }

        AdminStatsMsg BuildStats()
        {
            UONetworkManager mgr = GetComponent<UONetworkManager>();
            ServerCombatTicker ticker = Ticker;

            var players = new List<AdminPlayerRow>();
            int inWorld = 0;
            // Every connection is listed, including ones still logging in. Those show "(no
            // character)" or "(unauthenticated)" and zero position and hits.
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                // Null when the connection has no auth data of this type.
                var auth = conn.authenticationData as UOAuthenticator.AuthData;
                SimMobile mob = MobileOf(conn);
                // Counts only connections whose player object has a mobile in the world.
                if (mob != null) inWorld++;
                players.Add(new AdminPlayerRow
                {
                    name = mob?.Name ?? auth?.Character?.Name ?? "(no character)",
                    account = auth?.AccountName ?? "(unauthenticated)",
                    access = (byte)Access.Of(conn),
                    x = mob?.Location.X ?? 0,
                    y = mob?.Location.Y ?? 0,
                    hits = mob?.Hits ?? 0,
                    hitsMax = mob?.HitsMax ?? 0,
                    dead = mob?.IsDead ?? false,
                    // The host never pings its own address; -1 reads as "local".
                    pingMs = conn == NetworkServer.localConnection ? -1 : (int)(conn.rtt * 1000.0)
                });
            }

            // The realtime clock that uptime and time since the last save are both measured
            // against.
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // A LastSaveAt of 0 means no save yet, sent as -1. The tick time is Mirror's average
            // full-update duration in milliseconds, or 0 while the server is not active.
            return new AdminStatsMsg
            {
                connections = NetworkServer.connections.Count,
                playersInWorld = inWorld,
                mobiles = _sim?.Mobiles.Count ?? 0,
                items = _sim?.Items.Count ?? 0,
                spawners = ticker?.Spawners.Count ?? 0,
                aiAwake = ticker?.AiAwake ?? 0,
                followerBrains = ticker?.FollowerBrains ?? 0,
                serverFps = _fps,
                targetFps = Application.targetFrameRate,
                tickMs = NetworkServer.active ? (float)(NetworkServer.fullUpdateDuration.average * 1000.0) : 0f,
                tickPeakMs = _tickPeakMs,
                uptimeSeconds = mgr != null ? (float)(now - mgr.ServerStartedAt) : 0f,
                sinceLastSaveSeconds = mgr != null && mgr.LastSaveAt > 0 ? (float)(now - mgr.LastSaveAt) : -1f,
                autosaveInterval = mgr?.autosaveInterval ?? 0f,
                lastSaveMs = mgr?.LastSaveMs ?? 0f,
                lastSaveItems = mgr?.LastSaveItems ?? 0,
                saveFailures = mgr?.SaveFailures ?? 0,
                managedMemoryBytes = GC.GetTotalMemory(forceFullCollection: false),
                players = players.ToArray()
            };
        }

        /// <summary>Track the frame rate so the panel can show what collapses
        /// first under a crowd: the frame, or the network tick.</summary>
        void SampleFrame()
        {
            // Unscaled time keeps Time.timeScale changes out of the frame rate.
            float dt = Time.unscaledDeltaTime;
            // The first sample sets the rate directly, and later ones move it 5% of the way. For
            // example, a rate of 60 followed by a 30 fps frame gives 60 + 0.05 × (30 − 60) = 58.5.
            // A zero-length frame is skipped to avoid dividing by zero.
            if (dt > 0f) _fps = _fps <= 0f ? 1f / dt : Mathf.Lerp(_fps, 1f / dt, 0.05f);
            if (NetworkServer.active)
            {
                float ms = (float)(NetworkServer.fullUpdateDuration.average * 1000.0);
                // The peak is the highest average, not the highest single update.
                if (ms > _tickPeakMs) _tickPeakMs = ms;
            }
            // Every ten seconds the peak drops to zero and climbs again, so the panel shows the
            // worst of roughly the last ten seconds.
            if (Time.realtimeSinceStartupAsDouble >= _peakResetAt)
            {
                _peakResetAt = Time.realtimeSinceStartupAsDouble + 10.0;
                _tickPeakMs = 0f;
            }
        }

        void OnAdminRequest(NetworkConnectionToClient conn, AdminRequestMsg msg)
        {
            if (_sim == null) return;
            // The op is cast up front so even a refusal comes back tagged with the request it
            // answers.
            var op = (AdminOp)msg.op;
            if (!Allowed(conn))
            {
                Reply(conn, op, false, "You do not have permission to use that.");
                return;
            }

            switch (op)
            {
                case AdminOp.Panel:
                    // The flag turns watching on or off.
                    if (msg.flag)
                    {
                        _panelWatchers.Add(conn.connectionId);
                        conn.Send(BuildStats());   // do not wait for the next push
                    }
                    else _panelWatchers.Remove(conn.connectionId);
                    break;

                // ok comes from the manager's SaveFailures being zero, not from the returned text.
                case AdminOp.SaveWorld:
                {
                    UONetworkManager mgr = GetComponent<UONetworkManager>();
                    if (mgr == null) { Reply(conn, op, false, "No server."); break; }
                    string saved = mgr.SaveNow();
                    Debug.Log($"admin: world saved on request by {Who(conn)}: {saved}");
                    Reply(conn, op, mgr.SaveFailures == 0, saved);
                    // Panel watchers get the new last-save figures now rather than on the next
                    // push.
                    PushStats();
                    break;
                }

                case AdminOp.Shutdown:
                {
                    // Same rule as the dev console's shutdown: administrator only,
                    // and the save happens before the server stops.
                    if (!Access.AtLeast(conn, AccessLevel.Administrator))
                    { Reply(conn, op, false, "Shutting the shard down takes administrator rights."); break; }
                    UONetworkManager mgr = GetComponent<UONetworkManager>();
                    if (mgr == null) { Reply(conn, op, false, "No server."); break; }
                    string saved = mgr.SaveNow();
                    Debug.Log($"admin: shutdown requested by {Who(conn)}: {saved}");
                    // Unlike the dev console path, the reply is sent here before the stop is
                    // requested.
                    Reply(conn, op, true, "World saved (" + saved + "); server stopping.");
                    mgr.ShutdownAfterThisFrame();
                    break;
                }

                case AdminOp.CharList:
                    // Here the flag means list only online characters.
                    SendCharList(conn, onlineOnly: msg.flag);
                    break;

                case AdminOp.CharLoad:
                    // Reads from the live mobile when the player is online, else from the
                    // characters table.
                    SendCharSheet(conn, msg.text);
                    break;

                case AdminOp.TemplateList:
                    SendTemplateList(conn);
                    break;

                case AdminOp.TemplateLoad:
                    SendTemplate(conn, msg.text);
                    break;

                case AdminOp.TemplateDelete:
                {
                    // A missing repository counts as not removed. The template list is sent again
                    // only when a row went away.
                    bool removed = UONetworkManager.Repository?.DeleteTemplate(msg.text ?? "") ?? false;
                    Reply(conn, op, removed, removed ? $"Deleted template '{msg.text}'." : "No such template.");
                    if (removed) SendTemplateList(conn);
                    break;
                }

                case AdminOp.AreaList:
                    SendAreaList(conn);
                    break;

                case AdminOp.AreaSave:
                {
                    // The area is stored at the caller's own position, so a caller with no mobile,
                    // or a blank name, is refused.
                    SimMobile here = MobileOf(conn);
                    string name = (msg.text ?? "").Trim();
                    if (here == null || name.Length == 0)
                    { Reply(conn, op, false, "Name the place first, and stand somewhere."); break; }
                    UONetworkManager.Repository?.SaveArea(name, here.Location);
                    Reply(conn, op, true, $"Saved '{name}' at {here.Location.X},{here.Location.Y},{here.Location.Z}.");
                    SendAreaList(conn);
                    break;
                }

                case AdminOp.AreaDelete:
                {
                    // As with templates, the area list is sent again only when a row went away.
                    bool removed = UONetworkManager.Repository?.DeleteArea(msg.text ?? "") ?? false;
                    Reply(conn, op, removed, removed ? "Deleted '" + msg.text + "'." : "No such area.");
                    if (removed) SendAreaList(conn);
                    break;
                }

                case AdminOp.TeleportTo:
                    // msg.x, msg.y and msg.z carry the raw target, which Teleport snaps to ground.
                    Teleport(conn, op, msg.x, msg.y, msg.z);
                    break;

                case AdminOp.TeleportArea:
                {
                    // Matching is done without regard to case, and FindArea keeps the last
                    // matching row.
                    Point3D? here = FindArea(msg.text);
                    if (here == null) { Reply(conn, op, false, $"No area called '{msg.text}'."); break; }
                    Teleport(conn, op, here.Value.X, here.Value.Y, here.Value.Z);
                    break;
                }

                case AdminOp.TeleportPlayer:
                {
                    // NPCs are never matched. The caller lands on ground near the player's tile,
                    // not always on it.
                    SimMobile there = OnlineByName(msg.text);
                    if (there == null) { Reply(conn, op, false, $"'{msg.text}' is not online."); break; }
                    Teleport(conn, op, there.Location.X, there.Location.Y, there.Location.Z,
                        $" beside {there.Name}");
                    break;
                }

                case AdminOp.SummonPlayer:
                {
                    SimMobile me = MobileOf(conn);
                    if (me == null) { Reply(conn, op, false, "You have no character in the world yet."); break; }
                    SimMobile target = OnlineByName(msg.text);
                    if (target == null) { Reply(conn, op, false, $"'{msg.text}' is not online."); break; }
                    // Compared by serial so a caller cannot summon themselves onto their own tile.
                    if (target.Serial == me.Serial)
                    { Reply(conn, op, false, "You are already standing here."); break; }

                    // A ring of tiles of radius 3 around the caller; SummonOne takes tiles from it
                    // with Next.
                    var spread = _sim.SpreadAround(me.Location, 3);
                    // The flag says whether the target's followers come too. The banner names the
                    // caller's character, never the account.
                    int followers = SummonOne(target, spread, msg.flag, WhoPublic(conn));
                    Debug.Log($"admin: {Who(conn)} summoned {target.Name} " +
                        $"to {me.Location.X},{me.Location.Y},{me.Location.Z}" +
                        (msg.flag ? $" with {followers} follower(s)" : ""));
                    Reply(conn, op, true, Summoned(target, followers, msg.flag));
                    break;
                }

                case AdminOp.SummonAll:
                {
                    // Bulk display beside the caller, so it takes administrator
                    // rights the way the dev console's shutdown does.
                    if (!Access.AtLeast(conn, AccessLevel.Administrator))
                    { Reply(conn, op, false, "Summoning everyone takes administrator rights."); break; }
                    SimMobile me = MobileOf(conn);
                    if (me == null) { Reply(conn, op, false, "You have no character in the world yet."); break; }

                    // The roster comes from connections, not from Mobiles, so only logged-in
                    // players with a mobile count, never NPCs or the caller.
                    _summonRoster.Clear();
                    foreach (NetworkConnectionToClient other in NetworkServer.connections.Values)
                    {
                        SimMobile om = MobileOf(other);
                        if (om != null && om.Serial != me.Serial) _summonRoster.Add(om);
                    }
                    // Otherwise the ring radius below is 2 + count / 4, held to 3..8. For example
                    // 5 others gives 3, and 24 or more gives 8.
                    if (_summonRoster.Count == 0)
                    { Reply(conn, op, false, "Nobody else is in the world."); break; }

                    // One shared ring around the caller, pulled a step wider
                    // than the single summon's so the group does not overlap.
                    var spread = _sim.SpreadAround(me.Location, System.Math.Clamp(2 + _summonRoster.Count / 4, 3, 8));
                    int n = 0, followers = 0;
                    // One shared ring is used, so each player and each follower takes the next
                    // tile instead of stacking.
                    foreach (SimMobile target in _summonRoster)
                    { followers += SummonOne(target, spread, msg.flag, WhoPublic(conn)); n++; }
                    Debug.Log($"admin: {Who(conn)} summoned ALL {n} player(s) " +
                        $"to {me.Location.X},{me.Location.Y},{me.Location.Z}" +
                        (msg.flag ? $" with {followers} follower(s)" : ""));
                    Reply(conn, op, true, $"Brought {n} player(s) here" +
                        (msg.flag && followers > 0 ? $", with {followers} follower(s)." : "."));
                    break;
                }

                case AdminOp.ItemSpawn:
                {
                    SimMobile me = MobileOf(conn);
                    if (me == null) { Reply(conn, op, false, "You have no character in the world yet."); break; }
                    // A blank name means the caller's own pack.
                    string who = (msg.text ?? "").Trim();
                    SimMobile target = who.Length == 0 ? me : OnlineByName(who);
                    if (target == null) { Reply(conn, op, false, $"'{who}' is not online."); break; }
                    // msg.x carries the graphic and must fit in a ushort above zero; msg.y carries
                    // the amount.
                    if (msg.x <= 0 || msg.x > 0xFFFF) { Reply(conn, op, false, "That is not an item graphic."); break; }

                    ushort graphic = (ushort)msg.x;
                    // The amount is held to 1..60000, so 0 gives 1 and 70000 gives 60000.
                    ushort amount = (ushort)Math.Clamp(msg.y, 1, 60000);
                    SimItem made = _sim.SpawnItemInBackpack(target, graphic, amount);
                    if (made == null) { Reply(conn, op, false, "Could not create that item."); break; }

                    // The display name comes from the tile data entry at the graphic's index. An
                    // entry with no name falls back to the hex graphic.
                    string name = _sim.WorldMap.TileData.Statics[graphic].Name;
                    if (string.IsNullOrWhiteSpace(name)) name = $"0x{graphic:X4}";
                    Debug.Log($"admin: {Who(conn)} spawned {amount} x 0x{graphic:X4} ({name}) " +
                              $"into {target.Name}'s pack (serial {made.Serial})");
                    Reply(conn, op, true, target.Serial == me.Serial
                        ? $"{amount} x {name} in your pack."
                        : $"{amount} x {name} in {target.Name}'s pack.");
                    break;
                }

                case AdminOp.Dupe:
                case AdminOp.Lockdown:
                case AdminOp.Resupply:
                {
                    // These three are the same gesture: someone wants to point
                    // at an item. Target arming is per connection on the item
                    // server, which owns the cursor machinery; the panel does
                    // NOT wait for the pick.
                    ItemSyncServer items = ItemsServer();
                    if (items == null) { Reply(conn, op, false, "The item server is not running."); break; }
                    // The raw op byte is forwarded so the item server knows which of the three
                    // actions the pick is for. The "Choose a target." reply only means the cursor
                    // was armed.
                    items.RequestAdminTarget(conn, msg.op);
                    Reply(conn, op, true, "Choose a target.");
                    break;
                }

                default:
                    Reply(conn, op, false, "Unknown admin request.");
                    break;
            }
        }

        ItemSyncServer ItemsServer()
        {
            // Searches the scene again on each call while nothing has been found.
            if (_itemsServer == null)
                _itemsServer = FindAnyObjectByType<ItemSyncServer>();
            return _itemsServer;
        }

        /// <summary>The resupply editor's save. Authority and
        /// validation here: the rules hang off a validated container that is
        /// still locked down (an item that moved would mean someone else's
        /// stock), each row needs a real graphic, and the live shop and the
        /// database are replaced together so a visit after a restart sees the
        /// same rules as one in this one.</summary>
        void OnAdminResupplySave(NetworkConnectionToClient conn, AdminResupplySaveMsg msg)
        {
            // The rights check and the started check share one refusal message.
            if (_sim == null || !Allowed(conn))
            { Reply(conn, AdminOp.Resupply, false, "You do not have permission to use that."); return; }
            // The serial must still name a container in the world, and corpses are refused.
            if (!_sim.Items.TryGetValue(msg.containerSerial, out SimItem box)
                || !box.IsContainer || box.IsCorpse)
            { Reply(conn, AdminOp.Resupply, false, "That container no longer exists."); return; }
            // A movable container is not locked down, so no rules are stored.
            if (box.Movable)
            { Reply(conn, AdminOp.Resupply, false, "Lock the container down first."); return; }

            var rules = new List<(ushort Graphic, ushort Amount)>();
            if (msg.rows != null)
                foreach (AdminResupplyRow row in msg.rows)
                {
                    if (row.graphic == 0) continue;   // an unfilled row is not a rule
                    // Amounts are held to 1..60000, so 0 gives 1.
                    ushort top = Math.Clamp(row.amount, (ushort)1, (ushort)60000);
                    // The first row for a graphic wins, and later rows with the same graphic are
                    // dropped.
                    bool duplicate = false;
                    for (int i = 0; i < rules.Count && !duplicate; i++)
                        duplicate = rules[i].Graphic == row.graphic;
                    if (!duplicate) rules.Add((row.graphic, top));
                }

            // The live shop is set first, then the database rows are replaced. An empty list
            // clears both, which the reply reports as "Rules cleared."
            _sim.SetResupplyRules(box.Serial, rules);
            UONetworkManager.Repository?.ReplaceResupplyRules(box.Serial, rules);
            Debug.Log($"admin: {Who(conn)} set {rules.Count} resupply rule(s) on {box.Serial:X}.");
            // ResupplySavedOp is the Resupply op itself, so the client sees the save answer under
            // the same op that armed the pick.
            Reply(conn, ResupplySavedOp, true,
                rules.Count == 0 ? "Rules cleared." : $"{rules.Count} rule(s) applied.");
        }

        void Reply(NetworkConnectionToClient conn, AdminOp op, bool ok, string text)
        {
            // A null text is sent as an empty string.
            conn.Send(new AdminResultMsg { op = (byte)op, ok = ok, text = text ?? "" });
        }

        static string Who(NetworkConnectionToClient conn)
        {
            // Used in log lines: "account/character", or "an admin" when the connection has no
            // auth data of this type.
            var auth = conn?.authenticationData as UOAuthenticator.AuthData;
            return auth != null ? $"{auth.AccountName}/{auth.Character?.Name ?? "?"}" : "an admin";
        }

        /// <summary>Who a summon banner may ANNOUNCE: the character's name,
        /// never the account — a login name has no business on an in-game
        /// line, and the details window already appends the account where
        /// staff need it.</summary>
        static string WhoPublic(NetworkConnectionToClient conn)
        {
            var auth = conn?.authenticationData as UOAuthenticator.AuthData;
            // Falls back to "an admin" when the character has no name, so the banner never shows
            // the account.
            return auth != null && !string.IsNullOrEmpty(auth.Character?.Name)
                ? auth.Character.Name : "an admin";
        }

        /// <summary>A named map place from the areas table; the last matching
        /// row wins. Null when unknown.</summary>
        Point3D? FindArea(string name)
        {
            Point3D? found = null;
            // Every area row is read and a later match overwrites an earlier one, so the last row
            // with the name wins. Null means the name is unknown or there is no repository.
            UONetworkManager.Repository?.LoadAreas((n, at) =>
            {
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) found = at;
            });
            return found;
        }

        /// <summary>An online player by character name. NPCs are excluded on
        /// purpose — the control panel's player name box must not reach into
        /// the mob list. Null when nobody in this world is called that.</summary>
        SimMobile OnlineByName(string name)
        {
            // A blank name never matches, so a blank panel box cannot pick an unnamed player.
            if (string.IsNullOrWhiteSpace(name)) return null;
            foreach (SimMobile m in _sim.Mobiles.Values)
                if (!m.IsNpc && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                    return m;
            return null;
        }

        /// <summary>Bring one character to a tile of a group's ring, tell
        /// them, and (optionally) take their pets along on more of it.
        /// Returns the number of followers that came along.</summary>
        int SummonOne(SimMobile target, TileSpread spread, bool withPets, string who)
        {
            // The player takes the next tile of the ring, z included.
            _sim.PlaceAt(target, spread.Next(), clearCombat: false);
            // When the mobile has a network view, it gets both the new position and a forced
            // resync.
            if (NetworkMobile.ServerViews.TryGetValue(target.Serial, out NetworkMobile view))
            {
                view.ServerSetState(target.Location, target.Facing);
                view.ServerForceResync(target);
            }
            // The notice reaches only the target's own connection; a mobile with no connection
            // gets none.
            ConnectionOf(target)?.Send(new GameMessageMsg { text = "You have been summoned by " + who + ".", channel = SummonNoticeChannel });

            if (!withPets) return 0;
            _summonFollowers.Clear();
            // Followers are copied before any are moved.
            foreach (SimMobile f in _sim.FollowersOf(target)) _summonFollowers.Add(f);
            foreach (SimMobile f in _summonFollowers)
            {
                Point3D at = spread.Next();
                // A follower takes the ring tile's X and Y but keeps its own height, unlike the
                // player, who takes the tile's z as well.
                _sim.PlaceAt(f, new Point3D(at.X, at.Y, f.Location.Z), clearCombat: false);
                if (NetworkMobile.ServerViews.TryGetValue(f.Serial, out NetworkMobile fv))
                    fv.ServerSetState(f.Location, f.Facing);
            }
            // The count is added up by SummonAll and shown in the replies.
            return _summonFollowers.Count;
        }

        static string Summoned(SimMobile target, int pets, bool withPets)
        {
            // The follower clause appears only when pets were asked for and at least one came.
            if (!withPets || pets <= 0) return "Brought " + target.Name + " here.";
            return $"Brought {target.Name} here, with {pets} follower(s).";
        }

        /// <summary>The connection a mobile logged in on, for messages that have
        /// to reach that one player. Linear over connections, which is nothing.
        /// </summary>
        static NetworkConnectionToClient ConnectionOf(SimMobile mob)
        {
            // A linear scan over connections, matching each player object's NetworkMobile serial
            // against the mobile's serial. Null when no connection matches.
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (conn?.identity == null) continue;
                NetworkMobile nm = conn.identity.GetComponent<NetworkMobile>();
                if (nm != null && nm.serial == mob.Serial) return conn;
            }
            return null;
        }

        /// <summary>Move the sender; the target is FindWalkableNear's guess at
        /// walkable ground, so a goto onto the shore or a roof still lands.</summary>
        void Teleport(NetworkConnectionToClient conn, AdminOp op, int x, int y, int z, string suffix = "")
        {
            // Only the caller moves, so a connection with no mobile is refused.
            SimMobile me = MobileOf(conn);
            if (me == null) { Reply(conn, op, false, "You have no character in the world yet."); return; }
            Point3D p;
            // The given height helps FindWalkableNear choose between floors. If it throws, the
            // message is sent as a failure reply and the caller stays put.
            try { p = _sim.WorldMap.FindWalkableNear(x, y, z); }
            catch (InvalidOperationException e) { Reply(conn, op, false, e.Message); return; }

            me.Location = p;
            // Clearing queued steps keeps moves queued at the old position from being played out
            // after the jump.
            me.StepQueue.Clear();
            if (NetworkMobile.ServerViews.TryGetValue(me.Serial, out NetworkMobile view))
                view.ServerSetState(p, me.Facing);
            Reply(conn, op, true, $"Moved to {p.X},{p.Y},{p.Z}{suffix}.");
        }
    }
}

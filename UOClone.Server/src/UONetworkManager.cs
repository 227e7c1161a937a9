using System;
using System.IO;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Shared;
using UOClone.Sim;
using UOClone.UOData;
using UOClone.Persistence;

namespace UOClone.Server
{
    /// <summary>
    /// A Mirror server. It restores the world from the save database and spawns one player
    /// object for each authenticated connection. It autosaves with rotating backups and
    /// saves each character on logout.
    /// </summary>
    public sealed partial class UONetworkManager : NetworkManager
    {
        [Header("UO")]
        public int spawnX = 1496;       // Britain bank-ish
        public int spawnY = 1629;
        public int graveyardX = 1383;   // Britain graveyard, north of spawn
        public int graveyardY = 1499;

        public static WorldSim World { get; private set; }
        public static SqliteWorldRepository Repository { get; private set; }

        /// <summary>The database file the repository opens. `UO_SAVE_PATH` wins when set
        /// so a run against a build can use a scratch database instead of the real one.</summary>
        public static string SavePath =>
            Environment.GetEnvironmentVariable("UO_SAVE_PATH")
            ?? Path.Combine(Directory.GetCurrentDirectory(), "Saves", "uoclone.db");

        /// <summary>Why the last server start failed, for the title screen to show
        /// instead of a bare "Connection failed".</summary>
        public static string ServerStartError;

        private const int TrinsicX = 1867;
        private const int TrinsicY = 2780;

        private const int SpawnSeedVersion = 4;

        private const double VendorRespawnSeconds = 225;

        private const ushort ReagentPouchGraphic = 3705;
        private const ushort TestBagGraphic = 3702;
        private const ushort TestBagHue = 38;
        private const ushort CraftPackGraphic = 3701;
        private const ushort CraftPackHue = 88;

        private const float ShutdownGraceSeconds = 0.25f;

        /// <summary>Replaces the spawner table with Felucca's own rows plus the town staff,
        /// once per seed version.</summary>
        private void SeedWorldSpawners()
        {
            // The seed runs only when the save's recorded version is older than SpawnSeedVersion.
            // Raising the constant replaces the whole table on the next start, and any hand edits
            // to spawner rows are lost.
            if (Repository.SpawnSeedVersionInSave >= SpawnSeedVersion)
            {
                return;
            }
            try
            {
                // SpawnerRows is lazy, so map lookups and parsing run inside this call. Any
                // exception they throw falls into the catch below and leaves the existing table in
                // place.
                int inserted = Repository.ReplaceSpawnerTable(SpawnerRows(), SpawnSeedVersion);
                // This is skipped when ReplaceSpawnerTable throws, so a failed seed is tried again
                // on the next start.
                Repository.MarkSpawnersSeeded();
                Debug.Log($"spawners: world table v{SpawnSeedVersion} seeded, {inserted} rows "
                          + "(Felucca's own, shopkeepers included).");
            }
            catch (Exception e)
            {
                Debug.LogError($"spawners: world table v{SpawnSeedVersion} failed, "
                               + $"keeping what the save had: {e}");
            }
        }

        /// <summary>The rows for the spawner table: Felucca's spawns, then every town
        /// shopkeeper that has ground to stand on.</summary>
        private IEnumerable<(int x, int y, int z, string template, double respawnSeconds)> SpawnerRows()
        {
            foreach (FeluccaSpawns.Row d in FeluccaSpawns.Parse())
            {
                yield return (d.X, d.Y, d.Z, d.Template, d.RespawnSeconds);
            }
            foreach (var (x, y, template) in TownSpawners())
            {
                if (TryGround(x, y, template, out Point3D at))
                {
                    yield return (at.X, at.Y, at.Z, template, VendorRespawnSeconds);
                }
            }
        }

        /// <summary>Ground for a fixed outlay, or false when there is none.</summary>
        private bool TryGround(int x, int y, string template, out Point3D at)
        {
            // int.MinValue is passed as the third argument of FindWalkableNear. A spot with no
            // ground throws InvalidOperationException, and that shopkeeper is left out of the
            // table rather than aborting the seed.
            try { at = World.WorldMap.FindWalkableNear(x, y, int.MinValue); return true; }
            catch (InvalidOperationException e)
            {
                Debug.LogWarning($"spawner seed: no ground for {template} at {x},{y}: {e.Message}");
                at = default;
                return false;
            }
        }

        // ------------------------------------------------------------------ server lifecycle

        public override void OnStartServer()
        {
            base.OnStartServer();
            ServerStartedAt = UnityEngine.Time.realtimeSinceStartupAsDouble;

            try
            {
                string root = UOClientFiles.Resolve();
                Debug.Log($"UO server: client files {root}");
                Debug.Log($"UO server: save database {SavePath}");
                World = new WorldSim(new WorldMap(root), 0);
                Repository = new SqliteWorldRepository(SavePath);
            }
            catch (Exception e)
            {
                // A missing native SQLite library shows up as DllNotFoundException. It gets a
                // specific message for the title screen, and every other failure shows its own
                // message.
                ServerStartError = e is DllNotFoundException
                    ? "SQLite library missing: the build should contain ..._Data/Plugins/x86_64/sqlite3.dll (Windows) or use the system libsqlite3 (Linux). Rebuild, or drop sqlite3.dll beside the game binary."
                    : e.Message;
                Debug.LogError($"Server start failed: {e.Message}");
                // The stop is delayed by 0.05 s rather than called directly from inside
                // OnStartServer.
                Invoke(nameof(StopAfterFailedStart), 0.05f);
                // The return skips handler registration, the load and the autosave timer, so a
                // failed start never saves an unloaded world.
                return;
            }
            ServerStartError = null;

            NetworkServer.RegisterHandler<CreateCharacterMsg>(OnCreateCharacter);

            // Restore the world before anything can enter it.
            Repository.LoadWorld(World);
            // This runs after LoadWorld, so door generation sees the restored items.
            World.GenerateDoors();
            // Saving starts only after a real restore — so an empty world simulated this login
            // can never overwrite a file that wasn't loaded.
            InvokeRepeating(nameof(Autosave), autosaveInterval, autosaveInterval);

            var combat = GetComponent<ServerCombatTicker>();
            combat?.ServerStart(World);
            World.AnnounceRestoredPets();

            // Spawners are seeded and loaded only when a ServerCombatTicker is attached. Without
            // one the spawner table is neither rewritten nor read.
            if (combat != null)
            {
                SeedWorldSpawners();
                var live = 0;
                Repository.LoadSpawners((id, sx, sy, sz, template, respawnSeconds) =>
                {
                    Action<WorldSim, SimMobile> factory = NpcTemplates.TryByName(template);
                    // A template name that NpcTemplates does not know is skipped for this run, but
                    // its row stays in the table.
                    if (factory == null)
                    {
                        Debug.LogWarning($"spawner {id}: unknown template '{template}', skipped.");
                        return;
                    }
                    combat.AddSpawner(new Point3D(sx, sy, (sbyte)sz), factory, true, id,
                        template, respawnSeconds);
                    live++;
                });
                Debug.Log($"spawners: {live} live from the save.");
            }

            // Automatic resupply: a rule whose container is gone is dropped; the others
            // come back running.
            {
                int rules = 0;
                // Containers are only collected during the load and deleted afterwards, so the
                // repository is not written while LoadResupplyRules is still reading. The HashSet
                // deletes each container once, however many rules it had.
                var orphaned = new HashSet<uint>();
                Repository.LoadResupplyRules((container, graphic, amount) =>
                {
                    // A rule stays live only if its serial still names a container that is not a
                    // corpse.
                    if (World.Items.TryGetValue(container, out SimItem chest)
                        && chest.IsContainer && !chest.IsCorpse)
                    {
                        World.AddResupplyRule(container, graphic, amount);
                        rules++;
                    }
                    else
                    {
                        orphaned.Add(container);
                    }
                });
                foreach (uint serial in orphaned)
                {
                    Debug.LogWarning($"resupply: container {serial:X} is gone; its rules were dropped.");
                    Repository.DeleteResupplyRules(serial);
                }
                if (rules > 0)
                {
                    Debug.Log($"resupply: {rules} rule(s) live from the save.");
                }
            }

            // EnsureFurniture reuses any matching loose item within 6 tiles, so these calls never
            // duplicate furniture across restarts.
            EnsureSmithy(spawnX + 4, spawnY + 3);
            EnsureFurniture(spawnX + 5, spawnY + 3, 1121);
            EnsureFurniture(spawnX + 6, spawnY + 3, 1122);
            EnsureSmithy(TrinsicX + 4, TrinsicY + 1); // and one in Trinsic
            foreach (var plaza in TownPopulation.Plazas)
            {
                // A plaza with no walkable ground for its smithy is logged and skipped, so one bad
                // plaza does not abort the server start.
                try { EnsureSmithy(plaza.X + 4, plaza.Y + 3); }
                catch (InvalidOperationException e)
                {
                    Debug.LogWarning($"TownPopulation: {plaza.Town} smithy: {e.Message}");
                }
            }
            GetComponent<ItemSyncServer>()?.ServerStart(World);
            GetComponent<DevConsoleServer>()?.ServerStart(World);
            GetComponent<ChatServer>()?.ServerStart(World);

            // This runs last, after all furniture is placed. HasItems checks the repository, not
            // World.Items.
            SeedTestItems();

            Debug.Log($"UO server up. Spawn {World.WorldMap.FindWalkableNear(spawnX, spawnY)}; " +
                      "graveyard north for starter fights, orc further out.");
        }

        /// <summary>Shop staff for Britain's plaza, Trinsic and every town plaza: a spot and
        /// an NPC template each.</summary>
        private IEnumerable<(int x, int y, string template)> TownSpawners()
        {
            foreach (var s in PlazaStaff(spawnX, spawnY)) { yield return s; }
            foreach (var s in TownShops.Unmanned(TrinsicX, TrinsicY, new[]
            {
                (1865, 2778, "alchemist"),
                (1869, 2777, "mage"),
                (TrinsicX, 2782, "healer"),
                (1863, 2781, "provisioner"),
                (1870, 2782, "banker"),
                (1865, 2783, "stablemaster"),
            }))
            {
                yield return s;
            }
            foreach (var plaza in TownPopulation.Plazas)
            {
                foreach (var s in PlazaStaff(plaza.X, plaza.Y)) { yield return s; }
            }
        }

        private static IEnumerable<(int x, int y, string template)> PlazaStaff(int x, int y)
        {
            return TownShops.Unmanned(x, y, new[]
            {
                (x - 3, y - 2, "alchemist"),
                (x - 5, y - 2, "mage"),
                (x - 1, y - 3, "healer"),
                (x - 7, y - 2, "provisioner"),
                (x + 2, y - 3, "banker"),
                (x + 4, y - 1, "stablemaster"),
            });
        }

        /// <summary>Build a piece of furniture at a spot, or hand back the existing one:
        /// restarts are common, and nobody wants two anvils.</summary>
        private Point3D EnsureFurniture(int x, int y, ushort graphic)
        {
            const int radius = 6;
            foreach (SimItem existing in World.Items.Values)
            {
                // Items inside a container (a nonzero ParentSerial) never count as the existing
                // piece.
                if (existing.Graphic != graphic
                    || existing.ParentSerial != 0) // loose in the world only
                {
                    continue;
                }
                if (Math.Abs(existing.Location.X - x) <= radius
                    && Math.Abs(existing.Location.Y - y) <= radius)
                {
                    // An item that is found is forced to Blessed = false.
                    existing.Blessed = false;
                    return existing.Location;
                }
            }

            Point3D spot = World.WorldMap.FindWalkableNear(x, y);
            // Only newly built pieces are made immovable here. Reused pieces keep whatever Movable
            // value they were saved with.
            World.SpawnWorldItem(graphic, 1, spot).Movable = false;
            return spot;
        }

        /// <summary>A smithy: a forge, with an anvil beside it.</summary>
        private void EnsureSmithy(int x, int y)
        {
            Point3D forge = EnsureFurniture(x, y, 4017);
            // The anvil is placed beside the forge's actual location, which can differ from the
            // requested spot, so the pair stays adjacent.
            EnsureFurniture(forge.X + 1, forge.Y, 4015);
        }

        /// <summary>A new character's belongings: the crafter's pack and the test bag, in its
        /// backpack.</summary>
        private void GiveStartingKit(SimMobile mob, SkillPick[] picks)
        {
            SimItem pack = World.BackpackOf(mob);
            GiveCraftPack(pack);
            GiveTestBag(pack);
        }

        /// <summary>A blessed crafter's pack holding one of every crafting tool.</summary>
        private void GiveCraftPack(SimItem pack)
        {
            SimItem bag = World.SpawnItemInContainer(pack, CraftPackGraphic, 1);
            bag.Name = "a crafter's pack (blessed)";
            bag.Hue = CraftPackHue;
            bag.Blessed = true;
            foreach (ushort tool in CraftTable.AllTools)
            {
                World.SpawnItemInContainer(bag, tool, 1).Blessed = true;
            }
        }

        /// <summary>A blessed test bag: a complete spellbook, a pouch of every reagent,
        /// and some stock.</summary>
        private void GiveTestBag(SimItem pack)
        {
            SimItem bag = World.SpawnItemInContainer(pack, TestBagGraphic, 1);
            bag.Name = "a blessed test bag";
            bag.Hue = TestBagHue;
            bag.Blessed = true;
            SimItem book = World.CreateSpellbook(bag, SpellTable.StarterBook);
            book.Name = "a complete spellbook (blessed)";
            book.Blessed = true;
            SimItem pouch = World.SpawnItemInContainer(bag, ReagentPouchGraphic, 1);
            pouch.Name = "a reagent pouch (blessed)";
            pouch.Blessed = true;
            foreach (Reagent reagent in SpellTable.AllReagents)
            {
                World.SpawnItemInContainer(pouch, SpellTable.GraphicOf(reagent), 500).Blessed = true;
            }
            World.SpawnItemInContainer(bag, 3617, 100).Blessed = true;
            World.SpawnItemInContainer(bag, WorldSim.GoldGraphic, 500).Blessed = true;
        }

        /// <summary>A few ground items near spawn, placed only while the save holds no
        /// items at all.</summary>
        private void SeedTestItems()
        {
            if (Repository.HasItems()) { return; }

            Point3D spawn = World.WorldMap.FindWalkableNear(spawnX, spawnY);
            void Seed(ushort graphic, ushort amount, int dx, int dy)
            {
                int x = spawn.X + dx, y = spawn.Y + dy;
                // Z comes from the land average at the offset tile, not from the spawn tile's Z,
                // so each item sits on its own ground.
                World.SpawnWorldItem(graphic, amount,
                    new Point3D(x, y, (sbyte)World.WorldMap.LandAverageZ(x, y)));
            }

            Seed(WorldSim.GoldGraphic, 25, +1, +1);
            Seed(3922, 1, -1, +2);
            Seed(2512, 1, +2, -1);
            Seed(WorldSim.BackpackGraphic, 1, -2, -1);
        }

        public override void OnStopServer()
        {
            // Autosave is cancelled before the final save so the two cannot overlap.
            CancelInvoke(nameof(Autosave));
            try
            {
                // Characters still connected are saved where they stand.
                if (Repository != null && World != null)
                {
                    Repository.SaveWorld(World, OnlineCharacters());
                    Debug.Log("World saved on server stop.");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"SHUTDOWN SAVE FAILED — up to {autosaveInterval:0} seconds of " +
                               $"play may be lost: {e}");
            }
            finally
            {
                // The finally block disposes the repository even when the shutdown save fails. It
                // is also nulled, so later Autosave or SaveNow calls return early.
                Repository?.Dispose();
                Repository = null;
            }
            GetComponent<ServerCombatTicker>()?.ServerStop();
            GetComponent<ItemSyncServer>()?.ServerStop();
            World = null;
            base.OnStopServer();
        }

        /// <summary>After a failed start, stop whatever did start: the host or the server.</summary>
        private void StopAfterFailedStart()
        {
            if (NetworkServer.active && NetworkClient.active)
            {
                StopHost();
            }
            else if (NetworkServer.active)
            {
                StopServer();
            }
        }

        /// <summary>Stop the server after a short grace, and quit when headless.
        /// Repeated requests while one is pending are ignored.</summary>
        public void ShutdownAfterThisFrame()
        {
            // Requests that arrive while a stop is pending do not push back its start time.
            if (IsInvoking(nameof(StopAndQuit)))
            {
                return;
            }
            Invoke(nameof(StopAndQuit), ShutdownGraceSeconds);
        }

        private void StopAndQuit()
        {
            // This stops the host when a local client is connected and only the server otherwise.
            if (NetworkServer.active && NetworkClient.isConnected)
            {
                StopHost();
            }
            else
            {
                StopServer();
            }
            if (Mirror.Utils.IsHeadless())
            {
                Application.Quit();
            }
        }

        [Tooltip("Seconds between world autosaves.")]
        public float autosaveInterval = 60f;
        /// <summary>Autosaves between database backups; 0 disables backups entirely.</summary>
        [Tooltip("Autosaves between database backups; 0 disables backups entirely.")]
        public int backupEveryNthSave = 10;      // 10 minutes
        /// <summary>How many rotating backup files to keep.</summary>
        [Tooltip("How many rotating backup files to keep.")]
        public int backupsKept = 6;              // about the last hour
        int savesSinceBackup;
        /// <summary>Consecutive failed saves.</summary>
        public int SaveFailures { get; private set; }

        /// <summary>Figures from the last successful save.</summary>
        public float LastSaveMs { get; private set; }
        public int LastSaveItems { get; private set; }
        public double LastSaveAt { get; private set; }
        public double ServerStartedAt { get; private set; }

        /// <summary>Save right now and report how it went, with a backup every
        /// <see cref="backupEveryNthSave"/> saves.</summary>
        public string SaveNow()
        {
            if (Repository == null || World == null)
            {
                return "no world to save.";
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Repository.SaveWorld(World, OnlineCharacters());
            }
            catch (Exception e)
            {
                // This counts consecutive failures. The next successful save resets it to 0.
                SaveFailures++;
                Debug.LogError($"WORLD SAVE FAILED ({SaveFailures} in a row): {e}");
                return $"save FAILED ({SaveFailures} in a row): {e.Message}";
            }
            SaveFailures = 0;
            LastSaveMs = clock.ElapsedMilliseconds;
            LastSaveItems = World.Items.Count;
            LastSaveAt = UnityEngine.Time.realtimeSinceStartupAsDouble;
            string result = $"{World.Items.Count} items in {clock.ElapsedMilliseconds} ms";
            // A save that throws returns before this line, so the counter only advances on
            // successful saves. Setting backupEveryNthSave to 0 skips both the count and the
            // backup.
            if (backupEveryNthSave > 0 && ++savesSinceBackup >= backupEveryNthSave)
            {
                savesSinceBackup = 0;
                result += Backup();
            }
            return result;
        }

        /// <summary>Copy the database next to itself aside, then trim old copies. A backup
        /// failure never fails the save it hangs off.</summary>
        private string Backup()
        {
            try
            {
                string dir =
                    Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SavePath)) ?? ".", "backups");
                // Year-first, so that a plain alphabetical sort of the names is a
                // chronological one — pruning depends on that.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "Z";
                string destination = Path.Combine(dir, "uoclone-" + stamp + ".db");
                Repository.BackupTo(destination);

                var all = new List<string>(Directory.GetFiles(dir, "uoclone-*.db"));
                all.Remove(destination); // pruning what we just made is never the point
                // An ordinal sort of the year-first stamps is chronological. After the reverse,
                // index 0 is the newest older backup, so the loop deletes from the oldest end.
                all.Sort(StringComparer.Ordinal);
                all.Reverse();
                // The new file is already on disk and was taken out of the list, so this leaves
                // room for it. With backupsKept = 6 the five newest older files stay; 0 or a
                // negative value is treated as 1, which keeps only the new copy.
                int keep = Math.Max(backupsKept, 1) - 1; // accounting for what we just made
                for (int i = keep; i < all.Count; i++)
                {
                    File.Delete(all[i]);
                }
                // The reported count assumes every delete succeeded. Any File.Delete that throws
                // lands in the catch, and the save is still reported as fine.
                return $", backed up ({Math.Min(all.Count + 1, keep + 1)} kept in {dir})";
            }
            catch (Exception e)
            {
                Debug.LogError("World backup failed (the save itself is fine): " + e.Message);
                return ", BACKUP FAILED";
            }
        }

        private void Autosave()
        {
            // A timer firing after shutdown has cleared the statics does nothing.
            if (Repository == null || World == null) return;
            Debug.Log("World autosaved: " + SaveNow());
        }

        // ------------------------------------------------------------------ connections

        /// <summary>Everyone connected with a character bound: their persisted position is
        /// the world's current truth, not whatever the autosave happened last to see.</summary>
        private IEnumerable<(uint serial, Point3D location, Direction facing)> OnlineCharacters()
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                // Connections that have no player object yet, such as those still creating a
                // character, are not included.
                if (conn.identity == null)
                {
                    continue;
                }
                var mobile = conn.identity.GetComponent<NetworkMobile>();
                if (mobile != null && World.Mobiles.TryGetValue(mobile.serial, out SimMobile mob))
                {
                    yield return (mob.Serial, mob.Location, mob.Facing);
                }
            }
        }

        public static event Action NeedCharacter;                // client: show the create panel
        public static event Action<string> CharacterRejected;    // client: why

        public override void OnStartClient()
        {
            base.OnStartClient();
            NetworkClient.RegisterHandler<NeedCharacterMsg>(_ => NeedCharacter?.Invoke(), false);
            NetworkClient.RegisterHandler<CharacterRejectedMsg>(m => CharacterRejected?.Invoke(m.reason), false);
        }

        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            // An authenticated account with no character gets the create panel and no player
            // object. OnCreateCharacter then spawns one.
            if (conn.authenticationData is UOAuthenticator.AuthData pre && pre.Character == null)
            {
                // The database has this account, but no character yet: hold the spawn.
                // The client's create panel answers, and that does the spawning.
                conn.Send(new NeedCharacterMsg());
                return;
            }

            SimMobile mob;
            Direction facing = Direction.South;
            // When authenticationData is not AuthData, this falls through to a fresh unsaved
            // mobile.
            if (conn.authenticationData is UOAuthenticator.AuthData auth)
            {
                // A returning character is itself now: same serial, same place, same
                // backpack, everything they owned.
                mob = World.AddMobileWithSerial(
                    auth.Character.Serial, auth.Character.Location, auth.Character.BackpackSerial);
                // 0 means no bank serial was saved for this character.
                if (auth.Character.BankSerial != 0)
                {
                    mob.BankSerial = auth.Character.BankSerial;
                }
                mob.Name = auth.Character.Name;
                mob.Female = auth.Character.Female;
                // A character saved without a hue gets one derived from its serial.
                mob.Hue = (int)(auth.Character.Hue != 0
                    ? (uint)auth.Character.Hue
                    : (uint)CharacterCreation.SkinHueFirst + auth.Character.Serial % (uint)CharacterCreation.SkinHueCount);
                // Stats load before the facing is set, and the facing from the character record
                // wins over any facing the stats restore.
                Repository.LoadCharacterStats(mob, World);
                facing = mob.Facing = auth.Character.Facing;
                Debug.Log($"Restored character '{auth.Character.Name}' ({mob.Serial}) at " +
                          $"{auth.Character.Location}, {World.BackpackOf(mob).Contents.Count} backpack items");
            }
            else
            {
                // Offline / LAN host: nothing to restore — fresh spot walkable enough to see.
                mob = World.AddMobile(World.WorldMap.FindWalkableNear(spawnX, spawnY));
            }
            SpawnPlayerObject(conn, mob, facing);
        }

        /// <summary>Create the player object bound to <paramref name="mob"/>'s serial
        /// and hand control to Mirror. Shared by the restore and the create-character paths.</summary>
        private void SpawnPlayerObject(NetworkConnectionToClient conn, SimMobile mob, Direction facing)
        {
            GameObject player = Instantiate(
                playerPrefab, IsoPosition(mob.Location), Quaternion.identity);
            player.name = $"Player_{mob.Serial}";
            var netMobile = player.GetComponent<NetworkMobile>();
            netMobile.serial = mob.Serial;
            netMobile.ServerSetState(mob.Location, facing);
            netMobile.ServerSetVitals(mob);
            // A returning ghost is dead from the first frame, so no living avatar
            // is drawn for a flash.
            netMobile.Networkdead = mob.IsDead;
            netMobile.ServerSetIdentity(mob, World.Now);
            netMobile.ServerSetWorn(mob, World);
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        /// <summary>A brand-new character answering <see cref="NeedCharacterMsg"/>.</summary>
        private void OnCreateCharacter(NetworkConnectionToClient conn, CreateCharacterMsg msg)
        {
            var auth = conn.authenticationData as UOAuthenticator.AuthData;
            string why = null;
            if (auth == null) { why = "Not logged in."; }
            else if (auth.Character != null || conn.identity != null) { return; } // already has one
            else
            {
                string name = (msg.name ?? "").Trim();
                var picks = new[]
                {
                    new SkillPick((SkillName)msg.skill1, msg.value1),
                    new SkillPick((SkillName)msg.skill2, msg.value2),
                    new SkillPick((SkillName)msg.skill3, msg.value3),
                };
                bool valid = CharacterCreation.Validate(name, msg.str, msg.dex, msg.intel, picks, msg.hue,
                    out why);
                // The name check runs only after Validate passes, so invalid input never reaches
                // the database.
                if (valid && Repository.CharacterNameTaken(name)) { why = "That name is already taken."; valid = false; }

                if (valid)
                {
                    Point3D spawn = World.WorldMap.FindWalkableNear(spawnX, spawnY);
                    SimMobile mob = World.AddMobile(spawn);
                    mob.Name = name;
                    mob.Female = msg.female;
                    mob.Hue = msg.hue;
                    // Every skill is zeroed first so that only the three picks carry a value.
                    foreach (SkillName skill in SkillNames.All)
                    {
                        mob.SetSkill(skill, 0);
                    }
                    mob.Str = msg.str;
                    mob.Dex = msg.dex;
                    mob.Int = msg.intel;
                    foreach (var pick in picks)
                    {
                        mob.SetSkill(pick.Skill, pick.Value);
                    }
                    // Vitals are filled after stats and skills are set, so the maxima reflect the
                    // new values.
                    mob.Hits = mob.HitsMax;
                    mob.Stam = mob.StamMax;
                    mob.Mana = mob.ManaMax;
                    GiveStartingKit(mob, picks);
                    CharacterRecord stored = new CharacterRecord
                    {
                        Serial = mob.Serial,
                        AccountId = auth.AccountId,
                        Name = name,
                        Location = spawn,
                        Facing = Direction.South,
                        BackpackSerial = mob.BackpackSerial,
                        Hue = msg.hue,
                        Female = msg.female,
                    };
                    // The record, stats and items are written before auth.Character is set and the
                    // player spawns. A throw here leaves the connection without a character, and
                    // it can try again.
                    Repository.CreateCharacter(stored);
                    Repository.SaveCharacterStats(mob, World);
                    Repository.SaveCharacterItems(mob, World);
                    auth.Character = stored;

                    Debug.Log($"Created character '{name}' ({mob.Serial}) at {spawn}: " +
                              $"{msg.str}/{msg.dex}/{msg.intel}, hue {msg.hue}, " +
                              (msg.female ? "female" : "male"));
                    SpawnPlayerObject(conn, mob, Direction.South);
                    return;
                }
            }

            // This is reached only when there is no login or validation failed, and why holds the
            // reason.
            conn.Send(new CharacterRejectedMsg { reason = why });
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // Drag state dies with the connection.
            GetComponent<ItemSyncServer>()?.ServerDisconnect(conn);

            if (conn.identity != null)
            {
                var netMobile = conn.identity.GetComponent<NetworkMobile>();
                uint serial = netMobile.serial;
                if (World != null && World.Mobiles.TryGetValue(serial, out SimMobile mob))
                {
                    // The logout save: the server's position, the stats and the items.
                    if (conn.authenticationData is UOAuthenticator.AuthData auth
                        && auth.Character != null
                        && Repository != null)
                    {
                        try
                        {
                            // The logout save uses the server-side position and facing, not the
                            // client's.
                            Repository.SaveCharacterPosition(serial, mob.Location, mob.Facing);
                            Repository.SaveCharacterStats(mob, World);
                            Repository.SaveCharacterItems(mob, World);
                        }
                        catch (Exception e)
                        {
                            // A failed logout save is logged only. The mobile is still removed, so
                            // anything unsaved is lost until a world save that no longer includes
                            // this character.
                            Debug.LogError($"Logout save failed for '{mob.Name}' ({serial}): {e}");
                        }
                    }
                    // The mobile leaves the world whether or not a save happened, including for
                    // LAN hosts without a stored character.
                    World.RemoveMobile(serial);
                }
            }
            base.OnServerDisconnect(conn);
        }

        public static Vector3 IsoPosition(Point3D p)
        {
            // Projects a map tile onto the 2D screen plane: each step east or south moves 22
            // units, and each unit of Z lifts the point 4 units. For example (10, 4, 5) maps to x
            // = (10 - 4) * 22 = 132 and y = -(14) * 22 + 20 = -288.
            return new Vector3((p.X - p.Y) * 22f, -(p.X + p.Y) * 22f + p.Z * 4f, 0f);
        }
    }
}

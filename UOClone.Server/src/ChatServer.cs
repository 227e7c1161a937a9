/*
 * Relays speech to players within SpeechRange and treats a player's speech as a command.
 * ServerStart must run first: it stores the WorldSim, registers the ChatSayMsg handler and
 * subscribes to NPC speech, and until then Broadcast and OnSay return early. A player's line is
 * trimmed, capped and sent to each nearby player, then passed to HandleSpokenCommand. That method
 * tries banker words, then "guards", then orders to all followers, then orders to one named
 * follower. ItemSyncServer is looked up lazily and cached in _items for bank and pet-targeting
 * requests.
 */
using System;
using Mirror;
using UnityEngine;
using UOClone.Sim;
using UOClone.Shared;
using UOClone.Persistence;

namespace UOClone.Server
{
public sealed class ChatServer : MonoBehaviour
{
    /// <summary>
    /// The check is inclusive and uses WorldSim.Distance between the speaker's and listener's sim
    /// locations.
    /// </summary>
    public const int SpeechRange = 15;
    /// <summary>
    /// After trimming, longer player lines are cut to this many characters.
    /// </summary>
    public const int MaxLength = 200;

    private WorldSim _sim;
    /// <summary>
    /// Set on first use by FindAnyObjectByType; while it stays null, each use searches again.
    /// </summary>
    private ItemSyncServer _items;

    public void ServerStart(WorldSim sim)
    {
        _sim = sim;
        NetworkServer.RegisterHandler<ChatSayMsg>(OnSay);
        // What an NPC says is heard over its head by the players around it.
        sim.NpcSpoke += (npc, text) => Broadcast(npc, ChatChannel.Local, text, true);
    }

    /// <summary>Sends a line to every player within speech range of the speaker.</summary>
    public void Broadcast(SimMobile speaker, ChatChannel channel, string text, bool overhead)
    {
        if (_sim == null || speaker == null || string.IsNullOrEmpty(text)) return;
        // Zero is sent when the line is not overhead or the speaker has no server-side
        // NetworkMobile view.
        uint netId = overhead && NetworkMobile.ServerViews.TryGetValue(speaker.Serial, out var nm) ? nm.netId : 0;
        var msg = new ChatLineMsg
        {
            channel = (byte)channel,
            speaker = speaker.Name ?? "",
            text = text,
            speakerNetId = netId,
        };
        // Listeners are found by walking every connection and mapping its player object to a sim
        // mobile by serial. Connections without a player object or a known serial are skipped, and
        // the speaker hears their own line at distance 0.
        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn?.identity == null) continue;
            var n = conn.identity.GetComponent<NetworkMobile>();
            if (n == null || !_sim.Mobiles.TryGetValue(n.serial, out var mobile)) continue;
            if (WorldSim.Distance(speaker.Location, mobile.Location) <= SpeechRange)
                conn.Send(msg);
        }
    }

    private void OnSay(NetworkConnectionToClient conn, ChatSayMsg msg)
    {
        if (_sim == null || conn?.identity == null) return;
        // Null text counts as empty, so null and whitespace-only lines are dropped here.
        string text = (msg.text ?? "").Trim();
        if (text.Length == 0) return;
        // For example, a 250-character line keeps its first 200 characters.
        if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
        var speakerView = conn.identity.GetComponent<NetworkMobile>();
        if (speakerView == null || !_sim.Mobiles.TryGetValue(speakerView.serial, out var mobileSpeaker)) return;
        // Reveal is called on every accepted line, before anything is sent.
        _sim.Reveal(mobileSpeaker);
        foreach (var other in NetworkServer.connections.Values)
        {
            if (other?.identity == null) continue;
            var n = other.identity.GetComponent<NetworkMobile>();
            if (n == null || !_sim.Mobiles.TryGetValue(n.serial, out var mobile)) continue;
            if (WorldSim.Distance(mobileSpeaker.Location, mobile.Location) <= SpeechRange)
            {
                // Garbling is decided per listener, so the same dead speaker's line can reach one
                // listener plainly and another garbled.
                string line = mobileSpeaker.IsDead && !_sim.UnderstandsTheDead(mobile)
                    ? _sim.GarbleGhostSpeech(text)
                    : text;
                other.Send(new ChatLineMsg
                {
                    channel = (byte)ChatChannel.Local,
                    speaker = mobileSpeaker.Name ?? "",
                    text = line,
                    speakerNetId = speakerView.netId,
                });
            }
        }
        // Commands run on the trimmed and capped text after the line has been relayed, so nearby
        // players also hear them.
        HandleSpokenCommand(conn, mobileSpeaker, text);
    }

    /// <summary>
    /// Spoken commands: banker speech, "guards", and orders to all followers; anything else
    /// is tried as an order to a named follower. Input is matched case-insensitively.
    /// </summary>
    private void HandleSpokenCommand(NetworkConnectionToClient conn, SimMobile speaker, string text)
    {
        // Only trailing dots and exclamation marks are removed: "Guards!" becomes "guards", but
        // "guards?" matches nothing here.
        string lower = text.ToLowerInvariant().TrimEnd('.', '!');
        // Banker speech stops processing only when it reports the text as handled; otherwise
        // parsing continues below.
        if (HandleBankerSpeech(conn, speaker, lower)) return;
        if (lower == "guards")
        {
            // A count of zero is the only case that gets a reply.
            int called = _sim.CallGuards(speaker);
            if (called == 0)
                conn.Send(new GameMessageMsg { text = "No guards heed the call.", channel = (byte)ChatChannel.System });
            return;
        }
        switch (PetCommands.Parse(lower))
        {
            case PetCommand.Follow:
            {
                int n = _sim.OrderFollowers(speaker, FollowerOrder.Follow);
                if (n > 0)
                    conn.Send(new GameMessageMsg { text = "Your followers fall in behind you.", channel = (byte)ChatChannel.System });
                break;
            }
            case PetCommand.Stay:
            {
                int n = _sim.OrderFollowers(speaker, FollowerOrder.Stay);
                if (n > 0)
                    conn.Send(new GameMessageMsg { text = "Your followers hold their ground.", channel = (byte)ChatChannel.System });
                break;
            }
            case PetCommand.Guard:
            {
                int n = _sim.OrderFollowers(speaker, FollowerOrder.Guard);
                if (n > 0)
                    conn.Send(new GameMessageMsg { text = "Your followers move to guard you.", channel = (byte)ChatChannel.System });
                break;
            }
            // The loop only checks that at least one follower exists. Its body runs once and asks
            // for a target with serial 0 rather than a particular follower's serial.
            case PetCommand.Patrol:
                foreach (var follower in _sim.FollowersOf(speaker))
                {
                    var patrolItems = _items ?? (_items = FindAnyObjectByType<ItemSyncServer>());
                    if (patrolItems == null)
                        return;
                    patrolItems.RequestPetPatrolTarget(conn, 0);
                    break;
                }
                break;
            case PetCommand.Kill:
                foreach (var follower in _sim.FollowersOf(speaker))
                {
                    var killItems = _items ?? (_items = FindAnyObjectByType<ItemSyncServer>());
                    if (killItems == null)
                        return;
                    killItems.RequestPetKillTarget(conn, 0);
                    break;
                }
                break;
            case PetCommand.Release:
            {
                int n = _sim.ReleaseFollowers(speaker);
                // The mount being ridden is never released.
                bool riding = _sim.IsMounted(speaker);
                // Nothing is sent when no follower was released and the speaker is not riding.
                if (n > 0 || riding)
                    conn.Send(new GameMessageMsg
                    {
                        text = riding
                            ? (n > 0 ? "You release your followers. The animal you are riding stays with you."
                                     : "The animal you are riding will not be released.")
                            : "You release your followers.",
                        channel = (byte)ChatChannel.System,
                    });
                break;
            }
            default:
                // Not an order to all followers: try "<name> <verb>".
                HandleNamedPetCommand(conn, speaker, lower);
                break;
        }
    }

    // Banker speech: "bank", "balance", "check <n>", "withdraw <n>".
    private bool HandleBankerSpeech(NetworkConnectionToClient conn, SimMobile speaker, string lower)
    {
        switch (lower)
        {
            case "bank":
            case "banco":
            case "banque":
            {
                // Without a banker nearby this returns false, so "bank" goes on to the guard and
                // pet checks.
                if (!_sim.BankerNearby(speaker)) return false;
                var items = _items ?? (_items = FindAnyObjectByType<ItemSyncServer>());
                // Counted as handled even when no ItemSyncServer exists, so no further command
                // parsing happens.
                if (items == null) return true;
                items.OpenBankFor(conn, speaker);
                return true;
            }
            case "balance":
            case "statement":
            case "solde":
            case "saldo":
                // Whether parsing stops depends on what TryBankBalance returns.
                return _sim.TryBankBalance(speaker);
        }
        // For example, "check 1,000" leaves "1,000" after the 6-character prefix, and removing the
        // comma gives 1000. A number that fails to parse falls through to return false.
        if (lower.StartsWith("check ") && int.TryParse(lower.Substring(6).Trim().Replace(",", ""), out int chequeAmount))
            return _sim.TryWriteCheck(speaker, chequeAmount);
        if (lower.StartsWith("withdraw ") && int.TryParse(lower.Substring(9).Trim().Replace(",", ""), out int amount))
            return _sim.TryWithdraw(speaker, amount);
        return false;
    }

    private void HandleNamedPetCommand(NetworkConnectionToClient conn, SimMobile speaker, string lower)
    {
        string verb;
        // Besides the follower, MatchFollower gives back the verb text that follows the matched
        // name.
        var follower = _sim.MatchFollower(speaker, lower, out verb);
        if (follower == null)
        {
            // When no follower matches, the only possible reply is refusing to release the mount
            // being ridden.
            RefuseNamedOrderToASteed(conn, speaker, lower);
            return;
        }
        var command = PetCommands.ParseVerb(verb);
        // A verb that doesn't parse is ignored without a reply.
        if (command == PetCommand.None) return;
        string who = follower.Name;
        switch (command)
        {
            case PetCommand.Follow:
                _sim.OrderFollower(follower, FollowerOrder.Follow);
                Tell(conn, $"{who} falls in behind you.");
                break;
            case PetCommand.Stay:
                _sim.OrderFollower(follower, FollowerOrder.Stay);
                Tell(conn, $"{who} holds its ground.");
                break;
            case PetCommand.Guard:
                _sim.OrderFollower(follower, FollowerOrder.Guard);
                Tell(conn, $"{who} moves to guard you.");
                break;
            case PetCommand.Patrol:
            {
                var patrolItems = _items ?? (_items = FindAnyObjectByType<ItemSyncServer>());
                if (patrolItems == null)
                    return;
                patrolItems.RequestPetPatrolTarget(conn, follower.Serial);
                break;
            }
            case PetCommand.Kill:
            {
                var killItems = _items ?? (_items = FindAnyObjectByType<ItemSyncServer>());
                if (killItems == null)
                    return;
                killItems.RequestPetKillTarget(conn, follower.Serial);
                break;
            }
            case PetCommand.Release:
                // The reply is sent only when ReleaseFollower reports success.
                if (_sim.ReleaseFollower(speaker, follower))
                    Tell(conn, $"{who} wanders off.");
                break;
        }
    }

    /// <summary>
    /// Refuses a named release order given to the mount the speaker is riding.
    /// </summary>
    private void RefuseNamedOrderToASteed(NetworkConnectionToClient conn, SimMobile speaker,
        string lower)
    {
        // An empty normalized name ends the check at once.
        string petName = PetCommands.Normalize(_sim.SteedOf(speaker)?.Name);
        if (petName.Length == 0 || !lower.StartsWith(petName, StringComparison.Ordinal)) return;
        // The name must be followed by a space or the end of the text. With a normalized name
        // "bay", "bay release" passes (lower[3] is a space, leaving "release"), while "bayard
        // release" is rejected.
        if (lower.Length != petName.Length && lower[petName.Length] != ' ') return;
        if (PetCommands.ParseVerb(lower.Substring(petName.Length).Trim()) == PetCommand.Release)
            Tell(conn, "The animal you are riding will not be released.");
    }

    private void Tell(NetworkConnectionToClient conn, string text) =>
        conn.Send(new GameMessageMsg { text = text, channel = (byte)ChatChannel.System });
}
}

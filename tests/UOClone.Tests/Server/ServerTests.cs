/*
 * Starts a real host for each test through Host, over the placeholder client data and a scratch
 * save, and drives it with fixed frames. A SecondClient stands in for another player where a test
 * needs two connections. Together the tests cover the way in (account, character creation, logout
 * and login), movement, speech range, console and admin permissions, spawners and autosave with
 * its backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UOClone.Persistence;
using UOClone.Server;
using UOClone.Shared;
using UOClone.Sim;
using Xunit;

namespace UOClone.Tests.Server;

/// <summary>
/// The collection defined in Host.cs turns off parallel runs, since every test here uses the same
/// static network and engine state.
/// </summary>
[Collection("Server")]
public sealed class ServerTests : IDisposable
{
    readonly Host _host = new();

    /// <summary>
    /// Each test stops its host and resets the engine, so the next one starts from nothing.
    /// </summary>
    public void Dispose() => _host.Dispose();

    [Fact]
    public void ANewAccountIsCreatedAndAskedForACharacter()
    {
        int asked = 0;
        Action ask = () => asked++;
        UONetworkManager.NeedCharacter += ask;
        try { _host.Login("alice", "pw"); }
        finally { UONetworkManager.NeedCharacter -= ask; }

        Assert.Equal(1, asked);
        Assert.Null(NetworkClient.localPlayer);
        Assert.Null(UOAuthenticator.ClientError);
        // The login made the account and stored it in the server's repository.
        Assert.Equal(LoginResult.Ok, UONetworkManager.Repository.Login("alice", "pw", out _));
    }

    [Fact]
    public void AWrongPasswordIsRefusedWithItsMessage()
    {
        _host.Login("alice", "pw");
        // The first login stored the account; the host has to stop before it can log in again with
        // a wrong password.
        _host.Manager.StopHost();
        _host.Login("alice", "guess");

        Assert.Equal("Wrong password for account 'alice'.", UOAuthenticator.ClientError);
        // A host refused its own login stops, so the login screen shows the message.
        Assert.False(NetworkServer.active || NetworkClient.active);
    }

    [Fact]
    public void ACreatedCharacterSpawnsIsSavedOnLogoutAndRestoredAtLogin()
    {
        string rejected = null;
        Action<string> reject = why => rejected = why;
        UONetworkManager.CharacterRejected += reject;
        _host.Login("bob", "pw");
        // Worked through: 60 + 20 + 10 makes 90, not 80, so the character is refused and no player
        // spawns; the plain warrior's 50 + 20 + 10 is accepted.
        NetworkClient.Send(Host.Warrior("Bob") with { str = 60 });
        _host.Run(0.5f);
        UONetworkManager.CharacterRejected -= reject;
        Assert.Equal("Stats must total exactly 80.", rejected);
        Assert.Null(NetworkClient.localPlayer);

        NetworkClient.Send(Host.Warrior("Bob"));
        _host.Run(0.5f);
        NetworkMobile me = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
        SimMobile bob = Host.Mobile(me);
        Assert.Equal(("Bob", 50), (me.mobileName, bob.Str));
        int carried = UONetworkManager.World.Items.Values.Count(i => UONetworkManager.World.IsCarriedBy(bob, i));
        Assert.True(carried > 2);
        var moved = new Point3D(bob.Location.X + 3, bob.Location.Y, bob.Location.Z);
        bob.Location = moved;

        // Stopping the host logs Bob out, which saves his location and what he carries; the login
        // that follows reads them back.
        _host.Manager.StopHost();
        _host.Login("bob", "pw");
        me = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
        SimMobile back = Host.Mobile(me);
        Assert.Equal((bob.Serial, moved, "Bob"), (back.Serial, back.Location, me.mobileName));
        Assert.Equal(carried, UONetworkManager.World.Items.Values.Count(i => UONetworkManager.World.IsCarriedBy(back, i)));
    }

    [Fact]
    public void AStepIsAcknowledgedAndABlockedOneDenied()
    {
        NetworkMobile me = _host.Enter("carol", "Carol");
        SimMobile carol = Host.Mobile(me);
        var acked = new List<ushort>();
        var denied = new List<ushort>();
        me.MoveAcked += (seq, at, face, result) => acked.Add(seq);
        me.MoveDenied += (seq, at, face) => denied.Add(seq);
        int x = carol.Location.X;

        me.CmdMove((byte)Direction.East, false, 1);
        // Sequence numbers come back in the acknowledgement so the client can match each reply to
        // its request.
        me.CmdMove((byte)Direction.East, false, 2);
        _host.Run(1);
        Assert.Equal(new ushort[] { 1, 2 }, acked);
        Assert.Equal((x + 1, carol.Location.Y), (me.tile.x, me.tile.y));

        carol.Location = new Point3D(0, carol.Location.Y, carol.Location.Z);
        // Carol already faces west and stands at x = 0, so a step west is denied and her tile
        // stays at 0.
        carol.Facing = Direction.West;
        me.CmdMove((byte)Direction.West, false, 3);
        _host.Run(0.5f);
        Assert.Equal(new ushort[] { 3 }, denied);
        Assert.Equal(0, me.tile.x);
    }

    [Fact]
    public void ASpokenLineReachesThePlayersInRangeAndNpcSpeechIsHeard()
    {
        NetworkMobile me = _host.Enter("dave", "Dave");
        var second = new SecondClient(new UOAuthenticator.AuthData { AccountName = "erin" });
        second.Send(Host.Warrior("Erin"));
        _host.Run(0.5f);
        var lines = new List<ChatLineMsg>();
        NetworkClient.RegisterHandler<ChatLineMsg>(lines.Add);

        // The spaces around the text are trimmed before the line is sent out.
        NetworkClient.Send(new ChatSayMsg { text = "  hail  " });
        _host.Run(0.3f);
        // The second client's messages reach the same NetworkClient handlers, so both copies of
        // Dave's line end up in one list.
        second.Receive();
        Assert.Equal(2, lines.Count);
        Assert.All(lines, l => Assert.Equal(("Dave", "hail", me.netId), (l.speaker, l.text, l.speakerNetId)));

        SimMobile erin = UONetworkManager.World.Mobiles.Values.Single(m => m.Name == "Erin");
        // One tile beyond speech range: only Dave hears himself now.
        erin.Location = new Point3D(erin.Location.X + ChatServer.SpeechRange + 1, erin.Location.Y, erin.Location.Z);
        lines.Clear();
        NetworkClient.Send(new ChatSayMsg { text = "anyone?" });
        _host.Run(0.3f);
        second.Receive();
        Assert.Single(lines);

        SimMobile guard = UONetworkManager.World.TrySpawnGuardOn(Host.Mobile(me));
        _host.Run(0.3f);
        // The guard's line carries the net id of the guard's own server view, so a client can tie
        // the speech to the creature it sees.
        Assert.Contains(lines, l => l.speaker == guard.Name && l.speakerNetId == NetworkMobile.ServerViews[guard.Serial].netId);
    }

    [Fact]
    public void ADevCommandIsAnsweredAndAnAdminRequestWithoutAccessRefused()
    {
        NetworkMobile me = _host.Enter("frank", "Frank");
        var replies = new List<string>();
        NetworkClient.RegisterHandler<DevReplyMsg>(m => replies.Add(m.text));
        var results = new List<AdminResultMsg>();
        NetworkClient.RegisterHandler<AdminResultMsg>(results.Add);

        NetworkClient.Send(new DevCommandMsg { text = "save" });
        _host.Run(0.3f);
        Assert.StartsWith("world saved: ", Assert.Single(replies));

        var player = new SecondClient(new UOAuthenticator.AuthData { AccountName = "gina", Access = AccessLevel.Player });
        // A player-level account asks for a world save and a shutdown; both are refused with the
        // same message and the server stays up.
        player.Send(new AdminRequestMsg { op = (byte)AdminOp.SaveWorld });
        player.Send(new DevCommandMsg { text = "shutdown" });
        _host.Run(0.3f);
        player.Receive();
        AdminResultMsg refused = Assert.Single(results);
        Assert.Equal((false, "You do not have permission to use that."), (refused.ok, refused.text));
        Assert.Equal("You do not have permission to use that.", replies.Last());
        Assert.True(NetworkServer.active);
    }

    [Fact]
    public void AGameMastersConsoleCommandIsAnsweredButShutdownTakesAnAdministrator()
    {
        _host.Enter("frank", "Frank");
        var replies = new List<string>();
        NetworkClient.RegisterHandler<DevReplyMsg>(m => replies.Add(m.text));
        var gm = new SecondClient(new UOAuthenticator.AuthData { AccountName = "gina", Access = AccessLevel.GameMaster });
        gm.Send(Host.Warrior("Gina"));
        _host.Run(0.5f);
        // Both replies arrive through the same DevReplyMsg handler; "where" is answered at
        // GameMaster level, while shutdown is turned down.
        gm.Send(new DevCommandMsg { text = "where" });
        gm.Send(new DevCommandMsg { text = "shutdown" });
        _host.Run(0.3f);
        gm.Receive();
        Assert.Equal(new[] { "1496,1629,0 hits 75/75 god=False", "shutting the shard down takes administrator rights." }, replies);
        Assert.True(NetworkServer.active);
    }

    [Fact]
    public void SpawnersRaiseTheirCreatureWhichFightsAndComesBackAfterDying()
    {
        NetworkMobile me = _host.Enter("hank", "Hank");
        var ticker = _host.Get<ServerCombatTicker>();
        Assert.Contains(ticker.Spawners, s => s.TemplateName == "skeleton" && s.Home.X == 1383 && s.Home.Y == 1499);
        // Starting the server seeded the spawner table, including the skeleton spawner, and
        // recorded seed version 4.
        Assert.Equal(4, UONetworkManager.Repository.SpawnSeedVersionInSave);

        SimMobile hank = Host.Mobile(me);
        // Hank cannot die, so the orc keeps fighting him for the whole run.
        hank.Invulnerable = true;
        var near = new Point3D(hank.Location.X + 3, hank.Location.Y, hank.Location.Z);
        ticker.AddSpawner(near, NpcTemplates.TryByName("orc"), true, 99, "orc", 5);
        _host.Run(3);
        MonsterSpawner orcs = ticker.Spawners.Single(s => s.Id == 99);
        SimMobile orc = UONetworkManager.World.Mobiles[orcs.Serial];
        NetworkMobile view = NetworkMobile.ServerViews[orc.Serial];
        Assert.True(NetworkClient.spawned.ContainsKey(view.netId));
        Assert.Equal(hank.Serial, orc.CombatTarget);
        Assert.True(view.swingSeq > 0);
        Assert.Equal(me.netId, view.attackTargetNetId);

        uint netId = view.netId;
        // Killing the orc takes its network object away; after five more seconds the spawner holds
        // a new creature with a new serial and a server view.
        UONetworkManager.World.Kill(orc);
        _host.Run(0.3f);
        Assert.False(orcs.Alive);
        Assert.False(NetworkServer.spawned.ContainsKey(netId));
        _host.Run(5);
        Assert.True(orcs.Alive);
        Assert.NotEqual(orc.Serial, orcs.Serial);
        Assert.True(NetworkMobile.ServerViews.ContainsKey(orcs.Serial));
    }

    [Fact]
    public void AutosaveWritesTheWorldAndKeepsTheNewestBackups()
    {
        string backups = _host.Dir.File("save/backups");
        Directory.CreateDirectory(backups);
        // The stamps are in a fixed-width form, so sorting the file names also sorts them by time.
        foreach (string stamp in new[] { "20000101-000000Z", "20000102-000000Z", "20000103-000000Z" })
            File.WriteAllText(Path.Combine(backups, $"uoclone-{stamp}.db"), "");
        _host.Manager.autosaveInterval = 1;
        _host.Manager.backupEveryNthSave = 1;
        // Save every second, make a backup with each save and keep two: the two oldest premade
        // files go, leaving the newest of them and the new backup.
        _host.Manager.backupsKept = 2;
        NetworkMobile me = _host.Enter("ivy", "Ivy");
        SimItem gold = UONetworkManager.World.SpawnItemInBackpack(Host.Mobile(me), WorldSim.GoldGraphic, 77);

        _host.Run(1);
        Assert.Equal(0, _host.Manager.SaveFailures);
        string[] kept = Directory.GetFiles(backups).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(2, kept.Length);
        Assert.Equal("uoclone-20000103-000000Z.db", kept[0]);

        // The new backup sorts last; loaded into a fresh world, it holds the gold of 77 added
        // after login.
        using var copy = new SqliteWorldRepository(Path.Combine(backups, kept[1]));
        WorldSim world = new(new WorldMap(Host.ClientDir.Value));
        copy.LoadWorld(world);
        Assert.Equal(77, world.Items[gold.Serial].Amount);
    }
}

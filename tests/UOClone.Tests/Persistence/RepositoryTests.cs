/*
 * Runs each persistence test against its own SQLite save: xUnit builds a new instance per test, so
 * the constructor opens a fresh repository in a new temp folder and Dispose closes it before the
 * folder is removed. The tests cover accounts, saving and loading a whole world, moving older
 * skill numbers to new ones, per-character saves, spawners, access levels, admin sheets,
 * templates, areas, resupply rules and backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UOClone.Persistence;
using UOClone.Shared;
using UOClone.Sim;
using UOClone.Tests.Sim;
using UOClone.Tests.UOData;
using Xunit;

namespace UOClone.Tests.Persistence;

public sealed class RepositoryTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly SqliteWorldRepository _repo;

    public RepositoryTests() => _repo = new SqliteWorldRepository(_dir.File("save/uoclone.db"));

    public void Dispose()
    {
        // The repository is closed before the folder goes, so the database file is no longer held
        // open when it is deleted.
        _repo.Dispose();
        _dir.Dispose();
    }

    [Fact]
    public void LoginCreatesTheAccountThenChecksItsPassword()
    {
        Assert.Equal(LoginResult.NewAccountCreated, _repo.Login("Alice", "pw", out long id));
        // Account names match without regard to case: "alice" finds the account "Alice" made and
        // gets back the same id.
        Assert.Equal(LoginResult.Ok, _repo.Login("alice", "pw", out long again));
        Assert.Equal(id, again);
        Assert.Equal(LoginResult.WrongPassword, _repo.Login("Alice", "other", out _));
        // A new account has no character yet.
        Assert.Null(_repo.GetCharacter(id));
    }

    [Fact]
    public void AWorldSavedAndLoadedBackIsTheSame()
    {
        WorldSim sim = SimWorld.New();
        _repo.Login("alice", "pw", out long account);
        SimMobile p = sim.Player(100, 100);
        p.Name = "Alice";
        p.Hue = 1010;
        p.SetSkill(SkillName.Swords, 55.5);
        p.SetSkillLock(SkillName.Tactics, SkillLock.Locked);
        // The record keeps only where the character starts; the save call below is what moves it.
        _repo.CreateCharacter(new CharacterRecord { Serial = p.Serial, AccountId = account, Name = "Alice",
            Location = p.Location, Facing = Direction.South, BackpackSerial = p.BackpackSerial, Hue = 1010, Female = true });
        SimItem outer = sim.SpawnItemInBackpack(p, 3702, 1);
        outer.MakeContainer();
        SimItem inner = sim.SpawnItemInContainer(outer, 3701, 1);
        inner.MakeContainer();
        // The gold sits two containers deep inside the backpack and is blessed, so the load has to
        // rebuild the parent chain and keep the flag.
        sim.SpawnItemInContainer(inner, WorldSim.GoldGraphic, 250).Blessed = true;
        SimItem sword = sim.SpawnItemInBackpack(p, 0x0F4D, 1);
        Assert.Equal(ItemActionResult.Ok, sim.TryEquip(p, sword.Serial));
        SimMobile wolf = sim.Npc("wolf", 102, 100);
        wolf.OwnerSerial = p.Serial;
        wolf.Name = "Rex";
        sim.Npc("orc", 110, 110);   // an NPC and what it carries stay out of the save
        var moved = new Point3D(105, 101, 0);

        // The position list overrides the player's location and facing in the save, which is why
        // the record read back has the moved point and East.
        _repo.SaveWorld(sim, new[] { (p.Serial, moved, Direction.East) });

        WorldSim back = SimWorld.New();
        _repo.LoadWorld(back);
        CharacterRecord rec = _repo.GetCharacter(account);
        Assert.Equal(("Alice", moved, Direction.East, 1010, true), (rec.Name, rec.Location, rec.Facing, rec.Hue, rec.Female));
        // Loading the world does not bring back the player mobile, so it is rebuilt from the
        // record before its stats and skills are read.
        SimMobile q = back.AddMobileWithSerial(rec.Serial, rec.Location, rec.BackpackSerial);
        _repo.LoadCharacterStats(q, back);
        Assert.Equal(55.5, q.GetSkill(SkillName.Swords));
        Assert.Equal(SkillLock.Locked, q.GetSkillLock(SkillName.Tactics));
        Assert.Equal((p.Str, p.Hits), (q.Str, q.Hits));
        Assert.Equal(sword.Serial, back.WeaponOf(q).Serial);
        SimItem gold = back.Items.Values.Single(i => i.Graphic == WorldSim.GoldGraphic);
        Assert.Equal((inner.Serial, (ushort)250, true), (gold.ParentSerial, gold.Amount, gold.Blessed));
        Assert.Equal(outer.Serial, back.Items[inner.Serial].ParentSerial);
        Assert.Equal(q.BackpackSerial, back.Items[outer.Serial].ParentSerial);
        SimMobile pet = back.Mobiles[wolf.Serial];
        Assert.Equal(("Rex", p.Serial, "wolf"), (pet.Name, pet.OwnerSerial, pet.Template));
        // Only the player and the owned wolf come back; the orc NPC is left out.
        Assert.Equal(2, back.Mobiles.Count);
        // The loaded world must not hand out a serial lower than the old one, or new items could
        // take the serials of saved ones.
        Assert.True(back.NextSerial >= sim.NextSerial);
    }

    [Fact]
    public void AnOlderSavesSkillsMoveToTheirNewNumbers()
    {
        string file = _dir.File("save/uoclone.db");
        using (var db = new Sqlite(file))
        {
            // Removing the schema marker makes the next open treat the file as an older save that
            // still has to be moved.
            db.Exec("DELETE FROM world_meta WHERE key = 'skills_schema'");
            db.Exec("INSERT INTO character_skills (serial, skill, value) VALUES (?, ?, ?), (?, ?, ?)", 7, 24, 24.5, 7, 25, 25.5);
        }
        // Opening and closing a repository on the file is what runs the move.
        using (new SqliteWorldRepository(file)) { }
        var skills = new Dictionary<long, double>();
        using (var db = new Sqlite(file))
            db.Query("SELECT skill, value FROM character_skills WHERE serial = ?", row => skills[row.Long(0)] = row.Double(1), 7);
        // Worked through: skill 24 (24.5) moves to 25 and skill 25 (25.5) moves to 41, and neither
        // value is lost when one number takes the other's old place.
        Assert.Equal(new Dictionary<long, double> { [25] = 24.5, [41] = 25.5 }, skills);
    }

    [Fact]
    public void TheLogoutSaveDropsWhatTheCharacterNoLongerHas()
    {
        WorldSim sim = SimWorld.New();
        SimMobile p = sim.Player(100, 100);
        SimItem kept = sim.SpawnItemInBackpack(p, 3821, 5), lost = sim.SpawnItemInBackpack(p, 3922, 1);
        _repo.SaveCharacterItems(p, sim);
        Assert.True(sim.DestroyCarriedItem(p, lost));
        // The second save of the same character deletes the row of the destroyed item instead of
        // only adding and updating rows.
        _repo.SaveCharacterItems(p, sim);

        WorldSim back = SimWorld.New();
        _repo.LoadWorld(back);
        Assert.True(back.Items.ContainsKey(kept.Serial));
        Assert.False(back.Items.ContainsKey(lost.Serial));
    }

    [Fact]
    public void TheSpawnerTableIsReplacedWholeOrNotAtAll()
    {
        _repo.InsertSpawner(1, 2, 0, "rat", 30);
        // Adding a single spawner does not set the seed version; only a whole-table replace does.
        Assert.Equal(0, _repo.SpawnSeedVersionInSave);
        // The replace returns how many rows it wrote and records the version it was given.
        Assert.Equal(2, _repo.ReplaceSpawnerTable(new[] { (10, 20, 0, "orc", 60d), (11, 21, 5, "wolf", 90d) }, 4));
        Assert.Equal(4, _repo.SpawnSeedVersionInSave);

        IEnumerable<(int, int, int, string, double)> Failing()
        {
            yield return (1, 1, 0, "rat", 1d);
            throw new InvalidOperationException("no ground");
        }
        // The sequence throws after its first row, and the whole replace is undone: the version
        // stays 4 and the two earlier rows are still all that is there.
        Assert.Throws<InvalidOperationException>(() => _repo.ReplaceSpawnerTable(Failing(), 5));
        Assert.Equal(4, _repo.SpawnSeedVersionInSave);
        var rows = new List<(int, int, int, string, double)>();
        _repo.LoadSpawners((id, x, y, z, t, s) => rows.Add((x, y, z, t, s)));
        Assert.Equal(new[] { (10, 20, 0, "orc", 60d), (11, 21, 5, "wolf", 90d) }, rows);
    }

    [Fact]
    public void AccessLevelsAreKeptPerAccount()
    {
        _repo.Login("gm", "pw", out long id);
        Assert.Equal(AccessLevel.Player, _repo.AccessLevelOf(id));
        // Access levels are set by account name without regard to case: "GM" reaches the account
        // made as "gm".
        Assert.True(_repo.SetAccessLevel("GM", AccessLevel.GameMaster));
        Assert.Equal(AccessLevel.GameMaster, _repo.AccessLevelOf(id));
        // An unknown account name returns false and nothing changes.
        Assert.False(_repo.SetAccessLevel("nobody", AccessLevel.Administrator));
    }

    [Fact]
    public void AdminSheetsTemplatesAndAreas()
    {
        WorldSim sim = SimWorld.New();
        _repo.Login("bob", "pw", out long account);
        SimMobile p = sim.Player(100, 100);
        _repo.CreateCharacter(new CharacterRecord { Serial = p.Serial, AccountId = account, Name = "Bob", Location = p.Location });
        _repo.SaveCharacterStats(p, sim);
        Assert.True(_repo.CharacterNameTaken("BOB"));

        // A stat name that is not one the repository knows is refused rather than built into the
        // query.
        Assert.False(_repo.SetCharacterStat(p.Serial, "str; DROP TABLE characters", 5));
        // Worked through: -3 reads back as a strength of 1, not a negative one.
        Assert.True(_repo.SetCharacterStat(p.Serial, "str", -3));
        _repo.SetCharacterSkill(p.Serial, SkillName.Magery, 70);
        _repo.SetCharacterSkill(p.Serial, SkillName.Magery, 80);
        _repo.SetCharacterSkill(p.Serial, SkillName.Tactics, 40);
        // Setting a skill to 0 removes it from the sheet, so Tactics is missing below while Magery
        // keeps its latest value.
        _repo.SetCharacterSkill(p.Serial, SkillName.Tactics, 0);
        CharacterSheet sheet = _repo.ReadCharacterSheet("bob");
        Assert.Equal((p.Serial, 1, 80d), (sheet.Serial, sheet.Str, sheet.Skills[SkillName.Magery].Value));
        Assert.False(sheet.Skills.ContainsKey(SkillName.Tactics));
        Assert.Null(_repo.ReadCharacterSheet("nobody"));

        _repo.SaveTemplate("Mage", new[] { ("int", 90d), ("s25", 100d) });
        // Template names ignore case, and a second save under the same name replaces all its
        // entries, so "s25" is gone afterwards.
        _repo.SaveTemplate("mage", new[] { ("int", 80d) });
        var read = new Dictionary<string, double>();
        Assert.True(_repo.LoadTemplate("MAGE", (k, v) => read[k] = v));
        Assert.Equal(new Dictionary<string, double> { ["int"] = 80 }, read);
        Assert.True(_repo.DeleteTemplate("Mage"));
        Assert.False(_repo.LoadTemplate("mage", (_, _) => { }));

        Assert.False(_repo.HasAreas());
        _repo.SaveArea("Britain", new Point3D(1, 2, 3));
        // Area names ignore case too: the second save moves the point but keeps the first
        // spelling.
        _repo.SaveArea("britain", new Point3D(4, 5, 6));
        var areas = new List<(string, Point3D)>();
        _repo.LoadAreas((n, at) => areas.Add((n, at)));
        Assert.Equal(new[] { ("Britain", new Point3D(4, 5, 6)) }, areas);
        Assert.True(_repo.DeleteArea("BRITAIN"));
        // Once deleted, any spelling of the name finds nothing.
        Assert.False(_repo.DeleteArea("Britain"));
    }

    [Fact]
    public void ResupplyRulesAndBackups()
    {
        _repo.ReplaceResupplyRules(7, new[] { ((ushort)3821, (ushort)100), ((ushort)3617, (ushort)5) });
        // Rules are replaced per container: container 7 ends with only its new rule, and the
        // delete below clears container 8.
        _repo.ReplaceResupplyRules(7, new[] { ((ushort)3821, (ushort)50) });
        _repo.ReplaceResupplyRules(8, new[] { ((ushort)3617, (ushort)1) });
        _repo.DeleteResupplyRules(8);
        var rules = new List<(uint, ushort, ushort)>();
        _repo.LoadResupplyRules((c, g, a) => rules.Add((c, g, a)));
        Assert.Equal(new[] { (7u, (ushort)3821, (ushort)50) }, rules);

        _repo.Login("carol", "pw", out _);
        string copy = _dir.File("backups/copy.db");
        _repo.BackupTo(copy);
        // A second backup to the same path still works, and the copy opens as a repository of its
        // own that knows the account.
        _repo.BackupTo(copy);
        using var restored = new SqliteWorldRepository(copy);
        Assert.Equal(LoginResult.Ok, restored.Login("carol", "pw", out _));
    }
}

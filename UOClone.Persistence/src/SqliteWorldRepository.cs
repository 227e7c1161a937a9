/*
 * Keeps the game's durable state in one SQLite database. The constructor opens the file, creates
 * any missing tables and runs MigrateSchema, and after that every public method reads or writes
 * through the single _db connection. SaveWorld rewrites the items and pets tables from a WorldSim
 * and updates player rows. SaveCharacterItems rewrites only one character's item tree and pets.
 * LoadWorld feeds the saved rows back into an empty sim and then lets the sim relink containers.
 * Multi-row writes sit between BEGIN and COMMIT and roll back and rethrow on failure, and logins
 * check PBKDF2 hashes, rehashing older digests when they verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Persistence;

/// <summary>
/// Durable world state in a single SQLite file — accounts, characters, world items (with their nested
/// containers), pets, spawners and the last-used serial cursor.
/// </summary>
public sealed class SqliteWorldRepository : IDisposable
{
    /// <summary>
    /// The one connection every method shares. It is opened and configured in the constructor and
    /// closed by Dispose. No method here opens another connection, so every BEGIN/COMMIT pair below
    /// runs on this one.
    /// </summary>
    private readonly Sqlite _db;

    public SqliteWorldRepository(string dbPath)
    {
        // The database file's directory must exist before SQLite can create the file, and
        // CreateDirectory does nothing when it is already there. GetFullPath resolves a bare file
        // name against the current directory, so GetDirectoryName still returns a directory for
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        _db = new Sqlite(dbPath);
        // Write-ahead logging lets reads go on while a save transaction writes. The busy timeout
        // makes a statement that meets a lock wait up to 5000 ms before it fails.
        _db.Exec("PRAGMA journal_mode=WAL");
        _db.Exec("PRAGMA busy_timeout=5000");
        // Account names match case-insensitively through COLLATE NOCASE, so "Bob" and "bob" are
        // one account. access_level starts at 0 for every new row.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS accounts (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT UNIQUE NOT NULL COLLATE NOCASE,
                password_hash TEXT NOT NULL,
                created_at INTEGER NOT NULL,
                access_level INTEGER NOT NULL DEFAULT 0)
            """);
        // Character names are unique across all accounts under NOCASE, which CharacterNameTaken
        // relies on. The backpack, bank, stat, hue and status columns are not created here;
        // MigrateSchema appends them, so a fresh file and an old file end with the same shape.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS characters (
                serial INTEGER PRIMARY KEY,
                account_id INTEGER NOT NULL REFERENCES accounts(id),
                name TEXT UNIQUE NOT NULL COLLATE NOCASE,
                x INTEGER NOT NULL, y INTEGER NOT NULL, z INTEGER NOT NULL,
                facing INTEGER NOT NULL DEFAULT 4)
            """);
        // Every saved item is one flat row. Nesting is held in parent_serial, which is 0 for an
        // item lying at a world location, and equipping in equipped_on plus layer. blessed,
        // movable, hue and check_worth are written by WriteItemRow but are added by MigrateSchema,
        // even on a fresh file.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS items (
                serial INTEGER PRIMARY KEY,
                graphic INTEGER NOT NULL,
                amount INTEGER NOT NULL,
                parent_serial INTEGER NOT NULL DEFAULT 0,
                x INTEGER NOT NULL, y INTEGER NOT NULL, z INTEGER NOT NULL,
                cx INTEGER NOT NULL DEFAULT 0, cy INTEGER NOT NULL DEFAULT 0,
                is_container INTEGER NOT NULL DEFAULT 0,
                name TEXT NOT NULL DEFAULT '',
                corpse_owner INTEGER NOT NULL DEFAULT 0,
                corpse_owner_name TEXT NOT NULL DEFAULT '',
                corpse_noto INTEGER NOT NULL DEFAULT 0,
                corpse_was_player INTEGER NOT NULL DEFAULT 0,
                corpse_claim_serial INTEGER NOT NULL DEFAULT 0,
                corpse_claim_left REAL NOT NULL DEFAULT 0,
                corpse_decay_left REAL NOT NULL DEFAULT 0,
                corpse_template TEXT NOT NULL DEFAULT '',
                corpse_carved INTEGER NOT NULL DEFAULT 0,
                uses_remaining INTEGER NOT NULL DEFAULT 0,
                exceptional INTEGER NOT NULL DEFAULT 0,
                crafter TEXT NOT NULL DEFAULT '',
                equipped_on INTEGER NOT NULL DEFAULT 0,
                layer INTEGER NOT NULL DEFAULT 0,
                spells TEXT NOT NULL DEFAULT '',
                teaches_spell INTEGER NOT NULL DEFAULT 0)
            """);
        // A character has a row only for a skill that is nonzero or not at the default lock, and a
        // missing row reads as zero. lock_state is appended by MigrateSchema.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS character_skills (
                serial INTEGER NOT NULL,
                skill INTEGER NOT NULL,
                value REAL NOT NULL,
                PRIMARY KEY (serial, skill))
            """);
        // Key/value store for one-off markers and counters: spawners_seeded, spawn_seed_version,
        // skills_schema and next_serial, all kept as text.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS world_meta (
                key TEXT PRIMARY KEY, value TEXT NOT NULL)
            """);
        // Pets are kept apart from items and rebuilt from their template on load. mount_item is
        // nonzero only for a pet that was being ridden when saved, and it holds the rider's
        // mount-item serial.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS pets (
                serial INTEGER PRIMARY KEY,
                owner_serial INTEGER NOT NULL,
                template TEXT NOT NULL,
                name TEXT NOT NULL DEFAULT '',
                hue INTEGER NOT NULL DEFAULT 0,
                x INTEGER NOT NULL, y INTEGER NOT NULL, z INTEGER NOT NULL,
                str INTEGER NOT NULL, dex INTEGER NOT NULL, intel INTEGER NOT NULL,
                hits INTEGER NOT NULL, hits_max INTEGER NOT NULL,
                stam INTEGER NOT NULL, mana INTEGER NOT NULL,
                follower_order INTEGER NOT NULL DEFAULT 0,
                mount_item INTEGER NOT NULL DEFAULT 0)
            """);
        // AUTOINCREMENT keeps SQLite from reusing the id of a deleted row, so ids handed out
        // before a ReplaceSpawnerTable never come back for the new rows.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS spawners (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                x INTEGER NOT NULL, y INTEGER NOT NULL, z INTEGER NOT NULL,
                template TEXT NOT NULL,
                respawn_seconds REAL NOT NULL)
            """);
        // The composite key allows one amount per graphic per container.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS resupply_rules (
                container_serial INTEGER NOT NULL,
                graphic INTEGER NOT NULL,
                amount INTEGER NOT NULL,
                PRIMARY KEY (container_serial, graphic))
            """);
        // Append-only audit table. SQLite fills the at column with the current UTC time as text.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS destroyed_blessed (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                at TEXT NOT NULL DEFAULT (datetime('now')),
                character TEXT NOT NULL,
                serial INTEGER NOT NULL,
                graphic INTEGER NOT NULL,
                amount INTEGER NOT NULL,
                name TEXT NOT NULL)
            """);
        // A template is the set of rows sharing a name. Names match regardless of case, so saving
        // "Mage" replaces "mage".
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS char_templates (
                name TEXT NOT NULL COLLATE NOCASE,
                key TEXT NOT NULL,
                value REAL NOT NULL,
                PRIMARY KEY (name, key))
            """);
        // Named map points, one per name regardless of case. SaveArea upserts into this table.
        _db.Exec("""
            CREATE TABLE IF NOT EXISTS map_areas (
                name TEXT PRIMARY KEY COLLATE NOCASE,
                x INTEGER NOT NULL, y INTEGER NOT NULL, z INTEGER NOT NULL)
            """);
        // Migration must come after the CREATE statements because it inspects and alters these
        // tables. On a fresh file it is also what adds the columns they lack.
        MigrateSchema();
    }

    /// <summary>Whether the authored spawn points were already copied into the save (one-shot).</summary>
    public bool SpawnersSeeded =>
        _db.QueryLong("SELECT COUNT(*) FROM world_meta WHERE key = 'spawners_seeded'") > 0;

    /// <summary>
    /// INSERT OR REPLACE keeps a single spawners_seeded row however often this runs. SpawnersSeeded
    /// only counts that row and never reads its value.
    /// </summary>
    public void MarkSpawnersSeeded() =>
        _db.Exec("INSERT OR REPLACE INTO world_meta (key, value) VALUES ('spawners_seeded', '1')");

    /// <summary>Adds one spawner; returns its row id.</summary>
    public long InsertSpawner(int x, int y, int z, string template, double respawnSeconds)
    {
        // last_insert_rowid is per connection, so reading it right after the INSERT on the same
        // _db yields this row's id.
        _db.Exec("INSERT INTO spawners (x, y, z, template, respawn_seconds) VALUES (?, ?, ?, ?, ?)",
            x, y, z, template, respawnSeconds);
        return _db.QueryLong("SELECT last_insert_rowid()");
    }

    /// <summary>Moves/edits an existing spawner row.</summary>
    public void UpdateSpawner(long id, int x, int y, int z, string template, double respawnSeconds) =>
        _db.Exec("UPDATE spawners SET x = ?, y = ?, z = ?, template = ?, respawn_seconds = ? WHERE id = ?",
            x, y, z, template, respawnSeconds, id);

    /// <summary>
    /// Deleting an id that has no row changes nothing.
    /// </summary>
    public void DeleteSpawner(long id) => _db.Exec("DELETE FROM spawners WHERE id = ?", id);

    /// <summary>The authored-spawn-table version the save was seeded with (0 = never seeded).</summary>
    public int SpawnSeedVersionInSave =>
        (int)_db.QueryLong("SELECT CAST(value AS INTEGER) FROM world_meta WHERE key = 'spawn_seed_version'");

    /// <summary>Replaces the whole spawners table with the given rows and stamps the seed
    /// version, atomically. Returns how many rows were written.</summary>
    public int ReplaceSpawnerTable(
        IEnumerable<(int X, int Y, int Z, string Template, double RespawnSeconds)> rows, int version)
    {
        // rows is enumerated once, inside the transaction, so the count is kept as each row is
        // inserted rather than taken from the sequence beforehand.
        int n = 0;
        try
        {
            // The delete, the inserts and the version stamp commit together. A failure anywhere,
            // including one thrown while enumerating rows, rolls back to the old table and the old
            // version.
            _db.Exec("BEGIN");
            _db.Exec("DELETE FROM spawners");
            foreach (var s in rows)
            {
                _db.Exec("INSERT INTO spawners (x, y, z, template, respawn_seconds) VALUES (?, ?, ?, ?, ?)",
                    s.X, s.Y, s.Z, s.Template, s.RespawnSeconds);
                n++;
            }
            _db.Exec("INSERT OR REPLACE INTO world_meta (key, value) VALUES ('spawn_seed_version', ?)",
                version.ToString());
            _db.Exec("COMMIT");
        }
        catch
        {
            // A failing ROLLBACK is swallowed so that throw passes the first exception, not the
            // rollback error, to the caller.
            try { _db.Exec("ROLLBACK"); } catch { }
            throw;
        }
        return n;
    }

    /// <summary>
    /// The query has no ORDER BY, so rows arrive in no set order. Each callback gets the id, the
    /// position, the template and the respawn seconds.
    /// </summary>
    public void LoadSpawners(Action<long, int, int, int, string, double> row) =>
        _db.Query("SELECT id, x, y, z, template, respawn_seconds FROM spawners",
            r => row(r.Long(0), (int)r.Long(1), (int)r.Long(2), (int)r.Long(3), r.Text(4), r.Double(5)));

    /// <summary>Replaces one container's resupply rules outright.</summary>
    public void ReplaceResupplyRules(uint containerSerial, IEnumerable<(ushort Graphic, ushort Amount)> rows)
    {
        // Deleting first makes the given rows the container's whole rule set. An empty sequence
        // leaves the container with no rules, inside a transaction.
        try
        {
            _db.Exec("BEGIN");
            _db.Exec("DELETE FROM resupply_rules WHERE container_serial = ?", containerSerial);
            // INSERT OR REPLACE lets a repeated graphic overwrite the earlier entry instead of
            // breaking the key: passing (100, 5) and then (100, 9) stores 9.
            foreach (var (graphic, amount) in rows)
                _db.Exec(
                    "INSERT OR REPLACE INTO resupply_rules (container_serial, graphic, amount) VALUES (?, ?, ?)",
                    containerSerial, graphic, amount);
            _db.Exec("COMMIT");
        }
        catch
        {
            try { _db.Exec("ROLLBACK"); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Runs outside any transaction and removes every rule for that one container.
    /// </summary>
    public void DeleteResupplyRules(uint containerSerial) =>
        _db.Exec("DELETE FROM resupply_rules WHERE container_serial = ?", containerSerial);

    /// <summary>
    /// The stored integers are narrowed back to uint and ushort. Rows written by
    /// ReplaceResupplyRules came from those same types, so they fit.
    /// </summary>
    public void LoadResupplyRules(Action<uint, ushort, ushort> row) =>
        _db.Query("SELECT container_serial, graphic, amount FROM resupply_rules",
            r => row((uint)r.Long(0), (ushort)r.Long(1), (ushort)r.Long(2)));

    /// <summary>Audit log: one blessed item destroyed by a character.</summary>
    public void LogDestroyedBlessed(string character, uint serial, ushort graphic, int amount, string name) =>
        _db.Exec(
            "INSERT INTO destroyed_blessed (character, serial, graphic, amount, name) VALUES (?, ?, ?, ?, ?)",
            character ?? "", serial, graphic, amount, name ?? "");

    /// <summary>
    /// Upgrades a save created by an earlier build in place. The legacy items table (container_serial +
    /// slot) is renamed aside and rebuilt around parent_serial, carrying over only the rows with
    /// container_serial = 0; every column added since is appended with its default.
    /// </summary>
    private void MigrateSchema()
    {
        // Either legacy column marks the old layout. Only rows with container_serial = 0 are
        // copied, so items that sat inside containers are dropped and the copied rows become
        // top-level with parent_serial 0. The rebuilt table holds only the early columns, and the
        // checks below append the rest.
        if (HasColumn("items", "slot") || HasColumn("items", "container_serial"))
        {
            _db.Exec("ALTER TABLE items RENAME TO items_old");
            _db.Exec("""
                CREATE TABLE items (
                    serial INTEGER PRIMARY KEY,
                    graphic INTEGER NOT NULL,
                    amount INTEGER NOT NULL,
                    parent_serial INTEGER NOT NULL DEFAULT 0,
                    x INTEGER NOT NULL, y INTEGER NOT NULL, z INTEGER NOT NULL,
                    cx INTEGER NOT NULL DEFAULT 0, cy INTEGER NOT NULL DEFAULT 0,
                    is_container INTEGER NOT NULL DEFAULT 0,
                    name TEXT NOT NULL DEFAULT '',
                    corpse_owner INTEGER NOT NULL DEFAULT 0,
                    corpse_owner_name TEXT NOT NULL DEFAULT '',
                    corpse_noto INTEGER NOT NULL DEFAULT 0,
                    corpse_was_player INTEGER NOT NULL DEFAULT 0)
                """);
            _db.Exec("""
                INSERT INTO items (serial, graphic, amount, parent_serial, x, y, z)
                    SELECT serial, graphic, amount, 0, x, y, z FROM items_old
                    WHERE container_serial = 0
                """);
            _db.Exec("DROP TABLE items_old");
        }

        // Each check below adds a column only when table_info lacks it, so an up-to-date file
        // passes through unchanged. SQLite fills existing rows with the column default.
        if (!HasColumn("characters", "backpack_serial"))
            _db.Exec("ALTER TABLE characters ADD COLUMN backpack_serial INTEGER NOT NULL DEFAULT 0");

        // The three corpse timing columns are added as a group, and the presence of
        // corpse_decay_left alone decides it.
        if (!HasColumn("items", "corpse_decay_left"))
        {
            _db.Exec("ALTER TABLE items ADD COLUMN corpse_claim_serial INTEGER NOT NULL DEFAULT 0");
            _db.Exec("ALTER TABLE items ADD COLUMN corpse_claim_left REAL NOT NULL DEFAULT 0");
            _db.Exec("ALTER TABLE items ADD COLUMN corpse_decay_left REAL NOT NULL DEFAULT 0");
        }

        if (!HasColumn("items", "spells"))
            _db.Exec("ALTER TABLE items ADD COLUMN spells TEXT NOT NULL DEFAULT ''");

        // corpse_template decides for both itself and corpse_carved.
        if (!HasColumn("items", "corpse_template"))
        {
            _db.Exec("ALTER TABLE items ADD COLUMN corpse_template TEXT NOT NULL DEFAULT ''");
            _db.Exec("ALTER TABLE items ADD COLUMN corpse_carved INTEGER NOT NULL DEFAULT 0");
        }

        if (!HasColumn("items", "uses_remaining"))
            _db.Exec("ALTER TABLE items ADD COLUMN uses_remaining INTEGER NOT NULL DEFAULT 0");

        // Crafted quality (exceptional) + the crafter's name, persisted on the item.
        if (!HasColumn("items", "exceptional"))
            _db.Exec("ALTER TABLE items ADD COLUMN exceptional INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("items", "crafter"))
            _db.Exec("ALTER TABLE items ADD COLUMN crafter TEXT NOT NULL DEFAULT ''");

        if (!HasColumn("items", "blessed"))
            _db.Exec("ALTER TABLE items ADD COLUMN blessed INTEGER NOT NULL DEFAULT 0");

        if (!HasColumn("items", "check_worth"))
            _db.Exec("ALTER TABLE items ADD COLUMN check_worth INTEGER NOT NULL DEFAULT 0");

        // Existing skill rows get lock_state 0, the same value SetCharacterSkill gives new rows.
        if (!HasColumn("character_skills", "lock_state"))
            _db.Exec("ALTER TABLE character_skills ADD COLUMN lock_state INTEGER NOT NULL DEFAULT 0");

        // A per-item movable flag; these two graphics become fixed in place and leave any container.
        if (!HasColumn("items", "movable"))
        {
            // The new column starts at 1 for every row. The DELETE runs before the UPDATE, so
            // copies of the two graphics that sit inside a container are removed, and only the
            // remaining top-level ones are pinned.
            _db.Exec("ALTER TABLE items ADD COLUMN movable INTEGER NOT NULL DEFAULT 1");
            _db.Exec("DELETE FROM items WHERE graphic IN (?, ?) AND parent_serial != 0",
                4017, 4015);
            _db.Exec("UPDATE items SET movable = 0 WHERE graphic IN (?, ?)",
                4017, 4015);
        }

        // The skill list was renumbered: move old positions once. The 'skills_schema' meta row
        // guards against re-running.
        if (_db.QueryLong("SELECT COUNT(*) FROM world_meta WHERE key = 'skills_schema'") == 0)
        {
            // Worked example: a row holding 24 is first written as -1 - 25 = -26, and the next
            // statement turns it into -1 - (-26) = 25. Meanwhile the row that held 25 is parked at
            // -42 and ends as 41. Skills outside the seven listed keep their numbers.
            _db.Exec("""
                UPDATE character_skills SET skill = -1 - CASE skill
                    WHEN 4 THEN 31
                    WHEN 12 THEN 42
                    WHEN 25 THEN 41
                    WHEN 24 THEN 25
                    WHEN 26 THEN 5
                    WHEN 41 THEN 27
                    WHEN 47 THEN 43
                    END
                WHERE skill IN (4, 12, 25, 24, 26, 41, 47)
                """);
            // Moved rows are parked at negative numbers first, so no row meets another mid-update.
            _db.Exec("UPDATE character_skills SET skill = -1 - skill WHERE skill < 0");
            // Only the existence of this row is checked, and it stops the renumbering from running
            // a second time. The value is not read in this class.
            _db.Exec("INSERT INTO world_meta (key, value) VALUES ('skills_schema', '2')");
        }

        if (!HasColumn("items", "equipped_on"))
        {
            // The correlated subquery finds the character whose backpack_serial equals the item's
            // serial. Items that are nobody's backpack keep equipped_on 0 and layer 0. A fresh
            // file already has equipped_on, so this block only touches old saves.
            _db.Exec("ALTER TABLE items ADD COLUMN equipped_on INTEGER NOT NULL DEFAULT 0");
            _db.Exec("ALTER TABLE items ADD COLUMN layer INTEGER NOT NULL DEFAULT 0");
            // Each backpack is seated on its character at layer 21.
            _db.Exec("UPDATE items SET equipped_on = (" +
                     "SELECT c.serial FROM characters c WHERE c.backpack_serial = items.serial), " +
                     "layer = 21 WHERE serial IN (SELECT backpack_serial FROM characters WHERE backpack_serial != 0)");
        }

        // The six stat columns start at 0 on existing characters. LoadCharacterStats reads a str
        // of 0 as never saved and keeps the mobile's fresh values.
        foreach (var col in new[] { "str", "dex", "intel", "hits", "stam", "mana" })
            if (!HasColumn("characters", col))
                _db.Exec($"ALTER TABLE characters ADD COLUMN {col} INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("items", "hue"))
            _db.Exec("ALTER TABLE items ADD COLUMN hue INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("characters", "bank_serial"))
            _db.Exec("ALTER TABLE characters ADD COLUMN bank_serial INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("characters", "hue"))
            _db.Exec("ALTER TABLE characters ADD COLUMN hue INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("characters", "female"))
            _db.Exec("ALTER TABLE characters ADD COLUMN female INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("characters", "is_dead"))
            _db.Exec("ALTER TABLE characters ADD COLUMN is_dead INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("characters", "murder_counts"))
            _db.Exec("ALTER TABLE characters ADD COLUMN murder_counts INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("characters", "criminal_seconds_left"))
            _db.Exec("ALTER TABLE characters ADD COLUMN criminal_seconds_left REAL NOT NULL DEFAULT 0");
        if (!HasColumn("accounts", "access_level"))
            _db.Exec("ALTER TABLE accounts ADD COLUMN access_level INTEGER NOT NULL DEFAULT 0");
        if (!HasColumn("items", "teaches_spell"))
            _db.Exec("ALTER TABLE items ADD COLUMN teaches_spell INTEGER NOT NULL DEFAULT 0");
    }

    private bool HasColumn(string table, string column)
    {
        bool found = false;
        _db.Query($"PRAGMA table_info({table})", row =>
        {
            if (string.Equals(row.Text(1), column, StringComparison.OrdinalIgnoreCase))
                found = true;
        });
        return found;
    }

    /// <returns>Login result; an unknown name creates the account. Also fills <paramref name="accountId"/>.</returns>
    public LoginResult Login(string account, string password, out long accountId)
    {
        // id stays -1 when no row matches. The lookup ignores case through the column's NOCASE
        // collation.
        long id = -1;
        string hash = null;
        _db.Query("SELECT id, password_hash FROM accounts WHERE name = ?", row =>
        {
            id = row.Long(0);
            hash = row.Text(1);
        }, account);

        if (id < 0)
        {
            // A name with no account becomes a new account with this password, so a mistyped name
            // yields a second account rather than an error. created_at holds Unix seconds in UTC.
            _db.Exec(
                "INSERT INTO accounts (name, password_hash, created_at) VALUES (?, ?, ?)",
                account, HashPasswordPbkdf2(password), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The new id is read back by name, case-insensitively, rather than through
            // last_insert_rowid.
            accountId = _db.QueryLong("SELECT id FROM accounts WHERE name = ?", -1, account);
            return LoginResult.NewAccountCreated;
        }

        accountId = id;
        // accountId is set before the password check, so callers receive it even on WrongPassword.
        if (!VerifyPassword(hash, account, password))
            return LoginResult.WrongPassword;
        // Older saves keep the legacy digest until the account next logs in.
        if (!hash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
            _db.Exec("UPDATE accounts SET password_hash = ? WHERE id = ?", HashPasswordPbkdf2(password), id);
        return LoginResult.Ok;
    }

    /// <summary>
    /// The value passes through byte before the enum cast, so only its low 8 bits count.
    /// </summary>
    public AccessLevel AccessLevelOf(long accountId) =>
        (AccessLevel)(byte)_db.QueryLong("SELECT access_level FROM accounts WHERE id = ?", 0, accountId);

    /// <summary>
    /// The existence check and the UPDATE both match the name regardless of case. The result tells
    /// whether any row was changed.
    /// </summary>
    public bool SetAccessLevel(string account, AccessLevel level)
    {
        if (_db.QueryLong("SELECT COUNT(*) FROM accounts WHERE name = ?", 0, account) == 0)
            return false;
        _db.Exec("UPDATE accounts SET access_level = ? WHERE name = ?", (int)level, account);
        return true;
    }

    /// <summary>
    /// One character per account is read. LIMIT 1 has no ORDER BY, so if an account has more,
    /// SQLite picks which. Returns null when the account has none. Stats and skills are not read
    /// here; LoadCharacterStats restores them.
    /// </summary>
    public CharacterRecord GetCharacter(long accountId)
    {
        CharacterRecord rec = null;
        _db.Query(
            "SELECT serial, name, x, y, z, facing, backpack_serial, bank_serial, hue, female"
                + " FROM characters WHERE account_id = ? LIMIT 1",
            row =>
            {
                rec = new CharacterRecord
                {
                    Serial = (uint)row.Long(0),
                    AccountId = accountId,
                    Name = row.Text(1),
                    Location = new Point3D((int)row.Long(2), (int)row.Long(3), (sbyte)row.Long(4)),
                    Facing = (Direction)(byte)row.Long(5),
                    BackpackSerial = (uint)row.Long(6),
                    BankSerial = (uint)row.Long(7),
                    Hue = (int)row.Long(8),
                    Female = row.Long(9) != 0,
                };
            },
            accountId);
        return rec;
    }

    /// <summary>True when a character with this name exists, on any account — names stay
    /// first-come-first-served across the whole shard.</summary>
    public bool CharacterNameTaken(string name)
    {
        // The callback runs once per returned row and LIMIT 1 caps that at one, so taken is set
        // only when a match exists. NOCASE makes "Bob" clash with "bob".
        bool taken = false;
        _db.Query(
            "SELECT 1 FROM characters WHERE name = ? LIMIT 1",
            _ => taken = true,
            name);
        return taken;
    }

    public void CreateCharacter(CharacterRecord rec)
    {
        // bank_serial, the stats and the status columns keep their default 0, which
        // LoadCharacterStats reads as not yet saved. A name already in use on any account violates
        // the UNIQUE constraint.
        _db.Exec(
            "INSERT INTO characters (serial, account_id, name, x, y, z, facing, backpack_serial, hue, female)"
                + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
            rec.Serial, rec.AccountId, rec.Name, rec.Location.X, rec.Location.Y, (int)rec.Location.Z,
            (int)rec.Facing, rec.BackpackSerial, rec.Hue, rec.Female ? 1 : 0);
    }

    /// <summary>
    /// A plain UPDATE: a serial with no character row changes nothing.
    /// </summary>
    public void SaveCharacterBackpack(uint serial, uint backpackSerial) =>
        _db.Exec("UPDATE characters SET backpack_serial = ? WHERE serial = ?",
            backpackSerial, serial);

    /// <summary>Parks the per-character bank box serial.</summary>
    public void SaveCharacterBank(uint serial, uint bankSerial) =>
        _db.Exec("UPDATE characters SET bank_serial = ? WHERE serial = ?",
            bankSerial, serial);

    /// <summary>Parks the character's vitals + skills; with a sim, also the remaining criminal time.</summary>
    public void SaveCharacterStats(SimMobile mob, WorldSim sim = null)
    {
        // criminal_seconds_left is written only when a sim is given, because the time comes from
        // sim.RemainingCriminal. Without one, the stored value stays as it was. BaseStr, BaseDex
        // and BaseInt are stored, and LoadCharacterStats writes them back through Str, Dex and
        // Int.
        if (sim != null)
            _db.Exec(
                """
                UPDATE characters SET str = ?, dex = ?, intel = ?, hits = ?, stam = ?,
                           mana = ?, hue = ?, is_dead = ?, murder_counts = ?,
                           criminal_seconds_left = ? WHERE serial = ?
                """,
                mob.BaseStr, mob.BaseDex, mob.BaseInt, mob.Hits, mob.Stam, mob.Mana, mob.Hue,
                mob.IsDead ? 1 : 0, mob.MurderCounts, sim.RemainingCriminal(mob), mob.Serial);
        else
            _db.Exec(
                """
                UPDATE characters SET str = ?, dex = ?, intel = ?, hits = ?, stam = ?,
                           mana = ?, hue = ?, is_dead = ?, murder_counts = ? WHERE serial = ?
                """,
                mob.BaseStr, mob.BaseDex, mob.BaseInt, mob.Hits, mob.Stam, mob.Mana, mob.Hue,
                mob.IsDead ? 1 : 0, mob.MurderCounts, mob.Serial);

        // Every skill in SkillNames.All is visited, so a skill that fell to zero with lock Up
        // loses its old row instead of keeping its former value.
        foreach (SkillName skill in SkillNames.All)
        {
            double value = mob.GetSkill(skill);
            // A zero skill with the default lock needs no row; LoadCharacterStats rebuilds it.
            SkillLock lockState = mob.GetSkillLock(skill);
            // Example: a skill at 0 with lock Down still gets a row, so the lock survives. A skill
            // at 0 with lock Up loses its row.
            if (value <= 0d && lockState == SkillLock.Up)
                _db.Exec("DELETE FROM character_skills WHERE serial = ? AND skill = ?",
                    mob.Serial, (int)(byte)skill);
            else
                _db.Exec(
                    "INSERT OR REPLACE INTO character_skills (serial, skill, value, lock_state)"
                        + " VALUES (?, ?, ?, ?)",
                    mob.Serial, (int)(byte)skill, value, (int)lockState);
        }
    }

    /// <summary>Restores a saved character's vitals + skills; leaves fresh defaults if none saved.</summary>
    public void LoadCharacterStats(SimMobile mob, WorldSim sim = null)
    {
        // found stays false when there is no row or the row's str is 0 or below. Either way the
        // mobile keeps its fresh values and the skill rows are never read.
        bool found = false;
        _db.Query(
            """
            SELECT str, dex, intel, hits, stam, mana, is_dead, murder_counts,
                               criminal_seconds_left FROM characters WHERE serial = ?
            """,
            row =>
            {
                if (row.Long(0) <= 0)
                    return;

                found = true;
                mob.IsDead = row.Long(6) != 0;
                mob.MurderCounts = (int)row.Long(7);
                // With no sim, the saved criminal time is not restored.
                sim?.RestoreCriminalFlag(mob, row.Double(8));
                // Base stats are assigned before the vitals, so the Min clamps below read the
                // maxima as they stand after the restore. A stored 80 hits against a HitsMax of 60
                // comes back as 60.
                mob.Str = (int)row.Long(0);
                mob.Dex = (int)row.Long(1);
                mob.Int = (int)row.Long(2);
                mob.Hits = Math.Min((int)row.Long(3), mob.HitsMax);
                mob.Stam = Math.Min((int)row.Long(4), mob.StamMax);
                mob.Mana = Math.Min((int)row.Long(5), mob.ManaMax);
            },
            mob.Serial);

        if (!found)
            return;

        // Every skill is zeroed first because a missing row means zero. Locks are set only for
        // skills that have a row.
        foreach (SkillName skill in SkillNames.All)
            mob.SetSkill(skill, 0);
        _db.Query(
            "SELECT skill, value, lock_state FROM character_skills WHERE serial = ?",
            row =>
            {
                // skill and lock_state pass through byte before the enum casts, matching how they
                // were written.
                var skill = (SkillName)(byte)row.Long(0);
                mob.SetSkill(skill, row.Double(1));
                mob.SetSkillLock(skill, (SkillLock)(int)(byte)row.Long(2));
            },
            mob.Serial);
    }

    public void SaveCharacterPosition(uint serial, Point3D loc, Direction facing)
    {
        // z is widened to int for storage and cast back to sbyte when read.
        _db.Exec(
            "UPDATE characters SET x = ?, y = ?, z = ?, facing = ? WHERE serial = ?",
            loc.X, loc.Y, (int)loc.Z, (int)facing, serial);
    }

    /// <summary>The serial a character name maps to in the save file, ignoring whether the character
    /// is currently online. 0 if there is no such character.</summary>
    public uint SerialOfCharacter(string name) =>
        (uint)_db.QueryLong("SELECT serial FROM characters WHERE name = ? LIMIT 1", 0, name);

    /// <summary>Every character name in the save, online or not, ordered by name.</summary>
    public void LoadCharacterNames(Action<uint, string> row) =>
        _db.Query(
            "SELECT serial, name FROM characters ORDER BY name COLLATE NOCASE",
            r => row((uint)r.Long(0), r.Text(1)));

    /// <summary>One saved character's stat + skill block by name, offline or not; null if there
    /// is no such character.</summary>
    public CharacterSheet ReadCharacterSheet(string name)
    {
        // The character row is read first, and its serial then keys the skill query. Only skills
        // with a saved row appear in Skills, so a zero skill at the default lock is absent rather
        // than 0. A character never saved with stats shows 0 for them.
        CharacterSheet sheet = null;
        _db.Query(
            """
            SELECT serial, name, str, dex, intel, hits, stam, mana, is_dead, murder_counts
                        FROM characters WHERE name = ? LIMIT 1
            """,
            r =>
            {
                sheet = new CharacterSheet
                {
                    Serial = (uint)r.Long(0), Name = r.Text(1),
                    Str = (int)r.Long(2), Dex = (int)r.Long(3), Int = (int)r.Long(4),
                    Hits = (int)r.Long(5), Stam = (int)r.Long(6), Mana = (int)r.Long(7),
                    IsDead = r.Long(8) != 0, MurderCounts = (int)r.Long(9),
                };
            },
            name);
        // With no match by name, regardless of case, null is returned before the skill query runs.
        if (sheet == null)
            return null;
        _db.Query("SELECT skill, value, lock_state FROM character_skills WHERE serial = ?",
            r => sheet.Skills[(SkillName)(byte)r.Long(0)] = (
                r.Double(1), (SkillLock)(int)(byte)r.Long(2)),
            sheet.Serial);
        return sheet;
    }

    // ---------- Direct character edits ----------
    // These touch live characters too, which SaveWorld can still overwrite later from memory.

    static bool IsStatColumn(string column) =>
        column is "str" or "dex" or "intel" or "hits" or "stam" or "mana";

    /// <summary>
    /// Only the six names that IsStatColumn accepts reach the interpolated UPDATE. An unknown
    /// serial returns false before any write. hits, stam and mana are stored as given, with no
    /// clamp against any maximum.
    /// </summary>
    public bool SetCharacterStat(uint serial, string column, int value)
    {
        if (!IsStatColumn(column)
            || _db.QueryLong("SELECT COUNT(*) FROM characters WHERE serial = ?", 0, serial) == 0)
            return false;
        // The base stats never go below 1.
        if (column is "str" or "dex" or "intel")
            value = Math.Max(1, value);
        _db.Exec($"UPDATE characters SET {column} = ? WHERE serial = ?", value, serial);
        return true;
    }

    /// <summary>
    /// A value of 0 or below deletes the row, lock included, which matches a missing row reading as
    /// zero. Otherwise the upsert changes only value on an existing row, so its lock_state stays,
    /// and a new row starts at lock 0. The serial is not checked against characters.
    /// </summary>
    public void SetCharacterSkill(uint serial, SkillName skill, double value)
    {
        if (value <= 0)
        {
            _db.Exec("DELETE FROM character_skills WHERE serial = ? AND skill = ?",
                serial, (int)(byte)skill);
            return;
        }
        _db.Exec(
            """
            INSERT INTO character_skills (serial, skill, value, lock_state)
                       VALUES (?, ?, ?, 0)
                       ON CONFLICT(serial, skill) DO UPDATE SET value = excluded.value
            """,
            serial, (int)(byte)skill, value);
    }

    // ---------- Named character templates ----------

    public void SaveTemplate(string name, IEnumerable<(string Key, double Value)> values)
    {
        // The delete and the inserts commit together, so a template is replaced whole, and an
        // empty values sequence removes it. A key repeated within values violates the (name, key)
        // primary key, and the whole save rolls back.
        try
        {
            _db.Exec("BEGIN");
            _db.Exec("DELETE FROM char_templates WHERE name = ?", name);
            foreach (var (key, value) in values)
                _db.Exec("INSERT INTO char_templates (name, key, value) VALUES (?, ?, ?)",
                    name, key, value);
            _db.Exec("COMMIT");
        }
        catch
        {
            try { _db.Exec("ROLLBACK"); } catch { }
            throw;
        }
    }

    /// <returns>True when a template with this name exists.</returns>
    public bool LoadTemplate(string name, Action<string, double> row)
    {
        // any becomes true on the first row, so a template saved with no keys reads as missing.
        bool any = false;
        _db.Query("SELECT key, value FROM char_templates WHERE name = ?",
            r => { any = true; row(r.Text(0), r.Double(1)); }, name);
        return any;
    }

    /// <summary>
    /// DISTINCT collapses each template's rows to one name. The NOCASE sort matches the column's
    /// collation.
    /// </summary>
    public void LoadTemplateNames(Action<string> row) =>
        _db.Query("SELECT DISTINCT name FROM char_templates ORDER BY name COLLATE NOCASE",
            r => row(r.Text(0)));

    /// <returns>True when one existed to delete.</returns>
    public bool DeleteTemplate(string name)
    {
        // Counting first lets the method report whether anything was removed. The name match
        // ignores case.
        if (_db.QueryLong("SELECT COUNT(*) FROM char_templates WHERE name = ?", 0, name) == 0)
            return false;
        _db.Exec("DELETE FROM char_templates WHERE name = ?", name);
        return true;
    }

    // ---------- Authored named areas ----------

    public void SaveArea(string name, Point3D at) =>
        _db.Exec(
            """
            INSERT INTO map_areas (name, x, y, z) VALUES (?, ?, ?, ?)
                       ON CONFLICT(name) DO UPDATE SET x = excluded.x, y = excluded.y, z = excluded.z
            """,
            name, at.X, at.Y, (int)at.Z);

    /// <summary>
    /// z is stored as int and cast back to sbyte for Point3D. Rows arrive sorted by name, ignoring
    /// case.
    /// </summary>
    public void LoadAreas(Action<string, Point3D> row) =>
        _db.Query("SELECT name, x, y, z FROM map_areas ORDER BY name COLLATE NOCASE",
            r => row(r.Text(0), new Point3D((int)r.Long(1), (int)r.Long(2), (sbyte)r.Long(3))));

    public bool DeleteArea(string name)
    {
        // The same count-then-delete shape as DeleteTemplate, with the name matched regardless of
        // case.
        if (_db.QueryLong("SELECT COUNT(*) FROM map_areas WHERE name = ?", 0, name) == 0)
            return false;
        _db.Exec("DELETE FROM map_areas WHERE name = ?", name);
        return true;
    }

    /// <summary>
    /// True once at least one named area exists.
    /// </summary>
    public bool HasAreas() => _db.QueryLong("SELECT COUNT(*) FROM map_areas") > 0;

    /// <summary>Whether any world item has ever been persisted — i.e. whether a snapshot exists to restore.</summary>
    public bool HasItems() => _db.QueryLong("SELECT COUNT(*) FROM items") > 0;

    /// <summary>
    /// items is cleared and refilled from memory, so after commit any saved item that is not in
    /// sim.Items, or is skipped below, is gone. Only characters in onlineCharacters get their
    /// position written, and the others keep their stored one. Pets and next_serial commit in the
    /// same transaction.
    /// </summary>
    public void SaveWorld(WorldSim sim, IEnumerable<(uint Serial, Point3D Location, Direction Facing)> onlineCharacters)
    {
        try
        {
            _db.Exec("BEGIN");
            _db.Exec("DELETE FROM items");
            foreach (SimItem item in sim.Items.Values)
            {
                // Items held by NPCs, doors and temporary items are not written, so a save made
                // here holds none of them.
                if (IsHeldByNpc(sim, item) || item.IsDoor || item.Temporary)
                    continue;
                WriteItemRow(sim, item);
            }

            foreach (var (serial, location, facing) in onlineCharacters)
                SaveCharacterPosition(serial, location, facing);
            foreach (SimMobile mob in sim.Mobiles.Values)
            {
                // Only player mobiles with a backpack get their backpack, their bank when they
                // have one, and their stats written. NPCs and players without a backpack are left
                // untouched.
                if (!mob.IsNpc && mob.BackpackSerial != 0)
                {
                    SaveCharacterBackpack(mob.Serial, mob.BackpackSerial);
                    if (mob.BankSerial != 0)
                        SaveCharacterBank(mob.Serial, mob.BankSerial);
                    SaveCharacterStats(mob, sim);
                }
            }
            SavePets(sim);
            // LoadWorld reads this counter back and hands it to SetNextSerial.
            _db.Exec("INSERT OR REPLACE INTO world_meta (key, value) VALUES ('next_serial', ?)",
                sim.NextSerial.ToString());
            _db.Exec("COMMIT");
        }
        catch
        {
            try { _db.Exec("ROLLBACK"); } catch { }
            throw;
        }
    }

    /// <summary>One item's row — shared by the world save and the per-character save.</summary>
    void WriteItemRow(WorldSim sim, SimItem item)
    {
        // For a non-corpse item the corpse fields fall back to 0 or empty, and LoadWorld rebuilds
        // CorpseData only when corpse_owner or corpse_noto is nonzero. Claim and decay are stored
        // as the sim's remaining time. INSERT OR REPLACE keys on serial, so writing an item again
        // replaces its whole row. The 31 columns and 31 values must stay in matching order, and so
        // must LoadWorld's SELECT indexes.
        CorpseData corpse = item.Corpse;
        _db.Exec(
            """
                INSERT OR REPLACE INTO items
                (serial, graphic, amount, parent_serial, x, y, z, cx, cy, is_container, name,
                 corpse_owner, corpse_owner_name, corpse_noto, corpse_was_player,
                 corpse_claim_serial, corpse_claim_left, corpse_decay_left,
                 corpse_template, corpse_carved, uses_remaining, exceptional,
                 equipped_on, layer, spells, blessed, movable, hue, teaches_spell, crafter,
                 check_worth)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?,
                        ?, ?, ?, ?, ?, ?)
                """,
            item.Serial, item.Graphic, item.Amount, item.ParentSerial,
            item.Location.X, item.Location.Y, (int)item.Location.Z,
            item.ContainerX, item.ContainerY, item.IsContainer ? 1 : 0, item.Name ?? "",
            corpse?.OwnerSerial ?? 0u, corpse?.OwnerName ?? "", (int)(corpse?.OwnerNotoriety ?? 0),
            corpse != null && corpse.OwnerWasPlayer ? 1 : 0,
            corpse?.ClaimSerial ?? 0u, corpse != null ? sim.RemainingClaim(item) : 0d,
            corpse != null ? sim.RemainingDecay(item) : 0d,
            corpse?.OwnerTemplate ?? "", corpse != null && corpse.Carved ? 1 : 0,
            item.UsesRemaining, item.Exceptional ? 1 : 0,
            item.EquippedOn, (int)item.Layer,
            SpellsToText(item), item.Blessed ? 1 : 0, item.Movable ? 1 : 0,
            item.Hue, (int)item.TeachesSpell, item.Crafter ?? "",
            item.CheckWorth);
    }

    /// <summary>Persists one character's equipped items, backpack and bank box with their nested
    /// contents, plus that character's pets, in one transaction. Saved rows of this character's
    /// items that no longer exist in the sim are removed first.</summary>
    public void SaveCharacterItems(SimMobile mob, WorldSim sim)
    {
        try
        {
            _db.Exec("BEGIN");
            // The recursive query starts from the saved rows equipped on this mobile and from its
            // backpack and bank serials, then follows parent_serial down to any depth. Saved
            // serials that are no longer in sim.Items are collected as stale.
            var stale = new List<uint>();
            _db.Query(
                "WITH RECURSIVE owned(serial) AS ("
                    + "SELECT serial FROM items WHERE equipped_on = ? OR serial = ? OR serial = ? "
                    + "UNION SELECT i.serial FROM items i JOIN owned o ON i.parent_serial = o.serial) "
                    + "SELECT serial FROM owned",
                r =>
                {
                    uint s = (uint)r.Long(0);
                    if (!sim.Items.ContainsKey(s))
                        stale.Add(s);
                },
                mob.Serial, mob.BackpackSerial, mob.BankSerial);
            // Stale rows are deleted after the query finishes, not inside its callback, so the
            // table is not changed while it is being read.
            foreach (uint s in stale)
                _db.Exec("DELETE FROM items WHERE serial = ?", s);
            // Each item in memory is judged by its root container: the root is equipped on this
            // mobile, or it is the backpack, or it is the bank box when one exists. Doors and
            // temporary items are skipped, as in SaveWorld.
            foreach (SimItem item in sim.Items.Values)
            {
                if (item.IsDoor || item.Temporary)
                    continue;
                SimItem root = sim.RootContainer(item);
                if (root.EquippedOn != mob.Serial && root.Serial != mob.BackpackSerial
                    && (mob.BankSerial == 0 || root.Serial != mob.BankSerial))
                    continue;
                WriteItemRow(sim, item);
            }
            if (mob.BackpackSerial != 0)
                SaveCharacterBackpack(mob.Serial, mob.BackpackSerial);
            if (mob.BankSerial != 0)
                SaveCharacterBank(mob.Serial, mob.BankSerial);
            // Only this owner's pets are rewritten, inside the same transaction.
            SavePetsOf(mob, sim);
            _db.Exec("COMMIT");
        }
        catch
        {
            try { _db.Exec("ROLLBACK"); } catch { }
            throw;
        }
    }

    /// <summary>Copies the database to <paramref name="path"/> with VACUUM INTO, replacing any
    /// file already there.</summary>
    public void BackupTo(string path)
    {
        // SQLite's VACUUM INTO will not write into a file that already holds data, so any existing
        // file at the path is deleted first. The result is a compacted copy taken through the open
        // connection.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        if (File.Exists(path))
            File.Delete(path);
        _db.Exec("VACUUM INTO ?", path);
    }

    /// <summary>
    /// Clears every pet row, then writes each owned, living, non-summoned NPC at its own location
    /// with no mount item. Ridden steeds follow, keyed by the mount-item serial. If a ridden steed
    /// also appears in Mobiles, INSERT OR REPLACE leaves its row with the mount item. Callers run
    /// this inside SaveWorld's transaction.
    /// </summary>
    void SavePets(WorldSim sim)
    {
        _db.Exec("DELETE FROM pets");
        foreach (SimMobile mob in sim.Mobiles.Values)
        {
            if (mob.IsNpc && mob.OwnerSerial != 0 && !mob.IsSummon && !mob.IsDead)
                WritePetRow(mob, mob.Location, 0);
        }
        // A pet ridden right now persists with the rider's mount-item serial.
        foreach (var pair in sim.RiddenSteeds)
            if (!pair.Value.IsSummon)
                WritePetRow(pair.Value, pair.Value.Location, pair.Key);
    }

    /// <summary>Rewrites one owner's pets only.</summary>
    void SavePetsOf(SimMobile owner, WorldSim sim)
    {
        // Deleting only this owner's rows leaves other owners' pets in the table untouched.
        _db.Exec("DELETE FROM pets WHERE owner_serial = ?", owner.Serial);
        foreach (SimMobile mob in sim.Mobiles.Values)
        {
            if (mob.IsNpc && mob.OwnerSerial == owner.Serial && !mob.IsSummon && !mob.IsDead)
                WritePetRow(mob, mob.Location, 0);
        }
        // A ridden pet is saved at its rider's spot with the rider's mount item.
        foreach (var pair in sim.RiddenSteeds)
            if (pair.Value.OwnerSerial == owner.Serial && !pair.Value.IsSummon)
                WritePetRow(pair.Value, owner.Location, pair.Key);
    }

    /// <summary>
    /// A pet with no template gets no row, because LoadPets passes the stored template to
    /// RestorePet to rebuild the mobile. HitsMaxOverride is stored as hits_max.
    /// </summary>
    void WritePetRow(SimMobile pet, Point3D at, uint mountItem)
    {
        if (string.IsNullOrEmpty(pet.Template))
            return;
        _db.Exec(
            """
                INSERT OR REPLACE INTO pets
                (serial, owner_serial, template, name, hue, x, y, z,
                 str, dex, intel, hits, hits_max, stam, mana, follower_order, mount_item)
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                """,
            pet.Serial, pet.OwnerSerial, pet.Template, pet.Name ?? "", pet.Hue,
            at.X, at.Y, (int)at.Z, pet.BaseStr, pet.BaseDex, pet.BaseInt,
            pet.Hits, pet.HitsMaxOverride, pet.Stam, pet.Mana, (int)pet.Order, mountItem);
    }

    void LoadPets(WorldSim sim)
    {
        _db.Query(
            """
                SELECT serial, owner_serial, template, name, hue, x, y, z,
                               str, dex, intel, hits, hits_max, stam, mana, follower_order,
                               mount_item FROM pets
                """,
            row =>
            {
                // A mount item that did not come back in LoadWorld's item pass becomes 0, so the
                // pet returns unmounted. This depends on items being loaded before LoadPets runs.
                uint mountItem = (uint)row.Long(16);
                if (mountItem != 0 && !sim.Items.ContainsKey(mountItem))
                    mountItem = 0;
                SimMobile mob = sim.RestorePet(
                    (uint)row.Long(0), row.Text(2),
                    new Point3D((int)row.Long(5), (int)row.Long(6), (sbyte)row.Long(7)),
                    (uint)row.Long(1), mountItem);
                // RestorePet can return null, and then the row is skipped.
                if (mob == null)
                    return;
                mob.Name = row.Text(3);
                mob.Hue = (int)row.Long(4);
                mob.Str = (int)row.Long(8);
                mob.Dex = (int)row.Long(9);
                mob.Int = (int)row.Long(10);
                // The override is applied only when above 0, and it is set before the Min clamps
                // below so they compare against the maxima that include it.
                if (row.Long(12) > 0)
                    mob.HitsMaxOverride = (int)row.Long(12);
                mob.Hits = Math.Min((int)row.Long(11), mob.HitsMax);
                mob.Stam = Math.Min((int)row.Long(13), mob.StamMax);
                mob.Mana = Math.Min((int)row.Long(14), mob.ManaMax);
                mob.Order = (FollowerOrder)(byte)row.Long(15);
            });
    }

    /// <summary>
    /// Each spell is written as its byte value, joined by commas: spells with values 3 and 17 give
    /// "3,17". A null list and an empty list both give the empty string.
    /// </summary>
    static string SpellsToText(SimItem item)
    {
        if (item.Spells == null || item.Spells.Count == 0) return "";
        var parts = new List<string>(item.Spells.Count);
        foreach (var spell in item.Spells)
            parts.Add(((byte)spell).ToString());
        return string.Join(",", parts);
    }

    /// <summary>
    /// Reverses SpellsToText: "3,17" yields two SpellIds. Parts that do not parse as a byte are
    /// dropped, and an empty string gives null rather than an empty list.
    /// </summary>
    static List<SpellId> SpellsFromText(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var list = new List<SpellId>();
        foreach (string part in text.Split(','))
        {
            if (byte.TryParse(part, out byte b))
                list.Add((SpellId)b);
        }
        return list;
    }

    /// <summary>
    /// Ownership is decided from the outermost container: that root is either equipped on an NPC
    /// mobile or is an NPC's backpack. A root equipped on a mobile that is not in sim.Mobiles
    /// counts as not held by an NPC.
    /// </summary>
    static bool IsHeldByNpc(WorldSim sim, SimItem item)
    {
        SimItem root = sim.RootContainer(item);
        if (root.EquippedOn != 0)
            return sim.Mobiles.TryGetValue(root.EquippedOn, out SimMobile equipper) && equipper.IsNpc;
        SimMobile owner = sim.BackpackOwner(root.Serial);
        return owner != null && owner.IsNpc;
    }

    /// <summary>Restores every saved world item, the pets and the serial counter into the (empty) sim.</summary>
    public void LoadWorld(WorldSim sim)
    {
        // The text value is cast to an integer in SQL, and only a positive result is handed to the
        // sim.
        long nextSerial = _db.QueryLong("SELECT CAST(value AS INTEGER) FROM world_meta WHERE key = 'next_serial'");
        if (nextSerial > 0)
            sim.SetNextSerial((uint)nextSerial);
        // Defensive watermark: keep the counter past every saved character, backpack and bank serial.
        foreach (string col in new[] { "serial", "backpack_serial", "bank_serial" })
        {
            // Example: a saved counter of 400 and a character with backpack_serial 650 means
            // SetNextSerial is called with 400 and then, for that column, with 651. Column names
            // come from the fixed array above.
            long maxSerial = _db.QueryLong($"SELECT MAX({col}) FROM characters");
            if (maxSerial > 0)
                sim.SetNextSerial((uint)(maxSerial + 1));
        }

        _db.Query(
            """
                SELECT serial, graphic, amount, parent_serial, x, y, z, cx, cy, is_container, name,
                               corpse_owner, corpse_owner_name, corpse_noto, corpse_was_player,
                               corpse_claim_serial, corpse_claim_left, corpse_decay_left,
                               corpse_template, corpse_carved, uses_remaining, exceptional,
                               equipped_on, layer, spells, blessed, movable, hue, teaches_spell,
                               crafter, check_worth FROM items
                """,
            row =>
            {
                // Non-corpse items are written with corpse_owner and corpse_noto both 0, and that
                // is how a row without CorpseData is recognized here.
                CorpseData corpse = row.Long(11) == 0 && row.Long(13) == 0
                    ? null
                    : new CorpseData
                    {
                        OwnerSerial = (uint)row.Long(11),
                        OwnerName = row.Text(12),
                        OwnerNotoriety = (Notoriety)(byte)row.Long(13),
                        OwnerWasPlayer = row.Long(14) != 0,
                        ClaimSerial = (uint)row.Long(15),
                        ClaimExpires = row.Double(16),
                        DecayAt = row.Double(17),
                        OwnerTemplate = row.Text(18),
                        Carved = row.Long(19) != 0,
                    };
                // RestoreItem takes the core fields. The flags after it are set on the item it
                // returns.
                SimItem item = sim.RestoreItem(
                    (uint)row.Long(0), (ushort)row.Long(1), (ushort)row.Long(2),
                    (uint)row.Long(3), new Point3D((int)row.Long(4), (int)row.Long(5), (sbyte)row.Long(6)),
                    (ushort)row.Long(7), (ushort)row.Long(8), row.Long(9) != 0,
                    row.Text(10), corpse, (uint)row.Long(22), (Layer)(byte)row.Long(23),
                    SpellsFromText(row.Text(24)));
                item.Blessed = row.Long(25) != 0;
                item.Movable = row.Long(26) != 0;
                item.Hue = (ushort)row.Long(27);
                item.TeachesSpell = (SpellId)(byte)row.Long(28);
                item.Exceptional = row.Long(21) != 0;
                item.Crafter = row.Text(29);
                item.CheckWorth = (int)row.Long(30);
                long u = row.Long(20);
                // uses_remaining is applied only when positive, so a stored 0 leaves the value
                // RestoreItem set.
                if (u > 0)
                    item.UsesRemaining = (int)u;
            });

        // Park the per-character backpack serial so characters re-parent their (now saved) item tree.
        _db.Query("SELECT backpack_serial FROM characters WHERE backpack_serial != 0", row =>
        {
            sim.MarkAsCarriedContainer((uint)row.Long(0));
        });

        // Pets load after every item so that LoadPets can look up mount items in sim.Items. The
        // sim steps run only once all item rows and backpack marks are in.
        sim.RelinkRestoredItems();
        sim.PurgeOrphanContainers();
        sim.NormalizeContainerPositions();
        LoadPets(sim);
    }

    /// <summary>
    /// Legacy digest, kept so that VerifyPassword can check hashes stored in this form. It is the
    /// SHA-256 of a fixed prefix, the lowercased account name and the password, written as
    /// uppercase hex without dashes. Lowercasing matches the case-insensitive account lookup.
    /// </summary>
    static string HashPassword(string account, string password)
    {
        using var sha = SHA256.Create();
        byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes("uoclone:" + account.ToLowerInvariant() + ":" + password));
        return BitConverter.ToString(digest).Replace("-", "");
    }

    /// <summary>
    /// A stored PBKDF2 hash reads pbkdf2$ followed by the iteration count, the base64 salt and the
    /// base64 key, separated by $. Because each hash carries its own count, changing
    /// Pbkdf2Iterations affects only hashes made afterwards.
    /// </summary>
    const string Pbkdf2Prefix = "pbkdf2$";
    const int Pbkdf2Iterations = 210000;

    static byte[] DerivePbkdf2(string password, byte[] salt, int iterations)
    {
        // A null password is treated as empty. 32 key bytes are derived with SHA-256 as the PRF.
        using var kdf = new Rfc2898DeriveBytes(password ?? "", salt, iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    static string HashPasswordPbkdf2(string password)
    {
        // A fresh 16-byte random salt per call means hashing the same password twice gives
        // different strings.
        byte[] salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(salt);
        byte[] key = DerivePbkdf2(password, salt, Pbkdf2Iterations);
        return Pbkdf2Prefix + Pbkdf2Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(key);
    }

    static bool VerifyPassword(string stored, string account, string password)
    {
        // Splitting on '$' must give exactly four parts: prefix, count, salt and key. Any other
        // count of parts, or an iteration count that does not parse or is not positive, returns
        // false. FixedTimeEquals takes the same time whichever byte differs.
        if (stored.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
        {
            string[] parts = stored.Split('$');
            if (parts.Length != 4 || !int.TryParse(parts[1], out int iterations) || iterations <= 0)
                return false;
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            byte[] actual = DerivePbkdf2(password, salt, iterations);
            return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        // Any other stored value is compared with the legacy digest of the same account and
        // password.
        return stored == HashPassword(account, password);
    }

    /// <summary>
    /// Closes the shared connection. Every method here goes through _db, so none should run after
    /// this.
    /// </summary>
    public void Dispose() => _db.Dispose();
}

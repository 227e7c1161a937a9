using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Persistence;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Server
{
    /// <summary>
    /// The admin control panel's PERSISTENT half: character
    /// sheets, saved stat/skill templates and named map areas. They are
    /// database rows rather than code so an admin can change them without
    /// rebuilding and restarting the shard.
    /// </summary>
    public sealed partial class DevConsoleServer
    {
        /// <summary>
        /// Maps a field to its column in the characters table. "intel" is used for Int. Unknown
        /// fields give null, and callers skip those.
        /// </summary>
        static string ColumnOf(AdminStatField field)
        {
            switch (field)
            {
                case AdminStatField.Str: return "str";
                case AdminStatField.Dex: return "dex";
                case AdminStatField.Int: return "intel";
                case AdminStatField.Hits: return "hits";
                case AdminStatField.Stam: return "stam";
                case AdminStatField.Mana: return "mana";
                default: return null;
            }
        }

        /// <summary>
        /// Template keys for stats reuse the column names, so they can never collide with the
        /// "s"-prefixed skill keys.
        /// </summary>
        static string TemplateKey(AdminStatField field) => ColumnOf(field);

        /// <summary>
        /// Skill keys are "s" plus the enum byte, for example "s25". SendTemplate reverses this by
        /// parsing what follows the "s".
        /// </summary>
        static string TemplateKey(SkillName skill) => "s" + ((byte)skill).ToString();

        void SendCharList(NetworkConnectionToClient conn, bool onlineOnly)
        {
            var rows = new List<AdminCharRow>();

            // Online characters, from the live world so the flag is right.
            var online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names come from the live world, matched case-insensitively, so the flag agrees with
            // OnlineByName.
            foreach (SimMobile m in _sim.Mobiles.Values)
                if (!m.IsNpc && !string.IsNullOrEmpty(m.Name)) online.Add(m.Name);

            if (onlineOnly)
            {
                foreach (string name in online)
                    rows.Add(new AdminCharRow { name = name, online = true });
            }
            else
            {
                UONetworkManager.Repository?.LoadCharacterNames((_, name) =>
                {
                    // A character stored with different capitalisation still shows as online.
                    rows.Add(new AdminCharRow { name = name, online = online.Contains(name) });
                });
            }
            // Rows are sorted the same way for both sources, so the list order does not depend on
            // database or dictionary order.
            rows.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            conn.Send(new AdminCharListMsg { rows = rows.ToArray() });
        }

        /// <summary>One character's sheet: from the live mobile when the
        /// character is online, else from the characters table.</summary>
        void SendCharSheet(NetworkConnectionToClient conn, string name)
        {
            name = (name ?? "").Trim();
            // An online character is read from the live mobile, because the stored row may lag
            // behind play.
            SimMobile online = OnlineByName(name);
            if (online != null)
            {
                conn.Send(SheetOf(online));
                return;
            }

            CharacterSheet sheet = UONetworkManager.Repository?.ReadCharacterSheet(name);
            if (sheet == null)
            {
                conn.Send(new AdminCharDataMsg { found = false, reason = $"No character called '{name}'.", name = name });
                return;
            }
            var stats = new List<AdminStatEdit>
            {
                Stat(AdminStatField.Str, sheet.Str), Stat(AdminStatField.Dex, sheet.Dex),
                Stat(AdminStatField.Int, sheet.Int), Stat(AdminStatField.Hits, sheet.Hits),
                Stat(AdminStatField.Stam, sheet.Stam), Stat(AdminStatField.Mana, sheet.Mana)
            };
            var skills = new List<AdminSkillEdit>();
            foreach (SkillName skill in SkillNames.All)
            {
                skills.Add(new AdminSkillEdit
                {
                    skill = (byte)skill,
                    value = sheet.Skills.TryGetValue(skill, out var saved) ? (float)saved.Value : 0f
                });
            }
            conn.Send(new AdminCharDataMsg
            {
                found = true, name = sheet.Name, online = false,
                stats = stats.ToArray(), skills = skills.ToArray(),
                hitsMax = GameRules.HitsMax(sheet.Str), stamMax = sheet.Dex, manaMax = sheet.Int
            });
        }

        static AdminStatEdit Stat(AdminStatField field, int value)
            => new AdminStatEdit { field = (byte)field, value = value };

        /// <summary>A snapshot of a live mobile's editable sheet. Stats carry
        /// BOTH values: the client shows current and offers the saved one.</summary>
        AdminCharDataMsg SheetOf(SimMobile mob)
        {
            var stats = new List<AdminStatEdit>
            {
                Stat(AdminStatField.Str, mob.BaseStr), Stat(AdminStatField.Dex, mob.BaseDex),
                Stat(AdminStatField.Int, mob.BaseInt), Stat(AdminStatField.Hits, mob.Hits),
                Stat(AdminStatField.Stam, mob.Stam), Stat(AdminStatField.Mana, mob.Mana)
            };
            var skills = new List<AdminSkillEdit>();
            foreach (SkillName name in SkillNames.All)
                skills.Add(new AdminSkillEdit { skill = (byte)name, value = (float)mob.GetSkill(name) });

            // The editor must say when its numbers are NOT what the mobile
            // is walking around with. The live values are only sent when
            // they actually diverge from the base ones; otherwise zero.
            bool differs = mob.Str != mob.BaseStr || mob.Dex != mob.BaseDex || mob.Int != mob.BaseInt;
            return new AdminCharDataMsg
            {
                found = true, name = mob.Name, online = true,
                stats = stats.ToArray(), skills = skills.ToArray(),
                hitsMax = mob.HitsMax, stamMax = mob.StamMax, manaMax = mob.ManaMax,
                liveStr = differs ? mob.Str : 0, liveDex = differs ? mob.Dex : 0,
                liveInt = differs ? mob.Int : 0
            };
        }

        void SendTemplateList(NetworkConnectionToClient conn)
        {
            var names = new List<string>();
            UONetworkManager.Repository?.LoadTemplateNames(names.Add);
            conn.Send(new AdminTemplateListMsg { names = names.ToArray() });
        }

        void SendTemplate(NetworkConnectionToClient conn, string name)
        {
            var stats = new List<AdminStatEdit>();
            var skills = new List<AdminSkillEdit>();
            bool found = UONetworkManager.Repository?.LoadTemplate(name ?? "", (key, value) =>
            {
                // Any key of more than one character that starts with "s" and a number is a skill.
                // Everything else is matched against the stat columns.
                if (key.Length > 1 && key[0] == 's' && int.TryParse(key.Substring(1), out int id))
                    skills.Add(new AdminSkillEdit { skill = (byte)id, value = (float)value });
                else
                    foreach (AdminStatField field in Enum.GetValues(typeof(AdminStatField)))
                        if (ColumnOf(field) == key)
                            stats.Add(Stat(field, (int)Math.Round(value)));
            }) ?? false;
            conn.Send(new AdminCharDataMsg
            {
                found = found, reason = found ? "" : $"No template called '{name}'.", name = name,
                isTemplate = true, stats = stats.ToArray(), skills = skills.ToArray()
            });
        }

        void SendAreaList(NetworkConnectionToClient conn)
        {
            var rows = new List<AdminAreaRow>();
            UONetworkManager.Repository?.LoadAreas((name, at) =>
                rows.Add(new AdminAreaRow { name = name, x = at.X, y = at.Y, z = at.Z }));
            conn.Send(new AdminAreaListMsg { rows = rows.ToArray() });
        }

        void OnAdminSheet(NetworkConnectionToClient conn, AdminSheetMsg msg)
        {
            if (_sim == null) return;
            var op = (AdminOp)msg.op;
            if (!Allowed(conn))
            {
                Reply(conn, op, false, "You do not have permission to use that.");
                return;
            }
            switch (op)
            {
                case AdminOp.CharSave:
                    SaveCharacterEdits(conn, msg);
                    break;

                case AdminOp.TemplateSave:
                {
                    string name = (msg.text ?? "").Trim();
                    if (name.Length == 0) { Reply(conn, op, false, "A template needs a name."); break; }
                    var edits = new List<(string Key, double Value)>();
                    // Unknown stat fields give a null key and are left out of the template.
                    foreach (AdminStatEdit e in msg.stats ?? Array.Empty<AdminStatEdit>())
                    {
                        string key = TemplateKey((AdminStatField)e.field);
                        if (key != null) edits.Add((key, e.value));
                    }
                    foreach (AdminSkillEdit e in msg.skills ?? Array.Empty<AdminSkillEdit>())
                        edits.Add((TemplateKey((SkillName)e.skill), e.value));
                    try { UONetworkManager.Repository?.SaveTemplate(name, edits); }
                    catch (Exception e) { Reply(conn, op, false, $"Could not save '{name}': {e.Message}"); break; }
                    Reply(conn, op, true, $"Saved template '{name}' ({edits.Count} values).");
                    SendTemplateList(conn);
                    break;
                }

                default:
                    Reply(conn, op, false, "Unknown admin request.");
                    break;
            }
        }

        /// <summary>Apply a character sheet to its right place: an online
        /// mobile is walking around NOW (live values, snapshot bars follow),
        /// an offline one lives in the characters table (next login reads
        /// it). The character row is updated in place either way so anything
        /// rendering from the database - the admin's own list, a crash
        /// before the next save - sees the edit.</summary>
        void SaveCharacterEdits(NetworkConnectionToClient conn, AdminSheetMsg msg)
        {
            string name = (msg.text ?? "").Trim();
            AdminStatEdit[] stats = msg.stats ?? Array.Empty<AdminStatEdit>();
            AdminSkillEdit[] skills = msg.skills ?? Array.Empty<AdminSkillEdit>();
            if (stats.Length == 0 && skills.Length == 0)
            { Reply(conn, AdminOp.CharSave, false, "Nothing to save."); return; }

            // If the character is online, the live mobile gets the edit; otherwise the stored row
            // does.
            SimMobile onlineMobile = OnlineByName(name);
            try
            {
                string outcome = onlineMobile != null
                    ? SaveToLiveCharacter(onlineMobile, stats, skills)
                    : SaveToOfflineCharacter(name, stats, skills);
                // A null result means there is no such character, not a failure. Exceptions mean
                // failure.
                if (outcome == null)
                {
                    Reply(conn, AdminOp.CharSave, false, $"No character called '{name}'.");
                    return;
                }
                Debug.Log($"admin: {Who(conn)} edited '{name}': {outcome}");
                Reply(conn, AdminOp.CharSave, true, outcome);
            }
            catch (Exception e)
            {
                Debug.LogError($"admin: edit of '{name}' failed: {e}");
                Reply(conn, AdminOp.CharSave, false, "Save FAILED: " + e.Message);
            }
        }

        /// <summary>Write a sheet onto a live mobile and store its row.
        /// Returns the confirmation line.</summary>
        string SaveToLiveCharacter(SimMobile mob, AdminStatEdit[] stats, AdminSkillEdit[] skills)
        {
            int n = 0, k = 0;
            bool anyBar = false;

            // Stats first, BASE only: the live value carries whatever items
            // and spells add, and assigning the displayed number into the
            // base would make a stat potion permanent while the spell ran.
            foreach (AdminStatEdit e in stats)
            {
                switch ((AdminStatField)e.field)
                {
                    // This keeps the current bonus (live minus base). For example, base 50 with
                    // live 60 set to 70 gives live 80.
                    case AdminStatField.Str: mob.Str = e.value + (mob.Str - mob.BaseStr); n++; break;
                    case AdminStatField.Dex: mob.Dex = e.value + (mob.Dex - mob.BaseDex); n++; break;
                    case AdminStatField.Int: mob.Int = e.value + (mob.Int - mob.BaseInt); n++; break;
                    // The first pass only notes that bars are present. The second pass applies
                    // them once the new maxima exist.
                    default: anyBar = true; break;   // a bar: sheet-only
                }
            }
            // Bars last and capped: STR has just been set, and an HP above
            // the NEW ceiling must not survive into the save.
            foreach (AdminStatEdit e in stats)
            {
                switch ((AdminStatField)e.field)
                {
                    // Clamped to 0..HitsMax after Str has changed.
                    case AdminStatField.Hits: mob.Hits = Mathf.Clamp(e.value, 0, mob.HitsMax); n++; break;
                    case AdminStatField.Stam: mob.Stam = Mathf.Clamp(e.value, 0, mob.StamMax); n++; break;
                    case AdminStatField.Mana: mob.Mana = Mathf.Clamp(e.value, 0, mob.ManaMax); n++; break;
                }
            }
            foreach (AdminSkillEdit e in skills)
            {
                // Skills on an online character are written without clamping, unlike the offline
                // path's 0..100.
                mob.SetSkill((SkillName)e.skill, e.value);
                k++;
            }

            _sim.RaiseStatsChanged(mob);
            // Bar values changed whenever any stat was written, so health observers are refreshed
            // as well.
            if (anyBar || n > 0) _sim.RaiseHealthChanged(mob);

            // One row, this character: the ticker would stamp every mobile.
            UONetworkManager.Repository?.SaveCharacterStats(mob);

            return Describe(n, k) + " on " + mob.Name + " (online).";
        }

        string SaveToOfflineCharacter(string name, AdminStatEdit[] stats, AdminSkillEdit[] skills)
        {
            SqliteWorldRepository repo = UONetworkManager.Repository;
            if (repo == null) return null;
            uint serial = repo.SerialOfCharacter(name);
            // A serial of 0 means there is no such character. It is reported as not found.
            if (serial == 0) return null;

            int n = 0, k = 0;
            foreach (AdminStatEdit e in stats)
            {
                string col = ColumnOf((AdminStatField)e.field);
                // Negative values become 0. Only writes the repository confirms are counted.
                if (col != null && repo.SetCharacterStat(serial, col, Mathf.Max(0, e.value))) n++;
            }
            foreach (AdminSkillEdit e in skills)
            { repo.SetCharacterSkill(serial, (SkillName)e.skill, Math.Clamp(e.value, 0.0, 100.0)); k++; }

            return Describe(n, k) + " on " + name + " (offline).";
        }

        /// <summary>
        /// Builds the count phrase with singular or plural nouns. For example, (1, 2) gives "Saved
        /// 1 value and 2 skills".
        /// </summary>
        static string Describe(int stats, int skills)
        {
            if (stats > 0 && skills > 0)
                return $"Saved {stats} value{(stats == 1 ? "" : "s")} and {skills} skill{(skills == 1 ? "" : "s")}";
            if (skills > 0)
                return $"Saved {skills} skill{(skills == 1 ? "" : "s")}";
            return $"Saved {stats} value{(stats == 1 ? "" : "s")}";
        }
    }
}

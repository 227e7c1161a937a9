using System;
using System.Collections.Generic;
using System.IO;
using UOClone.Shared;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    /// <summary>
    /// Keybindable macro chains. A macro is a user-named,
    /// user-bound sequence of <see cref="MacroStep"/>s. The two original
    /// one-key verbs — "use last item" and "last target" — live on as
    /// <b>built-in macros</b> (ids 0 and 1) so they stay rebindable
    /// exactly like any user macro; there is no second key system.
    /// All-follower commands ride the same chains: built-in macros whose
    /// steps are <c>Say</c> "all guard" and the like.
    /// Persisted as <c>Macros.txt</c> under
    /// <see cref="UISettings.SettingsFilePath"/>; when no file exists yet,
    /// the built-ins start from the player's saved single-key bindings.
    /// </summary>
    public static class Macros
    {
        public const string FileName = "Macros.txt";
        public const int BuiltInUseLast = 0;
        public const int BuiltInLastTarget = 1;

        /// <summary>Ids 1000–1004 = "All &lt;name&gt;" follower-category commands
        /// (kill / guard / follow / stay / patrol).</summary>
        public const int BuiltInAllKill = 1000;

        private static bool _loaded;
        private static readonly List<MacroDef> _all = new List<MacroDef>();

        public static IReadOnlyList<MacroDef> All { get { EnsureLoaded(); return _all; } }

        public static MacroDef Get(int id)
        {
            EnsureLoaded();
            for (int i = 0; i < _all.Count; i++)
                if (_all[i].Id == id) return _all[i];
            return null;
        }

        /// <summary>All macros that have an active chord — the set the
        /// pressed-detector polls each frame.</summary>
        public static List<(int MacroId, SpellChord Chord)> AllBound()
        {
            EnsureLoaded();
            var list = new List<(int, SpellChord)>();
            for (int i = 0; i < _all.Count; i++)
                if (_all[i].Chord.IsBound) list.Add((_all[i].Id, _all[i].Chord));
            return list;
        }

        public static string LabelOf(int id) => Get(id)?.Name ?? $"macro {id}";

        /// <summary>Starter binding for a built-in macro.</summary>
        public static SpellChord DefaultChordOf(int id)
        {
            switch (id)
            {
                case BuiltInUseLast: return new SpellChord(Key.Q, false, false, false);
                case BuiltInLastTarget: return new SpellChord(Key.E, false, false, false);
                default: return default;
            }
        }

        public static string DisplayChord(int id)
        {
            var d = Get(id);
            return d != null && d.Chord.IsBound ? d.Chord.ToString() : "(unbound)";
        }

        /// <summary>Assign (or clear, with an inactive chord) a macro's key.
        /// A chord already held by another macro is taken over — its old
        /// owner shows "(unbound)".</summary>
        public static void SetChord(int id, SpellChord chord)
        {
            EnsureLoaded();
            var target = Get(id);
            if (target == null) return;
            if (chord.IsBound)
                for (int i = 0; i < _all.Count; i++)
                    if (_all[i].Id != id && _all[i].Chord.Equals(chord)) _all[i].Chord = default;
            target.Chord = chord;
            Save();
        }

        public static void ClearChord(int id) => SetChord(id, default);

        /// <summary>Create a new macro (fresh id) or overwrite an existing
        /// user macro's name + steps. Built-ins keep their fixed identity.</summary>
        public static MacroDef SaveMacro(int id, string name, List<MacroStep> steps)
        {
            EnsureLoaded();
            // '|' is the field separator in the file, so it is replaced before storing the name; a
            // null name becomes empty.
            name = (name ?? "").Replace('|', '/').Trim();
            var target = Get(id);
            if (target == null)
            {
                // Fresh ids start at 2 and go one past the highest in use; with the follower
                // built-ins at 1000–1004 present, the first new user macro gets 1005.
                int next = 2;
                foreach (var m in _all) next = Math.Max(next, m.Id + 1);
                target = new MacroDef { Id = next };
                _all.Add(target);
            }
            // A built-in id passed here is still saved and returned, but its name and steps stay
            // fixed.
            if (!target.BuiltIn)
            {
                target.Name = name;
                target.Steps = new List<MacroStep>(steps);
            }
            Save();
            return target;
        }

        /// <summary>Remove a user macro; built-ins are protected.</summary>
        public static bool Delete(int id)
        {
            EnsureLoaded();
            var target = Get(id);
            if (target == null || target.BuiltIn) return false;
            _all.Remove(target);
            Save();
            return true;
        }

        /// <summary>First macro (list order) whose chord is pressed this
        /// frame with an exact modifier match.</summary>
        public static bool TryGetPressed(out MacroDef macro)
        {
            macro = null;
            var kb = Keyboard.current;
            // No keyboard present means nothing counts as pressed; loading is deferred until one
            // exists.
            if (kb == null) return false;
            EnsureLoaded();
            bool shift = kb.shiftKey.isPressed, ctrl = kb.ctrlKey.isPressed, alt = kb.altKey.isPressed;
            for (int i = 0; i < _all.Count; i++)
            {
                var c = _all[i].Chord;
                // Modifiers must match exactly: Ctrl+Q does not fire a macro bound to plain Q.
                // When two entries share a chord, the one earlier in the list wins.
                if (c.IsBound && c.Shift == shift && c.Ctrl == ctrl && c.Alt == alt &&
                    kb[c.Key].wasPressedThisFrame) { macro = _all[i]; return true; }
            }
            return false;
        }

        // ---- persistence ----

        private static string SettingsPath => UISettings.SettingsFilePath(FileName);

        private static string ChordText(SpellChord c) => $"{c.Key},{c.Shift},{c.Ctrl},{c.Alt}";

        private static bool TryChord(string text, out SpellChord chord)
        {
            chord = default;
            var a = text.Split(',');
            // Expects exactly four comma-separated parts, key name then Shift, Ctrl and Alt
            // booleans, matching ChordText. Any bad part rejects the whole chord.
            if (a.Length != 4 || !Enum.TryParse(a[0], out Key key)
                || !bool.TryParse(a[1], out bool sh) || !bool.TryParse(a[2], out bool ct)
                || !bool.TryParse(a[3], out bool al)) return false;
            chord = new SpellChord(key, sh, ct, al);
            return true;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before loading so Get and SaveMacro, which call EnsureLoaded themselves, do not
            // recurse back into this method.
            _loaded = true;
            // Built-ins (ids 0/1): the classic one-key verbs, now ordinary
            // records. Without a saved file they start from the player's
            // single-key bindings; an existing Macros.txt overrides their key.
            _all.Add(new MacroDef { Id = BuiltInUseLast, Name = "Use last item", BuiltIn = true,
                Chord = new SpellChord(Key.Q, false, false, false) });
            _all[0].Steps.Add(new MacroStep(MacroStepKind.UseLastItem, default(SkillName), ""));
            _all.Add(new MacroDef { Id = BuiltInLastTarget, Name = "Last target", BuiltIn = true,
                Chord = new SpellChord(Key.E, false, false, false) });
            _all[1].Steps.Add(new MacroStep(MacroStepKind.LastTarget, default(SkillName), ""));
            // "All <name>" follower-category commands ride `Say` steps.
            var allCategories = new[] { "kill", "guard", "follow", "stay", "patrol" };
            for (int a = 0; a < allCategories.Length; a++)
            {
                var cat = allCategories[a];
                // Ids 1000 + index follow the order of allCategories, so 1000 is "All kill" and
                // 1004 is "All patrol"; reordering the array renumbers saved bindings. These start
                // unbound because DefaultChordOf only covers ids 0 and 1.
                _all.Add(new MacroDef { Id = BuiltInAllKill + a, Name = "All " + cat, BuiltIn = true });
                _all[_all.Count - 1].Steps.Add(new MacroStep(MacroStepKind.Say, default(SkillName), "all " + cat));
            }
            try
            {
                var path = SettingsPath;
                if (!File.Exists(path))
                {
                    // Seed the fresh built-ins from the player's legacy
                    // single-key bindings so a custom keybinding survives
                    // the migration.
                    var legacyUse = KeyBindings.Get(GameAction.UseLast);
                    var legacyTarget = KeyBindings.Get(GameAction.LastTarget);
                    // Key.None means the player had no legacy binding, so the built-in keeps its
                    // Q/E default.
                    if (legacyUse != Key.None) Get(BuiltInUseLast).Chord = new SpellChord(legacyUse, false, false, false);
                    if (legacyTarget != Key.None) Get(BuiltInLastTarget).Chord = new SpellChord(legacyTarget, false, false, false);
                    // Returns without saving, so the file is first written by the next SetChord,
                    // SaveMacro or Delete call.
                    return;
                }
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Split into at most 4 fields so a name containing '|' survives intact in
                    // f[3]; SaveMacro also swaps '|' for '/' when writing. A line with fewer than
                    // four fields is skipped.
                    var f = line.Split('|', 4);
                    if (f.Length != 4) continue;
                    if (!int.TryParse(f[0], out int id) || !TryChord(f[1], out var chord)) continue;
                    var existing = Get(id);
                    if (existing != null)
                    {
                        // Only the chord is read for a built-in; its name and steps always come
                        // from the code above, so a file cannot rewrite them. Duplicate ids in the
                        // file resolve to the first user record, since later lines find it via Get
                        // and are skipped.
                        if (existing.BuiltIn) existing.Chord = chord; // built-ins persist only their key
                        continue;
                    }
                    var steps = new List<MacroStep>();
                    foreach (var p in f[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
                        if (MacroStep.TryParse(p.Trim(), out var s)) steps.Add(s);
                    // A user macro whose steps all fail to parse is dropped rather than loaded as
                    // an empty chain.
                    if (steps.Count != 0) _all.Add(new MacroDef { Id = id, Name = f[3], Chord = chord, Steps = steps });
                }
            }
            catch (Exception e) { Debug.LogWarning($"Macros: could not read {FileName} ({e.Message}); using defaults"); }
        }

        private static void Save()
        {
            try
            {
                var path = SettingsPath;
                // Creates the settings folder on first save. File write errors are logged and
                // swallowed, so memory and disk can diverge.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string> { "# UO-Clone macros. id|key|steps|name; built-ins (0,1) store only their key." };
                foreach (var m in _all)
                    lines.Add($"{m.Id}|{ChordText(m.Chord)}|{string.Join(";", Serialize(m))}|{m.Name}");
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { Debug.LogWarning($"Macros: could not save {FileName} ({e.Message})"); }
        }

        private static IEnumerable<string> Serialize(MacroDef m)
        {
            foreach (var s in m.Steps) yield return s.Serialize();
        }
    }
}

/*
 * Keeps an in-memory table from spell to keyboard chord (a key plus shift, ctrl and alt flags),
 * read lazily from a text settings file on first use and rewritten in full after each change. Set
 * and Clear edit single entries, and Set takes a bound chord away from any other spell holding it.
 * AssignDefaults gives digit-row chords to a fixed list of spells when they are unbound and the
 * chord is free. TryGetPressed matches this frame's keyboard against the table, while TryReadChord
 * captures a new chord for the binding UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Shared;

namespace UOClone.Client
{
    // Binds keyboard chords to spellbook casts.
    public static class SpellHotkeys
    {
        public const string FileName = "SpellHotkeys.txt";

        /// <summary>
        /// Entries can hold the default, unbound chord after Clear or after Set takes a chord away,
        /// so AllBound and Save skip those entries.
        /// </summary>
        static readonly Dictionary<SpellId, SpellChord> Bound = new Dictionary<SpellId, SpellChord>();
        static readonly Key[] DigitRow =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
            Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0
        };
        static readonly SpellId[] DefaultBound =
        {
            SpellId.GreaterHeal, SpellId.ReactiveArmor, SpellId.Fireball, SpellId.Harm, SpellId.Mark
        };
        /// <summary>
        /// Set before the file is read, so a failed or partial read is never retried and the table
        /// keeps whatever was parsed.
        /// </summary>
        static bool _loaded;

        // Bound chord for a spell (unbound if none).
        public static SpellChord Get(SpellId spell)
        {
            EnsureLoaded();
            return Bound.TryGetValue(spell, out SpellChord chord) ? chord : default;
        }

        // Every bound entry, for listing.
        public static List<(SpellId Spell, SpellChord Chord)> AllBound()
        {
            EnsureLoaded();
            var list = new List<(SpellId, SpellChord)>();
            foreach (var kv in Bound)
            {
                if (kv.Value.IsBound) list.Add((kv.Key, kv.Value));
            }
            return list;
        }

        // Bind (a new) chord, taking it away from whoever held it.
        public static void Set(SpellId spell, SpellChord chord)
        {
            EnsureLoaded();
            if (chord.IsBound)
            {
                // Iterates over a copy because writing to Bound while enumerating it directly
                // would throw.
                foreach (var kv in new List<KeyValuePair<SpellId, SpellChord>>(Bound))
                {
                    if (kv.Value.Equals(chord) && kv.Key != spell)
                    {
                        // The other spell keeps its key in the table but with an unbound chord, so
                        // it is left out of the next save.
                        Bound[kv.Key] = default;
                    }
                }
            }
            Bound[spell] = chord;
            Save();
        }

        // Removes a spell's binding entirely.
        public static void Clear(SpellId spell)
        {
            EnsureLoaded();
            Bound[spell] = default;
            Save();
        }

        // Preset: gives the favourite spells a binding so the feature is
        // discoverable. Skips spells that already have one and chords someone
        // else already holds.
        public static void AssignDefaults(IReadOnlyList<SpellId> spells)
        {
            EnsureLoaded();
            bool any = false;
            for (int i = 0; i < DefaultBound.Length; i++)
            {
                SpellId spell = DefaultBound[i];
                if (!ListHas(spells, spell)) continue;
                // A spell the user has already bound keeps its binding, even if it differs from
                // the preset.
                if (Bound.TryGetValue(spell, out SpellChord held) && held.IsBound) continue;
                SpellChord chord = DefaultFor(i);
                // HotkeyRegistry.Conflicts checks the chord against other bindings, so a preset
                // never overwrites a chord that is already in use.
                if (!chord.IsBound || HotkeyRegistry.Conflicts(spell, chord).Count > 0) continue;
                Bound[spell] = chord;
                any = true;
            }
            if (any) Save();
        }

        static bool ListHas(IReadOnlyList<SpellId> list, SpellId id)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == id) return true;
            }
            return false;
        }

        /// <summary>
        /// The index picks a digit key and a modifier row: 0 to 9 give plain 1 to 0, 10 to 19 add
        /// shift, 20 to 29 ctrl and 30 to 39 alt, and anything higher is unbound. For example,
        /// index 2 gives row 0 and Digit3, so Fireball gets plain 3.
        /// </summary>
        static SpellChord DefaultFor(int index)
        {
            int row = index / DigitRow.Length;
            Key key = DigitRow[index % DigitRow.Length];
            switch (row)
            {
                case 0: return new SpellChord(key, false, false, false);
                case 1: return new SpellChord(key, true, false, false);
                case 2: return new SpellChord(key, false, true, false);
                case 3: return new SpellChord(key, false, false, true);
                default: return default;
            }
        }

        // Finds a known spell whose chord was pressed this frame.
        public static bool TryGetPressed(IReadOnlyList<SpellId> known, out SpellId spell)
        {
            spell = default;
            var keyboard = Keyboard.current;
            if (keyboard == null) return false;
            EnsureLoaded();
            bool shift = keyboard.shiftKey.isPressed;
            bool ctrl = keyboard.ctrlKey.isPressed;
            bool alt = keyboard.altKey.isPressed;
            for (int i = 0; i < known.Count; i++)
            {
                // Get calls EnsureLoaded again, but after the first load that call does nothing.
                SpellChord chord = Get(known[i]);
                // All three modifiers must match exactly, so Shift+1 does not fire a spell bound
                // to plain 1. The first matching spell in list order wins.
                if (!chord.IsBound || chord.Shift != shift || chord.Ctrl != ctrl || chord.Alt != alt) continue;
                if (!keyboard[chord.Key].wasPressedThisFrame) continue;
                spell = known[i];
                return true;
            }
            return false;
        }

        // Reads the chord currently being pressed (for the binding assigner). False
        // while a modifier alone is held.
        public static bool TryReadChord(out SpellChord chord)
        {
            chord = default;
            var keyboard = Keyboard.current;
            if (keyboard == null) return false;
            // The first non-modifier key in allKeys order that went down this frame becomes the
            // chord.
            foreach (var control in keyboard.allKeys)
            {
                if (!control.wasPressedThisFrame) continue;
                Key key = control.keyCode;
                // Both left and right variants and the meta keys are skipped, so holding a
                // modifier alone yields nothing. Meta is never recorded in the chord.
                if (key == Key.LeftShift || key == Key.RightShift || key == Key.LeftCtrl || key == Key.RightCtrl ||
                    key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftMeta || key == Key.RightMeta)
                {
                    continue;
                }
                chord = new SpellChord(key, keyboard.shiftKey.isPressed, keyboard.ctrlKey.isPressed, keyboard.altKey.isPressed);
                return true;
            }
            return false;
        }

        static string SettingsPath => UISettings.SettingsFilePath(FileName);

        static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                string path = SettingsPath;
                // With no file, the table stays empty until something is set.
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    // The name before '=' must be non-empty and parse as a SpellId. Lines that
                    // fail either check are dropped silently, and a later line for the same spell
                    // overwrites an earlier one.
                    if (eq > 0 &&
                        Enum.TryParse(line.Substring(0, eq).Trim(), out SpellId spell) &&
                        SpellChord.TryParse(line.Substring(eq + 1).Trim(), out SpellChord chord))
                    {
                        Bound[spell] = chord;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("SpellHotkeys: could not read bindings (" + e.Message + "); using defaults");
            }
        }

        static void Save()
        {
            try
            {
                string path = SettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string> { "# UO-Clone spell hotkeys." };
                foreach (var kv in Bound)
                {
                    // Lines are written as "Name = chord", which EnsureLoaded reads back by
                    // splitting at the first '=' and trimming both sides.
                    if (kv.Value.IsBound) lines.Add(kv.Key + " = " + kv.Value.Serialize());
                }
                // The whole file is replaced each time, so it lists only the bindings held in
                // memory at that moment.
                File.WriteAllLines(path, lines);
            }
            catch (Exception e)
            {
                // A failed save is only logged, and the in-memory change stays in effect for this
                // session.
                Debug.LogWarning("SpellHotkeys: could not save bindings (" + e.Message + ")");
            }
        }
    }
}

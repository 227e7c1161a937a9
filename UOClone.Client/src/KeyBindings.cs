/*
 * Maps each GameAction to one keyboard key, kept in a static in-memory table that is shared by
 * every caller. The Actions array is the single source for defaults, labels, the bindings window
 * order and the order of lines in the saved file. Every read goes through EnsureLoaded, which
 * fills the table with defaults and then overlays "Action = Key" lines from the settings file.
 * Set, Clear and ResetToDefaults change the table and then rewrite the whole file through Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    /// <summary>
    /// Rebindable keyboard shortcuts for the client's own actions.
    ///
    /// Bindings live in KeyBindings.txt (deleting the file restores every
    /// default). Actions with no binding are unreachable from the keyboard.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>
        /// Resolved to a full path through UISettings.SettingsFilePath, in SettingsPath below.
        /// </summary>
        public const string FileName = "KeyBindings.txt";

        // Ordered for the bindings window.
        public static readonly (GameAction Action, Key DefaultKey, string Label)[] Actions =
        {
            (GameAction.MoveUp,          Key.W,          "Move up (north-west)"),
            (GameAction.MoveRight,       Key.D,          "Move right (north-east)"),
            (GameAction.MoveDown,        Key.S,          "Move down (south-east)"),
            (GameAction.MoveLeft,        Key.A,          "Move left (south-west)"),
            (GameAction.ToggleWarMode,   Key.Tab,        "War / peace"),
            (GameAction.ClearTarget,     Key.Escape,     "Clear attack target"),
            (GameAction.ToggleBackpack,  Key.B,          "Open backpack"),
            (GameAction.TogglePaperdoll, Key.P,          "Open paperdoll"),
            (GameAction.ToggleSpellbook, Key.C,          "Open spellbook"),
            (GameAction.Resurrect,       Key.R,          "Resurrect (while dead)"),
            (GameAction.ToggleHelp,      Key.F1,         "Help window"),
            (GameAction.ToggleOptions,   Key.F2,         "Options window"),
            (GameAction.ToggleKeyBindings,Key.F3,        "Key bindings window"),
            (GameAction.ToggleMinimap,      Key.M,       "Minimap"),
            (GameAction.ToggleAdminPanel,   Key.F9,      "Admin panel"),
            (GameAction.NearbyHostileBars,  Key.Space,   "Nearby hostile bars (Shift: close all)"),
            (GameAction.ToggleBarAnchors,   Key.H,       "Toggle health bar anchors"),
            (GameAction.SplitStackModifier, Key.LeftShift, "Split stack (hold while dragging)"),
            (GameAction.ZoomModifier,       Key.LeftCtrl,  "Zoom camera (hold + mouse wheel)"),
            (GameAction.WalkModifier,       Key.None,      "Walk instead of run (hold)"),
            (GameAction.ShowItemNames,      Key.LeftAlt,   "Show item names (hold)"),
        };

        // Modifiers are read as held; rebinding one modifier onto another's
        // key does not unbind the other.
        public static bool IsModifier(GameAction action) =>
            action == GameAction.SplitStackModifier
            || action == GameAction.ZoomModifier
            || action == GameAction.WalkModifier
            || action == GameAction.ShowItemNames;

        // Staff-only actions, hidden from players' lists.
        public static bool IsStaffOnly(GameAction action) =>
            action == GameAction.ToggleAdminPanel;

        // Actions to show: everything for staff accounts, the player subset
        // otherwise.
        private static (GameAction, Key, string)[] _playerActions;

        // Public so other panels can show the same player subset the
        // bindings window lists.
        public static (GameAction Action, Key DefaultKey, string Label)[] VisibleActions(bool staff)
        {
            // Staff callers receive the Actions array itself, not a copy.
            if (staff) return Actions;
            // The player subset is built on the first non-staff call and reused on later calls; it
            // keeps the order of Actions.
            if (_playerActions == null)
            {
                var list = new List<(GameAction, Key, string)>();
                foreach (var a in Actions)
                    if (!IsStaffOnly(a.Action)) list.Add(a);
                _playerActions = list.ToArray();
            }
            return _playerActions;
        }

        /// <summary>
        /// Current key per action, where Key.None means unbound; _loaded records that defaults and
        /// the file have been applied once.
        /// </summary>
        static readonly Dictionary<GameAction, Key> Bound = new Dictionary<GameAction, Key>();
        static bool _loaded;

        public static Key Get(GameAction action)
        {
            EnsureLoaded();
            // Every action listed in Actions is seeded on load, so a missing entry only happens
            // for an action absent from that list.
            return Bound.TryGetValue(action, out var k) ? k : Key.None;
        }

        public static void Set(GameAction action, Key key)
        {
            EnsureLoaded();
            // Iterates a copy because writing to Bound while enumerating it would throw. Any other
            // action on the same key is unbound unless both are modifiers. For example,
            // Set(ToggleBackpack, Key.P) leaves TogglePaperdoll unbound, but Set(WalkModifier,
            // Key.LeftCtrl) keeps ZoomModifier on LeftCtrl.
            foreach (var kv in new List<KeyValuePair<GameAction, Key>>(Bound))
                if (kv.Value == key && kv.Key != action
                    && !(IsModifier(action) && IsModifier(kv.Key)))
                    Bound[kv.Key] = Key.None;
            Bound[action] = key;
            // Each change rewrites the whole file immediately.
            Save();
        }

        /// <summary>The shipped default key for an action, regardless of
        /// current bindings.</summary>
        public static Key DefaultOf(GameAction action)
        {
            foreach (var def in Actions)
                if (def.Action == action) return def.DefaultKey;
            return Key.None;
        }

        /// <summary>The bindings window's label for an action; falls back to
        /// the enum name.</summary>
        public static string LabelOf(GameAction action)
        {
            foreach (var def in Actions)
                if (def.Action == action) return def.Label;
            return action.ToString();
        }

        public static void Clear(GameAction action)
        {
            EnsureLoaded();
            // Stores an explicit None rather than removing the entry. Save then writes "Action =
            // None", so the action stays unbound after a reload instead of reverting to its
            // default.
            Bound[action] = Key.None;
            Save();
        }

        public static void ResetToDefaults()
        {
            // Skips reading the file. Setting _loaded stops a later EnsureLoaded from overlaying
            // the old file's lines before Save replaces them.
            Bound.Clear();
            foreach (var def in Actions) Bound[def.Action] = def.DefaultKey;
            _loaded = true;
            Save();
        }

        public static bool IsPressed(GameAction action)
        {
            var key = Get(action);
            // Reports false for unbound actions and when no keyboard device is present.
            return key != Key.None && Keyboard.current != null
                && Keyboard.current[key].isPressed;
        }

        public static bool WasPressedThisFrame(GameAction action)
        {
            var key = Get(action);
            return key != Key.None && Keyboard.current != null
                && Keyboard.current[key].wasPressedThisFrame;
        }

        public static string Display(GameAction action)
        {
            var key = Get(action);
            return key == Key.None ? "(unbound)" : KeyName(key);
        }

        public static string KeyName(Key key)
        {
            // Digit keys show as bare numerals; any other key shows its enum name, such as
            // "LeftShift".
            switch (key)
            {
                case Key.Digit1: return "1";
                case Key.Digit2: return "2";
                case Key.Digit3: return "3";
                case Key.Digit4: return "4";
                case Key.Digit5: return "5";
                case Key.Digit6: return "6";
                case Key.Digit7: return "7";
                case Key.Digit8: return "8";
                case Key.Digit9: return "9";
                case Key.Digit0: return "0";
                default: return key.ToString();
            }
        }

        static string SettingsPath => UISettings.SettingsFilePath(FileName);

        static void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked loaded before reading, so a failed read is never retried. Defaults are seeded
            // first, which means missing or unparseable lines keep their defaults. If an exception
            // occurs, lines parsed before it still apply.
            _loaded = true;
            foreach (var def in Actions) Bound[def.Action] = def.DefaultKey;
            try
            {
                var path = SettingsPath;
                if (!File.Exists(path)) return;
                bool hasShowItemNamesLine = false, hasHelpKey = false;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    // A line is skipped if it is blank, starts with '#', has no '=', or has an
                    // empty name before the '='. A later line for the same action overrides an
                    // earlier one.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    // Both sides must parse as enum values; otherwise the line is ignored.
                    if (Enum.TryParse<GameAction>(line.Substring(0, eq).Trim(), out var action)
                        && Enum.TryParse<Key>(line.Substring(eq + 1).Trim(), out var key))
                    {
                        Bound[action] = key;
                        if (action == GameAction.ShowItemNames) hasShowItemNamesLine = true;
                        if (action == GameAction.ToggleHelp) hasHelpKey = true;
                    }
                }
                // One-time migrations for files written before a default
                // moved. Each changes ONLY the exact old default.
                if (!hasShowItemNamesLine && Bound[GameAction.WalkModifier] == Key.LeftAlt)
                    Bound[GameAction.WalkModifier] = Key.None;
                // For example, a file with "ToggleKeyBindings = F1" and no ToggleHelp line ends up
                // with F3 in memory. The file itself keeps F1 until the next Save.
                if (!hasHelpKey && Bound[GameAction.ToggleKeyBindings] == Key.F1)
                    Bound[GameAction.ToggleKeyBindings] = Key.F3;
            }
            catch (Exception e) { Debug.LogWarning($"KeyBindings: could not read bindings ({e.Message}); using defaults"); }
        }

        static void Save()
        {
            try
            {
                var path = SettingsPath;
                // Makes sure the parent folder exists before the file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Lines follow the order of Actions and include unbound actions as "None".
                // Bindings for actions missing from Actions are not written.
                var lines = new List<string> { "# UO-Clone key bindings. Delete a line to restore its default." };
                foreach (var def in Actions)
                    lines.Add($"{def.Action} = {(Bound.TryGetValue(def.Action, out var k) ? k : Key.None)}");
                // Replaces the previous file contents. A failure is only logged, and the in-memory
                // bindings remain in effect for this session.
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { Debug.LogWarning($"KeyBindings: could not save bindings ({e.Message})"); }
        }
    }
}

using System;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    /// <summary>
    /// Every surface that can hold the keyboard, asked in one place. A new surface is a line
    /// in the table below, no longer a clause in every gate (which is how a genuine typing
    /// surface is missed). What is asked of each:
    ///   KeysBlocked: the surface wants keystrokes (a field, a rebind).
    ///   MovementBlocked: keystrokes as *motion* are unwanted too; most surfaces say it.
    /// </summary>
    public static class KeyboardGate
    {
        /// <summary>
        /// Name is only used to match KeysBlocked's except argument, so it must be unique within
        /// the table.
        /// </summary>
        readonly struct Entry
        {
            public readonly string Name;
            public readonly Func<bool> Capturing;
            public readonly bool BlocksMovement;
            public Entry(string name, Func<bool> capturing, bool blocksMovement)
            {
                Name = name;
                Capturing = capturing;
                BlocksMovement = blocksMovement;
            }
        }

        /// <summary>
        /// Order only sets which callback is asked first; any one true entry gives the same answer.
        /// </summary>
        static readonly Entry[] Entries =
        {
            new Entry("login", () => LoginUI.Capturing, blocksMovement: true),                  // text field
            new Entry("create", () => CharacterCreationUI.Capturing, blocksMovement: true),     // character name field
            new Entry("keybinds", () => KeyBindingsWindow.Capturing, blocksMovement: true),      // rebinding a key
            new Entry("macrobuilder", () => MacroBuilderWindow.Capturing, blocksMovement: true), // capturing a key for a macro step
            new Entry("playermenu", () => PlayerMenu.Capturing, blocksMovement: true),           // money / digit prompt
            new Entry("spellbook", () => SpellbookWindow.Capturing, blocksMovement: true),       // filter field
            new Entry("chat", () => ChatWindow.Capturing, blocksMovement: true),                 // typed chat, plain and - above all - "!" commands
            new Entry("console", () => DevConsole.Capturing, blocksMovement: true),             // typed commands
            new Entry("shop", () => ShopWindow.Capturing, blocksMovement: true),                 // buy-back quantity field
            new Entry("skills", () => SkillsWindow.Capturing, blocksMovement: true),             // value editor
            new Entry("adminwindow", () => AdminWindow.Capturing, blocksMovement: true),         // Staff admin window's typed fields
            new Entry("adminpanel", () => AdminPanel.Capturing, blocksMovement: true),           // account-creation fields
            new Entry("craft", () => CraftWindow.Capturing, blocksMovement: true),               // typed input
            new Entry("split", () => ContainerWindows.SplitCapturing, blocksMovement: false),    // split amount; movement stays free
            new Entry("confirm", () => CriminalConfirm.Capturing, blocksMovement: false),        // Enter/Escape answer; movement stays free
            new Entry("rebind", () => HotkeyConflictPrompt.Capturing, blocksMovement: true),     // a rebind conflict prompt is open
        };

        /// <summary>True while any surface wants keystrokes. `except` names one surface the
        /// caller already checked itself (its Escape/Enter handling reads better inline than
        /// through a name), so the gate never asks it twice.</summary>
        public static bool KeysBlocked(string except = null)
        {
            // Short-circuits on the first surface that is capturing; the callbacks after it are
            // not run.
            foreach (var e in Entries)
                if (e.Name != except && e.Capturing()) return true;
            return false;
        }

        /// <summary>True while keystrokes must not be read as movement.</summary>
        public static bool MovementBlocked()
        {
            // except is not taken here: movement blocking always asks every surface.
            foreach (var e in Entries)
                if (e.BlocksMovement && e.Capturing()) return true;
            return false;
        }
    }
}

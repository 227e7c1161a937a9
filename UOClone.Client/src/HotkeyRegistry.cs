using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// One place that knows every chord any system is currently using: key actions, spell
    /// chords and macro chords. Each rebind asks `Conflicts` what the new binding would take
    /// from whoever holds it, and each clash comes with the way to resolve it (unbinding the
    /// other owner). `HotkeyConflicts` decides which claims collide.
    /// </summary>
    public static class HotkeyRegistry
    {
        const int KindAction = 0;
        const int KindSpell = 1;
        const int KindMacro = 2;

        /// <summary>One rival for a chord being bound, with what keeping it would cost.</summary>
        public readonly struct Conflict
        {
            /// <summary>The owner, as a player would name it.</summary>
            public readonly string Label;
            /// <summary>Removes this owner's binding, which is how the clash is resolved.</summary>
            public readonly System.Action Unbind;

            public Conflict(string label, System.Action unbind) { Label = label; Unbind = unbind; }
        }

        /// <summary>An action's key as a claim.</summary>
        static KeyClaim ActionClaim(GameAction action, Key key)
            => new KeyClaim(KindAction, (int)action, (int)key, 0, true, KeyBindings.IsModifier(action));

        /// <summary>
        /// Spell and macro claims pack modifiers as bits: Shift 1, Ctrl 2, Alt 4, so Ctrl+Alt gives
        /// 6. Action claims always carry modifier bits 0.
        /// </summary>
        static KeyClaim SpellClaim(SpellId spell, SpellChord chord)
            => new KeyClaim(KindSpell, (int)spell, (int)chord.Key,
                (chord.Shift ? 1 : 0) | (chord.Ctrl ? 2 : 0) | (chord.Alt ? 4 : 0),
                false, false);

        /// <summary>
        /// Macro claims use the same bit layout as spell claims, so a macro chord and a spell chord
        /// on the same keys compare equal.
        /// </summary>
        static KeyClaim MacroClaim(int macroId, SpellChord chord)
            => new KeyClaim(KindMacro, macroId, (int)chord.Key,
                (chord.Shift ? 1 : 0) | (chord.Ctrl ? 2 : 0) | (chord.Alt ? 4 : 0),
                false, false);

        /// <summary>Every chord any system is using right now.</summary>
        static List<KeyClaim> AllClaims()
        {
            // This is rebuilt on every call, so a clash check always sees the bindings as they
            // stand right now.
            var claims = new List<KeyClaim>();
            var actions = KeyBindings.Actions;
            for (int i = 0; i < actions.Length; i++)
            {
                var action = actions[i].Action;
                // A cleared action holds no key.
                var key = KeyBindings.Get(action);
                // Key.None is skipped, so every action claim holds a real key.
                if (key == Key.None) continue;
                claims.Add(ActionClaim(action, key));
            }
            // Spell chords come after action keys and macro chords after both, so the list runs
            // actions, then spells, then macros.
            foreach (var banked in SpellHotkeys.AllBound())
                claims.Add(SpellClaim(banked.Spell, banked.Chord));
            foreach (var bound in Macros.AllBound())
                claims.Add(MacroClaim(bound.MacroId, bound.Chord));
            return claims;
        }

        /// <summary>
        /// Any claim that is neither an action nor a macro is treated as a spell. A new owner kind
        /// needs its own branch here.
        /// </summary>
        static Conflict Describe(in KeyClaim claim)
        {
            if (claim.OwnerKind == KindAction)
            {
                var action = (GameAction)claim.OwnerId;
                // The unbind delegate captures the action, so it clears that owner even if it runs
                // later.
                return new Conflict(KeyBindings.LabelOf(action), () => KeyBindings.Clear(action));
            }
            if (claim.OwnerKind == KindMacro)
            {
                var macroId = claim.OwnerId;
                return new Conflict(Macros.LabelOf(macroId), () => Macros.ClearChord(macroId));
            }
            // The owner id is cut to a byte before the cast, which matches how SpellId values are
            // stored as ints in claims.
            var spell = (SpellId)(byte)claim.OwnerId;
            // A spell missing from SpellTable is labelled with its enum name, so the warning never
            // has a blank label.
            return new Conflict(SpellTable.TryGet(spell, out var info) ? info.Name : spell.ToString(),
                () => SpellHotkeys.Clear(spell));
        }

        static List<Conflict> DescribeAll(in KeyClaim asking)
        {
            var conflicts = new List<Conflict>();
            // Which claims count as colliding, including whether the asking owner matches itself,
            // is decided by HotkeyConflicts and not here.
            foreach (var owner in HotkeyConflicts.Conflicts(asking, AllClaims()))
                conflicts.Add(Describe(owner));
            return conflicts;
        }

        /// <summary>What binding `action` to `key` would be stealing, empty when nothing
        /// holds it. A cleared binding is not asked about: nothing owns it.</summary>
        public static List<Conflict> Conflicts(GameAction action, Key key)
            => key == Key.None ? new List<Conflict>() : DescribeAll(ActionClaim(action, key));

        /// <summary>What giving `chord` to `spell` would take from whoever owns it.</summary>
        public static List<Conflict> Conflicts(SpellId spell, SpellChord chord)
            => chord.IsBound ? DescribeAll(SpellClaim(spell, chord)) : new List<Conflict>();

        /// <summary>What giving `chord` to macro `macroId` would take.</summary>
        public static List<Conflict> Conflicts(int macroId, SpellChord chord)
            => chord.IsBound ? DescribeAll(MacroClaim(macroId, chord)) : new List<Conflict>();

        /// <summary>The owners named for the warning line: `"A"`, `"A" and "B"`, or
        /// `"A", "B" and "C"`.</summary>
        public static string Names(List<Conflict> conflicts)
        {
            // With one owner there is no separator. With zero owners the loop adds nothing and the
            // result is an empty string.
            if (conflicts.Count == 1) return $"\"{conflicts[0].Label}\"";
            var sb = new StringBuilder();
            for (int i = 0; i < conflicts.Count; i++)
            {
                // The last owner is joined with " and " and earlier ones with ", ". Three owners
                // give "A", "B" and "C".
                if (i > 0) sb.Append(i == conflicts.Count - 1 ? " and " : ", ");
                sb.Append('"').Append(conflicts[i].Label).Append('"');
            }
            return sb.ToString();
        }

        /// <summary>
        /// For an unbound action: the names of whoever holds its default key, or null when
        /// the action is bound or its default is free.
        /// </summary>
        public static string DefaultHeldBy(GameAction action)
        {
            // An action that is already bound never reports its default as held, even if that key
            // is taken.
            if (KeyBindings.Get(action) != Key.None) return null;
            var conflicts = Conflicts(action, KeyBindings.DefaultOf(action));
            return conflicts.Count == 0 ? null : Names(conflicts);
        }

        /// <summary>
        /// Restores the action's default key unless that key is held by something else.
        /// Returns null on success, or the names to put in the message.
        /// </summary>
        public static string TryResetToDefault(GameAction action)
        {
            var key = KeyBindings.DefaultOf(action);
            var conflicts = Conflicts(action, key);
            // When the default key is taken, nothing is changed and the clashing owners are not
            // unbound.
            if (conflicts.Count > 0) return Names(conflicts);
            KeyBindings.Set(action, key);
            return null;
        }

        /// <summary>
        /// Drops every spell chord and macro chord that clashes with another binding, and
        /// returns how many were dropped.
        /// </summary>
        public static int UnbindChordsClashingWithActions()
        {
            // Spells are collected before any are cleared, for the same reason as macros below.
            // Clearing inside the walk would change the source of AllBound while it is being read.
            var clashingSpells = new List<SpellId>();
            foreach (var banked in SpellHotkeys.AllBound())
                foreach (var clash in Conflicts(banked.Spell, banked.Chord))
                {
                    // One clash is enough to drop the chord, so the walk stops at the first clash.
                    clashingSpells.Add(banked.Spell);
                    break;
                }
            // Spells are cleared before macros are checked. A macro that clashed only with a spell
            // that has now been dropped is then kept.
            foreach (var spell in clashingSpells) SpellHotkeys.Clear(spell);

            var clashingMacros = new List<int>();
            foreach (var bound in Macros.AllBound())
                foreach (var clash in Conflicts(bound.MacroId, bound.Chord))
                {
                    // Collect, then clear after the walk, so the bound macros are not
                    // changed while they are being read.
                    clashingMacros.Add(bound.MacroId);
                    break;
                }
            foreach (var macroId in clashingMacros) Macros.ClearChord(macroId);
            // The count holds owners that were dropped, not clashes. A chord that clashed with
            // several owners counts once.
            return clashingSpells.Count + clashingMacros.Count;
        }
    }
}

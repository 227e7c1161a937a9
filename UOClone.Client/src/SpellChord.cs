/*
 * Holds a key plus Shift, Ctrl and Alt flags as a value that compares and hashes on all four
 * fields. It is shown as modifier symbols plus the key name and saved as pipe-separated text that
 * TryParse reads back; Key.None marks an unbound chord.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    public readonly struct SpellChord : IEquatable<SpellChord>
    {
        public readonly Key Key;
        public readonly bool Shift, Ctrl, Alt;

        public SpellChord(Key key, bool shift = false, bool ctrl = false, bool alt = false)
        {
            Key = key; Shift = shift; Ctrl = ctrl; Alt = alt;
        }

        public bool IsBound => Key != Key.None;

        public bool Equals(SpellChord o) => Key == o.Key && Shift == o.Shift && Ctrl == o.Ctrl && Alt == o.Alt;
        public override bool Equals(object o) => o is SpellChord s && Equals(s);
        public override int GetHashCode() => HashCode.Combine((int)Key, Shift, Ctrl, Alt);
        public override string ToString()
        {
            if (!IsBound) return "—";
            // Symbols always come in Ctrl, Alt, Shift order, so Ctrl+Shift+F1 shows as "^+" before
            // the key name.
            string prefix = (Ctrl ? "^" : "") + (Alt ? "!" : "") + (Shift ? "+" : "");
            return prefix + KeyBindings.KeyName(Key);
        }

        /// <summary>
        /// Produces text such as "A|True|False|False" for A with Shift held, in the field order
        /// TryParse expects.
        /// </summary>
        public string Serialize() => $"{Key}|{Shift}|{Ctrl}|{Alt}";

        public static bool TryParse(string text, out SpellChord chord)
        {
            chord = default;
            var parts = text.Split('|');
            // Rejects text that does not split into exactly four parts or whose first part is not
            // a Key name.
            if (parts.Length != 4 || !Enum.TryParse(parts[0], out Key key)) return false;
            chord = new SpellChord(key, bool.Parse(parts[1]), bool.Parse(parts[2]), bool.Parse(parts[3]));
            return true;
        }
    }
}

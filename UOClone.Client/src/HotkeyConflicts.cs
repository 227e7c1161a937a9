using System.Collections.Generic;

namespace UOClone.Client
{
    /// <summary>One key (with its modifier bits) held by one owner: a key action, a spell
    /// or a macro. See <see cref="HotkeyRegistry"/> for the owner kinds and modifier bits.</summary>
    public readonly struct KeyClaim
    {
        public readonly int OwnerKind, OwnerId, Key, Modifiers;
        /// <summary>Fires on its key whatever modifiers are held, as key actions do.</summary>
        public readonly bool AnyModifiers;
        /// <summary>A modifier action, only ever read as held.</summary>
        public readonly bool IsModifier;

        public KeyClaim(int ownerKind, int ownerId, int key, int modifiers, bool anyModifiers, bool isModifier)
        {
            OwnerKind = ownerKind; OwnerId = ownerId; Key = key; Modifiers = modifiers;
            AnyModifiers = anyModifiers; IsModifier = isModifier;
        }
    }

    /// <summary>Which claims collide: the same key, pressed with modifiers that fire both.</summary>
    public static class HotkeyConflicts
    {
        /// <summary>
        /// The claims in <paramref name="all"/> that <paramref name="asking"/> would collide with.
        /// An owner never collides with itself, and two modifier actions may share a key since
        /// both are only read as held. A key action fires whatever modifiers are held, so it
        /// collides with every chord on its key; two chords collide only on the same modifiers.
        /// </summary>
        public static IEnumerable<KeyClaim> Conflicts(KeyClaim asking, IEnumerable<KeyClaim> all)
        {
            foreach (var c in all)
            {
                if (c.OwnerKind == asking.OwnerKind && c.OwnerId == asking.OwnerId) continue;
                if (c.Key != asking.Key || (c.IsModifier && asking.IsModifier)) continue;
                if (c.AnyModifiers || asking.AnyModifiers || c.Modifiers == asking.Modifiers) yield return c;
            }
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// Gump ids and the layout of the paperdoll gump: where the doll, the name and the
    /// equipment slots sit inside the 262 by 324 frame, and the art of its button column.
    /// </summary>
    public static class UOGumps
    {
        /// <summary>A button's art: released, held down and under the pointer.</summary>
        public readonly struct ButtonArt
        {
            public readonly int Up, Down, Over;
            public ButtonArt(int up) { Up = up; Down = up + 1; Over = up + 2; }
        }

        public static readonly ButtonArt Help = new ButtonArt(0x7EF), Options = new ButtonArt(0x7D6),
            LogOut = new ButtonArt(0x7D9), Journal = new ButtonArt(0x7DC), Skills = new ButtonArt(0x7DF),
            Guild = new ButtonArt(0x57B2), Peace = new ButtonArt(0x7E5), War = new ButtonArt(0x7E8),
            Status = new ButtonArt(0x7EB);

        /// <summary>Top-left of the body and equipment gumps inside the window.</summary>
        public static readonly Vector2 DollOrigin = new Vector2(8f, 20f);
        /// <summary>The doll's area from DollOrigin, up to the button column.</summary>
        public static readonly Vector2 DollSize = new Vector2(175f, 240f);
        /// <summary>Top-left of the name line under the doll.</summary>
        public static readonly Vector2 TitleOrigin = new Vector2(20f, 270f);

        /// <summary>Equipment slots, two columns right of the buttons: inner beside them,
        /// outer at the frame's edge; rowY is the slot's top in the window.</summary>
        public static readonly List<(Layer layer, string label, bool inner, float rowY)> Slots = new()
        {
            (Layer.Helm, "Head", true, 40f), (Layer.Earrings, "Earrings", true, 66f),
            (Layer.Neck, "Neck", true, 92f), (Layer.Shirt, "Shirt", true, 118f),
            (Layer.InnerTorso, "Chest", true, 144f), (Layer.Arms, "Arms", true, 170f),
            (Layer.Gloves, "Hands", true, 196f), (Layer.Ring, "Ring", true, 222f),
            (Layer.Bracelet, "Bracelet", true, 248f), (Layer.Talisman, "Talisman", true, 274f),
            (Layer.OneHanded, "One hand", false, 40f), (Layer.TwoHanded, "Two hands / shield", false, 66f),
            (Layer.MiddleTorso, "Tunic", false, 92f), (Layer.OuterTorso, "Robe", false, 118f),
            (Layer.Cloak, "Cloak", false, 144f), (Layer.Waist, "Waist", false, 170f),
            (Layer.Pants, "Legs", false, 196f), (Layer.InnerLegs, "Leggings", false, 222f),
            (Layer.OuterLegs, "Skirt", false, 248f), (Layer.Shoes, "Feet", false, 274f),
        };

        /// <summary>A slot's top-left inside the window.</summary>
        public static Vector2 SlotPosition(bool inner, float rowY) => new Vector2(inner ? 214f : 237f, rowY);
    }
}

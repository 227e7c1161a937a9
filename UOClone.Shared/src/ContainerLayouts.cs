using System;
using System.Collections.Generic;

namespace UOClone.Shared
{
    // The socket geometry of the gumps the server sends for each container. Values
    // are pixels in the gump's own space; on screen the client adds the window's
    // origin and the player's panning.
    //
    // Keyed on the item ID, because that is what selects the gump in the first place.
    public readonly struct ContainerLayout
    {
        public readonly ushort Gump;

        // Left/Top/Right/Bottom of the socket region, in gump pixels.
        public readonly int Left, Top, Right, Bottom;

        public ContainerLayout(ushort gump, int left, int top, int right, int bottom)
        {
            Gump = gump; Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    public static class ContainerLayouts
    {
        // The size of one item slot. Slots lay out on a uniform grid of this size,
        // top-left first.
        public const int Cell = 32;

        public static ContainerLayout For(ushort graphic) =>
            ByGraphic.TryGetValue(graphic, out var layout) ? layout : Default;

        // How many slots across and down a layout's grid holds. At least one each — a
        // layout narrower than a cell must not leave a zero to divide by.
        public static void GridSize(ContainerLayout layout, out int columns, out int rows)
        {
            // Integer division drops the partial cell: a 142-pixel width holds 4 columns.
            columns = Math.Max(1, layout.Width / Cell);
            rows = Math.Max(1, layout.Height / Cell);
        }

        // Where slot `index` is drawn; an index past the grid wraps around. The grid
        // is centred in the region, so the few pixels the cell size does not divide
        // evenly into are shed symmetrically.
        public static void SlotPosition(ContainerLayout layout, int index, out int x, out int y)
        {
            GridSize(layout, out int columns, out int rows);
            // Abs makes a negative index wrap like a positive one. int.MinValue would still stay
            // negative here.
            int slot = Math.Abs(index) % (columns * rows), column = slot % columns, row = slot / columns;
            // With 3701's region this is (142 − 128) / 2 = 7 pixels across and (94 − 64) / 2 = 15
            // down.
            int offX = (layout.Width - columns * Cell) / 2, offY = (layout.Height - rows * Cell) / 2;
            x = layout.Left + offX + column * Cell;
            y = layout.Top + offY + row * Cell;
            // This matters only where the region is smaller than one cell and the centring offset
            // went negative.
            Clamp(layout, ref x, ref y);
        }

        // Keeps a socket's top-left corner inside the region, leaving room for a
        // whole cell where the region allows it.
        public static void Clamp(ContainerLayout layout, ref int x, ref int y)
        {
            // When the region is narrower than a cell, the maximum falls back to its left edge, so
            // the clamp range never inverts.
            int maxX = Math.Max(layout.Left, layout.Right - Cell);
            int maxY = Math.Max(layout.Top, layout.Bottom - Cell);
            x = Math.Clamp(x, layout.Left, maxX);
            y = Math.Clamp(y, layout.Top, maxY);
        }

        // Whether a socket whose top-left corner is (x, y) lies within the range
        // that Clamp allows.
        public static bool Fits(ContainerLayout layout, int x, int y) =>
            x >= layout.Left && y >= layout.Top &&
            x <= Math.Max(layout.Left, layout.Right - Cell) &&
            y <= Math.Max(layout.Top, layout.Bottom - Cell);

        // Every container with its own layout, keyed by item ID, with its gump ID and
        // socket region.
        static readonly Dictionary<ushort, ContainerLayout> ByGraphic = new Dictionary<ushort, ContainerLayout>
        {
            [3701] = new(0x3c, 44, 65, 186, 159),
            [3702] = new(0x3d, 29, 34, 137, 128),
            [3705] = new(0x3c, 44, 65, 186, 159),
            [3706] = new(0x3f, 19, 47, 182, 123),
            [3703] = new(0x3e, 33, 36, 142, 148),
            [3708] = new(0x4a, 18, 105, 162, 178),
            [3709] = new(0x41, 40, 30, 139, 123),
            [3712] = new(0x43, 16, 51, 184, 124),
            [3651] = new(0x49, 18, 105, 162, 178),
            [8198] = new(0x09, 20, 85, 124, 196),
        };

        /// <summary>
        /// Any item ID missing from the table gets the same layout as 3701 and 3705.
        /// </summary>
        public static readonly ContainerLayout Default = new(0x3c, 44, 65, 186, 159);
    }
}

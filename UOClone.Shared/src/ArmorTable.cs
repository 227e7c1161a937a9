/*
 * Holds fixed armor data that other code can read by body layer or by item graphic. A body layer
 * maps to a hit-location weight and a coverage share, and a graphic id maps to a base armor value.
 * None of the lookups need setup or a call order, since all of the data is static and read-only.
 */
using System.Collections.Generic;

namespace UOClone.Shared
{
    public static class ArmorTable
    {
        /// <summary>
        /// The six chances add up to exactly 1.00 (0.07+0.07+0.14+0.15+0.22+0.35). Their values
        /// match the entries for the same layers in CoverageOf.
        /// </summary>
        public static readonly (Layer layer, double chance)[] HitLocations = new[]
        {
            (Layer.Neck,       0.07),
            (Layer.Gloves,     0.07),
            (Layer.Arms,       0.14),
            (Layer.Helm,       0.15),
            (Layer.Pants,      0.22),
            (Layer.InnerTorso, 0.35),
        };

        /// <summary>
        /// Several layers on one body region share one value, so InnerTorso, OuterTorso and Shirt
        /// each give 0.35, and the three leg layers each give 0.22. Any layer not listed gives 0.
        /// </summary>
        public static double CoverageOf(Layer layer) => layer switch
        {
            Layer.Neck       => 0.07,
            Layer.Gloves     => 0.07,
            Layer.Arms       => 0.14,
            Layer.Helm       => 0.15,
            Layer.InnerTorso => 0.35,
            Layer.OuterTorso => 0.35,
            Layer.Shirt      => 0.35,
            Layer.Pants      => 0.22,
            Layer.InnerLegs  => 0.22,
            Layer.OuterLegs  => 0.22,
            Layer.TwoHanded  => 0.20,
            _                => 0,
        };

        /// <summary>
        /// A graphic missing from the table returns 0 rather than throwing, so callers can't tell a
        /// missing entry from a zero base; use IsArmor for that.
        /// </summary>
        public static int BaseOf(ushort graphic) => BaseByGraphic.TryGetValue(graphic, out var b) ? b : 0;

        public static bool IsArmor(ushort graphic) => BaseByGraphic.ContainsKey(graphic);

        /// <summary>
        /// Keys are item graphic ids and values are base armor numbers; each key appears only once.
        /// </summary>
        private static readonly Dictionary<ushort, int> BaseByGraphic = new()
        {
            [0x1DB9] = 13, [0x1DBA] = 13,
            [0x13CC] = 13, [0x13CD] = 13, [0x13C6] = 13,
            [0x13CE] = 13, [0x13C7] = 13, [0x13CB] = 13,
            [0x1C06] = 13, [0x1C07] = 13, [0x1C0A] = 13,
            [0x1C0B] = 13, [0x1C00] = 13, [0x1C01] = 13,
            [0x1C08] = 13, [0x1C09] = 13,

            [0x13DB] = 16, [0x13D9] = 16, [0x13DC] = 16, [0x13DE] = 16,
            [0x13D5] = 16, [0x13D6] = 16, [0x13DA] = 16, [0x13E1] = 16,
            [0x1C02] = 16, [0x1C03] = 16, [0x1C0C] = 16, [0x1C0D] = 16,

            [0x13EC] = 22, [0x13ED] = 22, [0x13EB] = 22,
            [0x13F0] = 22, [0x13EE] = 22, [0x13EF] = 22,

            [0x13BB] = 28, [0x13BF] = 28, [0x13C4] = 28,
            [0x13BE] = 28, [0x13BC] = 28, [0x13C3] = 28,

            [0x1412] = 40, [0x1419] = 40, [0x1413] = 40,
            [0x1415] = 40, [0x1416] = 40, [0x1410] = 40,
            [0x1411] = 40, [0x1414] = 40,

            [0x1C04] = 30, [0x1C05] = 30,
            [0x1408] = 30, [0x1409] = 30, [0x140A] = 30, [0x140B] = 30,
            [0x140E] = 30, [0x140F] = 30,
            [0x140C] = 18, [0x140D] = 18,

            [0x1B73] = 7,
            [0x1B7A] = 8,
            [0x1B72] = 10,
            [0x1B7B] = 11,
            [0x1B78] = 12, [0x1B79] = 12,
            [0x1B74] = 16, [0x1B75] = 16,
            [0x1B76] = 23, [0x1B77] = 23,
        };
    }
}

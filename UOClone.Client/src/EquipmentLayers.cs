/*
 * Supplies what a paperdoll or body renderer needs to draw worn gear. OrderFor gives the
 * back-to-front layer sequence for a facing, MountAnimBody maps a mount item's graphic to the body
 * to animate, and IsCovered says whether a worn piece is hidden by other gear. A caller walks the
 * order from OrderFor and skips each layer for which IsCovered returns true. All three are pure
 * lookups over their arguments and static tables, so call order does not matter.
 */
using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// Holds no mutable state; the only stored data is the layer-order table.
    /// </summary>
    public static class EquipmentLayers
    {
        // Draw order of worn layers, back to front, one row per facing
        // direction.
        static readonly Layer[][] UsedLayers =
        {
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Helm, Layer.TwoHanded, Layer.Cloak },
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Cloak, Layer.Helm, Layer.TwoHanded },
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Cloak, Layer.Helm, Layer.TwoHanded },
            new[] { Layer.Cloak, Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso,
                    Layer.Waist, Layer.Neck, Layer.Hair, Layer.FacialHair, Layer.Earrings, Layer.Helm, Layer.OneHanded, Layer.TwoHanded },
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Cloak, Layer.Helm, Layer.TwoHanded },
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Cloak, Layer.Helm, Layer.TwoHanded },
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Cloak, Layer.Helm, Layer.TwoHanded },
            new[] { Layer.Shirt, Layer.Pants, Layer.Shoes, Layer.InnerLegs, Layer.InnerTorso, Layer.Ring, Layer.Talisman,
                    Layer.Bracelet, Layer.Face, Layer.Arms, Layer.Gloves, Layer.OuterLegs, Layer.MiddleTorso, Layer.OuterTorso, Layer.Neck,
                    Layer.Hair, Layer.Waist, Layer.FacialHair, Layer.Earrings, Layer.OneHanded, Layer.Cloak, Layer.Helm, Layer.TwoHanded },
        };

        /// <summary>
        /// Masks the direction to its low three bits, so any int selects one of the eight rows. For
        /// example, 9 picks row 1, and -1 picks row 7 in two's complement. Row 0 draws Cloak last,
        /// in front of everything. Row 3 draws Cloak first, behind everything, and swaps Waist/Neck
        /// and Helm/OneHanded. The remaining rows are identical to each other and draw Cloak before
        /// Helm and TwoHanded.
        /// </summary>
        public static Layer[] OrderFor(int direction)
        {
            return UsedLayers[direction & 7];
        }

        /// Animation body drawn for a mount item's graphic. 0 means no riding
        /// body is known for the graphic.
        public static int MountAnimBody(ushort graphic)
        {
            // Uses an exact-match switch over eight graphics, each giving a fixed body. Any other
            // graphic falls to 0.
            switch (graphic)
            {
                case 16031: return 200;
                case 16032: return 226;
                case 16033: return 228;
                case 16034: return 204;
                case 16035: return 210;
                case 16036: return 218;
                case 16037: return 219;
                case 16038: return 220;
                default: return 0;
            }
        }

        // Whether the piece worn on [layer] is hidden by other worn gear (an
        // outer robe, leg armour, a skirt) and should not be drawn.
        // [animId] maps an item graphic to its animation id.
        public static bool IsCovered(IReadOnlyDictionary<Layer, ushort> worn, Layer layer, System.Func<ushort, int> animId)
        {
            // When nothing is worn on OuterTorso, TryGetValue leaves tunic at 0. Both tunic and
            // tunicAnim stay 0, so animId is never called with 0.
            worn.TryGetValue(Layer.OuterTorso, out ushort tunic);
            int tunicAnim = tunic != 0 ? animId(tunic) : 0;
            switch (layer)
            {
                // Shoes are hidden by anything on InnerLegs or by one outer-torso animation. They
                // are also hidden by pants, matched first by raw graphic and then by two animation
                // ids. With no pants worn, the shoes show.
                case Layer.Shoes:
                    if (worn.ContainsKey(Layer.InnerLegs))
                        return true;
                    if (tunicAnim == 1284)
                        return true;
                    if (worn.TryGetValue(Layer.Pants, out ushort pants))
                    {
                        if (pants == 5137)
                            return true;
                        int pantsAnim = animId(pants);
                        return pantsAnim == 1299 || pantsAnim == 1300;
                    }
                    return false;
                // Only pants whose animation is one of the three listed ids can be covered; all
                // other pants show.
                case Layer.Pants:
                    if (worn.ContainsKey(Layer.InnerLegs) || tunicAnim == 1284)
                        return true;
                    if (!worn.TryGetValue(Layer.Pants, out ushort wornPants))
                        return false;
                    int wornPantsAnim = animId(wornPants);
                    switch (wornPantsAnim)
                    {
                        case 491:
                        case 506:
                        case 512:
                            // Outer-leg gear covers these pants unless its animation is one of the
                            // two exempt ids.
                            if (worn.TryGetValue(Layer.OuterLegs, out ushort outerLegs))
                            {
                                int outerLegsAnim = animId(outerLegs);
                                if (outerLegsAnim != 455 && outerLegsAnim != 484)
                                    return true;
                            }
                            if (tunic == 0)
                                return false;
                            // Traced with the numbers below. tunicAnim 1200 gives true (below 1256
                            // and not 553). 1257 gives false (the 1256–1259 gap). 1507 gives false
                            // (inside 1506–1509). 1300 gives true.
                            if (tunicAnim < 1260)
                                return tunicAnim <= 1255 && tunicAnim != 553;
                            return tunicAnim > 1509 || tunicAnim < 1506;
                        default:
                            return false;
                    }
                case Layer.MiddleTorso:
                    // Hidden only when an outer torso is worn and the middle-torso piece's
                    // animation is 568.
                    return tunic != 0 && worn.TryGetValue(Layer.MiddleTorso, out ushort middleTorso) && animId(middleTorso) == 568;
                case Layer.InnerTorso:
                // Any outer-torso piece hides these layers, whether or not the layer itself is
                // worn.
                case Layer.Arms:
                    return tunic != 0;
                case Layer.Neck:
                    // The outer torso must be worn and must not have one of the excluded
                    // animations. Those are 1522, 1525, 1256–1259 and 1506–1509. The neck piece's
                    // own animation must also be 1516.
                    return tunic != 0 && tunicAnim != 1522 && tunicAnim != 1525
                        && (tunicAnim < 1256 || tunicAnim > 1259) && (tunicAnim < 1506 || tunicAnim > 1509)
                        && worn.TryGetValue(Layer.Neck, out ushort neck) && animId(neck) == 1516;
                case Layer.Helm:
                case Layer.Hair:
                    // Unlike the other cases, this tests the raw outer-torso graphic rather than
                    // its animation. The range 9859–9863 is inclusive.
                    return tunic == 8270 || tunic == 8271 || (tunic >= 9859 && tunic <= 9863);
                // Every layer without a rule here, such as Shirt, Cloak or Ring, is never reported
                // as covered.
                default:
                    return false;
            }
        }
    }
}

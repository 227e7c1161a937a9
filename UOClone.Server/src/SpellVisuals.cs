using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Server
{
    /// <summary>How a spell looks in flight: the effect art and how the client moves it.</summary>
    public struct SpellVisual
    {
        public ushort Graphic;
        public EffectKind Kind;
    }

    /// <summary>The spells that show a bolt from the caster to the target; the others are heard
    /// only.</summary>
    public static class SpellVisuals
    {
        private static readonly Dictionary<SpellId, SpellVisual> Bolts = new()
        {
            [SpellId.MagicArrow] = new SpellVisual { Graphic = 0x36E4, Kind = EffectKind.LocationToLocation },
            [SpellId.Fireball] = new SpellVisual { Graphic = 0x36D4, Kind = EffectKind.LocationToLocation },
            [SpellId.EnergyBolt] = new SpellVisual { Graphic = 0x379F, Kind = EffectKind.LocationToLocation },
        };

        /// <returns>False, leaving <paramref name="visual"/> as it was, for a spell with no bolt.</returns>
        public static bool TryGet(SpellId spell, ref SpellVisual visual)
        {
            if (!Bolts.TryGetValue(spell, out SpellVisual found)) return false;
            visual = found;
            return true;
        }
    }
}

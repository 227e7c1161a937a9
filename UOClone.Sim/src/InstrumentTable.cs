using System.Collections.Generic;

namespace UOClone.Sim;

/// <summary>
/// Which item graphics are instruments and what they sound like being played: one sound for a well-played note and
/// one for a poorly-played one.
/// </summary>
public static class InstrumentTable
{
    /// <summary>
    /// Keyed by item graphic; the pair holds the sound ids for a well-played note and an ill-played
    /// one. Two graphics share one pair.
    /// </summary>
    private static readonly Dictionary<ushort, (ushort Well, ushort Ill)> ByGraphic = new()
    {
        [3761] = (67, 68),
        [3762] = (69, 70),
        [3763] = (76, 77),
        [3740] = (56, 57),
        [3741] = (82, 83),
        [3742] = (82, 83),
    };

    /// <summary>
    /// Only graphics listed in the table count as instruments.
    /// </summary>
    public static bool IsInstrument(ushort graphic) => ByGraphic.ContainsKey(graphic);

    /// <summary>The well-played sound when <paramref name="well"/> is set, the poorly-played one otherwise; 0 for a
    /// graphic that is no instrument.</summary>
    public static ushort SoundOf(ushort graphic, bool well)
        => ByGraphic.TryGetValue(graphic, out var p) ? (well ? p.Well : p.Ill) : (ushort)0;
}

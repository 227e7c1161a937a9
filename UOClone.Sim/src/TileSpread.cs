using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// Hands out tiles for a spawn group: distinct ground that somebody can actually walk to, kept clear of everything
/// already standing. The anchor's neighbours come first, then wider rings. Once every ring is taken, the anchor
/// itself is handed out.
/// </summary>
public sealed class TileSpread
{
    private readonly WorldSim _sim;
    private readonly Point3D _anchor;
    private readonly int _rings;
    private readonly HashSet<long> _taken = new();

    internal TileSpread(WorldSim sim, Point3D anchor, int rings)
    {
        _sim = sim;
        _anchor = anchor;
        _rings = rings;
        // Only living mobiles block a tile, so a corpse's tile can still be handed out. The set is
        // a snapshot taken here; later moves are not seen.
        foreach (var m in sim.Mobiles.Values)
        {
            if (!m.IsDead)
                _taken.Add(Key(m.Location.X, m.Location.Y));
        }
    }

    /// <summary>
    /// Packs x into the high 32 bits and y, as unsigned, into the low 32 bits, so negative y cannot
    /// spill into x. For example (1, -1) gives 0x1_FFFFFFFF.
    /// </summary>
    private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    public Point3D Next()
    {
        // Ring 1 goes through CanStep from the anchor rather than TryStandAt, so each neighbour
        // has to be reachable in one step and not just standable.
        for (var d = 0; d < 8; d++)
        {
            if (_sim.WorldMap.CanStep(_anchor, (Direction)d, out var stepped) && Claim(stepped.X, stepped.Y))
                return stepped;
        }

        for (var ring = 2; ring <= _rings; ring++)
        {
            for (var dx = -ring; dx <= ring; dx++)
            {
                for (var dy = -ring; dy <= ring; dy++)
                {
                    // Keeps only the border of the square at Chebyshev distance ring. Ring 2
                    // yields 16 tiles out of the 25 it loops over.
                    if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != ring) continue;
                    var x = _anchor.X + dx;
                    var y = _anchor.Y + dy;
                    if (!_taken.Contains(Key(x, y)) && _sim.WorldMap.TryStandAt(x, y, out var place, _anchor.Z))
                    {
                        _taken.Add(Key(x, y));
                        return place;
                    }
                }
            }
        }

        // The anchor is never added to the taken set, so once everything is full every later call
        // returns it again.
        return _anchor;
    }

    private bool Claim(int x, int y)
    {
        var k = Key(x, y);
        if (_taken.Contains(k)) return false;
        _taken.Add(k);
        return true;
    }
}

using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>One running spell field: the tiles it covers, the items it placed
/// and when it expires.</summary>
public sealed class SpellField
{
    /// <summary>
    /// Tiles and ItemSerials are filled as the field is laid, so the placed items can be removed
    /// when Expires is reached.
    /// </summary>
    public uint Id;
    public SpellId Spell;
    public SpellEffect Kind;
    public uint CasterSerial;
    public Point3D Centre;
    public int Radius;
    public double Expires;
    public readonly List<Point3D> Tiles = new();
    public readonly List<uint> ItemSerials = new();
    public int Magnitude;
}

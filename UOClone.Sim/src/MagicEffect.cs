using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// One running effect on a mobile: its kind, when it ends, and the stat and armour changes it
/// made, which are taken back when it ends.
/// </summary>
public sealed class MagicEffect
{
    public SpellEffect Kind;
    public double Expires;
    public int Str, Dex, Int, Armour;
    public string Name;
}

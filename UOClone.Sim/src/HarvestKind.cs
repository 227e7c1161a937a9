namespace UOClone.Sim;

/// <summary>
/// What a harvest tool gathers; None is the zero value for anything that is no harvest tool.
/// </summary>
public enum HarvestKind : byte
{
    None = 0,
    Mine,
    Chop,
    Fish,
}

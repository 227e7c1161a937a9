namespace UOClone.Shared;

/// <summary>
/// What a worn layer is for.
/// </summary>
public static class LayerExtensions
{
    public static bool IsWeapon(this Layer l) => l is Layer.OneHanded or Layer.TwoHanded;

    /// <summary>A layer a worn item can be put on: not the pack, the mount or the bank.</summary>
    public static bool IsEquippable(this Layer l) => l is > Layer.Invalid and <= Layer.InnerLegs and not Layer.Backpack;
}

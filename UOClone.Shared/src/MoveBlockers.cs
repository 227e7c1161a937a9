namespace UOClone.Shared;

/// <summary>
/// Whether an item lying on a tile stops a body stepping there; shared by the server's movement
/// and the client's prediction.
/// </summary>
public static class MoveBlockers
{
    public const int BodyHeight = 16;

    /// <summary>
    /// An impassable item blocks when its span from itemZ to itemZ + height overlaps the body's
    /// column above destZ. Corpses never block, and doors (graphics 1701 to 1716) are left to the
    /// door rules.
    /// </summary>
    public static bool ItemBlocks(ushort graphic, bool isContainer, bool isCorpse, bool impassable, int itemZ, int height, int destZ) =>
        !isCorpse && graphic is < 1701 or > 1716 && impassable && itemZ + height > destZ && itemZ < destZ + BodyHeight;
}

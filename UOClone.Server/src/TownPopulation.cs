namespace UOClone.Server
{
    /// <summary>The towns beyond Britain and Trinsic that get a smithy, shop staff and a
    /// go-point: each at its central plaza.</summary>
    public static class TownPopulation
    {
        public readonly record struct Plaza(string Town, int X, int Y);

        public static readonly Plaza[] Plazas =
        {
            new("Minoc", 2498, 561),
            new("Vesper", 2899, 676),
            new("Moonglow", 4442, 1172),
            new("Skara Brae", 596, 2138),
            new("Jhelom", 1383, 3815),
        };
    }
}

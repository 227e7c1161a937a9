using UOClone.Shared;
using UOClone.Sim;
using UOClone.UOData;

namespace UOClone.Client
{
    /// <summary>
    /// The client's own copy of the server's step rules, over its own client files, so the local
    /// player can walk ahead of the server's answers (<see cref="MovementPredictor"/>).
    /// </summary>
    public static class PredictionMap
    {
        static WorldMap _map;

        /// <summary>The map, statics and tile data, opened on first use.</summary>
        public static WorldMap Map => _map ??= new WorldMap(UOClientFiles.Resolve());

        public static bool CanStep(Point3D from, Direction d, out Point3D next) => Map.CanStep(from, d, out next);

        public static bool StaticImpassable(ushort graphic) => (Map.TileData.Statics[graphic].Flags & TileFlag.Impassable) != 0;

        public static int StaticHeight(ushort graphic) => Map.TileData.Statics[graphic].Height;
    }
}

/*
 * Answers terrain questions for a simulated walker on the Felucca map: where a mobile stands,
 * whether a one-tile step is legal, whether two points can see each other, and where something can
 * land or be placed. Land heights come from MapFile, per-tile flags from TileData, and static
 * tiles are read per 8×8 block and kept in a dictionary that is never emptied. GetAverageZ
 * underlies most queries. StartZ feeds CanStep, CanStep in turn vets the spot TryStandAt picks,
 * and FindWalkableNear scans outward calling TryStandAt. LineOfSight reuses a single path list on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Sim
{
    // Query surface over the client's map + statics and the tiledata.mul flag tables.
    // It backs step legality (CanStep — land/statics and the step-up from the current top),
    // line of sight (LineOfSight), the ground stand-Z (StartZ/StartTop), the drop height (DropZ)
    // and the landing-spot pick (FindWalkableNear/TryStandAt).
    public sealed class WorldMap
    {
        private readonly MapFile _map;
        private readonly TileData _tileData;
        /// <summary>
        /// Keyed by bx * BlocksHeight + by, which is distinct per block while by stays below
        /// BlocksHeight; entries are never removed, so it grows with every block visited.
        /// </summary>
        private readonly Dictionary<long, StaticTile[]> _staticsCache = new Dictionary<long, StaticTile[]>();
        /// <summary>
        /// Scratch buffer for LineOfSight, cleared at the start of each call; its contents mean
        /// nothing outside that call.
        /// </summary>
        private readonly List<Point3D> _losPath = new List<Point3D>();

        // Land-tile ids that block line of sight on a cell that holds no static tiles.
        private static readonly int[] InvalidLandTiles = { 0x0244 };
        // How far above the starting Z DropZ still accepts a surface to land on.
        private const int DropReach = 10;
        // LineOfSight fails outright when the two points are farther apart than this on either axis.
        public const int MaxLosDistance = 25;

        // tiledata.mul flag bits.
        private const long FlagImpassable = 0x40;
        private const long FlagSurface = 0x200;
        /// <summary>
        /// Bridge tiles count as half their height throughout this class: a bridge of height 10
        /// offers a walking top 5 above its base.
        /// </summary>
        private const long FlagBridge = 0x400;
        private const long FlagWindow = 0x1000;
        private const long FlagNoShoot = 0x2000;

        public WorldMap(string clientDir)
        {
            // Only the Felucca map is opened, so every coordinate here refers to that facet.
            _map = MapFile.OpenFelucca(clientDir);
            _tileData = new TileData(Path.Combine(clientDir, "tiledata.mul"));
        }

        public MapFile Map => _map;

        public TileData TileData => _tileData;

        // Lazily builds the 8×8 static tiles of map block (bx, by) — the whole point of the
        // cache is that a route re-checks the same blocks many times.
        public StaticTile[] StaticsAt(int bx, int by)
        {
            // Example: bx 3, by 5 with BlocksHeight 512 gives key 1541; the long cast keeps the
            // product from overflowing int.
            long key = (long)bx * _map.BlocksHeight + by;
            if (!_staticsCache.TryGetValue(key, out StaticTile[] tiles))
                _staticsCache[key] = tiles = _map.ReadStatics(bx, by);
            return tiles;
        }

        // Highest surface on (x, y) that is no more than DropReach above fromZ, or the land's average Z.
        public sbyte DropZ(int x, int y, int fromZ)
        {
            // The result starts at the land average and is only ever raised, so a cell with no
            // reachable surface returns the ground.
            int z = LandAverageZ(x, y);
            foreach (StaticTile tile in StaticsAt(x / 8, y / 8))
            {
                // x & 7 and y & 7 are the cell's position inside its block, matching the tile's
                // local X and Y.
                if (tile.X != (x & 7) || tile.Y != (y & 7))
                    continue;
                StaticTileData data = TileData.Statics[tile.Id];
                if (((long)data.Flags & (FlagSurface | FlagBridge)) == 0)
                    continue;
                int height = ((long)data.Flags & FlagBridge) != 0 ? data.Height / 2 : data.Height;
                int top = tile.Z + height;
                // Example with fromZ 0: a table whose top is 6 is taken, while a roof whose top is
                // 20 is beyond reach and ignored.
                if (top <= fromZ + DropReach && top > z)
                    z = top;
            }
            return (sbyte)z;
        }

        public int LandAverageZ(int x, int y)
        {
            GetAverageZ(x, y, out _, out int centre, out _);
            return centre;
        }

        /// <summary>
        /// Samples the cell's own corner plus those at y+1, x+1 and both; low and top are their min
        /// and max. centre averages whichever diagonal pair differs less: corners 0, 4, 6, 10 (own,
        /// y+1, x+1, both) give |0-10| = 10 &gt; |4-6| = 2, so centre = FloorAverage(4, 6) = 5.
        /// </summary>
        public void GetAverageZ(int x, int y, out int low, out int centre, out int top)
        {
            int zTop = _map.GetLandCell(x, y).Z;
            int zLeft = _map.GetLandCell(x, y + 1).Z;
            int zRight = _map.GetLandCell(x + 1, y).Z;
            int zBottom = _map.GetLandCell(x + 1, y + 1).Z;

            low = Math.Min(Math.Min(zTop, zLeft), Math.Min(zRight, zBottom));
            top = Math.Max(Math.Max(zTop, zLeft), Math.Max(zRight, zBottom));
            centre = Math.Abs(zTop - zBottom) > Math.Abs(zLeft - zRight)
                ? FloorAverage(zLeft, zRight)
                : FloorAverage(zTop, zBottom);
        }

        /// <summary>
        /// Rounds toward negative infinity instead of toward zero: FloorAverage(-3, 0) makes sum -4
        /// and returns -2, where -3 / 2 would give -1.
        /// </summary>
        private static int FloorAverage(int a, int b)
        {
            int sum = a + b;
            if (sum < 0)
                sum--;
            return sum / 2;
        }

        public bool LineOfSight(Point3D org, Point3D dest)
        {
            // The range check comes before the equality test, so even identical points fail when
            // out of range.
            if (Math.Abs(org.X - dest.X) > MaxLosDistance || Math.Abs(org.Y - dest.Y) > MaxLosDistance)
                return false;
            if (org == dest)
                return true;

            // Keeps the real destination before the swap below, because the target-cell exemptions
            // must refer to it, not to whichever end became dest.
            Point3D target = dest;

            // Ordering the endpoints by X, then Y, then Z makes both directions trace the same
            // cells, so A-to-B and B-to-A agree.
            if (org.X > dest.X || (org.X == dest.X && org.Y > dest.Y) || (org.X == dest.X && org.Y == dest.Y && org.Z > dest.Z))
            {
                Point3D swap = dest;
                dest = org;
                org = swap;
            }

            int xd = dest.X - org.X;
            int yd = dest.Y - org.Y;
            int zd = dest.Z - org.Z;
            double flat = Math.Sqrt((double)(xd * xd + yd * yd));
            double length = zd != 0 ? Math.Sqrt(flat * flat + zd * zd) : flat;
            // Each step covers one unit of 3D length: xd 3, yd 4, zd 0 give length 5, run 0.6 and
            // rise 0.8.
            double rise = yd / length;
            double run = xd / length;
            double zslp = zd / length;

            _losPath.Clear();
            // Walks while every coordinate lies within half a tile of the segment's bounding
            // range, rounding to tile positions and skipping repeats of the previous point.
            for (double px = org.X, py = org.Y, pz = org.Z;
                 Between(px, dest.X, org.X) && Between(py, dest.Y, org.Y) && Between(pz, dest.Z, org.Z);
                 px += run, py += rise, pz += zslp)
            {
                var point = new Point3D((int)Math.Round(px), (int)Math.Round(py), (sbyte)Math.Round(pz));
                if (_losPath.Count != 0 && _losPath[_losPath.Count - 1] == point)
                    continue;
                _losPath.Add(point);
            }

            if (_losPath.Count == 0)
                return true;
            // Rounding can stop the walk short of dest, so it is appended to make sure the far end
            // is tested.
            if (_losPath[_losPath.Count - 1] != dest)
                _losPath.Add(dest);

            // Every path point and the target are treated as a one-unit-tall span from Z to Z + 1.
            int targetTop = target.Z + 1;

            foreach (Point3D point in _losPath)
            {
                int pointTop = point.Z + 1;
                GetAverageZ(point.X, point.Y, out int landLow, out _, out int landTop);
                int landId = _map.GetLandCell(point.X, point.Y).Id;

                // Land blocks when its low-to-top span overlaps the point's span. The exception is
                // land in the target's own cell that also overlaps the target's span. Ids accepted
                // by IsIgnoredLand never block.
                if (landLow <= pointTop && landTop >= point.Z
                    && (point.X != target.X || point.Y != target.Y || landLow > targetTop || landTop < target.Z)
                    && !IsIgnoredLand(landId))
                    return false;

                int cx = point.X & 7;
                int cy = point.Y & 7;
                bool hasStatics = false;

                foreach (StaticTile tile in StaticsAt(point.X / 8, point.Y / 8))
                {
                    if (tile.X != cx || tile.Y != cy)
                        continue;
                    hasStatics = true;
                    StaticTileData data = _tileData.Statics[tile.Id];
                    // Only statics flagged window or no-shoot are tested; any other static never
                    // stops sight here.
                    if (((long)data.Flags & (FlagWindow | FlagNoShoot)) == 0)
                        continue;
                    int height = ((long)data.Flags & FlagBridge) != 0 ? data.Height / 2 : data.Height;
                    if (tile.Z <= pointTop && tile.Z + height >= point.Z
                        && (point.X != target.X || point.Y != target.Y || tile.Z > targetTop || tile.Z + height < target.Z))
                        return false;
                }

                // A listed land id blocks sight only on a cell with no statics at all.
                if (!hasStatics && Array.IndexOf(InvalidLandTiles, landId) >= 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The half-tile margin lets points that round onto an endpoint tile still count as inside.
        /// </summary>
        private static bool Between(double value, int a, int b)
        {
            double min = Math.Min(a, b) - 0.5;
            double max = Math.Max(a, b) + 0.5;
            return value >= min && value <= max;
        }

        private static bool IsIgnoredLand(int id)
        {
            if (id == 2 || id == 475)
                return true;
            return id >= 430 && id <= 437;
        }

        /// <summary>
        /// Finds the span a mobile at 'at' stands on, starting from at.Z. Passable land counts only
        /// when at.Z is at or above its centre. A surface or bridge counts when at.Z is at or above
        /// its top, using half height for bridges, but the returned top adds the full height. The
        /// highest top wins.
        /// </summary>
        public void StartZ(Point3D at, out int zLow, out int zTop)
        {
            zLow = at.Z;
            zTop = at.Z;

            if (((long)_tileData.Land[_map.GetLandCell(at.X, at.Y).Id].Flags & FlagImpassable) == 0)
            {
                GetAverageZ(at.X, at.Y, out int landLow, out int landCentre, out int landTop);
                if (at.Z >= landCentre && landTop > zTop)
                {
                    zLow = landLow;
                    zTop = landTop;
                }
            }

            int cx = at.X & 7;
            int cy = at.Y & 7;
            foreach (StaticTile tile in StaticsAt(at.X / 8, at.Y / 8))
            {
                if (tile.X != cx || tile.Y != cy)
                    continue;
                StaticTileData data = _tileData.Statics[tile.Id];
                if (((long)data.Flags & (FlagSurface | FlagBridge)) == 0)
                    continue;
                int height = ((long)data.Flags & FlagBridge) != 0 ? data.Height / 2 : data.Height;
                if (at.Z < tile.Z + height)
                    continue;
                int top = tile.Z + data.Height;
                if (top > zTop)
                {
                    zLow = tile.Z;
                    zTop = top;
                }
            }
        }

        public int StartTop(Point3D at)
        {
            StartZ(at, out _, out int top);
            return top;
        }

        public static bool IgnoredLand(int id)
        {
            return TileData.IsIgnoredLand(id);
        }

        /// <summary>
        /// A diagonal move first requires both neighbouring directions, (d + 1) &amp; 7 and (d + 7)
        /// &amp; 7, to be steppable from the same spot.
        /// </summary>
        public bool CanStep(Point3D from, Direction d, out Point3D dest)
        {
            dest = from;

            if (d.IsDiagonal())
            {
                var left = (Direction)(((int)d + 1) & 7);
                var right = (Direction)(((int)d + 7) & 7);
                if (!CanStep(from, left, out _) || !CanStep(from, right, out _))
                    return false;
            }

            int x = from.X + d.DeltaX();
            int y = from.Y + d.DeltaY();
            if (x < 0 || y < 0 || x >= _map.TilesWidth || y >= _map.TilesHeight)
                return false;

            // stepTop is the highest surface base the walker may climb onto, two above its current
            // top; checkTop guarantees at least 16 units of headroom above its footing.
            StartZ(from, out int startZ, out int startTop);
            int stepTop = startTop + 2;
            int checkTop = startZ + 16;

            LandCell land = _map.GetLandCell(x, y);
            bool landBlocks = ((long)_tileData.Land[land.Id].Flags & FlagImpassable) != 0;
            bool considerLand = !IgnoredLand(land.Id);
            GetAverageZ(x, y, out int landZ, out int landCenter, out _);

            StaticTile[] statics = StaticsAt(x / 8, y / 8);
            int cx = x & 7;
            int cy = y & 7;
            int newZ = 0;
            bool moveIsOk = false;

            foreach (StaticTile tile in statics)
            {
                if (tile.X != cx || tile.Y != cy)
                    continue;
                StaticTileData data = _tileData.Statics[tile.Id];
                bool surface = ((long)data.Flags & FlagSurface) != 0;
                bool impassable = ((long)data.Flags & FlagImpassable) != 0;
                bool bridge = ((long)data.Flags & FlagBridge) != 0;
                if (!surface || impassable)
                    continue;

                int ourZ = tile.Z + (bridge ? data.Height / 2 : data.Height);
                // For climbing, a bridge is judged by its base and other surfaces by their top, so
                // ramps and bridges can be walked onto from below their walking height.
                int itemZ = bridge ? tile.Z : tile.Z + data.Height;

                // Among valid candidates the one nearest from.Z wins, the lower on ties: from Z 5,
                // candidates 7 and 3 both differ by 2, so 3 is kept.
                if (moveIsOk)
                {
                    int delta = Math.Abs(ourZ - from.Z) - Math.Abs(newZ - from.Z);
                    if (delta > 0 || (delta == 0 && ourZ > newZ))
                        continue;
                }

                int ourTop = Math.Max(checkTop, ourZ + 16);
                if (stepTop < itemZ)
                    continue;

                // A surface is rejected only when the ground's centre rises above both its base
                // plus up to 2 and its walking top, while the land's lowest corner lies below the
                // column top, meaning the terrain pokes through it.
                int testTop = tile.Z + Math.Min((int)data.Height, 2);
                if (!considerLand || testTop >= landCenter || landCenter <= ourZ || ourTop <= landZ)
                {
                    if (ColumnIsClear(statics, cx, cy, ourZ, ourTop))
                    {
                        newZ = ourZ;
                        moveIsOk = true;
                    }
                }
            }

            // The land is a candidate only when it counts, is passable and its lowest corner is
            // within stepTop; it stands at its centre Z and competes under the same nearest-Z
            // rule.
            if (considerLand && !landBlocks && stepTop >= landZ)
            {
                int ourZ = landCenter;
                bool better = true;
                if (moveIsOk)
                {
                    int delta = Math.Abs(ourZ - from.Z) - Math.Abs(newZ - from.Z);
                    if (delta > 0 || (delta == 0 && ourZ > newZ))
                        better = false;
                }
                int ourTop = Math.Max(checkTop, ourZ + 16);
                if (better && ColumnIsClear(statics, cx, cy, ourZ, ourTop))
                {
                    newZ = ourZ;
                    moveIsOk = true;
                }
            }

            if (!moveIsOk)
                return false;

            dest = new Point3D(x, y, (sbyte)newZ);
            return true;
        }

        /// <summary>
        /// Fails when any impassable or surface static in the cell overlaps [ourZ, ourTop). A
        /// surface whose top equals ourZ, such as the one being stood on, does not overlap.
        /// </summary>
        private bool ColumnIsClear(StaticTile[] statics, int cx, int cy, int ourZ, int ourTop)
        {
            foreach (StaticTile tile in statics)
            {
                if (tile.X != cx || tile.Y != cy)
                    continue;
                StaticTileData data = _tileData.Statics[tile.Id];
                if (((long)data.Flags & (FlagImpassable | FlagSurface)) == 0)
                    continue;
                int height = ((long)data.Flags & FlagBridge) != 0 ? data.Height / 2 : data.Height;
                if (tile.Z + height > ourZ && ourTop > tile.Z)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Searches square rings of radius 0 to 19 around (x, y), testing only cells on each ring's
        /// edge, and returns the first standable spot. Past radius 19 it throws.
        /// </summary>
        public Point3D FindWalkableNear(int x, int y, int nearZ = int.MinValue)
        {
            for (int radius = 0; radius < 20; radius++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == radius && TryStandAt(x + dx, y + dy, out Point3D spot, nearZ))
                            return spot;
                    }
                }
            }
            throw new InvalidOperationException(string.Format("no walkable tile near ({0},{1})", x, y));
        }

        public bool TryStandAt(int x, int y, out Point3D spot, int nearZ = int.MinValue)
        {
            // With nearZ set, cost is the distance from it; without it, cost is Z itself, so the
            // lowest spot wins.
            long CostOf(int z)
            {
                if (nearZ != int.MinValue)
                    return Math.Abs((long)z - nearZ);
                return z;
            }

            spot = default(Point3D);
            if (x < 0 || y < 0 || x >= _map.TilesWidth || y >= _map.TilesHeight)
                return false;

            StaticTile[] statics = StaticsAt(x / 8, y / 8);
            int cx = x & 7;
            int cy = y & 7;
            bool found = false;
            int bestZ = 0;

            LandCell land = _map.GetLandCell(x, y);
            // Land is offered first when not ignored, passable and clear for 16 units above its
            // average Z.
            if (!IgnoredLand(land.Id) && ((long)_tileData.Land[land.Id].Flags & FlagImpassable) == 0)
            {
                int z = LandAverageZ(x, y);
                if (ColumnIsClear(statics, cx, cy, z, z + 16))
                {
                    bestZ = z;
                    found = true;
                }
            }

            foreach (StaticTile tile in statics)
            {
                if (tile.X != cx || tile.Y != cy)
                    continue;
                StaticTileData data = _tileData.Statics[tile.Id];
                if (((long)data.Flags & FlagSurface) == 0 || ((long)data.Flags & FlagImpassable) != 0)
                    continue;
                int top = tile.Z + (((long)data.Flags & FlagBridge) != 0 ? data.Height / 2 : data.Height);
                // A static surface replaces the current best only when strictly cheaper and clear
                // above, so on equal cost the land or an earlier tile stays.
                if ((!found || CostOf(top) < CostOf(bestZ)) && ColumnIsClear(statics, cx, cy, top, top + 16))
                {
                    bestZ = top;
                    found = true;
                }
            }

            if (!found)
                return false;

            var stand = new Point3D(x, y, (sbyte)bestZ);
            // The chosen spot is accepted only if at least one of the eight steps out of it is
            // legal, which rejects enclosed spots.
            for (int dir = 0; dir < 8; dir++)
            {
                if (CanStep(stand, (Direction)dir, out _))
                {
                    spot = stand;
                    return true;
                }
            }
            return false;
        }
    }
}

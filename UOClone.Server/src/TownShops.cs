using System;
using System.Collections.Generic;
using System.Linq;

namespace UOClone.Server
{
    /// <summary>Which of a town's shop staff the world's own spawns leave to be placed.</summary>
    public static class TownShops
    {
        /// <summary>How far from the town's centre a spawn of the same template counts as its own.</summary>
        public const int TownRadius = 40;

        /// <summary>The staff rows whose template has no FeluccaSpawns row in the town
        /// around (<paramref name="x"/>, <paramref name="y"/>).</summary>
        public static IEnumerable<(int x, int y, string template)> Unmanned(int x, int y,
            IEnumerable<(int x, int y, string template)> staff)
        {
            var manned = FeluccaSpawns.Parse()
                .Where(r => Math.Max(Math.Abs(r.X - x), Math.Abs(r.Y - y)) <= TownRadius)
                .Select(r => r.Template).ToHashSet();
            return staff.Where(s => !manned.Contains(s.template));
        }
    }
}

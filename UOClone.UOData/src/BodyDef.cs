using System.Collections.Generic;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>
    /// body.def: a body that is not in an animation file is an alias for one that is,
    /// optionally with a hue.
    /// </summary>
    public sealed class BodyDef
    {
        /// <summary>
        /// An empty instance maps nothing, so Resolve returns every body unchanged.
        /// </summary>
        public BodyDef() { }

        public static BodyDef? Load(string path)
        {
            if (!File.Exists(path)) return null;

            var d = new BodyDef();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                int brace = line.IndexOf('{');
                int close = line.IndexOf('}');
                // brace <= 0 also rejects a line that starts with '{', since it has no source
                // body.
                if (brace <= 0 || close < brace) continue;
                if (!int.TryParse(line.Substring(0, brace).Trim(), out int from)) continue;

                string to = line.Substring(brace + 1, close - brace - 1);
                int comma = to.IndexOf(',');
                // Only the first alternative inside the braces is used.
                if (comma >= 0) to = to.Substring(0, comma);
                if (!int.TryParse(to.Trim(), out int target)) continue;

                int hue = 0;
                var rest = line.Substring(close + 1).Trim();
                // If the hue does not parse, TryParse sets it to 0, which means no hue.
                if (rest.Length > 0) int.TryParse(rest.Split(' ', '\t')[0], out hue);
                hue = HueOf(hue);

                // The first line for a body wins, and later duplicates are ignored.
                if (!d._map.ContainsKey(from)) d._map[from] = (target, hue);
            }
            return d;
        }

        /// <summary>
        /// A body.def hue without its two top flag bits.
        /// </summary>
        public static int HueOf(int raw) => raw & 0x3FFF;

        private readonly Dictionary<int, (int body, int hue)> _map = new();

        public int Resolve(int body, out int hue)
        {
            hue = 0;
            // At most 3 hops. A self-alias stops at once, and a longer cycle stops after 3 hops at
            // whatever body it has reached.
            for (int hops = 0; hops < 3; hops++)           // double-aliases exist; more would be a loop
            {
                if (!_map.TryGetValue(body, out var to) || to.body == body) break;
                body = to.body;
                // The first non-zero hue along the chain is kept, so the nearest alias's hue wins.
                if (hue == 0) hue = to.hue;
            }
            return body;
        }
    }
}

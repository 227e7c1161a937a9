using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>Animation body families.</summary>
    public enum AnimBodyType { Monster, Animal, Human, SeaMonster, Equipment }

    /// <summary>
    /// mobtypes.txt: the canonical "which chunk does body X read" map.
    /// Line shape: [bodyId] TYPE # comment. '#'-to-EOL is a comment; lines without an
    /// integer-parsable first token are sections/headers and are ignored.
    /// TYPE: MONSTER/ANIMAL/HUMAN/SEA_MONSTER/EQUIPMENT; anything else → skip.
    /// Missing file or no entries → null.
    /// </summary>
    public sealed class MobTypes
    {
        /// <summary>
        /// Later lines for the same body id overwrite earlier ones.
        /// </summary>
        private readonly Dictionary<int, AnimBodyType> _map = new Dictionary<int, AnimBodyType>();

        public static MobTypes Load(string path)
        {
            if (!File.Exists(path)) return null;
            var m = new MobTypes();
            foreach (string raw in File.ReadAllLines(path))
            {
                // Everything from the first '#' on is dropped before tokenising.
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length < 2) continue;
                // Lines whose first token is not an integer are treated as headers and skipped.
                if (!int.TryParse(tok[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int body)) continue;
                // Matching is case-insensitive; unknown types leave the body unmapped.
                switch (tok[1].ToUpperInvariant())
                {
                    case "MONSTER": m._map[body] = AnimBodyType.Monster; break;
                    case "ANIMAL": m._map[body] = AnimBodyType.Animal; break;
                    case "HUMAN": m._map[body] = AnimBodyType.Human; break;
                    case "SEA_MONSTER": m._map[body] = AnimBodyType.SeaMonster; break;
                    case "EQUIPMENT": m._map[body] = AnimBodyType.Equipment; break;
                }
            }
            // Returns null rather than an empty map so callers can fall back with one check.
            return m._map.Count > 0 ? m : null;
        }

        public bool TryGet(int body, out AnimBodyType type) =>
            _map.TryGetValue(body, out type);

        public int Count => _map.Count;
    }
}

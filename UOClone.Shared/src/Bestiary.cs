/*
 * Holds a fixed table of creature rows and answers lookups on it by key or by display name. The
 * first touch of any static member runs type initialization, which fills Rows first and then calls
 * Build twice: once to index the rows by key and once by display name, both with case-insensitive
 * ordinal comparison. TryGet and TryGetByName read only those two dictionaries, so they see Rows
 * as it stood at that moment. Rows that take the Wild constant as their second-to-last argument
 * are indexed like any other, and no method here filters on it.
 */
using System;
using System.Collections.Generic;
namespace UOClone.Shared;
/// <summary>
/// Static lookup over the creature rows. Lookups by key and by display name both ignore case, and
/// each returns the same row instance that sits in Rows.
/// </summary>
public static class Bestiary {
    /// <summary>
    /// The tame skill the rows below give a creature that cannot be tamed, in the second-to-last
    /// argument; the same value as CreatureRow.Wild.
    /// </summary>
    private const double Wild = -1000.0;
    /// <summary>
    /// Rows must stay declared above ByKey and ByName. Static initializers run in text order, so if
    /// Rows moved below them, Build would iterate a null array and type initialization would fail.
    /// </summary>
    public static readonly CreatureRow[] Rows = new CreatureRow[] {
        new CreatureRow("air elemental", "an air elemental", 13, 655, 140, 176, 113, 84, 70, 70, 68, 40, 8, 10, 60, 150, Wild, false),
        new CreatureRow("alligator", "an alligator", 202, 660, 88, 16, 16, 53, 50, 50, 33, 30, 5, 15, 0, 0, 47.1, false),
        new CreatureRow("balron", "a balron", 40, 357, 1086, 216, 200, 652, 95, 95, 100, 90, 22, 29, 402, 650, Wild, false),
        new CreatureRow("bird", "a bird", 6, 27, 10, 30, 10, 10, 5, 5, 4, 0, 1, 2, 0, 0, -6.9, true),
        new CreatureRow("black bear", "a black bear", 211, 163, 88, 66, 12, 53, 50, 50, 30, 24, 4, 10, 0, 0, 35.1, true),
        new CreatureRow("boar", "a boar", 290, 196, 25, 15, 5, 15, 9, 9, 9, 10, 3, 6, 0, 0, 29.1, true),
        new CreatureRow("bogling", "a bogling", 779, 422, 108, 103, 33, 65, 65, 68, 88, 28, 5, 7, 30, 75, Wild, false),
        new CreatureRow("bog thing", "a bog thing", 780, 0, 850, 56, 43, 510, 73, 78, 93, 28, 10, 23, 60, 150, Wild, false),
        new CreatureRow("brigand", "a brigand", 400, 0, 93, 88, 68, 93, 26, 76, 36, 0, 10, 23, 60, 150, Wild, false),
        new CreatureRow("brown bear", "a brown bear", 167, 163, 88, 36, 35, 53, 50, 50, 30, 24, 6, 12, 0, 0, 41.1, true),
        new CreatureRow("bull", "a bull", 232, 100, 94, 66, 61, 57, 49, 76, 21, 28, 4, 9, 0, 0, 71.1, true),
        new CreatureRow("bull frog", "a bull frog", 81, 614, 58, 16, 16, 35, 50, 50, 33, 6, 1, 2, 1, 25, 23.1, true),
        new CreatureRow("cat", "a cat", 201, 105, 9, 35, 5, 6, 5, 4, 5, 8, 1, 2, 0, 0, -0.9, true),
        new CreatureRow("chicken", "a chicken", 208, 110, 5, 15, 5, 3, 5, 5, 4, 2, 1, 2, 0, 0, -0.9, true),
        new CreatureRow("corpser", "a corpser", 8, 684, 168, 36, 33, 101, 53, 53, 18, 18, 10, 23, 30, 75, Wild, false),
        new CreatureRow("cougar", "a cougar", 63, 115, 68, 76, 38, 41, 53, 53, 23, 16, 4, 10, 0, 0, 41.1, true),
        new CreatureRow("cow", "a cow", 216, 120, 30, 15, 5, 18, 6, 6, 6, 10, 1, 4, 0, 0, 11.1, true),
        new CreatureRow("cyclops", "a cyclops", 75, 604, 360, 106, 43, 216, 85, 90, 83, 48, 7, 23, 260, 350, Wild, false),
        new CreatureRow("daemon", "a daemon", 9, 357, 490, 86, 313, 294, 70, 75, 90, 58, 7, 14, 260, 350, Wild, false),
        new CreatureRow("dire wolf", "a dire wolf", 23, 229, 108, 93, 48, 65, 70, 60, 66, 22, 11, 17, 0, 0, 83.1, false),
        new CreatureRow("dog", "a dog", 217, 133, 32, 36, 33, 20, 25, 25, 35, 12, 4, 7, 0, 0, -21.3, true),
        new CreatureRow("dolphin", "a dolphin", 151, 138, 35, 76, 103, 21, 24, 24, 18, 16, 3, 6, 0, 0, Wild, true),
        new CreatureRow("doppleganger", "a doppleganger", 777, 1105, 96, 66, 93, 110, 85, 75, 80, 55, 8, 12, 60, 150, Wild, false),
        new CreatureRow("drake", "a drake", 60, 362, 416, 142, 120, 250, 73, 78, 73, 46, 11, 17, 260, 350, 84.3, false),
        new CreatureRow("eagle", "an eagle", 5, 750, 39, 48, 14, 24, 25, 28, 23, 22, 5, 10, 0, 0, 17.1, true),
        new CreatureRow("earth elemental", "an earth elemental", 14, 268, 140, 76, 82, 84, 80, 80, 73, 34, 9, 16, 60, 150, Wild, false),
        new CreatureRow("fire elemental", "a fire elemental", 15, 838, 140, 176, 113, 84, 85, 90, 90, 40, 7, 9, 60, 150, Wild, false),
        new CreatureRow("frost spider", "a frost spider", 20, 904, 88, 136, 48, 53, 58, 43, 33, 28, 6, 16, 30, 75, 74.7, false),
        new CreatureRow("frost troll", "a frost troll", 55, 461, 246, 76, 58, 148, 90, 90, 73, 50, 14, 20, 60, 150, Wild, false),
        new CreatureRow("gargoyle", "a gargoyle", 4, 372, 160, 86, 93, 96, 60, 60, 78, 32, 7, 14, 60, 150, Wild, false),
        new CreatureRow("gazer", "a gazer", 22, 377, 110, 96, 153, 66, 60, 60, 68, 36, 5, 10, 60, 150, Wild, false),
        new CreatureRow("giant black widow", "a giant black widow", 157, 904, 88, 106, 48, 53, 78, 73, 53, 24, 5, 17, 60, 150, Wild, false),
        new CreatureRow("giant rat", "a giant rat", 215, 392, 53, 56, 23, 32, 37, 37, 28, 18, 4, 8, 1, 25, 29.1, false),
        new CreatureRow("giant serpent", "a giant serpent", 21, 219, 200, 68, 76, 120, 70, 68, 33, 32, 7, 17, 60, 150, Wild, false),
        new CreatureRow("giant toad", "a giant toad", 80, 619, 88, 16, 16, 53, 50, 50, 33, 24, 5, 17, 1, 25, 77.1, false),
        new CreatureRow("goat", "a goat", 209, 153, 19, 15, 5, 12, 5, 5, 5, 10, 3, 4, 0, 0, 11.1, true),
        new CreatureRow("gorilla", "a gorilla", 29, 158, 74, 46, 48, 44, 51, 51, 53, 20, 4, 10, 0, 0, -18.9, true),
        new CreatureRow("great hart", "a great hart", 234, 0, 56, 62, 42, 34, 39, 39, 36, 24, 5, 9, 0, 0, 59.1, true),
        new CreatureRow("grizzly bear", "a grizzly bear", 212, 163, 140, 93, 28, 84, 58, 85, 33, 24, 8, 13, 0, 0, 59.1, true),
        new CreatureRow("hell hound", "a hell hound", 98, 229, 225, 190, 105, 215, 40, 40, 38, 30, 11, 17, 60, 150, 85.5, false),
        new CreatureRow("hind", "a hind", 237, 0, 36, 62, 32, 22, 26, 19, 15, 8, 1, 2, 0, 0, 23.1, true),
        new CreatureRow("ice elemental", "an ice elemental", 161, 268, 170, 106, 182, 102, 80, 85, 55, 40, 10, 21, 60, 150, Wild, false),
        new CreatureRow("giant ice serpent", "a giant ice serpent", 89, 219, 230, 38, 76, 138, 70, 78, 33, 32, 7, 17, 30, 75, Wild, false),
        new CreatureRow("jack rabbit", "a jack rabbit", 205, 0, 15, 25, 5, 9, 5, 5, 5, 4, 1, 2, 0, 0, -18.9, true),
        new CreatureRow("lava snake", "a lava snake", 52, 219, 49, 20, 8, 30, 27, 27, 18, 24, 1, 8, 1, 25, Wild, false),
        new CreatureRow("lich", "a lich", 24, 1001, 186, 136, 290, 112, 80, 80, 90, 50, 24, 26, 260, 350, Wild, false),
        new CreatureRow("llama", "a llama", 220, 1011, 35, 46, 23, 21, 24, 24, 18, 16, 3, 5, 0, 0, 35.1, true),
        new CreatureRow("mountain goat", "a mountain goat", 88, 153, 43, 66, 23, 26, 37, 37, 28, 10, 3, 7, 0, 0, -0.9, true),
        new CreatureRow("mummy", "a mummy", 154, 471, 358, 80, 33, 215, 43, 43, 28, 50, 13, 23, 260, 350, Wild, false),
        new CreatureRow("ogre lord", "an ogre lord", 83, 427, 856, 70, 58, 514, 95, 95, 100, 50, 20, 25, 260, 350, Wild, false),
        new CreatureRow("ophidian warrior", "an ophidian warrior", 86, 634, 235, 142, 112, 142, 83, 83, 78, 36, 5, 11, 30, 75, Wild, false),
        new CreatureRow("orcish lord", "an orcish lord", 138, 1114, 181, 103, 73, 109, 73, 83, 78, 0, 4, 14, 30, 75, Wild, false),
        new CreatureRow("orcish mage", "an orcish mage", 140, 1114, 133, 103, 173, 80, 45, 58, 68, 30, 4, 14, 60, 150, Wild, false),
        new CreatureRow("panther", "a panther", 214, 1122, 73, 96, 38, 44, 58, 58, 23, 16, 4, 12, 0, 0, 53.1, true),
        new CreatureRow("pig", "a pig", 203, 196, 20, 20, 5, 12, 5, 5, 5, 12, 2, 4, 0, 0, 11.1, true),
        new CreatureRow("plague beast", "a plague beast", 775, 0, 401, 80, 18, 361, 100, 100, 35, 30, 20, 24, 402, 650, Wild, false),
        new CreatureRow("poison elemental", "a poison elemental", 162, 263, 470, 176, 398, 282, 80, 90, 100, 70, 12, 18, 402, 650, Wild, false),
        new CreatureRow("polar bear", "a polar bear", 213, 163, 128, 93, 38, 77, 58, 75, 53, 18, 7, 12, 0, 0, 35.1, true),
        new CreatureRow("rabbit", "a rabbit", 205, 0, 8, 32, 10, 5, 5, 5, 5, 6, 1, 2, 0, 0, -18.9, true),
        new CreatureRow("ratman archer", "a ratman archer", 142, 437, 163, 116, 128, 98, 63, 63, 78, 56, 4, 10, 260, 350, Wild, false),
        new CreatureRow("ratman mage", "a ratman mage", 143, 437, 163, 116, 198, 98, 63, 63, 78, 44, 7, 14, 260, 350, Wild, false),
        new CreatureRow("reaper", "a reaper", 47, 442, 140, 70, 176, 84, 55, 53, 100, 40, 9, 11, 60, 150, Wild, false),
        new CreatureRow("sea serpent", "a sea serpent", 150, 447, 196, 72, 74, 118, 65, 65, 68, 30, 7, 13, 30, 75, Wild, false),
        new CreatureRow("sewer rat", "a sewer rat", 238, 204, 9, 25, 8, 6, 5, 5, 5, 6, 1, 2, 1, 25, -0.9, false),
        new CreatureRow("shade", "a shade", 26, 1154, 88, 86, 48, 53, 50, 53, 63, 28, 7, 11, 30, 75, Wild, false),
        new CreatureRow("sheep", "a sheep", 207, 214, 19, 25, 5, 12, 5, 6, 5, 6, 1, 2, 0, 0, 11.1, true),
        new CreatureRow("silver serpent", "a silver serpent", 92, 219, 260, 226, 30, 156, 93, 88, 98, 40, 5, 21, 60, 150, Wild, false),
        new CreatureRow("skeletal knight", "a skeletal knight", 147, 451, 223, 86, 48, 134, 90, 93, 73, 40, 8, 18, 60, 150, Wild, false),
        new CreatureRow("skeletal mage", "a skeletal mage", 148, 451, 88, 66, 198, 53, 50, 53, 63, 38, 3, 7, 60, 150, Wild, false),
        new CreatureRow("snow elemental", "a snow elemental", 163, 263, 340, 176, 83, 204, 90, 90, 58, 50, 11, 17, 260, 350, Wild, false),
        new CreatureRow("snow leopard", "a snow leopard", 64, 115, 68, 76, 38, 41, 45, 53, 30, 24, 3, 9, 0, 0, 53.1, true),
        new CreatureRow("spectre", "a spectre", 26, 1154, 88, 86, 48, 53, 50, 53, 63, 28, 7, 11, 30, 75, Wild, false),
        new CreatureRow("succubus", "a succubus", 149, 1200, 554, 146, 578, 332, 85, 85, 100, 80, 18, 28, 402, 650, Wild, false),
        new CreatureRow("timber wolf", "a timber wolf", 225, 229, 68, 66, 18, 41, 50, 40, 36, 16, 5, 9, 0, 0, 23.1, true),
        new CreatureRow("titan", "a titan", 76, 609, 560, 136, 293, 336, 45, 70, 95, 40, 13, 16, 402, 650, Wild, false),
        new CreatureRow("acid elemental", "an acid elemental", 158, 278, 340, 76, 283, 204, 80, 85, 68, 40, 9, 15, 260, 350, Wild, false),
        new CreatureRow("walrus", "a walrus", 221, 224, 25, 50, 18, 16, 24, 24, 18, 18, 4, 10, 0, 0, 35.1, true),
        new CreatureRow("water elemental", "a water elemental", 16, 278, 140, 76, 113, 84, 60, 60, 100, 40, 7, 9, 60, 150, Wild, false),
        new CreatureRow("whipping vine", "a whipping vine", 8, 352, 276, 88, 33, 276, 70, 70, 70, 45, 7, 25, 0, 0, Wild, false),
        new CreatureRow("white wolf", "a white wolf", 34, 229, 68, 66, 43, 41, 53, 53, 28, 16, 3, 7, 0, 0, 65.1, true),
        new CreatureRow("wisp", "a wisp", 58, 466, 210, 210, 210, 126, 80, 80, 80, 40, 17, 18, 260, 350, Wild, true),
        new CreatureRow("wraith", "a wraith", 26, 1154, 88, 86, 48, 53, 50, 53, 63, 28, 7, 11, 30, 75, Wild, false),
        new CreatureRow("wyvern", "a wyvern", 62, 362, 221, 162, 70, 133, 73, 78, 73, 40, 8, 19, 60, 150, Wild, false),
    };
    /// <summary>
    /// A null key is swapped for a non-null string before the lookup, because
    /// Dictionary.TryGetValue throws ArgumentNullException on null. On a miss, row comes back as
    /// default and the method returns false.
    /// </summary>
    public static bool TryGet(string key, out CreatureRow row) => ByKey.TryGetValue(key ?? "", out row);
    /// <summary>
    /// Same null handling as TryGet, but matches the display name, such as "a bear" style text with
    /// its article, not the bare key.
    /// </summary>
    public static bool TryGetByName(string name, out CreatureRow row) => ByName.TryGetValue(name ?? "", out row);
    /// <summary>
    /// Keys compare case-insensitively, so "Balron" and "balron" find the same row.
    /// </summary>
    private static readonly Dictionary<string, CreatureRow> ByKey = Build(r => r.Key);
    /// <summary>
    /// Indexes the same rows by display name, which keeps its leading article, so the two indexes
    /// accept different strings for one creature. TryGet("balron") and TryGetByName("A Balron")
    /// both find the balron row, while TryGetByName("balron") returns false because no display name
    /// is the bare word. Neither index reads the other, so the order of ByKey and ByName relative
    /// to each other does not matter. Both only need Rows to be initialized first.
    /// </summary>
    private static readonly Dictionary<string, CreatureRow> ByName = Build(r => r.Name);
    /// <summary>
    /// Builds one index from Rows. The indexer assignment means a later row with the same picked
    /// string silently replaces an earlier one instead of throwing, so a duplicate key or name
    /// leaves only the last row reachable.
    /// </summary>
    private static Dictionary<string, CreatureRow> Build(Func<CreatureRow, string> pick) {
        // OrdinalIgnoreCase folds case character by character without culture rules, so "DIRE
        // WOLF" finds the "dire wolf" entry the same way under every machine locale. The comparer
        // is stored in the dictionary, so TryGet and TryGetByName inherit it without normalizing
        // their input. Whitespace is not trimmed, though, so " dog" with a leading space misses.
        Dictionary<string, CreatureRow> dict = new Dictionary<string, CreatureRow>(StringComparer.OrdinalIgnoreCase);
        // Mutating Rows after this runs is not reflected in the dictionaries. They hold the rows
        // as they were at type initialization.
        foreach (CreatureRow row in Rows) dict[pick(row)] = row;
        // Each call returns a new dictionary, so ByKey and ByName point at the same rows but do
        // not share storage. In the current table every key and every display name is distinct, so
        // each index ends up with one entry per row, 83 in all. Rows is not in alphabetical order
        // ("acid elemental" comes after "titan"), but that has no effect on lookups. Order matters
        // only for which row survives if a duplicate is ever added, since the row later in the
        // array wins.
        return dict;
    }
}

using System.Collections.Generic;
using System.Linq;
using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Server
{
    /// <summary>Every NPC template name the spawners, "summon" and "spawn" take, for the dev
    /// console's completion and the admin window's template list.</summary>
    public static class NpcCatalog
    {
        /// <summary>The hand-written templates NpcTemplates knows beside the shop table and the
        /// bestiary, with the names they give.</summary>
        private static readonly (string, string)[] HandWritten =
        {
            ("rat", "a rat"), ("mongbat", "a mongbat"), ("orc", "an orc"), ("skeleton", "a skeleton"),
            ("zombie", "a zombie"), ("snake", "a snake"), ("spider", "a giant spider"), ("scorpion", "a scorpion"),
            ("slime", "a slime"), ("imp", "an imp"), ("lizardman", "a lizardman"), ("ratman", "a ratman"),
            ("ettin", "an ettin"), ("troll", "a troll"), ("ogre", "an ogre"), ("wolf", "a grey wolf"),
            ("harpy", "a harpy"), ("headless", "a headless one"), ("ghoul", "a ghoul"), ("banker", "a banker"),
            ("horse", "a horse"),
        };

        /// <summary>Each template with a line to show beside it.</summary>
        public static readonly (string Name, string Tip)[] AdminTemplates = HandWritten
            .Concat(NpcTemplates.Shopkeepers.Select(s => (s.template, s.print + ", shopkeeper")))
            .Concat(Bestiary.Rows.Select(r => (r.Key, $"{r.Name}: {r.Hits} hits, {r.DamageMin}-{r.DamageMax} damage")))
            .DistinctBy(e => e.Item1).ToArray();

        public static readonly string[] Names = AdminTemplates.Select(e => e.Name).ToArray();
    }
}

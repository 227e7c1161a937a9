namespace UOClone.Shared
{
    // A crafting recipe: the skill it uses, what it makes and what it takes.
    public readonly struct Recipe
    {
        public readonly SkillName Skill;
        public readonly string Name;
        public readonly double MinSkill;       // gating/difficulty skill
        public readonly ushort Output;
        public readonly ushort OutputAmount;
        /// <summary>
        /// Each material pairs an item ID with the amount consumed for one craft, which yields
        /// OutputAmount items.
        /// </summary>
        public readonly (ushort id, ushort amount)[] Materials;
        /// <summary>
        /// This is checked separately from NeedsHeat, so a recipe may set either flag, both or
        /// neither.
        /// </summary>
        public readonly bool NeedsForge;       // a forge nearby
        // Needs an actual heat source adjacent — a lit brazier or campfire. A
        // forge does not count for these.
        public readonly bool NeedsHeat;
        public readonly string Category;       // submenu tab ("Armor", "Weaponry", …)
        /// <summary>
        /// The default Alchemy with a minimum of 0 stands for a recipe that has no second
        /// requirement.
        /// </summary>
        public readonly SkillName SecondSkill; // a recipe is often two skills at once
        public readonly double SecondSkillMin;

        public Recipe(SkillName skill, string name, double minSkill, ushort output, ushort outputAmount,
            (ushort id, ushort amount)[] materials, bool needsForge = false, string category = "",
            SkillName secondSkill = SkillName.Alchemy, double secondSkillMin = 0, bool needsHeat = false)
        {
            Category = category; Skill = skill; Name = name; MinSkill = minSkill; Output = output;
            OutputAmount = outputAmount; Materials = materials; NeedsForge = needsForge;
            NeedsHeat = needsHeat; SecondSkill = secondSkill; SecondSkillMin = secondSkillMin;
        }
    }
}

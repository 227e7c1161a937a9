/*
 * Holds the fixed spell table, which the static constructor fills on first use. Each row goes
 * through Add, which derives mana cost and minimum skill from the circle and stores the result
 * twice: in a dictionary keyed by spell id and in a list that keeps insertion order. TryGet reads
 * the dictionary, while All and StarterBook expose the list order, StarterBook as an array copied
 * once after the last row. The other static methods are pure lookups over enums or numbers:
 * reagent names and graphics, cast sounds, whether an effect helps or harms, and ResultSentence,
 * which turns a spell, a target name and an outcome number into a sentence with no subject.
 * SpellVisual is a small immutable value bundling a graphic, an effect kind and a sound.
 */
using System;
using System.Collections.Generic;

namespace UOClone.Shared
{
    /// <summary>
    /// Every spell the game knows: its circle, mana and skill requirements,
    /// reagents, words of power and cast sound. Also builds the sentence a
    /// client shows for what a spell did.
    /// </summary>
    public static class SpellTable
    {
        /// <summary>
        /// A const, so code compiled against it copies the value in, and changing it means
        /// rebuilding those callers.
        /// </summary>
        public const ushort SpellbookGraphic = 3834;

        /// <summary>
        /// Every reagent, in a fixed order.
        /// </summary>
        public static readonly Reagent[] AllReagents =
        {
            Reagent.BlackPearl, Reagent.BloodMoss, Reagent.Garlic, Reagent.Ginseng,
            Reagent.MandrakeRoot, Reagent.NightShade, Reagent.SulfurousAsh, Reagent.SpidersSilk,
        };

        /// <summary>
        /// The lookup by id behind TryGet. Add writes through the indexer, so a second row with the
        /// same id replaces the first here, while both stay in Ordered.
        /// </summary>
        private static readonly Dictionary<SpellId, SpellInfo> ById = new Dictionary<SpellId, SpellInfo>();
        /// <summary>
        /// Every row in the order Add was called, duplicates included. It backs All and is the
        /// source StarterBook is copied from.
        /// </summary>
        private static readonly List<SpellInfo> Ordered = new List<SpellInfo>();

        /// <summary>Every spell id, in table order.</summary>
        public static readonly SpellId[] StarterBook;

        /// <summary>
        /// Runs once, before SpellTable is first used. The initializers of ById, Ordered and
        /// AllReagents have already run by then, which Add depends on. Rows go from circle 1 to
        /// circle 8, eight per circle, alphabetical by display name within each circle. That order
        /// is what All and StarterBook show.
        /// </summary>
        static SpellTable()
        {
            // First circle
            Add(SpellId.Clumsy, "Clumsy", 1, 1.25, SpellEffect.DebuffDex, SpellTarget.Mobile, 0, 0, "Uus Jux",
                new[] { Reagent.BloodMoss, Reagent.NightShade });
            // Arguments per row are id, display name, circle, cast time in seconds, effect kind,
            // target kind, minimum and maximum amount, words of power, and reagents. Mana and
            // minimum skill are not passed; Add derives them from the circle.
            Add(SpellId.CreateFood, "Create Food", 1, 1.25, SpellEffect.CreateFood, SpellTarget.None, 0, 0, "In Mani Ylem",
                new[] { Reagent.Garlic, Reagent.Ginseng, Reagent.MandrakeRoot });
            Add(SpellId.Feeblemind, "Feeblemind", 1, 1.25, SpellEffect.DebuffInt, SpellTarget.Mobile, 0, 0, "Rel Wis",
                new[] { Reagent.NightShade, Reagent.Ginseng });
            // Heal's 6 and 12 are its minimum and maximum. Only Damage, AreaDamage and Heal rows
            // carry nonzero amounts; every other row passes 0 and 0.
            Add(SpellId.Heal, "Heal", 1, 1.25, SpellEffect.Heal, SpellTarget.Mobile, 6, 12, "In Mani",
                new[] { Reagent.Garlic, Reagent.Ginseng, Reagent.SpidersSilk });
            // A single-reagent row; reagent arrays in this table hold between one and four
            // entries.
            Add(SpellId.MagicArrow, "Magic Arrow", 1, 1.25, SpellEffect.Damage, SpellTarget.Mobile, 4, 9, "In Por Ylem",
                new[] { Reagent.SulfurousAsh });
            Add(SpellId.NightSight, "Night Sight", 1, 1.25, SpellEffect.NightSight, SpellTarget.Mobile, 0, 0, "In Lor",
                new[] { Reagent.SulfurousAsh, Reagent.SpidersSilk });
            Add(SpellId.ReactiveArmor, "Reactive Armor", 1, 1.25, SpellEffect.ReactiveArmor, SpellTarget.None, 0, 0, "Flam Sanct",
                new[] { Reagent.Garlic, Reagent.SpidersSilk, Reagent.SulfurousAsh });
            Add(SpellId.Weaken, "Weaken", 1, 1.25, SpellEffect.DebuffStr, SpellTarget.Mobile, 0, 0, "Des Mani",
                new[] { Reagent.Garlic, Reagent.NightShade });

            // Second circle
            Add(SpellId.Agility, "Agility", 2, 1.5, SpellEffect.BuffDex, SpellTarget.Mobile, 0, 0, "Ex Uus",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot });
            // Cast time is passed per row rather than computed. Every row follows 1.0 plus 0.25
            // per circle (circle 2 gives 1.5, circle 8 gives 3.0), so moving a spell to another
            // circle means editing this number as well.
            Add(SpellId.Cunning, "Cunning", 2, 1.5, SpellEffect.BuffInt, SpellTarget.Mobile, 0, 0, "Uus Wis",
                new[] { Reagent.MandrakeRoot, Reagent.NightShade });
            Add(SpellId.Cure, "Cure", 2, 1.5, SpellEffect.Cure, SpellTarget.Mobile, 0, 0, "An Nox",
                new[] { Reagent.Garlic, Reagent.Ginseng });
            Add(SpellId.Harm, "Harm", 2, 1.5, SpellEffect.Damage, SpellTarget.Mobile, 6, 14, "An Mani",
                new[] { Reagent.NightShade, Reagent.SpidersSilk });
            // NotImplemented rows still get mana, skill and reagents like any other.
            // ResultSentence has no case for that effect, so they fall to its default "casts ...
            // on ..." line.
            Add(SpellId.MagicTrap, "Magic Trap", 2, 1.5, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "In Jux",
                new[] { Reagent.Garlic, Reagent.SpidersSilk, Reagent.SulfurousAsh });
            Add(SpellId.MagicUntrap, "Magic Untrap", 2, 1.5, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "An Jux",
                new[] { Reagent.BloodMoss, Reagent.SulfurousAsh });
            Add(SpellId.Protection, "Protection", 2, 1.5, SpellEffect.Protection, SpellTarget.None, 0, 0, "Uus Sanct",
                new[] { Reagent.Garlic, Reagent.Ginseng, Reagent.SulfurousAsh });
            Add(SpellId.Strength, "Strength", 2, 1.5, SpellEffect.BuffStr, SpellTarget.Mobile, 0, 0, "Uus Mani",
                new[] { Reagent.MandrakeRoot, Reagent.NightShade });

            // Third circle
            Add(SpellId.Bless, "Bless", 3, 1.75, SpellEffect.BlessAll, SpellTarget.Mobile, 0, 0, "Rel Sanct",
                new[] { Reagent.Garlic, Reagent.MandrakeRoot });
            // Fireball at circle 3 gets mana 9 from ManaForCircle and a minimum skill of 3 ×
            // 200/14 − 20 ≈ 22.86 from MinSkillForCircle.
            Add(SpellId.Fireball, "Fireball", 3, 1.75, SpellEffect.Damage, SpellTarget.Mobile, 10, 20, "Vas Flam",
                new[] { Reagent.BlackPearl });
            Add(SpellId.MagicLock, "Magic Lock", 3, 1.75, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "An Por",
                new[] { Reagent.BloodMoss, Reagent.Garlic, Reagent.SulfurousAsh });
            Add(SpellId.Poison, "Poison", 3, 1.75, SpellEffect.Poison, SpellTarget.Mobile, 0, 0, "In Nox",
                new[] { Reagent.NightShade });
            Add(SpellId.Telekinesis, "Telekinesis", 3, 1.75, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Ort Por Ylem",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot });
            // The Ground-targeted rows are Teleport, Wall of Stone, Dispel Field and the four
            // field spells. Dispel is Mobile and Mass Dispel is None, though all three dispels
            // share the DispelField effect.
            Add(SpellId.Teleport, "Teleport", 3, 1.75, SpellEffect.Teleport, SpellTarget.Ground, 0, 0, "Rel Por",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot });
            Add(SpellId.Unlock, "Unlock", 3, 1.75, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Ex Por",
                new[] { Reagent.BloodMoss, Reagent.SulfurousAsh });
            Add(SpellId.WallOfStone, "Wall of Stone", 3, 1.75, SpellEffect.WallOfStone, SpellTarget.Ground, 0, 0, "In Sanct Ylem",
                new[] { Reagent.BloodMoss, Reagent.Garlic });

            // Fourth circle
            Add(SpellId.ArchCure, "Arch Cure", 4, 2.0, SpellEffect.ArchCure, SpellTarget.Mobile, 0, 0, "Vas An Nox",
                new[] { Reagent.Garlic, Reagent.Ginseng, Reagent.MandrakeRoot });
            Add(SpellId.ArchProtection, "Arch Protection", 4, 2.0, SpellEffect.ArchProtection, SpellTarget.None, 0, 0, "Vas Uus Sanct",
                new[] { Reagent.Garlic, Reagent.Ginseng, Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            Add(SpellId.Curse, "Curse", 4, 2.0, SpellEffect.CurseAll, SpellTarget.Mobile, 0, 0, "Des Sanct",
                new[] { Reagent.Garlic, Reagent.NightShade, Reagent.SulfurousAsh });
            Add(SpellId.FireField, "Fire Field", 4, 2.0, SpellEffect.FireField, SpellTarget.Ground, 0, 0, "In Flam Grav",
                new[] { Reagent.BlackPearl, Reagent.SulfurousAsh, Reagent.SpidersSilk });
            // ResultSentence picks its wording by effect, not by id, so Greater Heal reads exactly
            // like Heal except for the spell name in the already-whole case.
            Add(SpellId.GreaterHeal, "Greater Heal", 4, 2.0, SpellEffect.Heal, SpellTarget.Mobile, 15, 28, "In Vas Mani",
                new[] { Reagent.Garlic, Reagent.Ginseng, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            Add(SpellId.Lightning, "Lightning", 4, 2.0, SpellEffect.Damage, SpellTarget.Mobile, 14, 26, "Por Ort Grav",
                new[] { Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            Add(SpellId.ManaDrain, "Mana Drain", 4, 2.0, SpellEffect.ManaDrain, SpellTarget.Mobile, 0, 0, "Ort Rel",
                new[] { Reagent.BlackPearl, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            Add(SpellId.Recall, "Recall", 4, 2.0, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Kal Ort Por",
                new[] { Reagent.BlackPearl, Reagent.BloodMoss, Reagent.MandrakeRoot });

            // Fifth circle
            Add(SpellId.BladeSpirits, "Blade Spirits", 5, 2.25, SpellEffect.Summon, SpellTarget.None, 0, 0, "In Jux Hur Ylem",
                new[] { Reagent.BlackPearl, Reagent.MandrakeRoot, Reagent.NightShade });
            Add(SpellId.DispelField, "Dispel Field", 5, 2.25, SpellEffect.DispelField, SpellTarget.Ground, 0, 0, "An Grav",
                new[] { Reagent.BlackPearl, Reagent.Garlic, Reagent.SpidersSilk, Reagent.SulfurousAsh });
            Add(SpellId.Incognito, "Incognito", 5, 2.25, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Kal In Ex",
                new[] { Reagent.BloodMoss, Reagent.Garlic, Reagent.NightShade });
            Add(SpellId.MagicReflection, "Magic Reflection", 5, 2.25, SpellEffect.MagicReflect, SpellTarget.None, 0, 0, "In Jux Sanct",
                new[] { Reagent.Garlic, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            // Mind Blast's 18 to 32 is a Damage range, so ResultSentence reports whatever amount
            // the caller passes as damage to the named target.
            Add(SpellId.MindBlast, "Mind Blast", 5, 2.25, SpellEffect.Damage, SpellTarget.Mobile, 18, 32, "Por Corp Wis",
                new[] { Reagent.BlackPearl, Reagent.MandrakeRoot, Reagent.NightShade, Reagent.SulfurousAsh });
            Add(SpellId.Paralyze, "Paralyze", 5, 2.25, SpellEffect.Paralyze, SpellTarget.Mobile, 0, 0, "An Ex Por",
                new[] { Reagent.Garlic, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            Add(SpellId.PoisonField, "Poison Field", 5, 2.25, SpellEffect.PoisonField, SpellTarget.Ground, 0, 0, "In Nox Grav",
                new[] { Reagent.BlackPearl, Reagent.NightShade, Reagent.SpidersSilk });
            // Every Summon row reads "calls a creature to serve." on success in ResultSentence,
            // whichever creature the id names.
            Add(SpellId.SummonCreature, "Summon Creature", 5, 2.25, SpellEffect.Summon, SpellTarget.None, 0, 0, "Kal Xen",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk });

            // Sixth circle
            Add(SpellId.Dispel, "Dispel", 6, 2.5, SpellEffect.DispelField, SpellTarget.Mobile, 0, 0, "An Ort",
                new[] { Reagent.Garlic, Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            Add(SpellId.EnergyBolt, "Energy Bolt", 6, 2.5, SpellEffect.Damage, SpellTarget.Mobile, 24, 40, "Corp Por",
                new[] { Reagent.BlackPearl, Reagent.NightShade });
            Add(SpellId.Explosion, "Explosion", 6, 2.5, SpellEffect.Damage, SpellTarget.Mobile, 26, 44, "Vas Ort Flam",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot });
            Add(SpellId.Invisibility, "Invisibility", 6, 2.5, SpellEffect.Invisibility, SpellTarget.Mobile, 0, 0, "An Lor Xen",
                new[] { Reagent.BloodMoss, Reagent.NightShade });
            Add(SpellId.Mark, "Mark", 6, 2.5, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Kal Por Ylem",
                new[] { Reagent.BlackPearl, Reagent.BloodMoss, Reagent.MandrakeRoot });
            Add(SpellId.MassCurse, "Mass Curse", 6, 2.5, SpellEffect.MassCurse, SpellTarget.None, 0, 0, "Vas Des Sanct",
                new[] { Reagent.Garlic, Reagent.MandrakeRoot, Reagent.NightShade, Reagent.SulfurousAsh });
            Add(SpellId.ParalyzeField, "Paralyze Field", 6, 2.5, SpellEffect.ParalyzeField, SpellTarget.Ground, 0, 0, "In Ex Grav",
                new[] { Reagent.BlackPearl, Reagent.Ginseng, Reagent.SpidersSilk });
            Add(SpellId.Reveal, "Reveal", 6, 2.5, SpellEffect.Reveal, SpellTarget.None, 0, 0, "Wis Quas",
                new[] { Reagent.BloodMoss, Reagent.SulfurousAsh });

            // Seventh circle
            Add(SpellId.ChainLightning, "Chain Lightning", 7, 2.75, SpellEffect.AreaDamage, SpellTarget.None, 22, 38, "Vas Ort Grav",
                new[] { Reagent.BlackPearl, Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            Add(SpellId.EnergyField, "Energy Field", 7, 2.75, SpellEffect.EnergyField, SpellTarget.Ground, 0, 0, "In Sanct Grav",
                new[] { Reagent.BlackPearl, Reagent.MandrakeRoot, Reagent.SpidersSilk, Reagent.SulfurousAsh });
            // Flamestrike carries the largest Damage amounts in the table, 34 to 56.
            Add(SpellId.Flamestrike, "Flamestrike", 7, 2.75, SpellEffect.Damage, SpellTarget.Mobile, 34, 56, "Kal Vas Flam",
                new[] { Reagent.SpidersSilk, Reagent.SulfurousAsh });
            Add(SpellId.GateTravel, "Gate Travel", 7, 2.75, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Vas Rel Por",
                new[] { Reagent.BlackPearl, Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            Add(SpellId.ManaVampire, "Mana Vampire", 7, 2.75, SpellEffect.ManaVampire, SpellTarget.Mobile, 0, 0, "Ort Sanct",
                new[] { Reagent.BlackPearl, Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            // Mass Dispel uses the DispelField effect with target None; ResultSentence reads its
            // effect number as a count of fields.
            Add(SpellId.MassDispel, "Mass Dispel", 7, 2.75, SpellEffect.DispelField, SpellTarget.None, 0, 0, "Vas An Ort",
                new[] { Reagent.BlackPearl, Reagent.Garlic, Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            // The area rows (Chain Lightning, Meteor Swarm, Earthquake) take target None yet carry
            // a damage range. In ResultSentence their effect number is read as a count of foes,
            // not as damage.
            Add(SpellId.MeteorSwarm, "Meteor Swarm", 7, 2.75, SpellEffect.AreaDamage, SpellTarget.None, 26, 44, "Flam Kal Des Ylem",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SulfurousAsh, Reagent.SpidersSilk });
            Add(SpellId.Polymorph, "Polymorph", 7, 2.75, SpellEffect.NotImplemented, SpellTarget.None, 0, 0, "Vas Ylem Rel",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk });

            // Eighth circle
            Add(SpellId.Earthquake, "Earthquake", 8, 3.0, SpellEffect.AreaDamage, SpellTarget.None, 30, 50, "In Vas Por",
                new[] { Reagent.BloodMoss, Reagent.Ginseng, Reagent.MandrakeRoot, Reagent.SulfurousAsh });
            Add(SpellId.EnergyVortex, "Energy Vortex", 8, 3.0, SpellEffect.Summon, SpellTarget.None, 0, 0, "Vas Corp Por",
                new[] { Reagent.BlackPearl, Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.NightShade });
            // Resurrection is one of the beneficial effects. ResultSentence words an effect of 0
            // as the target not being dead.
            Add(SpellId.Resurrection, "Resurrection", 8, 3.0, SpellEffect.Resurrect, SpellTarget.Mobile, 0, 0, "An Corp",
                new[] { Reagent.BloodMoss, Reagent.Garlic, Reagent.Ginseng });
            Add(SpellId.SummonAirElemental, "Summon Air Elemental", 8, 3.0, SpellEffect.Summon, SpellTarget.None, 0, 0, "Kal Vas Xen Hur",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            Add(SpellId.SummonDaemon, "Summon Daemon", 8, 3.0, SpellEffect.Summon, SpellTarget.None, 0, 0, "Kal Vas Xen Corp",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk, Reagent.SulfurousAsh });
            Add(SpellId.SummonEarthElemental, "Summon Earth Elemental", 8, 3.0, SpellEffect.Summon, SpellTarget.None, 0, 0, "Kal Vas Xen Ylem",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk });
            Add(SpellId.SummonFireElemental, "Summon Fire Elemental", 8, 3.0, SpellEffect.Summon, SpellTarget.None, 0, 0, "Kal Vas Xen Flam",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk, Reagent.SulfurousAsh });
            Add(SpellId.SummonWaterElemental, "Summon Water Elemental", 8, 3.0, SpellEffect.Summon, SpellTarget.None, 0, 0, "Kal Vas Xen An Flam",
                new[] { Reagent.BloodMoss, Reagent.MandrakeRoot, Reagent.SpidersSilk });

            // StarterBook is a copy of Ordered taken here, after the last row, so it lists all 64
            // ids in table order. Rows added later through the internal Add would show up in All
            // and TryGet but not in this array.
            var ids = new List<SpellId>();
            foreach (var spell in Ordered)
                ids.Add(spell.Id);
            StarterBook = ids.ToArray();
        }

        /// <summary>
        /// Builds one SpellInfo and registers it in both collections. It is internal, so other code
        /// in this assembly can also call it after the static constructor has finished.
        /// </summary>
        internal static void Add(SpellId id, string name, int circle, double castSeconds, SpellEffect effect,
            SpellTarget target, int min, int max, string words, Reagent[] reagents)
        {
            // Circle 8 yields 50 mana and a minimum skill of about 94.29. A circle outside 1 to 8
            // still yields 50 mana, because ManaForCircle's default covers it, and circle 0 or
            // below yields skill 0.
            var info = new SpellInfo(id, name, circle, ManaForCircle(circle), MinSkillForCircle(circle),
                castSeconds, effect, target, min, max, words, reagents);
            ById[id] = info;
            Ordered.Add(info);
        }

        /// <summary>Mana a caster needs to even attempt a spell of this circle.</summary>
        public static int ManaForCircle(int circle)
        {
            // Costs follow no formula. Circle 8 and every value outside 1 to 7, including 0 and
            // negatives, fall to the default of 50.
            switch (circle)
            {
                case 1: return 4;
                case 2: return 6;
                case 3: return 9;
                case 4: return 11;
                case 5: return 14;
                case 6: return 20;
                case 7: return 40;
                default: return 50;
            }
        }

        /// <summary>
        /// How skilled a caster has to be before a spell of this circle has any
        /// chance at all. Rises linearly with the circle and never drops below zero.
        /// </summary>
        public static double MinSkillForCircle(int circle)
        {
            // Math.Max resolves to the double overload here, so the result keeps its fraction.
            // Circle 1 gives about 14.29 − 20 = −5.71, clamped to 0; circle 2 gives about 8.57,
            // circle 5 about 51.43, circle 7 about 80, and circle 8 about 94.29.
            return Math.Max(0, circle * SkillStep - SkillOffset);
        }

        /// <summary>
        /// About 14.29 skill per circle, with the division done at compile time. Both values are
        /// constants, so declaring them after MinSkillForCircle and using them from the static
        /// constructor carries no initialization-order risk.
        /// </summary>
        private const double SkillStep = 200.0 / 14;
        private const double SkillOffset = 20;

        /// <summary>The reagent's item graphic.</summary>
        public static ushort GraphicOf(Reagent reagent)
        {
            // There are only seven explicit cases. SpidersSilk and any unlisted value get the
            // default graphic, so a new Reagent member needs its own case here and in NameOf.
            switch (reagent)
            {
                case Reagent.BlackPearl: return 0x0F7A;
                case Reagent.BloodMoss: return 0x0F7B;
                case Reagent.Garlic: return 0x0F84;
                case Reagent.Ginseng: return 0x0F85;
                case Reagent.MandrakeRoot: return 0x0F86;
                case Reagent.NightShade: return 0x0F88;
                case Reagent.SulfurousAsh: return 0x0F8C;
                default: return 0x0F8D;
            }
        }

        public static bool TryGet(SpellId id, out SpellInfo info)
        {
            // Returns false and leaves info at its default value when the id has no row.
            return ById.TryGetValue(id, out info);
        }

        /// <summary>
        /// Hands out Ordered itself through a read-only interface, in table order, so it reflects
        /// any later Add.
        /// </summary>
        public static IReadOnlyList<SpellInfo> All => Ordered;

        /// <summary>
        /// Whether an effect helps its target — curing, healing, a blessing —
        /// rather than working against it.
        /// </summary>
        public static bool IsBeneficialEffect(SpellEffect effect)
        {
            // The beneficial and harmful sets share no effect, and many effects fall in neither,
            // for example Protection, NightSight, Teleport, Summon, the fields and NotImplemented.
            // For those, both methods return false, so "not harmful" cannot be taken to mean
            // "beneficial".
            switch (effect)
            {
                case SpellEffect.Heal:
                case SpellEffect.Cure:
                case SpellEffect.ArchCure:
                case SpellEffect.BuffStr:
                case SpellEffect.BuffDex:
                case SpellEffect.BuffInt:
                case SpellEffect.BlessAll:
                case SpellEffect.ArchProtection:
                case SpellEffect.Resurrect:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether an effect measurably hurts its target.
        /// </summary>
        public static bool IsHarmfulEffect(SpellEffect effect)
        {
            // Paralyze and the two mana drains count as harmful alongside damage and the stat
            // debuffs, so any check built on this method treats them all alike.
            switch (effect)
            {
                case SpellEffect.Damage:
                case SpellEffect.AreaDamage:
                case SpellEffect.Poison:
                case SpellEffect.Paralyze:
                case SpellEffect.ManaDrain:
                case SpellEffect.ManaVampire:
                case SpellEffect.DebuffStr:
                case SpellEffect.DebuffDex:
                case SpellEffect.DebuffInt:
                case SpellEffect.CurseAll:
                case SpellEffect.MassCurse:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The line a caster sees for the outcome of a spell. It names the
        /// target as well as the effect.
        /// </summary>
        public static string ResultSentence(SpellInfo info, string target, bool self, int effect)
        {
            // Shared wording for a target that resists. For example, a Poison cast at the target
            // "a rat" gives "casts Poison at a rat, who resists it."
            string Resists(string spell, string who)
            {
                return "casts " + spell + " at " + who + ", who resists it.";
            }

            // Pluralizes by appending "s" unless n is exactly 1. Count(1, "foe") is "1 foe",
            // Count(3, "hit point") is "3 hit points", and 0 or a negative n also takes the
            // plural, as in "0 souls".
            string Count(int n, string noun)
            {
                return n == 1 ? "1 " + noun : string.Format("{0} {1}s", n, noun);
            }

            // Every returned sentence starts with a verb and has no subject. The effect argument
            // is an amount (damage, hit points, mana) or a count (foes, souls, fields), depending
            // on the branch. In most branches, 0 selects the failed or empty wording.
            string name = info.Name;
            // When self is true the target is ignored. A null target reads as "nothing" here but
            // as "nobody" in resisterName.
            string targetName = self ? "themselves" : (target ?? "nothing");
            string resisterName = self ? "themselves" : (target ?? "nobody");

            // The branch is chosen by info.Effect, not by the spell id, so spells sharing an
            // effect share their wording.
            switch (info.Effect)
            {
                // Damage has no zero branch, so effect 0 prints "for 0 damage." For example,
                // target "a rat", effect 12 and Magic Arrow give "strikes a rat with Magic Arrow
                // for 12 damage."
                case SpellEffect.Damage:
                    return string.Format("strikes {0} with {1} for {2} damage.", targetName, name, effect);

                // Here effect is the number of foes hit, not damage. For example, 3 with Meteor
                // Swarm gives "strikes 3 foes with Meteor Swarm."
                case SpellEffect.AreaDamage:
                    return effect == 0
                        ? "casts " + name + ", and it finds nobody."
                        : "strikes " + Count(effect, "foe") + " with " + name + ".";

                // Effect is the hit points restored; 0 means the target was already at full
                // health.
                case SpellEffect.Heal:
                    return effect == 0
                        ? "casts " + name + " on " + targetName + ", already whole."
                        : "heals " + targetName + " for " + Count(effect, "hit point") + ".";

                case SpellEffect.Cure:
                    return effect == 0
                        ? "casts " + name + " on " + targetName + ", who was not poisoned."
                        : "cures " + targetName + " of poison.";

                // Arch Cure ignores both target and self, and reports only how many were cured.
                case SpellEffect.ArchCure:
                    return effect == 0
                        ? "casts " + name + ", and nobody needed it."
                        : "cures " + Count(effect, "poisoned soul") + ".";

                case SpellEffect.Resurrect:
                    return effect == 0
                        ? "casts " + name + " on " + targetName + ", who is not dead."
                        : "brings " + targetName + " back from death.";

                // Poison and Paralyze carry no amount: any nonzero effect gives the same success
                // line.
                case SpellEffect.Poison:
                    return effect == 0 ? Resists(name, resisterName) : "poisons " + targetName + ".";

                case SpellEffect.Paralyze:
                    return effect == 0 ? Resists(name, resisterName) : "holds " + targetName + " fast.";

                // An effect of 7 against "a mage" gives "drains 7 mana from a mage." Mana Vampire
                // below adds "into themselves".
                case SpellEffect.ManaDrain:
                    return effect == 0
                        ? Resists(name, resisterName)
                        : string.Format("drains {0} mana from {1}.", effect, targetName);

                case SpellEffect.ManaVampire:
                    return effect == 0
                        ? Resists(name, resisterName)
                        : string.Format("drains {0} mana from {1} into themselves.", effect, targetName);

                // The three stat debuffs and Curse share one success line that names the spell and
                // the target; no amount appears.
                case SpellEffect.DebuffStr:
                case SpellEffect.DebuffDex:
                case SpellEffect.DebuffInt:
                case SpellEffect.CurseAll:
                    return effect == 0 ? Resists(name, resisterName) : "casts " + name + " on " + targetName + ".";

                // Like Arch Cure, this ignores target and self and reports only a count of foes.
                case SpellEffect.MassCurse:
                    return effect == 0
                        ? "casts " + name + ", and it finds nobody."
                        : "curses " + Count(effect, "foe") + ".";

                // There is no zero branch here, so effect 0 prints "shields 0 souls from harm."
                case SpellEffect.ArchProtection:
                    return "shields " + Count(effect, "soul") + " from harm.";

                // Ignores effect entirely. With self false and a null target, it reads "hides
                // nothing from sight."
                case SpellEffect.Invisibility:
                    return self ? "fades from sight." : "hides " + targetName + " from sight.";

                case SpellEffect.Reveal:
                    return effect == 0
                        ? "casts " + name + ", and nothing is hiding."
                        : "reveals " + Count(effect, "hidden figure") + ".";

                // The success wording ignores the spell name and the ground target; only zero
                // versus nonzero matters.
                case SpellEffect.Teleport:
                    return effect == 0 ? "casts " + name + ", and goes nowhere." : "steps through the air.";

                // All field effects and Wall of Stone ignore target, self and effect.
                case SpellEffect.FireField:
                case SpellEffect.PoisonField:
                case SpellEffect.ParalyzeField:
                case SpellEffect.EnergyField:
                case SpellEffect.WallOfStone:
                    return "lays " + name + " across the ground.";

                // Shared by Dispel, Dispel Field and Mass Dispel. Effect counts the fields
                // removed, so 2 gives "dispels 2 fields."
                case SpellEffect.DispelField:
                    return effect == 0
                        ? "casts " + name + ", and there was nothing to dispel."
                        : "dispels " + Count(effect, "field") + ".";

                // Nonzero counts are not shown; 1 and 5 both read "calls a creature to serve."
                case SpellEffect.Summon:
                    return effect == 0 ? "casts " + name + ", and nothing answers." : "calls a creature to serve.";

                // Ignores every argument except which effect the spell has.
                case SpellEffect.CreateFood:
                    return "conjures a loaf of bread.";

                // Reached by the three buffs, Bless, Protection, Night Sight, Reactive Armor,
                // Magic Reflection and NotImplemented. Unlike targetName, a null target here
                // yields "on themselves" even when self is false. With "a guard" and self false,
                // Bless gives "casts Bless on a guard."
                default:
                    return (target != null && !self) ? "casts " + name + " on " + targetName + "." : "casts " + name + " on themselves.";
            }
        }

        /// <summary>The display name of a reagent.</summary>
        public static string NameOf(Reagent reagent)
        {
            // The default returns "spider's silk" both for SpidersSilk and for any unlisted value,
            // matching GraphicOf.
            switch (reagent)
            {
                case Reagent.BlackPearl: return "black pearl";
                case Reagent.BloodMoss: return "blood moss";
                case Reagent.Garlic: return "garlic";
                case Reagent.Ginseng: return "ginseng";
                case Reagent.MandrakeRoot: return "mandrake root";
                case Reagent.NightShade: return "nightshade";
                case Reagent.SulfurousAsh: return "sulfurous ash";
                default: return "spider's silk";
            }
        }

        /// <summary>
        /// The cast sound for each spell, or 0 for a spell without one.
        /// </summary>
        public static ushort SoundOf(SpellId id)
        {
            // Several ids share a value, such as the summon spells, or Reactive Armor, Protection
            // and Magic Reflection. The result depends only on the id, never on the effect.
            switch (id)
            {
                case SpellId.Clumsy: return 0x1DF;
                case SpellId.CreateFood: return 0x1E2;
                case SpellId.Feeblemind: return 0x1E4;
                case SpellId.Heal: return 0x1F2;
                case SpellId.MagicArrow: return 0x1E5;
                case SpellId.NightSight: return 0x1E3;
                case SpellId.ReactiveArmor: return 0x1E9;
                case SpellId.Weaken: return 0x1E6;
                case SpellId.Agility: return 0x1E7;
                case SpellId.Cunning: return 0x1EB;
                case SpellId.Cure: return 0x1E0;
                case SpellId.Harm: return 0x0FC;
                case SpellId.MagicTrap: return 0x1EF;
                case SpellId.MagicUntrap: return 0x1F0;
                case SpellId.Protection: return 0x1E9;
                case SpellId.Strength: return 0x1EE;
                case SpellId.Bless: return 0x1EA;
                case SpellId.Fireball: return 0x44B;
                case SpellId.MagicLock: return 0x1FA;
                case SpellId.Poison: return 0x205;
                case SpellId.Telekinesis: return 0x1F5;
                case SpellId.Teleport: return 0x1FE;
                case SpellId.Unlock: return 0x1FF;
                case SpellId.WallOfStone: return 0x1F6;
                case SpellId.ArchCure: return 0x299;
                case SpellId.ArchProtection: return 0x299;
                case SpellId.Curse: return 0x1E1;
                case SpellId.FireField: return 0x20C;
                case SpellId.GreaterHeal: return 0x202;
                case SpellId.Lightning: return 0x29;
                case SpellId.ManaDrain: return 0x28E;
                case SpellId.Recall: return 0x1FC;
                case SpellId.BladeSpirits: return 0x215;
                case SpellId.DispelField: return 0x201;
                case SpellId.Incognito: return 0x3BD;
                case SpellId.MagicReflection: return 0x1E9;
                case SpellId.MindBlast: return 0x213;
                case SpellId.Paralyze: return 0x204;
                case SpellId.PoisonField: return 0x20B;
                case SpellId.SummonCreature: return 0x215;
                case SpellId.Dispel: return 0x201;
                case SpellId.EnergyBolt: return 0x20A;
                case SpellId.Explosion: return 0x307;
                case SpellId.Invisibility: return 0x3C4;
                case SpellId.Mark: return 0x1FA;
                case SpellId.MassCurse: return 0x1FB;
                case SpellId.ParalyzeField: return 0x20B;
                case SpellId.Reveal: return 0x1FD;
                case SpellId.ChainLightning: return 0x29;
                case SpellId.EnergyField: return 0x20B;
                case SpellId.Flamestrike: return 0x208;
                case SpellId.GateTravel: return 0x20E;
                case SpellId.ManaVampire: return 0x1F9;
                case SpellId.MassDispel: return 0x201;
                case SpellId.MeteorSwarm: return 0x160;
                case SpellId.Polymorph: return 0x20F;
                case SpellId.Earthquake: return 0x220;
                case SpellId.EnergyVortex: return 0x215;
                case SpellId.Resurrection: return 0x214;
                case SpellId.SummonAirElemental:
                case SpellId.SummonDaemon:
                case SpellId.SummonEarthElemental:
                case SpellId.SummonFireElemental:
                case SpellId.SummonWaterElemental: return 0x215;
                // Every id added in the static constructor has a case above, so 0 comes back only
                // for an id outside the table.
                default: return 0;
            }
        }
    }

    /// <summary>
    /// What a spell shows: a graphic, the kind of effect, and a sound.
    /// </summary>
    public readonly struct SpellVisual
    {
        /// <summary>
        /// All three fields are set once by the constructor and cannot change afterwards; a default
        /// SpellVisual has each of them at zero.
        /// </summary>
        public readonly ushort Graphic;
        public readonly EffectKind Kind;
        public readonly ushort Sound;

        public SpellVisual(ushort graphic, EffectKind kind, ushort sound)
        {
            Graphic = graphic;
            Kind = kind;
            Sound = sound;
        }
    }
}

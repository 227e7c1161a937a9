/*
 * Builds NPCs for the simulation: each template is an action that fills a SimMobile's name, stats,
 * skills, sound, hue, clothes and backpack loot using the sim's random source. Names resolve
 * through TryByName or ByName, which try the hand-written templates and the Shopkeepers table
 * first and bestiary rows second, then wrap the chosen template so it stamps the requested name
 * onto Template after it runs. Shopkeepers share one setup with fixed stats, a random skin hue and
 * random clothes, while monsters call SetCreatureProfile and roll gold plus chance-based extras
 * into the backpack. Separate lookups map a finished mobile back to an animated body, a minimum
 * taming skill and a body code.
 */
using System;
using UOClone.Shared;

namespace UOClone.Sim
{
    /// <summary>
    /// Monsters and townsfolk the world spawns. Each one is just a procedure
    /// that fills in a <see cref="SimMobile"/> — stats, hue, gear — and the
    /// spawner calls it once per live instance.
    /// </summary>
    public static class NpcTemplates
    {
        /// <summary>
        /// Body codes returned by BodyOf. BodyPlayer is also its result for any name other than the
        /// three listed there.
        /// </summary>
        public const byte BodyPlayer = 0;
        public const byte BodyOrc = 1;
        public const byte BodyRat = 2;
        public const byte BodyMongbat = 3;

        /// <summary>
        /// Item graphics handed to sim.Dress. Townsperson, brigand and guard outfits pick from
        /// these.
        /// </summary>
        const ushort Shirt = 5399;
        const ushort FancyShirt = 7933;
        const ushort Doublet = 8059;
        const ushort ShortPants = 5422;
        const ushort LongPants = 5433;
        const ushort Kilt = 5431;
        const ushort Skirt = 5398;
        const ushort Sandals = 5901;
        const ushort Shoes = 5903;
        const ushort Boots = 5899;
        const ushort ThighBoots = 5905;
        const ushort Bandana = 5440;
        const ushort PlateChest = 5141;
        const ushort PlateArms = 5136;
        const ushort PlateLegs = 5137;
        const ushort PlateGorget = 5139;
        const ushort PlateGloves = 5140;
        const ushort Halberd = 5182;

        /// <summary>
        /// Weapon graphics for brigands. OneOf picks one uniformly from the seven entries, and the
        /// weapon is dressed with hue 0.
        /// </summary>
        static readonly ushort[] BrigandArms = { 3936, 5185, 3934, 3913, 5044, 3922, 3932 };

        // ------------------------------------------------------------------
        // Townsfolk.
        // ------------------------------------------------------------------

        public static void Alchemist(WorldSim sim, SimMobile mob) =>
            Shopkeeper(sim, mob, WorldSim.VendorKind.Alchemist, "an alchemist");

        /// <summary>
        /// Each of these shortcuts passes the same kind and print name as the matching row of the
        /// Shopkeepers table.
        /// </summary>
        public static void MageVendor(WorldSim sim, SimMobile mob) =>
            Shopkeeper(sim, mob, WorldSim.VendorKind.Mage, "a mage");

        public static void Healer(WorldSim sim, SimMobile mob) =>
            Shopkeeper(sim, mob, WorldSim.VendorKind.Healer, "a healer");

        public static void Provisioner(WorldSim sim, SimMobile mob) =>
            Shopkeeper(sim, mob, WorldSim.VendorKind.Provisioner, "a provisioner");

        public static void Stablemaster(WorldSim sim, SimMobile mob) =>
            Shopkeeper(sim, mob, WorldSim.VendorKind.Stablemaster, "a stablemaster");

        /// <summary>
        /// Scans the Shopkeepers table in order and returns the first row whose template matches,
        /// ignoring case. For example, "Weaver" yields Tailor. An unmatched name yields
        /// VendorKind.None.
        /// </summary>
        public static WorldSim.VendorKind VendorKindOf(string template)
        {
            // The match ignores case here, while Shop and HandWritten compare names exactly, so
            // "Tailor" resolves to a kind here but not to a spawn template.
            for (int i = 0; i < Shopkeepers.Length; i++)
                if (string.Equals(Shopkeepers[i].template, template, StringComparison.OrdinalIgnoreCase))
                    return Shopkeepers[i].kind;
            return WorldSim.VendorKind.None;
        }

        /// <summary>
        /// The one table of shopkeepers. Template name → print and stock kind.
        /// Spawning and the by-name lookup read it, so adding a shopkeeper is
        /// one line.
        /// </summary>
        public static readonly (string template, string print, WorldSim.VendorKind kind)[] Shopkeepers =
        {
            ("alchemist",      "an alchemist",      WorldSim.VendorKind.Alchemist),
            ("mage",           "a mage",            WorldSim.VendorKind.Mage),
            ("healer",         "a healer",          WorldSim.VendorKind.Healer),
            ("provisioner",    "a provisioner",     WorldSim.VendorKind.Provisioner),
            ("stablemaster",   "a stablemaster",    WorldSim.VendorKind.Stablemaster),
            ("veterinarian",   "a veterinarian",    WorldSim.VendorKind.Stablemaster),
            ("tailor",         "a tailor",          WorldSim.VendorKind.Tailor),
            ("weaver",         "a weaver",          WorldSim.VendorKind.Tailor),
            ("tavernkeeper",   "a tavern keeper",   WorldSim.VendorKind.Tavernkeeper),
            ("barkeeper",      "a barkeeper",       WorldSim.VendorKind.Tavernkeeper),
            ("waiter",         "a waiter",          WorldSim.VendorKind.Tavernkeeper),
            ("innkeeper",      "an innkeeper",      WorldSim.VendorKind.Innkeeper),
            ("fisherman",      "a fisherman",       WorldSim.VendorKind.Fisherman),
            ("shipwright",     "a shipwright",      WorldSim.VendorKind.Fisherman),
            ("armorer",        "an armorer",        WorldSim.VendorKind.Armorer),
            ("butcher",        "a butcher",         WorldSim.VendorKind.Butcher),
            ("carpenter",      "a carpenter",       WorldSim.VendorKind.Carpenter),
            ("architect",      "an architect",      WorldSim.VendorKind.Carpenter),
            ("blacksmith",     "a blacksmith",      WorldSim.VendorKind.Blacksmith),
            ("weaponsmith",    "a weaponsmith",     WorldSim.VendorKind.Blacksmith),
            ("baker",          "a baker",           WorldSim.VendorKind.Baker),
            ("cook",           "a cook",            WorldSim.VendorKind.Baker),
            ("miller",         "a miller",          WorldSim.VendorKind.Baker),
            ("tanner",         "a tanner",          WorldSim.VendorKind.Tanner),
            ("furtrader",      "a fur trader",      WorldSim.VendorKind.Tanner),
            ("scribe",         "a scribe",          WorldSim.VendorKind.Scribe),
            ("mapmaker",       "a mapmaker",        WorldSim.VendorKind.Scribe),
            ("realestatebroker", "a real estate broker", WorldSim.VendorKind.Scribe),
            ("jeweler",        "a jeweler",         WorldSim.VendorKind.Jeweler),
            ("bowyer",         "a bowyer",          WorldSim.VendorKind.Bowyer),
            ("farmer",         "a farmer",          WorldSim.VendorKind.Farmer),
            ("beekeeper",      "a beekeeper",       WorldSim.VendorKind.Farmer),
            ("tinker",         "a tinker",          WorldSim.VendorKind.Tinker),
            ("cobbler",        "a cobbler",         WorldSim.VendorKind.Cobbler),
        };

        /// <summary>
        /// Turns a Shopkeepers row into a spawn action for HandWritten's default branch. It returns
        /// null when no template matches exactly, which lets Lookup go on to the bestiary.
        /// </summary>
        static Action<WorldSim, SimMobile> Shop(string name)
        {
            // Rows are checked top to bottom and the first exact, case-sensitive match wins.
            // Several templates may share one kind, such as "baker", "cook" and "miller", and each
            // keeps its own print name.
            foreach (var shop in Shopkeepers)
                if (string.Equals(shop.template, name, StringComparison.Ordinal))
                    return (sim, mob) => Shopkeeper(sim, mob, shop.kind, shop.print);
            return null;
        }

        /// <summary>A banker: a townsperson flagged as the bank.</summary>
        public static void Banker(WorldSim sim, SimMobile mob)
        {
            // A banker gets the shopkeeper stats and clothes, but its Vendor stays None.
            // AnimBodyOf and MinTameSkill therefore read its name instead of treating it as a
            // shop.
            Shopkeeper(sim, mob, WorldSim.VendorKind.None, "a banker");
            // Set after Shopkeeper, which does not touch this flag.
            mob.IsBanker = true;
        }

        /// <summary>A horse: a passive beast that can be ridden.</summary>
        public static void Horse(WorldSim sim, SimMobile mob)
        {
            // The arguments to SetCreatureProfile follow BuildFromRow's order: str, dex, int,
            // hits, the combat skill, wrestling, tactics, and minimum and maximum damage. The
            // horse gets str 60, dex 65, int 8, 36 hits, wrestling and tactics 31, and damage 3 to
            // 4.
            mob.Name = "a horse";
            mob.IsNpc = true;
            mob.SetCreatureProfile(60, 65, 8, 36, SkillName.Wrestling, 31, 31, 3, 4);
            mob.SetSkill(SkillName.MagicResist, 27.5);
            mob.BaseSoundID = 168;
            mob.MountItemId = 0x3E9F;  // the mount item a ride wears (16031)
            // A horse gets no GiveLoot call, so it carries no gold.
            mob.Passive = true;
        }

        // ------------------------------------------------------------------
        // Elementals and summons.
        // ------------------------------------------------------------------

        /// <summary>An energy vortex.</summary>
        public static void EnergyVortex(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an energy vortex";
            mob.IsNpc = true;
            // Berserk and RankTargetsByInt are set here and on the blade spirit only. The blade
            // spirit sets RankTargetsByInt to false explicitly.
            mob.Berserk = true;
            mob.RankTargetsByInt = true;
            mob.SetCreatureProfile(200, 200, 100, 70, SkillName.Wrestling, 120, 100, 14, 17);
            mob.SetSkill(SkillName.MagicResist, 99.9);
            // Natural armor is set after the profile, in the same order every creature template
            // here uses.
            mob.SetNaturalArmor(40);
            mob.BaseSoundID = 21;
            mob.Hue = 20;
        }

        public static void AirElemental(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an air elemental";
            mob.IsNpc = true;
            // The elementals differ only in name, profile, resist, armor and sound. None of them
            // gets a hue or loot.
            mob.SetCreatureProfile(200, 200, 100, 150, SkillName.Wrestling, 80, 100, 6, 9);
            mob.SetSkill(SkillName.MagicResist, 60);
            mob.SetNaturalArmor(40);
            mob.BaseSoundID = 655;
        }

        public static void EarthElemental(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an earth elemental";
            mob.IsNpc = true;
            mob.SetCreatureProfile(200, 70, 70, 180, SkillName.Wrestling, 90, 100, 14, 21);
            mob.SetSkill(SkillName.MagicResist, 65);
            mob.SetNaturalArmor(34);
            mob.BaseSoundID = 268;
        }

        public static void FireElemental(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a fire elemental";
            mob.IsNpc = true;
            mob.SetCreatureProfile(200, 200, 100, 200, SkillName.Wrestling, 92, 100, 9, 14);
            mob.SetSkill(SkillName.MagicResist, 85);
            mob.SetNaturalArmor(40);
            mob.BaseSoundID = 838;
        }

        public static void WaterElemental(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a water elemental";
            mob.IsNpc = true;
            mob.SetCreatureProfile(200, 70, 100, 165, SkillName.Wrestling, 85, 100, 12, 16);
            mob.SetSkill(SkillName.MagicResist, 75);
            mob.SetNaturalArmor(40);
            mob.BaseSoundID = 278;
        }

        /// <summary>A blade spirit.</summary>
        public static void BladeSpirits(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a blade spirit";
            mob.IsNpc = true;
            mob.Berserk = true;
            mob.RankTargetsByInt = false;
            mob.SetCreatureProfile(150, 150, 100, 80, SkillName.Wrestling, 90, 90, 10, 14);
            mob.SetSkill(SkillName.MagicResist, 70);
            mob.SetNaturalArmor(40);
            mob.BaseSoundID = 570;
        }

        // ------------------------------------------------------------------
        // Guards.
        // ------------------------------------------------------------------

        /// <summary>
        /// A guard: invulnerable, always in war mode, dressed in plate with a
        /// halberd.
        /// </summary>
        public static void Guard(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a guard";
            mob.IsNpc = true;
            mob.IsGuard = true;
            mob.Str = 1000;
            mob.Dex = 150;
            mob.Int = 100;
            // Hits is assigned after Str, Dex and Int so the guard starts at whatever HitsMax
            // reports for the stats just set.
            mob.Hits = mob.HitsMax;
            mob.WarMode = true;
            mob.Invulnerable = true;
            // Zero natural damage in both bounds. The plate pieces and halberd below are all
            // dressed with hue 0, unlike the random cloth hues of townsfolk.
            mob.NaturalDamageMin = 0;
            mob.NaturalDamageMax = 0;
            mob.Hue = RandomSkinHue(sim);
            sim.Dress(mob, PlateChest, 0);
            sim.Dress(mob, PlateArms, 0);
            sim.Dress(mob, PlateLegs, 0);
            sim.Dress(mob, PlateGorget, 0);
            sim.Dress(mob, PlateGloves, 0);
            sim.Dress(mob, Halberd, 0);
        }

        /// <summary>
        /// Shared setup for every shopkeeper and the banker. It fixes str 60, dex 40 and int 60,
        /// fills hits, leaves war mode off, zeroes natural damage, then rolls a skin hue and an
        /// outfit. The rolls happen in that order, so each spawn draws from sim.Rng in a fixed
        /// sequence.
        /// </summary>
        static void Shopkeeper(WorldSim sim, SimMobile m, WorldSim.VendorKind kind, string name)
        {
            m.Name = name;
            m.IsNpc = true;
            m.Vendor = kind;
            m.Str = 60;
            m.Dex = 40;
            m.Int = 60;
            m.Hits = m.HitsMax;
            m.WarMode = false;
            m.NaturalDamageMin = 0;
            m.NaturalDamageMax = 0;
            m.Hue = RandomSkinHue(sim);
            // Reads m.Female, so gender must already be set before this call for the skirt and
            // kilt choices to apply.
            DressAsTownsperson(sim, m);
        }

        /// <summary>
        /// A skin hue, uniformly out of the SkinHueCount entries starting at SkinHueFirst.
        /// </summary>
        public static int RandomSkinHue(WorldSim sim) => CharacterCreation.SkinHueFirst + sim.Rng.Next(CharacterCreation.SkinHueCount);

        // ------------------------------------------------------------------
        // Townsperson dress.
        // ------------------------------------------------------------------

        static int RandomClothHue(WorldSim sim) => 2 + sim.Rng.Next(1000);

        /// <summary>
        /// Picks a uniform index from 0 to set.Length minus 1.
        /// </summary>
        static ushort OneOf(WorldSim sim, ushort[] set) => set[sim.Rng.Next(set.Length)];

        static void DressAsTownsperson(WorldSim sim, SimMobile m)
        {
            // Each of the three tops has a one-in-three chance.
            ushort top = sim.Rng.Next(3) switch { 0 => FancyShirt, 1 => Doublet, _ => Shirt };
            sim.Dress(m, top, RandomClothHue(sim));

            // Women roll a six-sided choice: 0 gives short pants (1/6), 1 or 2 gives a kilt (2/6)
            // and 3 to 5 give a skirt (3/6). Men get short or long pants at even odds.
            ushort bottom = m.Female
                ? sim.Rng.Next(6) switch { 0 => ShortPants, 1 or 2 => Kilt, _ => Skirt }
                : sim.Rng.Next(2) == 0 ? ShortPants : LongPants;
            sim.Dress(m, bottom, RandomClothHue(sim));

            // Sandals, shoes, thigh boots and boots each have a one-in-four chance, and each piece
            // gets its own cloth hue.
            ushort feet = sim.Rng.Next(4) switch { 0 => Sandals, 1 => Shoes, 2 => ThighBoots, _ => Boots };
            sim.Dress(m, feet, RandomClothHue(sim));
        }

        // ------------------------------------------------------------------
        // Loot: gold plus chance-rolled extras, straight into the backpack.
        // ------------------------------------------------------------------

        static void GiveLoot(WorldSim sim, SimMobile m, int minGold, int maxGold,
                             params (ushort item, int chance, ushort amount)[] extras)
        {
            // Gold is uniform over minGold to maxGold inclusive. For the rat, 0 and 6 give
            // Next(7), so 0 to 6 coins. If maxGold is below minGold, Math.Max forces Next(1),
            // which returns 0, so the amount is exactly minGold.
            int gold = minGold + sim.Rng.Next(Math.Max(1, maxGold - minGold + 1));
            // A roll of zero spawns no coin item. The amount is cast to ushort for
            // SpawnItemInBackpack.
            if (gold > 0) sim.SpawnItemInBackpack(m, WorldSim.GoldGraphic, (ushort)gold);   // gold coins
            // Each extra is rolled on its own, and Next(100) is below chance with a probability of
            // chance percent. One mobile can get all, some or none of its extras.
            foreach (var e in extras)
                if (sim.Rng.Next(100) < e.chance)
                    sim.SpawnItemInBackpack(m, e.item, e.amount);
        }

        /// <summary>An animated skeleton.</summary>
        public static void Skeleton(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a skeleton";
            mob.IsNpc = true;
            mob.BaseSoundID = 1165;
            mob.SetCreatureProfile(56, 46, 16, 40, SkillName.Wrestling, 45, 45, 4, 8);
            mob.SetNaturalArmor(16);
            // Skeleton extras: nightshade at 35% for 3, black pearl at 25% for 3, and item 3617 at
            // 20% for 4. Each is rolled on its own after the gold.
            GiveLoot(sim, mob, 15, 40,
                (SpellTable.GraphicOf(Reagent.NightShade), 35, 3),
                (SpellTable.GraphicOf(Reagent.BlackPearl), 25, 3),
                (3617, 20, 4));
        }

        /// <summary>A zombie.</summary>
        public static void Zombie(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a zombie";
            mob.IsNpc = true;
            mob.BaseSoundID = 471;
            mob.SetCreatureProfile(46, 31, 26, 48, SkillName.Wrestling, 40, 40, 4, 9);
            mob.SetNaturalArmor(14);
            GiveLoot(sim, mob, 20, 50,
                (SpellTable.GraphicOf(Reagent.Garlic), 40, 4),
                (SpellTable.GraphicOf(Reagent.MandrakeRoot), 25, 2));
        }

        /// <summary>
        /// A rat — trivial to kill, which makes it the right first target for
        /// proving the loot → weight → encumbrance chain end to end.
        /// </summary>
        public static void Rat(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a rat";
            mob.IsNpc = true;
            mob.BaseSoundID = 392;
            // Str 11, dex 30, int 8, 11 hits, wrestling and tactics 10, and damage 1 to 3.
            mob.SetCreatureProfile(11, 30, 8, 11, SkillName.Wrestling, 10, 10, 1, 3);
            mob.SetNaturalArmor(6);
            // A rat does not start fights on its own.
            mob.Passive = true;
            // No extras are passed, so only gold from 0 to 6 is rolled, and a 0 roll leaves the
            // backpack without gold.
            GiveLoot(sim, mob, 0, 6);
        }

        /// <summary>A mongbat.</summary>
        public static void Mongbat(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a mongbat";
            mob.IsNpc = true;
            mob.BaseSoundID = 422;
            mob.SetCreatureProfile(8, 35, 8, 20, SkillName.Wrestling, 25, 25, 1, 4);
            mob.SetNaturalArmor(8);
            GiveLoot(sim, mob, 2, 12);
        }

        /// <summary>An orc.</summary>
        public static void Orc(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an orc";
            mob.IsNpc = true;
            mob.BaseSoundID = 1114;
            mob.SetCreatureProfile(100, 90, 46, 100, SkillName.Wrestling, 60, 65, 5, 11);
            mob.SetNaturalArmor(28);
            // The dagger has a 30% chance for 1, and sulfurous ash a 30% chance for 4.
            GiveLoot(sim, mob, 25, 50,
                (0x0F52, 30, 1),                          // a dagger
                (SpellTable.GraphicOf(Reagent.SulfurousAsh), 30, 4));
        }

        /// <summary>A snake.</summary>
        public static void Snake(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a snake";
            mob.IsNpc = true;
            mob.BaseSoundID = 219;
            // No GiveLoot call, so a snake carries nothing.
            mob.SetCreatureProfile(28, 20, 8, 17, SkillName.Wrestling, 27, 27, 1, 4);
            mob.SetNaturalArmor(16);
        }

        /// <summary>A giant spider.</summary>
        public static void GiantSpider(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a giant spider";
            mob.IsNpc = true;
            mob.BaseSoundID = 904;
            mob.SetCreatureProfile(88, 85, 48, 53, SkillName.Wrestling, 58, 43, 5, 13);
            mob.SetNaturalArmor(16);
            // Spider's silk is the highest drop chance in this file: 60% for 5.
            GiveLoot(sim, mob, 10, 30, (SpellTable.GraphicOf(Reagent.SpidersSilk), 60, 5));
        }

        /// <summary>A scorpion.</summary>
        public static void Scorpion(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a scorpion";
            mob.IsNpc = true;
            mob.BaseSoundID = 397;
            mob.SetCreatureProfile(94, 85, 23, 56, SkillName.Wrestling, 58, 68, 5, 10);
            mob.SetNaturalArmor(28);
            GiveLoot(sim, mob, 25, 60);
        }

        /// <summary>A slime.</summary>
        public static void Slime(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a slime";
            mob.IsNpc = true;
            mob.BaseSoundID = 456;
            mob.SetCreatureProfile(28, 18, 18, 17, SkillName.Wrestling, 27, 27, 1, 5);
            mob.SetNaturalArmor(8);
            GiveLoot(sim, mob, 10, 30);
        }

        /// <summary>An imp.</summary>
        public static void Imp(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an imp";
            mob.IsNpc = true;
            mob.BaseSoundID = 422;
            mob.SetCreatureProfile(103, 70, 95, 62, SkillName.Wrestling, 42, 46, 10, 14);
            mob.SetNaturalArmor(30);
            GiveLoot(sim, mob, 25, 60, (SpellTable.GraphicOf(Reagent.SulfurousAsh), 40, 3));
        }

        /// <summary>A lizardman.</summary>
        public static void Lizardman(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a lizardman";
            mob.IsNpc = true;
            mob.BaseSoundID = 417;
            mob.SetCreatureProfile(108, 95, 48, 65, SkillName.Wrestling, 60, 68, 5, 7);
            mob.SetNaturalArmor(28);
            GiveLoot(sim, mob, 25, 60);
        }

        /// <summary>A ratman.</summary>
        public static void Ratman(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a ratman";
            mob.IsNpc = true;
            mob.BaseSoundID = 437;
            mob.SetCreatureProfile(108, 90, 48, 65, SkillName.Wrestling, 62, 62, 4, 5);
            mob.SetNaturalArmor(28);
            GiveLoot(sim, mob, 25, 60);
        }

        /// <summary>An ettin.</summary>
        public static void Ettin(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an ettin";
            mob.IsNpc = true;
            mob.BaseSoundID = 367;
            mob.SetCreatureProfile(150, 65, 43, 90, SkillName.Wrestling, 55, 60, 7, 17);
            mob.SetNaturalArmor(38);
            GiveLoot(sim, mob, 60, 120, (3617, 25, 3));
        }

        /// <summary>A troll.</summary>
        public static void Troll(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a troll";
            mob.IsNpc = true;
            mob.BaseSoundID = 461;
            mob.SetCreatureProfile(190, 55, 58, 114, SkillName.Wrestling, 60, 60, 8, 14);
            mob.SetNaturalArmor(40);
            GiveLoot(sim, mob, 60, 120);
        }

        /// <summary>An ogre.</summary>
        public static void Ogre(WorldSim sim, SimMobile mob)
        {
            mob.Name = "an ogre";
            mob.IsNpc = true;
            mob.BaseSoundID = 427;
            mob.SetCreatureProfile(180, 55, 58, 108, SkillName.Wrestling, 75, 65, 9, 11);
            mob.SetNaturalArmor(32);
            GiveLoot(sim, mob, 60, 120, (3617, 25, 3));
        }

        /// <summary>A grey wolf.</summary>
        public static void GreyWolf(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a grey wolf";
            mob.IsNpc = true;
            mob.BaseSoundID = 229;
            mob.SetCreatureProfile(68, 65, 43, 41, SkillName.Wrestling, 52, 52, 3, 7);
            mob.SetNaturalArmor(16);
            // Passive like the rat and the horse, and it gets no loot.
            mob.Passive = true;
        }

        /// <summary>A harpy.</summary>
        public static void Harpy(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a harpy";
            mob.IsNpc = true;
            mob.BaseSoundID = 402;
            mob.SetCreatureProfile(108, 98, 63, 65, SkillName.Wrestling, 75, 85, 5, 7);
            mob.SetNaturalArmor(28);
            GiveLoot(sim, mob, 50, 100);
        }

        /// <summary>A headless one.</summary>
        public static void HeadlessOne(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a headless one";
            mob.IsNpc = true;
            mob.BaseSoundID = 925;
            mob.SetCreatureProfile(38, 45, 23, 23, SkillName.Wrestling, 32, 32, 5, 10);
            mob.SetNaturalArmor(18);
            GiveLoot(sim, mob, 10, 30);
        }

        /// <summary>A ghoul.</summary>
        public static void Ghoul(WorldSim sim, SimMobile mob)
        {
            mob.Name = "a ghoul";
            mob.IsNpc = true;
            mob.BaseSoundID = 1154;
            mob.SetCreatureProfile(88, 85, 48, 53, SkillName.Wrestling, 50, 52, 7, 9);
            mob.SetNaturalArmor(28);
            GiveLoot(sim, mob, 25, 60, (SpellTable.GraphicOf(Reagent.NightShade), 30, 2));
        }

        // ------------------------------------------------------------------
        // NPC body silhouettes (animated form).
        // ------------------------------------------------------------------

        /// <summary>
        /// The animated-form body for a mobile: the human male/female body for
        /// players and vendors, the bestiary row's body when the name matches
        /// one, otherwise a body picked by a word in the name.
        /// </summary>
        public static int AnimBodyOf(SimMobile mob)
        {
            // A null mobile gets the male human body rather than an exception.
            if (mob == null) return CharacterCreation.BodyMale;
            // Players and any mobile with a shop kind use the human body for their gender. Bankers
            // and guards have Vendor None and so go on to the name checks below.
            if (!mob.IsNpc || mob.Vendor != WorldSim.VendorKind.None)
                return mob.Female ? CharacterCreation.BodyFemale : CharacterCreation.BodyMale;

            string name = mob.Name ?? "";
            // A bestiary row matched by public name takes priority over the word checks below.
            if (Bestiary.TryGetByName(name, out CreatureRow row))
            {
                // A human-bodied row follows the mobile's own gender. Any other row body is
                // returned as is.
                if (IsHumanBody(row.Body) && mob.Female) return CharacterCreation.BodyFemale;
                return row.Body;
            }

            // These checks are substring tests in order, and the first hit wins. "ratman" is
            // tested before "rat" because "a ratman" also contains "rat". Likewise, the four named
            // elementals come before the bare "elemental", which falls back to the earth
            // elemental's body.
            if (name.Contains("skeleton")) return 50;
            if (name.Contains("zombie"))   return 3;
            if (name.Contains("ratman"))   return 42;
            if (name.Contains("rat"))      return 238;
            if (name.Contains("mongbat"))  return 39;
            if (name.Contains("orc"))      return 17;
            if (name.Contains("snake"))    return 52;
            if (name.Contains("spider"))   return 28;
            if (name.Contains("scorpion")) return 48;
            if (name.Contains("slime"))    return 51;
            if (name.Contains("imp"))      return 74;
            if (name.Contains("lizardman"))return 35;
            if (name.Contains("ettin"))    return 18;
            if (name.Contains("troll"))    return 53;
            if (name.Contains("ogre"))     return 1;
            if (name.Contains("wolf"))     return 25;
            if (name.Contains("harpy"))    return 30;
            if (name.Contains("headless")) return 31;
            if (name.Contains("ghoul"))    return 153;
            if (name.Contains("horse"))    return 200;
            if (name.Contains("daemon"))   return 9;
            if (name.Contains("air elemental"))   return 13;
            if (name.Contains("earth elemental")) return 14;
            if (name.Contains("fire elemental"))  return 15;
            if (name.Contains("water elemental")) return 16;
            if (name.Contains("elemental")) return 14;
            if (name.Contains("vortex"))   return 13;
            // "a blade spirit" reaches this line and gets body 0x23E.
            if (name.Contains("spirit"))   return 0x23E;

            // Anything else falls back to the male/female human body.
            return mob.Female ? CharacterCreation.BodyFemale : CharacterCreation.BodyMale;
        }

        /// The BodyMale/BodyFemale human body pair.
        public static bool IsHumanBody(int body) =>
            body == CharacterCreation.BodyMale || body == CharacterCreation.BodyFemale;

        /// <summary>Whether the mobile's AnimBodyOf silhouette is one of the two
        /// human bodies.</summary>
        public static bool IsHuman(SimMobile mob) => IsHumanBody(AnimBodyOf(mob));

        /// <summary>
        /// Lowest taming skill a beast demands, by bestiary row or by a word in
        /// its name. Players, vendors, guards and anything unmatched return
        /// CreatureRow.Wild.
        /// </summary>
        public static double MinTameSkill(SimMobile mob)
        {
            // CreatureRow.Wild marks "cannot be tamed" and is also the result for anything
            // unmatched at the end. Players, all shop kinds and guards are excluded before the name
            // is read, even if their name contains a beast word.
            if (mob == null || !mob.IsNpc || mob.Vendor != WorldSim.VendorKind.None || mob.IsGuard)
                return CreatureRow.Wild;
            // A name with no beast word, such as "a banker", gets past the guard above and ends at
            // Wild.
            string name = mob.Name ?? "";
            // A bestiary row matched by public name supplies its own TameSkill first.
            if (Bestiary.TryGetByName(name, out CreatureRow r)) return r.TameSkill;
            if (name.Contains("horse")) return 29.1;
            // This is an exact comparison, unlike the substring checks, so "a ratman" does not
            // match it and ends at Wild. The rat and the mongbat are the only negative thresholds
            // here.
            if (name == "a rat") return -0.9;
            if (name.Contains("mongbat")) return -18.9;
            if (name.Contains("snake")) return 59.1;
            // Matches "a giant spider" but not a name holding only "spider".
            if (name.Contains("giant spider")) return 59.1;
            if (name.Contains("scorpion")) return 47.1;
            if (name.Contains("slime")) return 23.1;
            if (name.Contains("imp")) return 83.1;
            if (name.Contains("wolf")) return 53.1;
            return CreatureRow.Wild;
        }

        /// <summary>Monster public name → body code, for the three creatures that
        /// have one.</summary>
        public static byte BodyOf(SimMobile mob)
        {
            // Only these three exact public names have a code. Every other name, including a
            // bestiary creature, returns BodyPlayer.
            switch (mob.Name)
            {
                case "a rat":     return BodyRat;
                case "a mongbat": return BodyMongbat;
                case "an orc":    return BodyOrc;
                default:             return BodyPlayer;
            }
        }

        /// <summary>
        /// Instantiate a creature template by name, stamping the name onto the
        /// mobile so the spawn callback can look it up again later.
        /// </summary>
        public static Action<WorldSim, SimMobile> ByName(string name) =>
            TryByName(name) ?? throw new ArgumentException($"unknown npc template '{name}'");

        /// <summary>
        /// The same lookup without the throw: an unknown name yields null.
        /// </summary>
        public static Action<WorldSim, SimMobile> TryByName(string name)
        {
            // A null result means neither the hand-written set, the shop table nor the bestiary
            // knows the name.
            Action<WorldSim, SimMobile> template = Lookup(name);
            // The wrapper stamps Template after the template runs, so the key the caller asked
            // for, such as "spider", is stored instead of the public name "a giant spider".
            return template is null ? null : (sim, m) => { template(sim, m); m.Template = name; };
        }

        // One name space, two sources: the hand-written templates and the shop
        // table come first, then the bestiary.
        static Action<WorldSim, SimMobile> Lookup(string name)
        {
            // A hand-written or shop name shadows a bestiary row with the same key.
            if (HandWritten(name) is { } handWritten) return handWritten;
            if (!Bestiary.TryGet(name, out CreatureRow row)) return null;
            // The lambda captures the row found here, so later spawns reuse it without another
            // lookup.
            return (sim, m) => BuildFromRow(sim, m, row);
        }

        /// <summary>
        /// Builds a mobile purely from a bestiary row: name, sound, profile, magic resist, armor
        /// and the Passive flag. Rows with a human body then roll gender, skin and clothes, in that
        /// order, before the gold.
        /// </summary>
        static void BuildFromRow(WorldSim sim, SimMobile m, CreatureRow row)
        {
            m.Name = row.Name;
            m.IsNpc = true;
            m.BaseSoundID = row.Sound;
            m.SetCreatureProfile(row.Str, row.Dex, row.Int, row.Hits,
                                 SkillName.Wrestling, row.Wrestling, row.Tactics,
                                 row.DamageMin, row.DamageMax);
            m.SetSkill(SkillName.MagicResist, row.Resist);
            m.SetNaturalArmor(row.Armor);
            // Passive comes straight from the row, so a row can override what a hand-written
            // template would set.
            m.Passive = row.Passive;
            // Human-bodied bestiary rows get a random gender, a skin hue and
            // clothes.
            if (IsHumanBody(row.Body))
            {
                // Gender is rolled at even odds before dressing, because DressAsTownsperson and
                // the brigand outfit both read m.Female.
                m.Female = sim.Rng.Next(2) == 0;
                m.Hue = RandomSkinHue(sim);
                DressAsHumanoid(sim, m, row.Key);
            }
            // Gold from the row's range.
            if (row.GoldMax > 0)
                GiveLoot(sim, m, row.GoldMin, row.GoldMax);
        }

        /// <summary>
        /// Rows keyed "brigand", compared without regard to case, get a fixed outfit: bandana,
        /// fancy shirt, a skirt or short pants by gender, boots and one random weapon. Any other
        /// human row is dressed as a townsperson.
        /// </summary>
        static void DressAsHumanoid(WorldSim sim, SimMobile m, string key)
        {
            if (string.Equals(key, "brigand", StringComparison.OrdinalIgnoreCase))
            {
                sim.Dress(m, Bandana, RandomClothHue(sim));
                sim.Dress(m, FancyShirt, RandomClothHue(sim));
                sim.Dress(m, m.Female ? Skirt : ShortPants, RandomClothHue(sim));
                sim.Dress(m, Boots, RandomClothHue(sim));
                sim.Dress(m, OneOf(sim, BrigandArms), 0);
                // The return keeps a brigand from also getting the townsperson clothes.
                return;
            }
            DressAsTownsperson(sim, m);
        }

        // Hand-written rows + the shop table — the names the bestiary does
        // not carry.
        static Action<WorldSim, SimMobile> HandWritten(string name)
        {
            // Keys are compared exactly and are case-sensitive. Several keys differ from the
            // public name they produce: "spider" gives a giant spider, "wolf" a grey wolf and
            // "headless" a headless one.
            switch (name)
            {
                case "rat": return Rat;
                case "mongbat": return Mongbat;
                case "orc": return Orc;
                case "skeleton": return Skeleton;
                case "zombie": return Zombie;
                case "snake": return Snake;
                case "spider": return GiantSpider;
                case "scorpion": return Scorpion;
                case "slime": return Slime;
                case "imp": return Imp;
                case "lizardman": return Lizardman;
                case "ratman": return Ratman;
                case "ettin": return Ettin;
                case "troll": return Troll;
                case "ogre": return Ogre;
                case "wolf": return GreyWolf;
                case "harpy": return Harpy;
                case "headless": return HeadlessOne;
                case "ghoul": return Ghoul;
                case "banker": return Banker;
                case "horse": return Horse;
                // Shop returns null for any name outside the shop table, and Lookup then tries the
                // bestiary.
                default: return Shop(name);
            }
        }
    }
}

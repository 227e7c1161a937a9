/*
 * Builds the fixed sale catalogue for every vendor type and stores each list in Stock under its
 * VendorKind. Most lists are written out as literals, but the alchemist and mage lists are
 * generated from SpellTable and PotionTable, so a reagent, spell or potion added to those tables
 * shows up for sale without any change here. The innkeeper's list is a new list that starts with
 * the tavern keeper's 17 goods and then adds 9 of its own, 26 in all. The blacksmith's list has
 * three parts: its own four goods, then the armourer entries that pass IsSmithsWork, then 40
 * weapons. Prices belong to each vendor's list, not to the item, so the same graphic can cost
 * different amounts in different shops: a pickaxe is 12 at the provisioner, 22 at the smith and 25
 * at the tinker.
 */
using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

public sealed partial class WorldSim
{
    /// <summary>
    /// Fills Stock with one list of goods per VendorKind, each good given as picture, name, price
    /// and stock. The order of the blocks matters in two places. The innkeeper copies the
    /// tavern keeper's finished list, and the smith filters the armourer's list. Both sources must be
    /// built before they are read.
    /// </summary>
    private static void BuildStock()
    {
        // Alchemist: reagents by the hundred at 3g, empty bottles at 5,
        // mortar and pestle at 8, and every potion type we know.
        var alchemist = new List<VendorGood>();
        // One entry is made per reagent, in the order AllReagents yields them, so the list grows
        // with that table. The graphic and name come from SpellTable lookups on the reagent rather
        // than from literals.
        foreach (var r in SpellTable.AllReagents)
        {
            // The mage block builds these same entries in its own loop. A change to this price or
            // stock has to be made there too if the two shops are to keep charging the same for
            // reagents.
            alchemist.Add(new VendorGood(SpellTable.GraphicOf(r),
                SpellTable.NameOf(r), 3, 100));
        }
        // The empty bottle uses a literal graphic rather than a table constant. The provisioner
        // sells the same graphic under the same name at the same 5 gold, with the same stock of
        // 25.
        alchemist.Add(new VendorGood(3854, "an empty bottle", 5, 25));
        // Only 5 are stocked, against 100 of each reagent. The mortar's graphic comes from
        // CraftTable rather than a literal, like the other crafting tools in these lists.
        alchemist.Add(new VendorGood(CraftTable.MortarPestle, "a mortar and pestle", 8, 5));
        // Every potion at one price, lesser to greater.
        foreach (var p in PotionTable.All)
            alchemist.Add(new VendorGood(p.Key, PotionTable.NameOf(p.Key), 15, 10));
        // With R reagents and P potions, the alchemist ends with R + 2 + P entries. The reagents
        // come first, then the bottle and the mortar, then the potions in PotionTable.All order.
        Stock[VendorKind.Alchemist] = alchemist;

        // Mage: every spell scroll at 12 x circle, blank scrolls, pen and
        // ink, spellbooks, the reagents, and the bottled potions too.
        var mage = new List<VendorGood>();
        // Scrolls are generated from SpellTable.All, one per spell, and they lead the mage's list
        // ahead of every supply. A spell added to the table gets a scroll here, priced by its
        // circle, with no other change.
        foreach (var s in SpellTable.All)
        {
            // Every scroll shares ScrollGraphic, so the trailing s.Id is what ties a scroll to its
            // spell. The price scales with circle: a circle 3 spell costs 12 x 3 = 36, and circle
            // 8 costs 96. Stock is 5 per spell whatever the circle.
            mage.Add(new VendorGood(ScrollGraphic, $"{s.Name} scroll", 12 * s.Circle, 5, s.Id));
        }
        // The blank scroll repeats the scribe's entry exactly, at 5 gold with 50 in stock, so both
        // shops carry the same quantity.
        mage.Add(new VendorGood(CraftTable.BlankScroll, "a blank scroll", 5, 50));
        // The pen and ink costs the same 8 gold as at the scribe, but only 5 are stocked here
        // against 20 there.
        mage.Add(new VendorGood(CraftTable.ScribePen, "a pen and ink", 8, 5));
        // The spellbook's graphic is taken from SpellTable. Among these lists, only the mage sells
        // a spellbook.
        mage.Add(new VendorGood(SpellTable.SpellbookGraphic, "a spellbook", 18, 10));
        // This repeats the alchemist's reagent loop with the same 3 gold and stock of 100, so both
        // shops offer the full reagent set at one price. Changing the numbers in only one of the
        // two loops makes the shops charge differently.
        foreach (var r in SpellTable.AllReagents)
        {
            // The graphic and name come from the same SpellTable lookups as the alchemist's, so
            // both shops list a reagent under identical text.
            mage.Add(new VendorGood(SpellTable.GraphicOf(r),
                SpellTable.NameOf(r), 3, 100));
        }
        // Potions mirror the alchemist's at 15 gold and 10 each, again keyed by p.Key. The
        // healer's heal and refresh potions are literal entries at 15 gold with stock 20, not
        // drawn from PotionTable, so they do not follow changes to that table.
        foreach (var p in PotionTable.All)
            mage.Add(new VendorGood(p.Key, PotionTable.NameOf(p.Key), 15, 10));
        // With S spells, R reagents and P potions, the mage ends with S + 3 + R + P entries, where
        // S, R and P are the sizes of SpellTable.All, AllReagents and PotionTable.All.
        Stock[VendorKind.Mage] = mage;

        // Healer: bandages, folded cloth, sewing kits (the cloth's shaping
        // tool), the restoratives, and a few herbs besides.
        Stock[VendorKind.Healer] = new List<VendorGood>
        {
            new(3617, "a bandage", 5, 100),
            new(CraftTable.Cloth, "folded cloth", 2, 50),
            new(CraftTable.SewingKit, "a sewing kit", 6, 5),
            new(3852, "a heal potion", 15, 20),
            new(3851, "a refresh potion", 15, 20),
            new(SpellTable.GraphicOf(Reagent.Ginseng), "Ginseng", 3, 50),
            new(SpellTable.GraphicOf(Reagent.Garlic), "Garlic", 3, 50),
        };

        // Provisioner, the general store: a bit of everything.
        Stock[VendorKind.Provisioner] = new List<VendorGood>
        {
            new(3903, "arrows", 2, 100),
            new(7163, "crossbow bolts", 5, 100),
            new(2482, "a backpack", 15, 20),
            new(3705, "a pouch", 6, 20),
            new(3702, "a bag", 6, 20),
            new(2600, "a candle", 6, 20),
            new(3947, "a torch", 8, 20),
            new(2597, "a lantern", 2, 20),
            new(7192, "an oil flask", 10, 20),
            new(CraftTable.Lockpick, "a lockpick", 12, 20),
            new(5907, "a floppy hat", 7, 20),
            new(5908, "a wide-brim hat", 8, 20),
            new(5909, "a cap", 10, 20),
            new(5910, "a tall straw hat", 8, 20),
            new(5911, "a straw hat", 7, 20),
            new(5912, "a wizard's hat", 11, 20),
            new(7609, "a leather cap", 10, 20),
            new(5914, "a feathered hat", 10, 20),
            new(5915, "a tricorne hat", 8, 20),
            new(5440, "a bandana", 6, 20),
            new(5444, "a skullcap", 7, 20),
            new(4155, "a bread loaf", 6, 10),
            new(5642, "a leg of lamb", 8, 20),
            new(5640, "a chicken leg", 5, 20),
            new(2487, "a cooked bird", 17, 20),
            new(2452, "a pear", 3, 20),
            new(2512, "an apple", 3, 20),
            new(5154, "beeswax", 1, 50),
            new(SpellTable.GraphicOf(Reagent.Garlic), "Garlic", 3, 50),
            new(SpellTable.GraphicOf(Reagent.Ginseng), "Ginseng", 3, 50),
            new(3854, "an empty bottle", 5, 25),
            new(4081, "a red book", 15, 10),
            new(4082, "a blue book", 15, 10),
            new(4080, "a tan book", 15, 10),
            new(3709, "a wooden box", 14, 20),
            new(4110, "a copper key", 2, 20),
            new(2649, "a bedroll", 5, 20),
            new(CraftTable.Kindling, "kindling", 2, 50),
            new(4006, "a game board", 2, 20),
            new(3612, "a backgammon board", 2, 20),
            new(4007, "dice and cup", 2, 20),
            new(CraftTable.SmithHammer, "a smith's hammer", 12, 5),
            new(CraftTable.Saw, "a saw", 10, 5),
            new(CraftTable.TinkerTools, "tinker's tools", 10, 5),
            new(CraftTable.FletcherTools, "fletcher's tools", 8, 5),
            new(3718, "a pickaxe", 12, 5),
            new(3897, "a shovel", 8, 5),
            new(3907, "a hatchet", 10, 5),
            new(3520, "a fishing pole", 10, 5),
            new(CraftTable.Feathers, "a feather", 2, 100),
            new(3763, "a lute", 15, 3),
            new(3762, "a lap harp", 18, 3),
            new(3740, "a drum", 12, 3),
        };

        // Animal trainer: the beasts he'll train, and that's the whole job.
        Stock[VendorKind.Stablemaster] = new List<VendorGood>
        {
            new(8400, "a rat", 107, 10, creature: "rat"),
            new(8418, "a rabbit", 106, 10, creature: "rabbit"),
            new(8439, "a cat", 132, 10, creature: "cat"),
            new(8405, "a dog", 170, 10, creature: "dog"),
            new(8434, "an eagle", 402, 10, creature: "eagle"),
            new(8413, "a horse", 550, 10, creature: "horse"),
            new(8426, "a timber wolf", 768, 10, creature: "timber wolf"),
            new(8399, "a brown bear", 855, 10, creature: "brown bear"),
            new(8450, "a panther", 1271, 10, creature: "panther"),
            new(8411, "a grizzly bear", 1767, 10, creature: "grizzly bear"),
        };

        // Tailor: needles, dyes, the fancy clothes, and the basics to cut
        // blanks off.
        Stock[VendorKind.Tailor] = new List<VendorGood>
        {
            new(CraftTable.SewingKit, "a sewing kit", 3, 20),
            new(3999, "scissors", 11, 20),
            new(4011, "a dyeing tub", 8, 20),
            new(4009, "dyes", 8, 20),
            new(5399, "a shirt", 12, 20),
            new(7933, "a fancy shirt", 21, 20),
            new(5422, "short pants", 7, 20),
            new(5433, "long pants", 10, 20),
            new(7935, "a fancy dress", 26, 20),
            new(7937, "a plain dress", 13, 20),
            new(5431, "a kilt", 11, 20),
            new(5435, "a half apron", 10, 20),
            new(7939, "a robe", 18, 20),
            new(5397, "a cloak", 8, 20),
            new(8059, "a doublet", 13, 20),
            new(8097, "a tunic", 18, 20),
            new(8095, "a jester suit", 26, 20),
            new(5916, "a jester hat", 12, 20),
            new(5907, "a floppy hat", 7, 20),
            new(5908, "a wide-brim hat", 8, 20),
            new(5909, "a cap", 10, 20),
            new(5910, "a tall straw hat", 8, 20),
            new(5911, "a straw hat", 7, 20),
            new(5912, "a wizard's hat", 11, 20),
            new(7609, "a leather cap", 10, 20),
            new(5914, "a feathered hat", 10, 20),
            new(5915, "a tricorne hat", 8, 20),
            new(5440, "a bandana", 6, 20),
            new(5444, "a skullcap", 7, 20),
            new(3989, "a bolt of cloth", 100, 10),
            new(CraftTable.Cloth, "folded cloth", 2, 50),
            new(5991, "uncut cloth", 2, 50),
            new(3577, "a bale of cotton", 102, 10),
            new(CarveTable.Wool, "a pile of wool", 62, 10),
            new(6812, "a bundle of flax", 102, 10),
            new(4000, "a spool of thread", 18, 20),
        };

        // Tavern keeper: bread, cheese, a meal apiece - the everyday food, and
        // the board games to play on it.
        Stock[VendorKind.Tavernkeeper] = new List<VendorGood>
        {
            new(4155, "a bread loaf", 6, 10),
            new(2430, "a wheel of cheese", 21, 10),
            new(2487, "a cooked bird", 17, 20),
            new(5642, "a leg of lamb", 8, 20),
            new(5640, "a chicken leg", 5, 20),
            new(2546, "a cut of ribs", 7, 20),
            new(5625, "a bowl of carrots", 3, 20),
            new(5626, "a bowl of corn", 3, 20),
            new(5627, "a bowl of lettuce", 3, 20),
            new(5628, "a bowl of peas", 3, 20),
            new(5629, "a pewter bowl", 2, 20),
            new(5636, "a bowl of stew", 3, 20),
            new(5638, "tomato soup", 3, 20),
            new(4161, "a baked pie", 7, 20),
            new(4006, "a game board", 2, 20),
            new(3612, "a backgammon board", 2, 20),
            new(4007, "dice and cup", 2, 20),
        };

        // The innkeeper: the tavern keeper's goods, plus fruit and a few supplies.
        Stock[VendorKind.Innkeeper] = new List<VendorGood>(Stock[VendorKind.Tavernkeeper]!)
        {
            new(2514, "a peach", 3, 20),
            new(2452, "a pear", 3, 20),
            new(2513, "a bunch of grapes", 3, 20),
            new(2512, "an apple", 3, 20),
            new(5919, "a banana", 2, 20),
            new(3947, "a torch", 7, 20),
            new(2600, "a candle", 6, 20),
            new(5154, "beeswax", 1, 50),
            new(2482, "a backpack", 15, 20),
        };

        // Fisherman.
        Stock[VendorKind.Fisherman] = new List<VendorGood>
        {
            new(2426, "a raw fish steak", 3, 50),
            new(3542, "a small fish", 3, 20),
            new(3543, "a small fish", 3, 20),
            new(CraftTable.RawFish, "a fish", 6, 80),
            new(2509, "a fish", 6, 80),
            new(2510, "a fish", 6, 80),
            new(2511, "a fish", 6, 80),
            new(3520, "a fishing pole", 15, 20),
            new(5365, "a spyglass", 3, 20),
        };

        // Armourer: the whole leather range, the shields, and the plate,
        // chain and ring besides.
        var armour = new List<VendorGood>
        {
            new(5069, "leather sleeves", 80, 20),
            new(5068, "a leather tunic", 101, 20),
            new(5062, "leather gloves", 60, 20),
            new(5063, "a leather gorget", 74, 20),
            new(5067, "leather leggings", 80, 20),
            new(7609, "a leather cap", 10, 20),
            new(7174, "leather armor", 116, 20),
            new(7178, "a leather bustier", 97, 20),
            new(7168, "leather shorts", 86, 20),
            new(7176, "a leather skirt", 87, 20),
            new(5084, "studded sleeves", 87, 20),
            new(5083, "a studded tunic", 128, 20),
            new(5077, "studded gloves", 79, 20),
            new(5078, "a studded gorget", 73, 20),
            new(5082, "studded leggings", 103, 20),
            new(7170, "studded armor", 142, 20),
            new(7180, "a studded bustier", 120, 20),
            new(7026, "a bronze shield", 66, 20),
            new(7027, "a buckler", 50, 20),
            new(7028, "a kite shield", 123, 20),
            new(7030, "a heater shield", 231, 20),
            new(7032, "a wooden kite shield", 70, 20),
            new(7035, "a metal shield", 121, 20),
            new(5139, "a platemail gorget", 104, 20),
            new(5141, "platemail", 243, 20),
            new(5137, "platemail legs", 218, 20),
            new(5136, "platemail arms", 188, 20),
            new(5140, "platemail gloves", 155, 20),
            new(5138, "a plate helm", 21, 20),
            new(5128, "a close helmet", 18, 20),
            new(5129, "a close helm", 18, 20),
            new(5130, "a helmet", 31, 20),
            new(5131, "a helmet", 18, 20),
            new(5134, "a bascinet", 18, 20),
            new(5132, "a norse helm", 18, 20),
            new(5051, "a chainmail coif", 17, 20),
            new(5055, "a chainmail tunic", 143, 20),
            new(5054, "chainmail leggings", 149, 20),
            new(5100, "a ringmail tunic", 121, 20),
            new(5104, "ringmail leggings", 90, 20),
            new(5102, "ringmail sleeves", 85, 20),
            new(5099, "ringmail gloves", 93, 20),
        };
        // The smith loop below reads the local armour list directly, not Stock, so it sees exactly
        // these 42 entries in this order whatever happens to this assignment. The leather pieces
        // here cost about twice the tanner's: a leather tunic is 101 here against 47 at the
        // tanner.
        Stock[VendorKind.Armorer] = armour;

        // Butcher.
        Stock[VendorKind.Butcher] = new List<VendorGood>
        {
            new(2425, "a slice of bacon", 7, 20),
            new(2505, "a ham", 26, 20),
            new(2496, "a sausage", 18, 20),
            new(5639, "a raw chicken leg", 6, 20),
            new(2489, "a raw bird", 9, 20),
            new(5641, "a raw leg of lamb", 9, 20),
            new(2545, "a cut of raw ribs", 16, 20),
            new(5110, "a butcher knife", 13, 20),
            new(3779, "a cleaver", 13, 20),
            new(3780, "a skinning knife", 13, 20),
        };

        // Carpenter: what wood is there to turn out? Staves, mostly.
        Stock[VendorKind.Carpenter] = new List<VendorGood>
        {
            new(3569, "a black staff", 22, 20),
            new(5112, "a gnarled staff", 16, 20),
            new(3721, "a quarter staff", 19, 20),
            new(3713, "a shepherd's crook", 20, 20),
            new(4142, "nails", 3, 20),
            new(4187, "an axle", 2, 20),
            new(CraftTable.Boards, "boards", 3, 50),
            new(4324, "a draw knife", 10, 20),
            new(4325, "a froe", 10, 20),
            new(4327, "a scorp", 10, 20),
            new(4326, "an inshave", 10, 20),
            new(4136, "a dovetail saw", 12, 20),
            new(CraftTable.Saw, "a saw", 15, 20),
            new(4138, "a hammer", 17, 20),
            new(4140, "moulding planes", 11, 20),
            new(4146, "a smoothing plane", 10, 20),
            new(4144, "a jointing plane", 11, 20),
            new(3740, "a drum", 21, 20),
            new(3741, "a tambourine", 21, 20),
            new(3762, "a lap harp", 21, 20),
            new(3763, "a lute", 21, 20),
            new(7034, "a wooden shield", 30, 20),
        };

        // Blacksmith: ingots and tools, the smith-made armour off the
        // armourer's list, and every blade and hafted head his forge can
        // turn out.
        var smith = new List<VendorGood>
        {
            new(IronIngot, "iron ingots", 5, 50),
            new(CraftTable.Tongs, "tongs", 13, 20),
            new(CraftTable.SmithHammer, "a smith's hammer", 21, 20),
            new(7034, "a wooden shield", 30, 20),
        };
        // Entries are visited in the armour list's order, so the smith's armour section keeps the
        // armourer's layout. If k entries match, the smith ends with 4 + k + 40 goods: the four
        // literals above, the k armour pieces, then the weapons.
        foreach (var good in armour)
        {
            // Only the graphic is tested, and a matching entry is added as the armourer has it, so
            // its name, price and stock carry over unchanged; platemail, if it matches, sells at
            // 243 in both shops. The two entries named "a helmet" have different graphics, 5130
            // and 5131, so each is judged on its own.
            if (IsSmithsWork(good.Graphic))
                smith.Add(good);
        }
        // The weapons are appended after the armour, so the smith's list runs own goods, armour,
        // then weapons. Some repeat other vendors at other prices: the hatchet is 25 here but 10
        // at the provisioner. The bow and crossbows match the bowyer at 40, 55 and 55, and the
        // four staves match the carpenter at 22, 16, 19 and 20.
        smith.AddRange(new VendorGood[]
        {
            new(3909, "an executioner's axe", 30, 20),
            new(3911, "a battle axe", 26, 20),
            new(5187, "a two handed axe", 32, 20),
            new(3913, "an axe", 40, 20),
            new(3915, "a double axe", 52, 20),
            new(5115, "a large battle axe", 33, 20),
            new(5040, "a war axe", 29, 20),
            new(3907, "a hatchet", 25, 20),
            new(3718, "a pickaxe", 22, 20),
            new(3917, "a bardiche", 60, 20),
            new(5182, "a halberd", 42, 20),
            new(3920, "a crossbow", 55, 20),
            new(5117, "a heavy crossbow", 55, 20),
            new(5042, "a bow", 40, 20),
            new(5110, "a butcher knife", 14, 20),
            new(3922, "a dagger", 21, 20),
            new(3779, "a cleaver", 15, 20),
            new(3780, "a skinning knife", 14, 20),
            new(5181, "a hammer pick", 26, 20),
            new(5044, "a club", 16, 20),
            new(3932, "a mace", 28, 20),
            new(5179, "a maul", 21, 20),
            new(5177, "a war hammer", 25, 20),
            new(5127, "a war mace", 31, 20),
            new(3719, "a pitchfork", 19, 20),
            new(5123, "a short spear", 23, 20),
            new(3938, "a long spear", 31, 20),
            new(5125, "a war fork", 32, 20),
            new(5185, "a cutlass", 24, 20),
            new(5119, "a katana", 33, 20),
            new(5121, "a kryss", 32, 20),
            new(3934, "a broadsword", 35, 20),
            new(3937, "a longsword", 55, 20),
            new(5048, "a thin longsword", 27, 20),
            new(5049, "a viking sword", 55, 20),
            new(5046, "a scimitar", 36, 20),
            new(3569, "a black staff", 22, 20),
            new(5112, "a gnarled staff", 16, 20),
            new(3721, "a quarter staff", 19, 20),
            new(3713, "a shepherd's crook", 20, 20),
        });
        // The finished smith list is stored here, and no later block reads or changes it. The
        // wooden shield at 30 matches the carpenter's price for the same graphic.
        Stock[VendorKind.Blacksmith] = smith;

        // The baker's two bread loaves differ in both graphic and price, 4155 at 6 and 4156 at 5.
        // Graphic 4155 at 6 is also the provisioner's and the tavern keeper's loaf, though those
        // stock 10 where the baker stocks 20. The roast pig, at 106 with 5 in stock, is the
        // dearest food in these lists.
        Stock[VendorKind.Baker] = new List<VendorGood>
        {
            new(4155, "a bread loaf", 6, 20),
            new(4156, "a bread loaf", 5, 20),
            new(2444, "French bread", 5, 20),
            new(4161, "a baked pie", 7, 20),
            new(2537, "a cake", 13, 20),
            new(2538, "muffins", 3, 20),
            new(5643, "a pan of cookies", 3, 20),
            new(4160, "a cheese pizza", 8, 10),
            new(2491, "a roast pig", 106, 5),
            new(2540, "a jar of honey", 3, 20),
            new(4153, "a sack of flour", 3, 20),
            new(2590, "a bowl of flour", 7, 20),
            new(4163, "a rolling pin", 2, 20),
            new(4158, "a flour sifter", 2, 20),
            new(CraftTable.Skillet, "a frypan", 3, 20),
            new(3894, "a sheaf of hay", 2, 20),
        };

        // Tanner.
        Stock[VendorKind.Tanner] = new List<VendorGood>
        {
            new(5063, "a leather gorget", 31, 20),
            new(7609, "a leather cap", 10, 20),
            new(5069, "leather sleeves", 37, 20),
            new(5068, "a leather tunic", 47, 20),
            new(5067, "leather leggings", 36, 20),
            new(5062, "leather gloves", 31, 20),
            new(5078, "a studded gorget", 50, 20),
            new(5084, "studded sleeves", 57, 20),
            new(5083, "a studded tunic", 75, 20),
            new(5082, "studded leggings", 67, 20),
            new(5077, "studded gloves", 45, 20),
            new(7170, "studded armor", 62, 20),
            new(7174, "leather armor", 36, 20),
            new(7168, "leather shorts", 28, 20),
            new(7176, "a leather skirt", 25, 20),
            new(7178, "a leather bustier", 25, 20),
            new(7180, "a studded bustier", 50, 20),
            new(3702, "a bag", 6, 20),
            new(3705, "a pouch", 6, 20),
            new(2482, "a backpack", 15, 20),
            new(CarveTable.CutLeather, "cut up leather", 6, 50),
            new(3780, "a skinning knife", 15, 20),
            new(CarveTable.Hides, "a pile of hides", 3, 40),
        };

        // Scribe.
        Stock[VendorKind.Scribe] = new List<VendorGood>
        {
            new(CraftTable.ScribePen, "a pen and ink", 8, 20),
            new(CraftTable.BlankScroll, "a blank scroll", 5, 50),
            new(4079, "a brown book", 15, 10),
            new(4080, "a tan book", 15, 10),
            new(4082, "a blue book", 15, 10),
            new(5356, "a blank map", 5, 40),
        };

        // Jeweler.
        Stock[VendorKind.Jeweler] = new List<VendorGood>
        {
            new(4234, "a gold ring", 27, 20),
            new(4229, "a necklace", 26, 20),
            new(4232, "a gold necklace", 27, 20),
            new(4233, "a gold bead necklace", 27, 20),
            new(4235, "beads", 27, 20),
            new(4230, "a gold bracelet", 27, 20),
            new(4231, "gold earrings", 27, 20),
            new(3878, "a diamond", 200, 20),
            new(3855, "a star sapphire", 125, 20),
            new(3856, "an emerald", 100, 20),
            new(3865, "a sapphire", 100, 20),
            new(3862, "an amethyst", 100, 20),
            new(3859, "a ruby", 75, 20),
            new(3864, "a tourmaline", 75, 20),
            new(3861, "a citrine", 50, 20),
            new(3877, "a piece of amber", 50, 20),
        };

        // Bowyer.
        Stock[VendorKind.Bowyer] = new List<VendorGood>
        {
            new(CraftTable.FletcherTools, "fletcher's tools", 2, 20),
            new(5042, "a bow", 40, 20),
            new(3920, "a crossbow", 55, 20),
            new(5117, "a heavy crossbow", 55, 20),
        };

        // Farmer: fruit and vegetables by the bowl and the bunch.
        Stock[VendorKind.Farmer] = new List<VendorGood>
        {
            new(3195, "a head of cabbage", 5, 20),
            new(3184, "a head of lettuce", 5, 20),
            new(3192, "a carrot", 3, 20),
            new(3181, "an onion", 3, 20),
            new(3186, "a squash", 3, 20),
            new(3178, "a pumpkin", 11, 20),
            new(3174, "a green gourd", 3, 20),
            new(3172, "a yellow gourd", 3, 20),
            new(3193, "a canteloupe", 6, 20),
            new(3188, "a honeydew melon", 7, 20),
            new(3164, "a watermelon", 7, 20),
            new(2485, "eggs", 3, 20),
            new(2514, "a peach", 3, 20),
            new(2452, "a pear", 3, 20),
            new(5928, "a lemon", 3, 20),
            new(5930, "a lime", 3, 20),
            new(2513, "a bunch of grapes", 3, 20),
            new(2512, "an apple", 3, 20),
            new(3894, "a sheaf of hay", 2, 20),
            new(3897, "a shovel", 5, 20),
            new(2540, "a jar of honey", 3, 20),
            new(5154, "beeswax", 2, 50),
        };

        // Tinker: clockwork, keys, and the tools and stock of the other
        // trades.
        Stock[VendorKind.Tinker] = new List<VendorGood>
        {
            new(CraftTable.TinkerTools, "tinker's tools", 7, 20),
            new(CraftTable.Lockpick, "a lockpick", 12, 20),
            new(4171, "a clock", 22, 20),
            new(4175, "clock parts", 3, 20),
            new(4177, "an axle with gears", 3, 20),
            new(4179, "gears", 2, 20),
            new(4181, "a hinge", 2, 20),
            new(4187, "an axle", 2, 20),
            new(4189, "springs", 3, 20),
            new(4142, "nails", 3, 20),
            new(4183, "a sextant", 13, 20),
            new(4185, "sextant parts", 5, 20),
            new(4111, "a gold key", 8, 20),
            new(4112, "an iron key", 8, 20),
            new(4115, "a rusty iron key", 8, 20),
            new(CraftTable.Boards, "boards", 3, 50),
            new(IronIngot, "iron ingots", 5, 50),
            new(CraftTable.SewingKit, "a sewing kit", 3, 20),
            new(3999, "scissors", 11, 20),
            new(CraftTable.Tongs, "tongs", 13, 20),
            new(CraftTable.SmithHammer, "a smith's hammer", 23, 20),
            new(4138, "a hammer", 17, 20),
            new(4136, "a dovetail saw", 12, 20),
            new(CraftTable.Saw, "a saw", 15, 20),
            new(4140, "moulding planes", 11, 20),
            new(4144, "a jointing plane", 10, 20),
            new(4146, "a smoothing plane", 11, 20),
            new(4324, "a draw knife", 10, 20),
            new(4325, "a froe", 10, 20),
            new(4327, "a scorp", 10, 20),
            new(4326, "an inshave", 10, 20),
            new(5110, "a butcher knife", 13, 20),
            new(3897, "a shovel", 12, 20),
            new(3718, "a pickaxe", 25, 20),
            new(3740, "a drum", 21, 20),
            new(3742, "a tambourine", 21, 20),
            new(3762, "a lap harp", 21, 20),
            new(3763, "a lute", 21, 20),
        };

        // The cobbler's list is filled last, and no block reads it, so it does not depend on the
        // order of the blocks. Its four entries rise in price from 5 to 15 gold, with 20 of each.
        Stock[VendorKind.Cobbler] = new List<VendorGood>
        {
            new(5901, "sandals", 5, 20),
            new(5903, "shoes", 8, 20),
            new(5899, "boots", 10, 20),
            new(5905, "thigh boots", 15, 20),
        };
    }
}

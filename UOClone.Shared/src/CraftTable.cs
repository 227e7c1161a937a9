/*
 * Holds the crafting data: tool and material graphic constants, recipe lists for each tool, and
 * the numeric rules for skill windows, exceptional quality, failure waste and recycling. For turns
 * a tool graphic into its recipe array. It first folds variant graphics onto one ByTool key, and
 * for the mortar and pestle it falls back to alchemy recipes built on first use. IsToolFor,
 * IsCraftTool and IsCookable all read through that lookup or the table. The recipe arrays come
 * from small factory helpers that fix the skill, material and forge flag for each craft. The
 * formula methods are pure and clamp their skill and roll inputs, so out-of-range values stay
 * bounded.
 */
using System;
using System.Collections.Generic;

namespace UOClone.Shared;

/// <summary>What each craft tool can make, and from what.</summary>
/// <remarks>
/// <para>
/// One <see cref="Recipe"/> per finished item, each with its category: SmithHammer opens "Blades",
/// "Axes", "Bashing", "Polearms", "Shields", "Ringmail"… and TinkerTools opens
/// "Woodwork", "Tools", "Parts", "Utensils", "Jewelry", "Misc" and "Assembly".
/// </para>
/// <para>
/// A tool's graphic <i>is</i> its recipe book: <c>For(graphic)</c> gives the list, and the
/// variant graphics of a tool map to the same key.
/// </para>
/// </remarks>
public static class CraftTable
{
    /// <summary>
    /// Key of the blacksmith list in ByTool. For also folds 0x13E4, Tongs and 0x0FBC onto it, and a
    /// tinker recipe outputs it.
    /// </summary>
    public const ushort SmithHammer = 0x13E3;

    /// <summary>
    /// Not a ByTool key itself: For routes it, like 0x0FBC, to the SmithHammer recipes.
    /// </summary>
    public const ushort Tongs = 0x0FBB;

    /// <summary>
    /// Key of the tailoring list in ByTool, and also the output graphic of the tinker recipe "a
    /// sewing kit".
    /// </summary>
    public const ushort SewingKit = 0x0F9D;

    /// <summary>Opens the carpentry recipes.</summary>
    public const ushort Saw = 0x1034;

    /// <summary>Opens the tinkering recipes.</summary>
    public const ushort TinkerTools = 0x1EB8;

    /// <summary>Opens the alchemy recipes.</summary>
    public const ushort MortarPestle = 0x0E9B;

    /// <summary>
    /// Has no ByTool entry, so For returns null for it and for its variant 0x0FC0. IsCraftTool
    /// names both explicitly so they still count as tools.
    /// </summary>
    public const ushort ScribePen = 0x0FBF;

    /// <summary>
    /// Key of the fletching list in ByTool; For maps the variant 0x1023 onto it.
    /// </summary>
    public const ushort FletcherTools = 0x1022;

    /// <summary>
    /// Material for the Cut and Strum helpers, the bandages recipe and the fishing pole.
    /// </summary>
    public const ushort Cloth = 0x1766;

    /// <summary>
    /// Made one per Log by the Saw list, and used by Carp, Strum, Whittle, the fishing pole, the
    /// bows and the crossbows.
    /// </summary>
    public const ushort Boards = 0x1BD7;
    /// <summary>
    /// Fletching makes five from one Log; arrows and bolts each take five of these together with
    /// five Feathers.
    /// </summary>
    public const ushort Shafts = 0x1BD4;
    /// <summary>
    /// Only ever an input here, to arrows and bolts.
    /// </summary>
    public const ushort Feathers = 0x1BD1;

    /// <summary>
    /// Output of the fletching "kindling" recipe, made from one Log.
    /// </summary>
    public const ushort Kindling = 0x0DE1;

    /// <summary>Opens the cooking recipes, all of which need heat.</summary>
    public const ushort Skillet = 0x097F;

    /// <summary>
    /// Raw input of the fish steak Cook recipe; IsCookable finds it as Materials[0] of the Skillet
    /// list.
    /// </summary>
    public const ushort RawFish = 0x09CC;
    public const ushort FishSteak = 0x097B;

    /// <summary>
    /// Produced by the tinker "a lockpick" recipe.
    /// </summary>
    public const ushort Lockpick = 0x14FC;

    /// <summary>
    /// Produced by the tinker "a practice lockbox" recipe.
    /// </summary>
    public const ushort PracticeLockbox = 0x0E80;

    public const ushort BlankScroll = 0x0EF3;

    /// <summary>
    /// The only material of every Smith and Tink recipe; IsRecyclable also requires it as the
    /// single material.
    /// </summary>
    public const ushort Ingot = 0x1BF2;

    /// <summary>
    /// Input of the boards, kindling and shafts recipes, one per batch.
    /// </summary>
    public const ushort Log = 0x1BDD;

    /// <summary>
    /// Base skill window that SkillSpanOf returns for crafts without their own case. It is halved
    /// to 25 for carpentry and tailoring and scaled to 40 for fletching.
    /// </summary>
    public const double SkillSpan = 50.0;

    /// <summary>
    /// ExceptionalScale turns this into a 1.2 multiplier.
    /// </summary>
    public const double ExceptionalBonus = 0.20;

    /// <summary>Upper bound of the failure waste at skill 100.</summary>
    public const double FailureWasteAtGM = 0.75;

    public const ushort SmeltSound = 0x2B;

    /// <summary>
    /// No recipe in ByTool or AlchemyRecipes uses this category name.
    /// </summary>
    public const string RecycleCategory = "Recycle";

    /// <summary>Share of the material a recycled item gives back.</summary>
    public const double RecycleReturnFraction = 0.5;

    /// <summary>Cached alchemy recipes, built on first use.</summary>
    private static Recipe[] _alchemy;

    /// <summary>A forged, single-output item made from ingots alone.</summary>
    public static bool IsRecyclable(in Recipe r) => r.NeedsForge && r.OutputAmount == 1
        && r.Materials.Length == 1 && r.Materials[0].id == Ingot;

    /// <summary>The recyclable entries of a recipe list.</summary>
    public static List<Recipe> Recyclable(Recipe[] recipes)
    {
        // A null input yields an empty list, not null. In ByTool only Smith-built recipes set the
        // forge flag, so only the SmithHammer list contributes entries.
        var list = new List<Recipe>();
        if (recipes is not null)
            foreach (Recipe r in recipes)
                if (IsRecyclable(r))
                    list.Add(r);
        return list;
    }

    /// <summary>Never less than one unit.</summary>
    public static int RecycleReturn(in Recipe r) => Math.Max(1, (int)(r.Materials[0].amount * RecycleReturnFraction));

    /// <summary>The skill window of a craft.</summary>
    public static double SkillSpanOf(SkillName skill) => skill switch
    {
        SkillName.Carpentry or SkillName.Tailoring => SkillSpan / 2d,
        SkillName.Fletching => SkillSpan * 0.8,
        SkillName.Cooking => 100d,
        _ => SkillSpan,
    };

    /// <summary>Success chance at a recipe's minimum skill.</summary>
    public static double ChanceAtMin(SkillName skill) => skill is SkillName.Fletching or SkillName.Carpentry or SkillName.Tailoring
        ? 0.5
        : 0d;

    /// <summary>
    /// Applied as a multiplier: 1.2 for exceptional items, 1.0 otherwise.
    /// </summary>
    public static double ExceptionalScale(bool exceptional) => exceptional ? 1d + ExceptionalBonus : 1d;

    /// <summary>Only weapons and armor can be exceptional.</summary>
    public static bool CanBeExceptional(ushort graphic)
        => WeaponTable.TryGet(graphic, out _) || ArmorTable.IsArmor(graphic);

    /// <summary>The threshold falls from 0.6 at skill 95 to 0.45 at skill 100.</summary>
    public static double ExceptionalChance(double successChance, double skill)
    {
        // The threshold drops 0.03 per skill point above 95 and is clamped to [0.45, 0.6]: skill
        // 90 gives 0.6, 100 gives 0.45, and 110 still gives 0.45.
        double f = Math.Clamp(0.6 - (skill - 95d) * 0.03, 0.45, 0.6);
        // The exceptional chance is whatever success chance lies above the threshold, floored at
        // zero. Success 0.9 at skill 100 gives 0.45; success 0.5 at skill 95 gives 0.
        return Math.Max(0d, successChance - f);
    }

    /// <summary>Skill 0 → 1.0, GM → 0.75.</summary>
    public static double FailureWasteCap(double skill) => 1d - (1d - FailureWasteAtGM) * Math.Clamp(skill, 0d, 100d) / 100d;

    /// <summary>The batch is randomised in [cap/2, cap] per attempt, not constant.</summary>
    public static double FailureWaste(double skill, double roll) => FailureWasteCap(skill) * (0.5 + 0.5 * Math.Clamp(roll, 0d, 1d));

    /// <summary>Math.Ceiling, not .Floor: a fractional amount rounds UP. Never less than one unit.</summary>
    public static int FailureLoss(int need, double skill, double roll) => Math.Max(1, (int)Math.Ceiling(need * FailureWaste(skill, roll)));

    /// <summary>Every tool that opens a craft.</summary>
    public static readonly ushort[] AllTools =
    [
        SmithHammer, SewingKit, Saw, FletcherTools, TinkerTools, MortarPestle, ScribePen, Skillet,
    ];

    /// <summary>
    /// Sound for a craft, chosen by skill; Cooking and every other skill not listed return 0.
    /// </summary>
    public static ushort CraftSound(SkillName skill) => skill switch
    {
        SkillName.Blacksmith => 0x2A,
        SkillName.Tailoring => 0x248,
        SkillName.Carpentry => 0x23D,
        SkillName.Tinkering => 0x241,
        SkillName.Alchemy => 0x242,
        SkillName.Inscribe => 0x249,
        SkillName.Fletching => 0x55,
        _ => 0,
    };

    /// <summary>
    /// The only helper that sets the forge flag, which makes each blacksmith item pass
    /// IsRecyclable; the output amount is always one.
    /// </summary>
    private static Recipe Smith(string category, string name, double minSkill, ushort output, ushort ingots) =>
        new(SkillName.Blacksmith, name, minSkill, output, 1, [(Ingot, ingots)], true, category);

    /// <summary>
    /// Tailoring from Cloth alone, without a forge.
    /// </summary>
    private static Recipe Cut(string category, string name, double minSkill, ushort output, ushort cloth) =>
        new(SkillName.Tailoring, name, minSkill, output, 1, [(Cloth, cloth)], false, category);

    /// <summary>
    /// Tailoring from CarveTable.CutLeather, which the SewingKit list itself makes from one hide
    /// each.
    /// </summary>
    private static Recipe Sew(string category, string name, double minSkill, ushort output, ushort leather) =>
        new(SkillName.Tailoring, name, minSkill, output, 1, [(CarveTable.CutLeather, leather)], false, category);

    /// <summary>
    /// Carpentry from Boards alone, without a forge.
    /// </summary>
    private static Recipe Carp(string category, string name, double minSkill, ushort output, ushort boards) =>
        new(SkillName.Carpentry, name, minSkill, output, 1, [(Boards, boards)], false, category);

    /// <summary>Instruments also need Musicianship 45.</summary>
    private static Recipe Strum(string name, double minSkill, ushort output, ushort boards, ushort cloth) =>
        new(SkillName.Carpentry, name, minSkill, output, 1, [(Boards, boards), (Cloth, cloth)], false, "Instruments", SkillName.Musicianship, 45.0);

    /// <summary>
    /// Tinkering from ingots but with the forge flag off, so these items fail IsRecyclable.
    /// </summary>
    private static Recipe Tink(string category, string name, double minSkill, ushort output, ushort ingots) =>
        new(SkillName.Tinkering, name, minSkill, output, 1, [(Ingot, ingots)], false, category);

    /// <summary>
    /// Tinkering from Boards, always in the Woodwork category.
    /// </summary>
    private static Recipe Whittle(string name, double minSkill, ushort output, ushort boards) =>
        new(SkillName.Tinkering, name, minSkill, output, 1, [(Boards, boards)], false, "Woodwork");

    /// <summary>
    /// Minimum skill 0, and one raw item yields one cooked item in the Barbecue category. Alchemy
    /// at 0 is set as the secondary requirement, plus a trailing true flag. IsCookable relies on
    /// the raw item being the first material.
    /// </summary>
    private static Recipe Cook(string name, ushort output, ushort raw) =>
        new(SkillName.Cooking, name, 0, output, 1, [(raw, 1)], false, "Barbecue", SkillName.Alchemy, 0d, true);

    /// <summary>
    /// Built from PotionTable.All on the first call and then cached. Each potion becomes a
    /// one-output recipe needing ReagentCount units of its reagent graphic (from
    /// SpellTable.GraphicOf) plus one item of graphic 0x0F0E, with an empty category. Every later
    /// call returns the same array instance, so all callers share it.
    /// </summary>
    public static Recipe[] AlchemyRecipes()
    {
        if (_alchemy is not null) return _alchemy;
        var list = new List<Recipe>();
        foreach (var (graphic, p) in PotionTable.All)
            list.Add(new Recipe(SkillName.Alchemy, p.Name, p.MinSkill, graphic, 1,
                [(SpellTable.GraphicOf(p.Reagent), (ushort)p.ReagentCount), (0x0F0E, 1)], false, ""));
        // The collection expression copies the list into a new array, which is stored in the cache
        // and returned.
        return _alchemy = [.. list];
    }

    /// <summary>
    /// Minimum Inscribe skill per spell circle, rising about 14.3 per circle from −25 at circle 1.
    /// Circle 8 and any value outside 1–7, including 0 or negatives, get 75.
    /// </summary>
    public static double InscriptionMinSkill(int circle) => circle switch
    {
        1 => -25d, 2 => -10.8, 3 => 3.5, 4 => 17.8,
        5 => 32.1, 6 => 46.4, 7 => 60.7, _ => 75d,
    };

    /// <summary>
    /// Recipe lists keyed by the main tool graphic; MortarPestle and ScribePen have no entry.
    /// Minimum skills may be negative or fractional, and 30 * 4 / 3 is integer arithmetic giving
    /// 40. List order decides which recipe IsToolFor sees first. Assembly recipes consume parts
    /// made earlier in the tinker list, such as the axle 0x105B and gears 0x1053.
    /// </summary>
    private static readonly Dictionary<ushort, Recipe[]> ByTool = new()
    {
        [SmithHammer] =
        [
            Smith("Blades", "a dagger", -.4, 0x0F52, 3), Smith("Blades", "a cutlass", 24.3, 0x1441, 8),
            Smith("Blades", "a viking sword", 24.3, 0x13B9, 14), Smith("Blades", "a longsword", 28, 0x0F61, 12),
            Smith("Blades", "a scimitar", 31.7, 0x13B6, 10), Smith("Blades", "a broadsword", 35.4, 0x0F5E, 10),
            Smith("Blades", "a kryss", 36.7, 0x1401, 8), Smith("Blades", "a katana", 44.1, 0x13FF, 8),
            Smith("Axes", "a large battle axe", 28, 0x13FB, 12), Smith("Axes", "a double axe", 29.3, 0x0F4B, 12),
            Smith("Axes", "a battle axe", 30.5, 0x0F47, 14), Smith("Axes", "a two handed axe", 33, 0x1443, 16),
            Smith("Axes", "an axe", 34.2, 0x0F49, 14), Smith("Axes", "an executioner's axe", 34.2, 0x0F45, 14),
            Smith("Axes", "a war axe", 39.1, 0x13B0, 16),
            Smith("Bashing", "a mace", 14.5, 0x0F5C, 6), Smith("Bashing", "a maul", 19.4, 0x143B, 10),
            Smith("Bashing", "a war mace", 28, 0x1407, 14), Smith("Bashing", "a hammer pick", 34.2, 0x143D, 16),
            Smith("Bashing", "a war hammer", 34.2, 0x1439, 16),
            Smith("Polearms", "a bardiche", 31.7, 0x0F4D, 18), Smith("Polearms", "a halberd", 39.1, 0x143E, 20),
            Smith("Polearms", "a war fork", 42.9, 0x1405, 12), Smith("Polearms", "a short spear", 45.3, 0x1403, 6),
            Smith("Polearms", "a spear", 49, 0x0F62, 12),
            Smith("Shields", "a buckler", -25, 0x1B73, 10), Smith("Shields", "a bronze shield", -15.2, 0x1B72, 12),
            Smith("Shields", "a wooden kite shield", -15.2, 0x1B79, 8), Smith("Shields", "a metal shield", -10.2, 0x1B7B, 14),
            Smith("Shields", "a metal kite shield", 4.6, 0x1B74, 16), Smith("Shields", "a heater shield", 24.3, 0x1B76, 18),
            Smith("Shields", "a chaos shield", 85, 0x1BC3, 25), Smith("Shields", "an order shield", 85, 0x1BC4, 25),
            Smith("Ringmail", "a ringmail gloves", 12, 0x13EB, 10), Smith("Ringmail", "a ringmail sleeves", 16.9, 0x13EE, 14),
            Smith("Ringmail", "a ringmail leggings", 19.4, 0x13F0, 16), Smith("Ringmail", "a ringmail tunic", 21.9, 0x13EC, 18),
            Smith("Chainmail", "a chainmail coif", 14.5, 0x13BB, 10), Smith("Chainmail", "a chainmail leggings", 36.7, 0x13BE, 18),
            Smith("Chainmail", "a chainmail tunic", 39.1, 0x13BF, 20),
            Smith("Platemail", "a female plate armor", 44.1, 0x1C04, 20), Smith("Platemail", "a platemail gorget", 56.4, 0x1413, 10),
            Smith("Platemail", "a platemail gloves", 58.9, 0x1414, 12), Smith("Platemail", "a platemail arms", 66.3, 0x1410, 18),
            Smith("Platemail", "a platemail legs", 68.8, 0x1411, 20), Smith("Platemail", "a platemail", 75, 0x1415, 25),
            Smith("Helmets", "a bascinet", 8.3, 0x140C, 15), Smith("Helmets", "a close helmet", 37.9, 0x1408, 15),
            Smith("Helmets", "a helmet", 37.9, 0x140A, 15), Smith("Helmets", "a norse helm", 37.9, 0x140E, 15),
            Smith("Helmets", "a plate helm", 62.6, 0x1412, 15),
        ],
        [SewingKit] =
        [
            new(SkillName.Tailoring, "bandages (3)", 0, 0x0E21, 3, [(Cloth, 1)], false, "Materials"),
            new(SkillName.Tailoring, "cut leather", 0, CarveTable.CutLeather, 1,
                [(CarveTable.Hides, 1)], false, "Materials"),
            Cut("Hats", "a skullcap", 0, 0x1544, 2), Cut("Hats", "a bandana", 0, 0x1540, 2),
            Cut("Hats", "a straw hat", 6.2, 0x1717, 10), Cut("Hats", "a floppy hat", 6.2, 0x1713, 11),
            Cut("Hats", "a cap", 6.2, 0x1715, 11), Cut("Hats", "a bonnet", 6.2, 0x1719, 11),
            Cut("Hats", "a wide-brim hat", 6.2, 0x1714, 12), Cut("Hats", "a feathered hat", 6.2, 0x171A, 12),
            Cut("Hats", "a tricorne hat", 6.2, 0x171B, 12), Cut("Hats", "a tall straw hat", 6.7, 0x1716, 13),
            Cut("Hats", "a wizard's hat", 7.2, 0x1718, 15), Cut("Hats", "a jester hat", 7.2, 0x171C, 15),
            Cut("Shirts", "a doublet", 0, 0x1F7B, 8), Cut("Shirts", "a tunic", 0, 0x1FA1, 12),
            Cut("Shirts", "a surcoat", 8.2, 0x1FFD, 14), Cut("Shirts", "a jester suit", 8.2, 0x1F9F, 24),
            Cut("Shirts", "a plain dress", 12.4, 0x1F01, 10), Cut("Shirts", "a shirt", 20.7, 0x1517, 8),
            Cut("Shirts", "a fancy shirt", 24.8, 0x1EFD, 8), Cut("Shirts", "a fancy dress", 33.1, 0x1EFF, 12),
            Cut("Shirts", "a cloak", 41.4, 0x1515, 14), Cut("Shirts", "a robe", 53.9, 0x1F03, 16),
            Cut("Pants", "a kilt", 20.7, 0x1537, 8), Cut("Pants", "short pants", 24.8, 0x152E, 6),
            Cut("Pants", "long pants", 24.8, 0x1539, 8), Cut("Pants", "a skirt", 29, 0x1516, 10),
            Cut("Misc", "a body sash", 4.1, 0x1541, 4), Cut("Misc", "a half apron", 20.7, 0x153B, 6),
            Cut("Misc", "a full apron", 29, 0x153D, 10),
            Sew("Footwear", "sandals", 12.4, 0x170D, 4), Sew("Footwear", "shoes", 16.5, 0x170F, 6),
            Sew("Footwear", "boots", 33.1, 0x170B, 8), Sew("Footwear", "thigh boots", 41.4, 0x1711, 10),
            Sew("Leather Armor", "a leather cap", 6.2, 0x1DB9, 2), Sew("Leather Armor", "leather gloves", 51.8, 0x13C6, 3),
            Sew("Leather Armor", "a leather gorget", 53.9, 0x13C7, 4), Sew("Leather Armor", "leather sleeves", 53.9, 0x13CD, 4),
            Sew("Leather Armor", "leather leggings", 66.3, 0x13CB, 10), Sew("Leather Armor", "a leather tunic", 70.5, 0x13CC, 12),
            Sew("Studded Armor", "a studded gorget", 78.8, 0x13D6, 6), Sew("Studded Armor", "studded gloves", 82.9, 0x13D5, 8),
            Sew("Studded Armor", "studded sleeves", 87.1, 0x13DC, 10), Sew("Studded Armor", "studded leggings", 91.2, 0x13DA, 12),
            Sew("Studded Armor", "a studded tunic", 94, 0x13DB, 14),
            Sew("Female Armor", "a leather skirt", 58, 0x1C08, 6), Sew("Female Armor", "a leather bustier", 58, 0x1C0A, 6),
            Sew("Female Armor", "leather shorts", 62.2, 0x1C00, 8), Sew("Female Armor", "a female leather armor", 62.2, 0x1C06, 8),
            Sew("Female Armor", "a studded bustier", 82.9, 0x1C0C, 8), Sew("Female Armor", "a female studded armor", 87.1, 0x1C02, 10),
        ],
        [Saw] =
        [
            new(SkillName.Carpentry, "boards", -25, Boards, 1, [(Log, 1)], false, "Other"),
            Carp("Other", "barrel staves", 0, 0x1EB1, 5), Carp("Other", "a barrel lid", 11, 0x1DB8, 4),
            Carp("Other", "a short music stand", 78.9, 0x0EB6, 15), Carp("Other", "a tall music stand", 81.5, 0x0EBB, 20),
            Carp("Other", "an easel", 86.8, 0x0F65, 20),
            Carp("Furniture", "a foot stool", 11, 0x0B5E, 9), Carp("Furniture", "a stool", 11, 0x0A2A, 9),
            Carp("Furniture", "a bamboo chair", 21, 0x0B5B, 13), Carp("Furniture", "a wooden chair", 21, 0x0B57, 13),
            Carp("Furniture", "a cushioned wooden chair", 42.1, 0x0B53, 13), Carp("Furniture", "a fancy wooden chair", 42.1, 0x0B4F, 15),
            Carp("Furniture", "a nightstand", 42.1, 0x0B35, 17), Carp("Furniture", "a wooden bench", 52.6, 0x0B2D, 17),
            Carp("Furniture", "a wooden throne", 52.6, 0x0B2E, 17), Carp("Furniture", "a writing table", 63.1, 0x0B4A, 17),
            Carp("Furniture", "a yew-wood table", 63.1, 0x0B8F, 23), Carp("Furniture", "a throne", 73.6, 0x0B33, 19),
            Carp("Furniture", "a large table", 84.2, 0x0B90, 27),
            Carp("Containers", "a small crate", 10, 0x09A9, 8), Carp("Containers", "a wooden box", 21, 0x0E7D, 10),
            Carp("Containers", "a medium crate", 31, 0x0E3F, 15), Carp("Containers", "an empty bookcase", 31.5, 0x0A9D, 25),
            Carp("Containers", "a large crate", 47.3, 0x0E3D, 18), Carp("Containers", "a wooden chest", 73.6, 0x0E43, 20),
            Carp("Containers", "an armoire", 84.2, 0x0A4F, 35), Carp("Containers", "a fancy armoire", 84.2, 0x0A4D, 35),
            Carp("Staves", "a wooden shield", 52.6, 0x1B7A, 9), new(SkillName.Carpentry, "a fishing pole", 68.4, 0x0DC0, 1, [(Boards, 5), (Cloth, 5)], false, "Staves", SkillName.Tailoring, 40.0),
            Carp("Staves", "a quarter staff", 73.6, 0x0E89, 6), Carp("Staves", "a shepherd's crook", 78.9, 0x0E81, 7),
            Carp("Staves", "a gnarled staff", 78.9, 0x13F8, 7),
            Strum("a drum", 57.8, 0x0E9C, 20, 10), Strum("a tambourine", 57.8, 0x0E9D, 15, 10),
            Strum("a tasselled tambourine", 57.8, 0x0E9E, 15, 15), Strum("a lap harp", 63.1, 0x0EB2, 20, 10),
            Strum("a lute", 68.4, 0x0EB3, 25, 10), Strum("a standing harp", 78.9, 0x0EB1, 35, 15),
        ],
        [FletcherTools] =
        [
            new(SkillName.Fletching, "kindling", -40, Kindling, 1, [(Log, 1)], false, "Materials"),
            new(SkillName.Fletching, "shafts (5)", 0, Shafts, 5, [(Log, 1)], false, "Materials"),
            new(SkillName.Fletching, "arrows (5)", 0, 0x0F3F, 5, [(Shafts, 5), (Feathers, 5)], false, "Ammunition"),
            new(SkillName.Fletching, "bolts (5)", 0, 0x1BFB, 5, [(Shafts, 5), (Feathers, 5)], false, "Ammunition"),
            new(SkillName.Fletching, "a bow", 30, 0x13B2, 1, [(Boards, 7)], false, "Weapons"),
            new(SkillName.Fletching, "a crossbow", 60, 0x0F50, 1, [(Boards, 7)], false, "Weapons"),
            new(SkillName.Fletching, "a heavy crossbow", 80, 0x13FD, 1, [(Boards, 10)], false, "Weapons"),
        ],
        [TinkerTools] =
        [
            Whittle("an axle", -25, 0x105B, 2), Whittle("a jointing plane", 0, 0x1030, 4),
            Whittle("moulding planes", 0, 0x102C, 4), Whittle("a smoothing plane", 0, 0x1032, 4),
            Whittle("a rolling pin", 0, 0x1043, 5), Whittle("a clock frame", 0, 0x104D, 6),
            Tink("Tools", "scissors", 5, 0x0F9F, 2), Tink("Tools", "a sewing kit", 10, SewingKit, 2),
            Tink("Tools", "tinker's tools", 10, TinkerTools, 2), Tink("Tools", "a mortar and pestle", 20, MortarPestle, 3),
            Tink("Tools", "a practice lockbox", 20, PracticeLockbox, 4), Tink("Tools", "a scribe's pen", 25, ScribePen, 1),
            Tink("Tools", "a scorp", 30, 0x10E7, 2), Tink("Tools", "a hatchet", 30, 0x0F43, 4),
            Tink("Tools", "a draw knife", 30, 0x10E4, 2), Tink("Tools", "a saw", 30, Saw, 4),
            Tink("Tools", "a dovetail saw", 30, 0x1028, 4), Tink("Tools", "a froe", 30, 0x10E5, 2),
            Tink("Tools", "a hammer", 30, 0x102A, 1), Tink("Tools", "an inshave", 30, 0x10E6, 2),
            Tink("Tools", "a skillet", 30, Skillet, 4), Tink("Tools", "tongs", 35, Tongs, 1),
            Tink("Tools", "fletcher's tools", 35, FletcherTools, 3), Tink("Tools", "a shovel", 40, 0x0F39, 4),
            Tink("Tools", "a smith's hammer", 40, SmithHammer, 4), Tink("Tools", "a sledge hammer", 40, 0x0FB5, 4),
            Tink("Tools", "a pickaxe", 40, 0x0E86, 4), Tink("Tools", "a lockpick", 45, Lockpick, 1),
            Tink("Tools", "a flour sifter", 50, 0x103E, 3), Tink("Parts", "barrel hoops", -15, 0x1DB7, 5),
            Tink("Parts", "gears", 5, 0x1053, 2), Tink("Parts", "springs", 5, 0x105D, 2), Tink("Parts", "a hinge", 5, 0x1055, 2),
            Tink("Parts", "clock parts", 25, 0x104F, 1), Tink("Parts", "sextant parts", 30, 0x1059, 4),
            Tink("Parts", "a barrel tap", 35, 0x1004, 2), Tink("Utensils", "a spoon", 0, 0x09F8, 1),
            Tink("Utensils", "a fork", 0, 0x09F4, 1), Tink("Utensils", "a knife", 0, 0x09F6, 1),
            Tink("Utensils", "a plate", 0, 0x09D7, 2), Tink("Utensils", "a goblet", 10, 0x099A, 2),
            Tink("Utensils", "a pewter mug", 10, 0x0FFF, 2), Tink("Utensils", "a cleaver", 20, 0x0EC3, 3),
            Tink("Utensils", "a butcher knife", 25, 0x13F6, 2), Tink("Utensils", "a skinning knife", 25, 0x0EC4, 2),
            Tink("Jewelry", "a gold ring", 30 * 4 / 3, 0x108A, 2), Tink("Jewelry", "a silver bead necklace", 30 * 4 / 3, 0x1F05, 2),
            Tink("Jewelry", "a gold necklace", 30 * 4 / 3, 0x1088, 2), Tink("Jewelry", "gold earrings", 30 * 4 / 3, 0x1087, 2),
            Tink("Jewelry", "a gold bead necklace", 30 * 4 / 3, 0x1089, 2), Tink("Jewelry", "a gold bracelet", 30 * 4 / 3, 0x1086, 2),
            Tink("Misc", "a lantern", 30, 0x0A25, 2), Tink("Misc", "a candelabra", 55, 0x0A27, 4),
            Tink("Misc", "a globe", 55, 0x1047, 4), Tink("Misc", "scales", 60, 0x1852, 4),
            Tink("Misc", "a spyglass", 60, 0x14F5, 4), Tink("Misc", "a heating stand", 60, 0x1849, 4),
            new(SkillName.Tinkering, "an axle with gears", -50, 0x1051, 1, [(0x105B, 1), (0x1053, 1)], false, "Assembly"),
            new(SkillName.Tinkering, "a clock", -50, 0x104B, 1, [(0x104D, 1), (0x104F, 1)], false, "Assembly"),
            new(SkillName.Tinkering, "a sextant", -50, 0x1057, 1, [(0x1059, 1)], false, "Assembly"),
        ],
        [Skillet] =
        [
            Cook("a fish steak", FishSteak, RawFish), Cook("a cooked bird", 0x09B7, 0x09B9),
            Cook("cut of ribs", 0x09F2, 0x09F1), Cook("a leg of lamb", 0x160A, 0x1609),
        ],
    };

    /// <summary>
    /// Variant graphics are first folded onto their ByTool key: 0x13E4, Tongs and 0x0FBC to
    /// SmithHammer, 0x1035 to Saw, 0x1EB9/0x1EBC/0x1EBD to TinkerTools, 0x1023 to FletcherTools,
    /// and 0x0FC0 to ScribePen. Other graphics pass through unchanged. On a miss, MortarPestle
    /// falls back to AlchemyRecipes and anything else returns null, which callers must check.
    /// Example: For(0x0FBC) returns the blacksmith array.
    /// </summary>
    public static Recipe[] For(ushort toolGraphic) =>
        ByTool.TryGetValue(toolGraphic switch
        {
            0x13E4 => SmithHammer,
            Tongs or 0x0FBC => SmithHammer,
            0x1035 => Saw, 0x1EB9 or 0x1EBC or 0x1EBD => TinkerTools, 0x0FC0 => ScribePen,
            0x1023 => FletcherTools,
            _ => toolGraphic,
        }, out var recipes) ? recipes : toolGraphic == MortarPestle ? AlchemyRecipes() : null;

    /// <summary>True for the forge graphics.</summary>
    public static bool IsSmithyFurniture(int graphic) => graphic is 0x0FB1 or 0x0FAF or 0x0FB0
        || graphic is >= 0x197A and <= 0x19A9;

    /// <summary>True when a tool's recipes belong to the given skill — <c>For(graphic)[0].Skill == skill</c>.</summary>
    public static bool IsToolFor(ushort graphic, SkillName skill) => For(graphic) is { Length: > 0 } r && r[0].Skill == skill;

    /// <summary>True when the graphic is the raw ingredient of a cooking recipe.</summary>
    public static bool IsCookable(ushort graphic) => Array.Exists(ByTool[Skillet], r => r.Materials[0].id == graphic);
    /// <summary>
    /// For already covers every ByTool key, their variants and MortarPestle; ScribePen and 0x0FC0
    /// are added because For returns null for them.
    /// </summary>
    public static bool IsCraftTool(ushort graphic) => For(graphic) is not null || graphic is ScribePen or 0x0FC0;
}

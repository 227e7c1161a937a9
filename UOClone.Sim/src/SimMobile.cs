using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// A player, an NPC or a pet, as the world simulation keeps it: where it stands, its stats and
/// vitals, skills, worn items by layer, and the timers and targets of whatever it is doing.
/// </summary>
public sealed class SimMobile
{
    public readonly uint Serial;
    public Point3D Location;
    public Direction Facing;
    public string Name;
    public string Template;
    public int Hue;
    public bool Female;
    public bool IsNpc;
    public bool IsDead;
    public int BaseSoundID;

    // --- stats and vitals: Str/Dex/Int include the magic on the mobile, the Base values don't.
    public int Str, Dex, Int;
    public int Hits, Stam, Mana;
    /// <summary>A creature's own hit point maximum; 0 takes it from Str.</summary>
    public int HitsMaxOverride;
    public int HitsMax => HitsMaxOverride > 0 ? HitsMaxOverride : GameRules.HitsMax(Str);
    public int StamMax => Dex;
    public int ManaMax => Int;
    public int MaxWeight => GameRules.MaxWeight(Str);
    public int BaseStr => Str - EffectSum(e => e.Str);
    public int BaseDex => Dex - EffectSum(e => e.Dex);
    public int BaseInt => Int - EffectSum(e => e.Int);
    public double LastStrGain = double.MinValue, LastDexGain = double.MinValue, LastIntGain = double.MinValue;

    // --- skills
    private readonly double[] _skills = new double[SkillNames.All.Length];
    private readonly SkillLock[] _locks = new SkillLock[SkillNames.All.Length];
    public double GetSkill(SkillName skill) => _skills[(int)skill];
    public void SetSkill(SkillName skill, double value) => _skills[(int)skill] = value;
    public SkillLock GetSkillLock(SkillName skill) => _locks[(int)skill];
    public void SetSkillLock(SkillName skill, SkillLock state) => _locks[(int)skill] = state;

    // --- items
    public uint BackpackSerial, BankSerial;
    /// <summary>Worn item serial by layer, the backpack and a ridden mount's saddle included.</summary>
    public readonly Dictionary<Layer, uint> Equipment = new();

    // --- combat
    public bool WarMode;
    public uint CombatTarget;
    public double NextSwingTime;
    /// <summary>Shown fighting: in war mode or at a target, and alive.</summary>
    public bool InWarStance => !IsDead && (WarMode || CombatTarget != 0);
    public bool Invulnerable;
    public int NaturalDamageMin, NaturalDamageMax;
    private int _naturalArmor;
    public int MagicArmourBonus;
    /// <summary>The body's own armour plus what protective magic adds.</summary>
    public int NaturalArmor => _naturalArmor + MagicArmourBonus;
    public void SetNaturalArmor(int armor) => _naturalArmor = armor;
    public double ReactiveArmourShare;
    public bool MagicReflect;
    public double LastHurtSoundTime;

    /// <summary>A creature's stats, hits (also its maximum), fighting skill, tactics and bare-handed damage.</summary>
    public void SetCreatureProfile(int str, int dex, int intel, int hits, SkillName skill, double skillValue,
        double tactics, int damageMin, int damageMax)
    {
        Str = str; Dex = dex; Int = intel;
        HitsMaxOverride = Hits = hits;
        Stam = StamMax; Mana = ManaMax;
        SetSkill(skill, skillValue);
        SetSkill(SkillName.Tactics, tactics);
        NaturalDamageMin = damageMin; NaturalDamageMax = damageMax;
    }

    // --- notoriety
    public double CriminalUntil;
    public int MurderCounts;

    /// <summary>
    /// Invulnerable beats everything; then five or more murders, a running criminal flag, a
    /// creature with no trade (gray: free to attack), else innocent.
    /// </summary>
    public Notoriety NotorietyAt(double now) =>
        Invulnerable ? Notoriety.Invulnerable
        : MurderCounts >= 5 ? Notoriety.Murderer
        : CriminalUntil > now ? Notoriety.Criminal
        : IsNpc && Vendor == WorldSim.VendorKind.None && !IsBanker ? Notoriety.Gray
        : Notoriety.Innocent;

    // --- townsfolk and followers
    public WorldSim.VendorKind Vendor;
    public bool IsBanker, IsGuard, Berserk, Passive, RankTargetsByInt;
    public double PassiveUntil;
    public uint OwnerSerial;
    public FollowerOrder Order;
    public uint CommandedTarget;
    public int HoldX, HoldY;
    public int HerdX, HerdY;
    public double HerdUntil;
    public double SummonExpires;
    public bool IsSummon => SummonExpires > 0;
    /// <summary>The saddle item a rider of this beast wears; 0 for a beast that can't be ridden.</summary>
    public ushort MountItemId;
    public uint TamingTarget;
    public double TamingFinishAt;

    // --- movement
    public bool Running;
    public double NextMoveTime, LastStepTime;
    public double SpeedScale = 1;
    public readonly List<QueuedStep> StepQueue = new();
    public bool HasPendingMove;
    public Direction PendingDirection;
    public double PendingSince;

    // --- magic and effects
    public SpellId CastingSpell;
    public uint CastTarget;
    public bool AwaitingTarget;
    public double CastFinishTime;
    /// <summary>Saying the words; a cast waiting on its target cursor no longer counts.</summary>
    public bool IsCasting => CastingSpell != SpellId.None && !AwaitingTarget;
    public bool MoveCancelsCast = true;
    public readonly List<MagicEffect> Effects = new();
    public int PoisonLevel;
    public double PoisonNextTick, PoisonEnds;
    public double ParalyzedUntil, HiddenUntil;

    // --- skill timers
    public double NextSkillUse, NextHarvest, SpiritSpeakUntil, NextIdleSoundTime;
    public bool Meditating;
    public double NextHitsRegen, NextStamRegen, NextManaRegen;
    public uint BandageTarget, BandageItem;
    public double BandageFinishTime;
    public bool IsBandaging => BandageTarget != 0;

    /// <summary>A new mobile stands alive at full hits.</summary>
    public SimMobile(uint serial, Point3D location)
    {
        Serial = serial;
        Location = location;
        Hits = HitsMax;
    }

    private int EffectSum(System.Func<MagicEffect, int> of)
    {
        int sum = 0;
        foreach (MagicEffect e in Effects) sum += of(e);
        return sum;
    }
}

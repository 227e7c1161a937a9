namespace UOClone.Shared;

/// <summary>The eight reagents spells consume.</summary>
public enum Reagent : byte
{
    BlackPearl,
    BloodMoss,
    Garlic,
    Ginseng,
    MandrakeRoot,
    NightShade,
    SulfurousAsh,
    SpidersSilk,
}

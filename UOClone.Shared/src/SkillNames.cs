using System;
using System.Text;

namespace UOClone.Shared;

/// <summary>
/// The skill list as the game walks and shows it.
/// </summary>
public static class SkillNames
{
    /// <summary>Every skill, in enum order.</summary>
    public static readonly SkillName[] All = (SkillName[])Enum.GetValues(typeof(SkillName));

    /// <summary>
    /// Skills a player can use from the skill list: the ones WorldSim.UseSkill acts on or asks a
    /// target for.
    /// </summary>
    public static readonly SkillName[] Usable =
    {
        SkillName.Anatomy, SkillName.AnimalLore, SkillName.ItemID, SkillName.ArmsLore, SkillName.Begging,
        SkillName.Peacemaking, SkillName.DetectHidden, SkillName.Discordance, SkillName.EvalInt,
        SkillName.Forensics, SkillName.Herding, SkillName.Hiding, SkillName.Provocation, SkillName.Lockpicking,
        SkillName.Snooping, SkillName.Musicianship, SkillName.Poisoning, SkillName.SpiritSpeak,
        SkillName.Stealing, SkillName.AnimalTaming, SkillName.TasteID, SkillName.Tracking,
        SkillName.Meditation, SkillName.Stealth,
    };

    /// <summary>The name split into words: AnimalLore reads "Animal Lore", ItemID "Item ID".</summary>
    public static string Display(SkillName skill)
    {
        string raw = skill.ToString();
        var sb = new StringBuilder(raw.Length + 4);
        for (int i = 0; i < raw.Length; i++)
        {
            if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1])) sb.Append(' ');
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }
}

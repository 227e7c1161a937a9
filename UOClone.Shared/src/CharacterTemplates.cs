/*
 * Holds a preset character's name, description, three starting stats and chosen skill values.
 */
namespace UOClone.Shared;
public struct SkillPick {
    public SkillName Skill;
    public int Value;
    public SkillPick(SkillName skill, int value) { Skill = skill; Value = value; }
}
public sealed class CharacterTemplate {
    public string Name;
    public string Blurb;
    public int Str;
    public int Dex;
    public int Int;
    public SkillPick[] Skills;
}

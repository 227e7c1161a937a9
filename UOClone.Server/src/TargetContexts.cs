using UOClone.Shared;
using UOClone.Sim;

namespace UOClone.Server
{
    /// <summary>What a target cursor asks for, from the skill or spell that opened it.</summary>
    public static class TargetContexts
    {
        public static TargetContext OfSkill(SkillName skill) =>
            WorldSim.TargetKindOf(skill) == SkillUseResult.NeedsItemTarget ? TargetContext.Item : TargetContext.None;

        /// <summary>A ground spell wants a tile; a spell on a mobile wants a foe when it harms and
        /// a friend when it helps.</summary>
        public static TargetContext OfSpell(ref SpellInfo spell) => spell.Target switch
        {
            SpellTarget.Ground => TargetContext.Location,
            SpellTarget.Mobile => SpellTable.IsHarmfulEffect(spell.Effect) ? TargetContext.Combat : TargetContext.Support,
            _ => TargetContext.None,
        };
    }
}

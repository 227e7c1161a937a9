/*
 * Lists the outcomes of using a skill, stored in one byte; Ok is zero and the default.
 */
namespace UOClone.Sim;

public enum SkillUseResult : byte
{
    Ok,
    NeedsMobileTarget,
    NeedsItemTarget,
    TooSoon,
    Failed,
}

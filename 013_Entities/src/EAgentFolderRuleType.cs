/*
 * Agent folder rule kinds; Ignore, value 1, is the only member.
 */
namespace Entities
{
    public enum EAgentFolderRuleType
    {
        Ignore = 1,
    }
}

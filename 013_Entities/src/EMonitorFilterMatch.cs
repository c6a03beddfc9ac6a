/*
 * Whether a monitor filter matches when any rule or all rules hold; AnyRule is 0.
 */
namespace Entities
{
    public enum EMonitorFilterMatch
    {
        AnyRule,
        AllRules
    }
}

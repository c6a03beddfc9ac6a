/*
 * Rule check methods; Luhn, value 1, is the only member.
 */
namespace Entities
{
    public enum EMonitorRuleCheckMethod
    {
        Luhn = 1
    }
}

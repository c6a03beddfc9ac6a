/*
 * Alert rule kinds numbered 1 to 4, from Immediate to CaseDailyMail.
 */
namespace Entities
{
    public enum EAlertRuleType
    {
        Immediate = 1,
        Daily,
        Case,
        CaseDailyMail
    }
}

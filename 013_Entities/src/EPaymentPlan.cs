/*
 * Payment plans: PerMonth 1 and PerYear 12.
 */
namespace Entities
{
    public enum EPaymentPlan
    {
        PerMonth = 1,
        PerYear = 12,
    }
}

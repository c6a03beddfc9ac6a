/*
 * Stripe subscription statuses, Trialing 0 through Unpaid 4.
 */
namespace Entities
{
    public enum EStripeSubscriptionStatus
    {
        Trialing = 0,
        Active,
        Past_due,
        Canceled,
        Unpaid,
    }
}

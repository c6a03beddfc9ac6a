/*
 * Reasons for a subscription change, numbered from NewCustomer 0 to PaymentIssue 8; NewCustomer is
 * the default.
 */
namespace Entities
{
    public enum ESubscriptionReason
    {
        NewCustomer = 0,
        IncreasedByService,
        PromoCodeApplied,
        FreeUsageGranted,
        FreePersonalSubscription,
        ChargedSuccessfully,
        PendingPayment,
        DeactivatedByUser,
        PaymentIssue,
    }
}

/*
 * Subscription statuses with explicit values 0 to 3; Trial is 0 and thus the default.
 */
namespace Entities
{
    public enum ESubscriptionStatus
    {
        Trial = 0,
        Active = 1,
        Inactive = 2,
        PendingCancel = 3
    }
}

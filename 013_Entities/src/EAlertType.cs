/*
 * Alert kinds numbered 1 to 10 in order, then ToLittleFreeSpaces at 12 and StorageLimitExceeded at
 * 14; values 11 and 13 carry no name, so casting them gives an unnamed enum value.
 */
namespace Entities
{
    public enum EAlertType
    {
        PaymentIssue = 1,
        PaymentSucceeded,
        UpdatedSubscription,
        CanceledSubscription,
        ReactivatedSubscription,
        AddedDevice,
        DeletedDevice,
        CreditCardModified,
        CreditCartWasMadeDefault,
        CreditCardIsAboutToBeExpired,
        ToLittleFreeSpaces = 12,
        StorageLimitExceeded = 14,
    }
}

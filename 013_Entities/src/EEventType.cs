/*
 * Subscription and device event kinds, numbered 1 to 7 from ActivateSubscription to
 * DeactivateDevice.
 */
namespace Entities
{
    public enum EEventType
    {
        ActivateSubscription = 1,
        UpdateSubscription,
        CancelSubscription,
        ReactivateSubscription,
        DeleteDevice,
        ActivateDevice,
        DeactivateDevice
    }
}

/*
 * Subscription tiers and packages, Personal 1 through PreScan 10.
 */
namespace Entities
{
    public enum ESubscriptionType
    {
        Personal = 1,
        Starter,
        Business,
        Enterprise,
        Packet1,
        Packet2,
        Packet3,
        Packet4,
        OneTimeScan,
        PreScan
    }
}

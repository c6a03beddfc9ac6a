/*
 * Bandwidth units kBps and mBps, zero-based with kBps as the default.
 */
namespace Entities
{
    public enum EBandwidthMeasure
    {
        kBps,
        mBps
    }
}

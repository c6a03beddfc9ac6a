/*
 * Monitor profile distribution: AllDevices (0, the default) or Manual.
 */
namespace Entities
{
    public enum EMonitorProfileDistribution
    {
        AllDevices,
        Manual
    }
}

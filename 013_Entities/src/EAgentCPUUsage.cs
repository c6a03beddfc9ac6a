/*
 * Agent CPU usage levels numbered One 1 to All 4; Normal is an alias of Quarter, so both are 2.
 */
namespace Entities
{
    public enum EAgentCPUUsage
    {
        One = 1,
        Quarter,
        Half,
        All,
        Normal = Quarter
    }
}

/*
 * Decrypt channel choice for monitoring: AllLocals (0, the default) or Selected.
 */
namespace Entities
{
    public enum EMonitorDecryptChannelType
    {
        AllLocals,
        Selected
    }
}

/*
 * Sensitivity filter: Sensitive 1, NoSensitive 2.
 */
namespace Entities
{
    public enum EMonitorFilterSensitiveType
    {
        Sensitive = 1,
        NoSensitive
    }
}

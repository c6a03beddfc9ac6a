/*
 * Compliance profile actuality statuses, Missing 1 through NotActual 5.
 */
namespace Entities
{
    public enum EComplianceProfileActualityStatus
    {
        Missing = 1,
        Actual,
        Inactive,
        Deprecated,
        NotActual
    }
}

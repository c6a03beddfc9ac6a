/*
 * Compliance profile actuality item kinds, Tenant 1 through MainTenant 4.
 */
namespace Entities
{
    public enum EComplianceProfileActualityItemType
    {
        Tenant = 1,
        Regulation,
        Classification,
        MainTenant
    }
}

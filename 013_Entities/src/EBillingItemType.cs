/*
 * Billing item kinds: Tenant 1, Device 2, MainTenant 3.
 */
namespace Entities
{
    public enum EBillingItemType
    {
        Tenant = 1,
        Device,
        MainTenant
    }
}

/*
 * Modules: Billing 0 and Device 1.
 */
namespace Entities
{
    public enum EModule
    {
        Billing,
        Device
    }
}

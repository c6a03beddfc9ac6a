/*
 * Tenant system kinds: Process 0 and Site 1.
 */
namespace Entities
{
    public enum ETenantSystemType
    {
        Process = 0,
        Site = 1,
    }
}

/*
 * Organization unit kinds with negative values, Root -1 to Temp -4; no member is 0.
 */
namespace Entities
{
    public enum EOrganizationUnitType
    {
        Root = -1,
        Internal = -2,
        Remote = -3,
        Temp = -4
    }
}

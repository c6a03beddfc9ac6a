/*
 * Include modes All 1, Selected 2, ExceptSelected 3; Any and NotSpecific are aliases of All, so
 * all three are 1.
 */
namespace Entities
{
    public enum EIncludeType
    {
        All = 1,
        Selected,
        ExceptSelected,
        Any = All,
        NotSpecific = All
    }
}

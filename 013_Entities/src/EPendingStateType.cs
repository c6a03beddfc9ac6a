/*
 * Pending states: Pending 1, Archived 2, Deleted 3.
 */
namespace Entities
{
    public enum EPendingStateType
    {
        Pending = 1,
        Archived,
        Deleted
    }
}

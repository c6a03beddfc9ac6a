/*
 * Whether a file exists or was deleted; Existing is 0 and thus the default.
 */
namespace Entities
{
    public enum EFileExistState
    {
        Existing,
        Deleted
    }
}

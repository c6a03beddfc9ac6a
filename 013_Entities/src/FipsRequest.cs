/*
 * FIPS request: NoChanges 0, RequestSet 1, RequestReset 2.
 */
namespace Entities
{
    public enum FipsRequest
    {
        NoChanges = 0,
        RequestSet = 1,
        RequestReset = 2
    }
}

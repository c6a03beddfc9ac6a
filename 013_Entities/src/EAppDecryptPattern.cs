/*
 * App decrypt patterns; zero-based, so an unset value reads as LeaveEncrypted.
 */
namespace Entities
{
    public enum EAppDecryptPattern
    {
        LeaveEncrypted,
        Always,
        PerPolicy
    }
}

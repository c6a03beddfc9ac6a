/*
 * Result of an agent connection attempt: Success, InvalidCredentials or Error, with Success as the
 * zero default.
 */
namespace Entities
{
    public enum EAgentConnectionResult
    {
        Success,
        InvalidCredentials,
        Error
    }
}

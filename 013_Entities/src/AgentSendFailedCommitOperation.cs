/*
 * Operation codes start at 1, so a default value of zero matches no member.
 */
namespace Entities
{
    public enum AgentSendFailedCommitOperation
    {
        StoreFiles = 1,
        DeleteFiles = 2,
        StoreFilesMonitorEntries = 3
    }
}

/*
 * Declares two enums: the kinds of failed commit operation and the upload permission states
 * (blocked, unblocked, custom).
 */
using Entities;

namespace Entities
{
    public enum AgentV2SendFailedCommitOperation { StoreFiles = 1, DeleteFiles = 2, StoreFilesMonitorEntries = 3 }

    public enum ApplicationDataUploadPermission { Blocked = 1, Unblocked = 2, Custom = 3 }
}

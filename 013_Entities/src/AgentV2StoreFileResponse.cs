/*
 * Reply to a file store request carrying the upload time; new DateTime() leaves it at
 * DateTime.MinValue until set.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("uploadedTime={uploadedTime}")]
    public class AgentV2StoreFileResponse
    {
        public AgentV2StoreFileResponse()
        {
            this.UploadedTime = new DateTime();
        }

        public DateTime UploadedTime { get; set; }
    }
}

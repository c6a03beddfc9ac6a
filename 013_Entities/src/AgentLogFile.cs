/*
 * Sends one log file's name and raw content along with the inherited agent credentials; Content
 * starts null.
 */
using System;

namespace Entities
{
    public class AgentLogFile : AgentCredentialsRequest
    {
        public AgentLogFile()
            : base()
        {
            FileName = string.Empty;
            Content = null;
        }
        public String FileName { get; set; }
        public Byte[] Content { get; set; }
    }
}

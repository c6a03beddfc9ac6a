/*
 * Shared base giving file types a last-modified time and a size, defaulting to DateTime.MinValue
 * and 0.
 */
using System;

namespace Entities
{
    public class AgentBaseFileInfo
    {
        public AgentBaseFileInfo()
        {
            LastModified = DateTime.MinValue;
            Size = 0;
        }
        public DateTime LastModified { get; set; }
        public Int64 Size { get; set; }
    }
}

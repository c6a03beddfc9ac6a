/*
 * One extension entry of a content filter; Text may be given with or without a leading dot, since
 * AgentContentFilter.ContainsExtension adds one when missing.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("Id={Id}, Text={Text}")]
    public class AgentContentFilterExtension
    {
        public AgentContentFilterExtension()
        {
            Id = -1;
            Text = String.Empty;
        }

        public Int32 Id { get; set; }
        public String Text { get; set; }        
    }
}

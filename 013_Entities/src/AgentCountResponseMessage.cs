/*
 * Agent response carrying a count and a flag for whether the request exists; a new instance
 * reports zero and false.
 */
using System;

namespace Entities
{
    public class AgentCountResponseMessage : AgentResponseMessage
    {
        public AgentCountResponseMessage()
        {
            this.Count = 0;
            this.RequestExists = false;
        }

        public Int32 Count { get; set; }
        public Boolean RequestExists { get; set; }
    }
}

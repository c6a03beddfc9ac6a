/*
 * Pairs a process name with an id for a filter decrypt channel; Id defaults to -1 and ProcessName
 * to empty.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("Id={Id}, ProcessName={ProcessName}")]
    public class AgentContentFilterDecryptChannel
    {
        public AgentContentFilterDecryptChannel()
        {
            Id = -1;            
            ProcessName = String.Empty;
        }

        public Int32 Id { get; set; }        
        public String ProcessName { get; set; }        
    }
}

/*
 * Plain data holder for a user account; LastLogon and Enabled are nullable, so an unknown value
 * stays distinct from a known one.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Name={Name}, LastLogon={LastLogon}, IsLocal={IsLocal}")]
	public class AgentSystemUser
	{
	    public string Name { get; set; }
	    public DateTime? LastLogon { get; set; }
	    public string FullName { get; set; }
	    public string Comment { get; set; }
	    public string HomeDir { get; set; }
	    public bool? Enabled { get; set; }
		public bool IsLocal { get; set; }
	}
}

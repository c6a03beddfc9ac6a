/*
 * Token request that sends an email address and a password; both start as empty strings.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Email={Email}, Password={Password}")]
    public class AgentV2TokenByEmailRequest
    {
        public AgentV2TokenByEmailRequest()
        {
            this.Email = "";
            this.Password = "";
        }

        public String Email { get; set; }
        public String Password { get; set; }
    }
}

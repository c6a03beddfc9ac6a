/*
 * Token reply with two strings, Token and AccessToken, both empty by default; the debugger view
 * shows only Token.
 */
using System;
using System.Diagnostics;

namespace Entities
{
    [DebuggerDisplay("Token={Token}")]
    public class AgentV2TokenResponse
    {
        public AgentV2TokenResponse()
        {
            Token = "";
            AccessToken = "";
        }

        public String Token { get; set; }
        public String AccessToken { get; set; }
    }
}

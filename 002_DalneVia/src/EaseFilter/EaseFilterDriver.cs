using System;
using System.Security.Principal;

namespace DalneVia.EaseFilter
{
    /// <summary>
    /// Turns the user SID the driver sends with a message into an account name.
    /// </summary>
    public static class EaseFilterDriver
    {
        /// <summary>
        /// Gives "DOMAIN\user", or the SID text when the account cannot be resolved.
        /// </summary>
        public static string DecodeUserName(byte[] sid)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid, 0);
            try
            {
                return identifier.Translate(typeof(NTAccount)).Value;
            }
            catch (Exception)
            {
                return identifier.Value;
            }
        }
    }
}

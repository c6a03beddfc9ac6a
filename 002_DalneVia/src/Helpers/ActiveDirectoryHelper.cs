using System;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Active Directory queries: the machine's domain status and the backend's directory requests.
    /// </summary>
    public static class ActiveDirectoryHelper
    {
        public static string GetDomainStatus()
        {
            throw new NotImplementedException("see issue 10");
        }
    }
}

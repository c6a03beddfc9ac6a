using System;
using Entities;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The device's FIPS mode and security information.
    /// </summary>
    public static class FIPSHelper
    {
        public static void ApplyFipsSettings(FipsRequest request)
        {
            throw new NotImplementedException("see issue 10");
        }

        public static AgentSecurityInfo GetSecurityInfo(int deviceId)
        {
            throw new NotImplementedException("see issue 10");
        }
    }
}

/*
 * Reports a device's security details: OS and cryptography library versions, FIPS mode, algorithms
 * used and disk encryption status.
 */
using System;

namespace Entities
{
    public class AgentSecurityInfo
    {
        public AgentSecurityInfo()
        {
            DeviceId = -1;
            WindowsVersion = String.Empty;
            CNGVersion = String.Empty;
            BCryptPrimitivesVersion = String.Empty;
            BCryptVersion = String.Empty;
            FIPSComplianceMode = false;
            AlgorithmsUsed = String.Empty;
            BitlockerStatus = String.Empty;
        }

        public Int32 DeviceId { get; set; }
        /// <summary>
        /// These members are public fields rather than properties, unlike DeviceId above; the
        /// constructor still gives each a non-null default.
        /// </summary>
        public string WindowsVersion;
        public string CNGVersion;
        public string BCryptPrimitivesVersion;
        public string BCryptVersion;
        public bool FIPSComplianceMode;
        public string AlgorithmsUsed;
        public string BitlockerStatus;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using DalneVia.Common;
using Entities;
using Microsoft.Win32;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The device's FIPS mode and security information: the FIPS policy value in the registry, the
    /// versions of the system's CNG libraries, the agent's algorithms and the BitLocker state.
    /// </summary>
    public static class FIPSHelper
    {
        private const string FipsPolicyKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy";
        private const string FipsPolicyValue = "Enabled";
        private const string AgentAlgorithms = "AES-256-CFB, PBKDF2-HMAC-SHA1, SHA-1";

        public static void ApplyFipsSettings(FipsRequest request)
        {
            if (request == FipsRequest.NoChanges)
                return;
            try
            {
                Registry.SetValue(FipsPolicyKey, FipsPolicyValue, request == FipsRequest.RequestSet ? 1 : 0, RegistryValueKind.DWord);
                AgentGlobal.Log.AddLine(String.Format("FIPS mode {0}", request == FipsRequest.RequestSet ? "set" : "reset"), AgentGlobal.LogMainTag);
            }
            catch (Exception ex)
            {
                AgentGlobal.Log.PublishError(ex, true, AgentGlobal.LogMainTag);
            }
        }

        public static AgentSecurityInfo GetSecurityInfo(int deviceId)
        {
            return new AgentSecurityInfo
            {
                DeviceId = deviceId,
                WindowsVersion = Environment.OSVersion.VersionString,
                CNGVersion = GetSystemFileVersion(@"drivers\cng.sys"),
                BCryptPrimitivesVersion = GetSystemFileVersion("bcryptprimitives.dll"),
                BCryptVersion = GetSystemFileVersion("bcrypt.dll"),
                FIPSComplianceMode = Convert.ToInt32(Registry.GetValue(FipsPolicyKey, FipsPolicyValue, 0) ?? 0) != 0,
                AlgorithmsUsed = AgentAlgorithms,
                BitlockerStatus = GetBitlockerStatus()
            };
        }

        private static string GetSystemFileVersion(string fileName)
        {
            string path = Path.Combine(Environment.SystemDirectory, fileName);
            if (!Path.IsPathRooted(path) || !File.Exists(path))
                return String.Empty;
            return FileVersionInfo.GetVersionInfo(path).FileVersion ?? String.Empty;
        }

        /// <summary>
        /// Each encryptable volume with its protection status (0 off, 1 on, 2 unknown), e.g.
        /// "C:=1"; "Not available" when the volumes cannot be queried.
        /// </summary>
        private static string GetBitlockerStatus()
        {
            try
            {
                var volumes = new List<string>();
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume"))
                {
                    foreach (ManagementBaseObject volume in searcher.Get())
                        volumes.Add(String.Format("{0}={1}", volume["DriveLetter"], volume["ProtectionStatus"]));
                }
                return String.Join(", ", volumes);
            }
            catch (Exception)
            {
                return "Not available";
            }
        }
    }
}

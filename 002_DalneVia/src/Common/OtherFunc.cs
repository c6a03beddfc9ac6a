using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AFAgentServiceCommon.Classes;
using DalneVia.Helpers;
using Entities;
using Microsoft.Win32;

namespace DalneVia.Common
{
    /// <summary>
    /// Small stand-alone checks and values shared by the engine's services.
    /// </summary>
    public class OtherFunc
    {
        private const string ManagerProcessName = "PriviMex";
        private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

        public static bool CompareDomainNames(string url1, string url2)
        {
            return UserHelper.GetUrlDomain(url1) == UserHelper.GetUrlDomain(url2);
        }

        /// <summary>
        /// Selected matches only the listed parse results, ExceptSelected all others; any other
        /// selection matches every result.
        /// </summary>
        public static bool IsParseResultFilterMatched(AgentClassifier filter, EFileParseResult parseResult)
        {
            switch (filter.ParseResultSelection)
            {
                case EIncludeType.Selected:
                    return filter.ParseResults.Contains(parseResult);
                case EIncludeType.ExceptSelected:
                    return !filter.ParseResults.Contains(parseResult);
            }
            return true;
        }

        /// <summary>
        /// False while the server settings are not loaded.
        /// </summary>
        public static bool IsTextDocument(string extension)
        {
            return ServerApi.Settings != null && ServerApi.Settings.IsTextDocument(extension);
        }

        /// <summary>
        /// The product name Windows keeps in the registry, or the runtime's OS description when
        /// that value is missing.
        /// </summary>
        public static string GetSystemName()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string productName = key?.GetValue("ProductName") as string;
                    if (!string.IsNullOrEmpty(productName))
                        return productName;
                }
            }
            catch
            {
            }
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// ReflectionContext first appeared in .NET Framework 4.5.
        /// </summary>
        public static bool IsNet45()
        {
            return Type.GetType("System.Reflection.ReflectionContext", false) != null;
        }

        public static bool IsAccessDeniedException(Exception e)
        {
            // 0x80070005 is the HRESULT of ERROR_ACCESS_DENIED (5).
            return e is UnauthorizedAccessException
                || e.HResult == unchecked((int)0x80070005)
                || (e as Win32Exception)?.NativeErrorCode == 5;
        }

        /// <summary>
        /// True for an online-only cloud file, whose content is fetched only when it is opened or
        /// read.
        /// </summary>
        public static bool OneDriveWebFile(FileAttributes attributes)
        {
            return (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        }

        /// <summary>
        /// A rename keeps the file in its folder; a change of folder is a move. Folders compare
        /// case-insensitively, with either separator.
        /// </summary>
        public static bool IsRename(string fileName, string oldFileName)
        {
            return string.Equals(GetFolderName(fileName), GetFolderName(oldFileName), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetFolderName(string fileName)
        {
            int pos = fileName.LastIndexOfAny(new[] { '\\', '/' });
            return pos < 0 ? "" : fileName.Substring(0, pos);
        }

        /// <summary>
        /// Taken from the system enclosure; Desktop when it cannot be read.
        /// </summary>
        public static EDeviceType GetDeviceType()
        {
            try
            {
                WMISystemEnclosure enclosure = WMIHelper.GetSystemEnclosure();
                if (enclosure != null)
                    return enclosure.DeviceType;
            }
            catch (Exception ex)
            {
                AgentGlobal.Log?.AddLine("Device type is not defined: " + ex.Message, AgentGlobal.LogMainTag);
            }
            return EDeviceType.Desktop;
        }

        /// <summary>
        /// True while the agent's manager runs in any session.
        /// </summary>
        public static bool IsManagerStarted()
        {
            return Process.GetProcesses().Any(p => p.ProcessName.StartsWith(ManagerProcessName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A new storage id, unique to the call, under the tenant and device.
        /// </summary>
        public static string CreateAmazonId(int tenantId, string deviceName)
        {
            return string.Format("{0}/{1}/{2}", tenantId, deviceName, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Compared to the whole second, since the stored copy may lose the fraction.
        /// </summary>
        public static bool CompareSendTime(DateTime uploadedTime, DateTime sendTime)
        {
            return SystemUtils.TruncDateTime(uploadedTime) == SystemUtils.TruncDateTime(sendTime);
        }
    }
}

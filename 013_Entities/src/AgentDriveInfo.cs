/*
 * Describes a drive to send to the server. The DriveInfo constructor copies the drive's name, type
 * and label, and for a network drive it asks the Windows networking API which remote path the
 * drive maps to. AgentSendDrivesRequest bundles these drives with a tenant id and a device id,
 * both -1 until set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Entities
{
    [Serializable]
    [DebuggerDisplay("Name={Name}, DriveType={DriveType}, NetworkPath={NetworkPath}")]
    public class AgentDriveInfo
    {
        /// <summary>
        /// Windows API that returns the remote name behind a mapped local device. It returns 0 on
        /// success, and length carries the buffer size in characters.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);

        public AgentDriveInfo()
        {
            Name = "";
            DriveType = DriveType.Fixed;
            NetworkPath = "";
            VolumeLabel = "";
        }

        public AgentDriveInfo(DriveInfo driveInfo)
        {
            Name = driveInfo.Name;
            DriveType = driveInfo.DriveType;
            NetworkPath = "";
            // The label is read only when the drive is ready; otherwise it stays empty.
            VolumeLabel = driveInfo.IsReady ? driveInfo.VolumeLabel : "";

            if (DriveType == DriveType.Network)
            {
                StringBuilder remoteName = new StringBuilder(512);
                int length = remoteName.Capacity;
                // The trailing backslash is removed, so a name such as Z:\ is passed as Z:. On any
                // nonzero result NetworkPath stays empty.
                if (WNetGetConnection(Name.TrimEnd(new char[] { '\\' }), remoteName, ref length) == 0)
                {
                    NetworkPath = remoteName.ToString();
                }
            }
        }

        public String Name { get; set; }
        public DriveType DriveType { get; set; }
        public String NetworkPath { get; set; }
        public String VolumeLabel { get; set; }
    }

    [DebuggerDisplay("TenantId={TenantId}, DeviceId={DeviceId}")]
    public class AgentSendDrivesRequest
    {
        public AgentSendDrivesRequest()
        {
            this.TenantId = -1;
            this.DeviceId = -1;

            this.Drives = new List<AgentDriveInfo>();
        }

        public Int32 TenantId { get; set; }
        public Int32 DeviceId { get; set; }
        public List<AgentDriveInfo> Drives { get; set; }
    }
}

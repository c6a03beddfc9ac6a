/*
 * Turns a named privilege on or off in the current process's access token through advapi32.
 * SetState opens the process token, looks up the privilege's LUID by name and passes a
 * single-entry privilege set to AdjustTokenPrivileges. It closes the token handle in a finally
 * block. A failing call raises Win32Exception. PrivilegeHelper.EnablePrivilege is a one-call
 * wrapper that builds a Privilege and enables it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalneVia.Helpers
{
	public class Privilege
	{
		/// <summary>
		/// The struct holds exactly one entry, so PrivilegeCount must stay 1. Pack = 4 places the
		/// 64-bit Luid right after the count instead of padding it to an 8-byte boundary.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TokenPrivileges
        {
            public int PrivilegeCount;
            public LuidAndAttributes Privilege1;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct LuidAndAttributes
        {
            public long Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken")]
        private static extern bool
        OpenProcessToken(IntPtr processHandle, Int32 desiredAccess, ref IntPtr tokenHandle);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValue")]
        private static extern bool LookupPrivilegeValue(String lpSystemName, String lpName, ref long lpLuid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "AdjustTokenPrivileges")]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, ref uint returnLength);

        private readonly string privilege;

        public Privilege(string name)
        {
            this.privilege = name;
        }

        public void Enable()
        {
            SetState(true);
        }

		/// <summary>
		/// Name of the restore privilege, for passing to the constructor or to EnablePrivilege.
		/// </summary>
		public const string RestorePrivilege = "SeRestorePrivilege";

		public void SetState(bool enable)
        {
            IntPtr processHandle = Process.GetCurrentProcess().Handle;
            IntPtr tokenHandle = IntPtr.Zero;

            if (!OpenProcessToken(processHandle, (int)0x0020 | (int)0x0008, ref tokenHandle))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            try
            {
                long luid = 0;
                // A null system name looks the privilege up on the local machine; an unknown name
                // makes the call fail and throws.
                if (!LookupPrivilegeValue(null, privilege, ref luid))
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                TokenPrivileges privileges = new TokenPrivileges();
                privileges.PrivilegeCount = 1;
                privileges.Privilege1.Luid = luid;
                // The flag is set only when enable is true; zero makes SetState(false) turn the
                // privilege off.
                privileges.Privilege1.Attributes = (int)(enable ? 0x0002 : 0x0000);
                uint returnLength = 0;

                // The previous state is not requested, so IntPtr.Zero is passed and returnLength
                // goes unused.
                if (!AdjustTokenPrivileges(tokenHandle, false, ref privileges, (uint)Marshal.SizeOf(privileges), IntPtr.Zero, ref returnLength))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            finally
            {
                // This runs on both success and exception, so the token handle opened above is
                // released either way.
                CloseHandle(tokenHandle);
            }

        }
	}

	/// <summary>
	/// Enables a named privilege (such as SeBackupPrivilege) in this process's token.
	/// </summary>
	public class PrivilegeHelper
	{
		public static void EnablePrivilege(string name)
		{
			new Privilege(name).Enable();
		}
	}
}

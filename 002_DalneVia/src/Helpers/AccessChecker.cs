using TaldaLin;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalneVia.Helpers
{
	/// <summary>
	/// Finds which processes hold a file open through a Restart Manager session, and tests write
	/// access from a file's ACL against a given identity.
	/// </summary>
	class AccessChecker
	{
		enum RM_APP_TYPE
		{
			RmUnknownApp = 0,
			RmMainWindow = 1,
			RmOtherWindow = 2,
			RmService = 3,
			RmExplorer = 4,
			RmConsole = 5,
			RmCritical = 1000
		}

		const int RmRebootReasonNone = 0;
		const int CCH_RM_MAX_APP_NAME = 255;
		const int CCH_RM_MAX_SVC_NAME = 63;

		struct RM_UNIQUE_PROCESS
		{
			public int dwProcessId;
			public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
		}

		[StructLayout(LayoutKind.Sequential,CharSet = CharSet.Unicode)]
		struct RM_PROCESS_INFO
		{
			public RM_UNIQUE_PROCESS Process;
			[MarshalAs(UnmanagedType.ByValTStr,SizeConst = CCH_RM_MAX_APP_NAME + 1 )]
			public string strAppName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
			public string strServiceShortName;
			public RM_APP_TYPE ApplicationType;
			public uint AppStatus;
			public uint TSSessionId;
			[MarshalAs(UnmanagedType.Bool)]
			public bool bRestartable;
		}

		[DllImport("rstrtmgr.dll",CharSet = CharSet.Unicode, EntryPoint = "RmRegisterResources")]
		static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, 
			uint nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Auto, EntryPoint = "RmStartSession")]
		static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags,  string strSessionKey);

		[DllImport("rstrtmgr.dll", EntryPoint = "RmEndSession")]
		static extern int RmEndSession(uint pSessionHandle);

		[DllImport("rstrtmgr.dll", EntryPoint = "RmGetList")]
		static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);


		/// <summary>
		/// Returns the process names the Restart Manager reports for path, joined with commas.
		/// Returns "" when starting the session or registering the path fails, or when nothing is
		/// found.
		/// </summary>
		public static string WhoIsLocking(string path)
		{
			uint handle;
			var procList = new System.Collections.Generic.List<string>();

			// Each call gets a fresh session key from a new GUID, so concurrent calls never share
			// a session.
			string key = Guid.NewGuid().ToString();
			if (RmStartSession(out handle, 0, key) != 0)
			{
				return "";
			}

			try
			{

				uint pnProcInfoNeeded = 0;
				uint pnProcInfo = 0;
				uint lpdwRebootReasons = 0;

				string[] resources = { path };
				if (RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null) != 0)
				{
					return "";
				}
				
				// The first call passes no array and a count of 0, so it only learns
				// pnProcInfoNeeded. Only a 234 result goes on to the sized second call; any other
				// result leaves the list empty.
				int res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);
				if (res == 234)
				{
					RM_PROCESS_INFO[] processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
					// pnProcInfo is in/out. It carries the array length in and the filled count
					// back out, and that count bounds the loop below.
					pnProcInfo = pnProcInfoNeeded;
					res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
					if (res == 0)
					{
						for (int i = 0; i < pnProcInfo; i++)
						{
							// A process can exit between the list and this lookup. GetProcessById
							// then throws ArgumentException and that entry is skipped.
							try
							{
								var proc = Process.GetProcessById(processInfo[i].Process.dwProcessId);
								procList.Add(proc.ProcessName);
							}
							catch (ArgumentException) { }
						}
					}
				}

			}
			finally
			{
				// Once the session has started, it is ended on every path, including the early
				// return after a failed registration.
				RmEndSession(handle);
			}

			return string.Join(",", procList);
		}


		/// <summary>
		/// Walks explicit and inherited rules for fileName. A matching Deny rule with Write returns
		/// false at once; otherwise any matching Allow rule grants access. Rules for other SIDs are
		/// ignored.
		/// </summary>
		public static bool UserCanWrite(string fileName, WindowsIdentity ident)
		{
			try
			{
				bool writeAllowed = false;
				var dirInfo = Common.FileUtils.CreateFileInfo(fileName);
				var acl = dirInfo.GetAccessControl(AccessControlSections.Access);
				foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
				{
					SecurityIdentifier sid = (SecurityIdentifier)rule.IdentityReference;
					// A rule must carry every bit of FileSystemRights.Write; one granting only
					// part of it is skipped.
					if ((rule.FileSystemRights & FileSystemRights.Write) != FileSystemRights.Write)
					{
						//not the access rule you're looking for. move along.
						continue;
					}
					// Account SIDs are compared with the user; any other SID is looked up in the
					// identity's groups.
					if ((sid.IsAccountSid() && ident.User == sid)
							 || (!sid.IsAccountSid() && ident.Groups.Contains(sid)))
					{
						//This Access Rule referrs to the current user's account or one of the current user's groups
						if (rule.AccessControlType == AccessControlType.Deny)
						{
							//A deny rule for the write-permission denies the access
							return false;
						}
						else
						{
							//Yes. That's the Access Rule you're looking for ;-)
							//But just turn on the writeAllowed flag and continue with the next rules - maybe there are later rules denying the write-access
							writeAllowed = true;
						}
					}
					// Rule doesn't apply to the current user/group. Just continue the loop
				}
				return writeAllowed;
			}
			catch (UnauthorizedAccessException)
			{
				//the access rules of the file cannot be read, so write access cannot be granted.
				return false;
			}
			catch (Exception)
			{
				//could be a whole bunch of exceptions. They all indicate we cannot determine if the user has write access.
			}
			// Reached only after an exception other than UnauthorizedAccessException, and the
			// result is then true.
			return true;
		}
	}
}

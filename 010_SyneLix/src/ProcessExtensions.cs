using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;

namespace SyneLix
{
    /// <summary>
    /// Stand-in for the Windows session and token calls of the watchdog (WTS sessions, user tokens,
    /// starting a process in a user's session, service start modes): this machine has no Windows
    /// sessions, so it lists none and starts nothing. Crash dumps are listed from the agent's dump
    /// folder, CommonApplicationData\Welravex\Crashdumps.
    /// </summary>
    public static class ProcessExtensions
    {
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        public class UserSession
        {
            public uint SessionID { get; set; }
            public WTS_CONNECTSTATE_CLASS State { get; set; }
        }

        public static void ChangeServiceStartMode(ServiceController service, ServiceStartMode mode)
        {
        }

        public static IEnumerable<UserSession> GetUserSessions()
        {
            return new UserSession[0];
        }

        public static IntPtr CreateUserToken(uint sessionId)
        {
            return IntPtr.Zero;
        }

        public static bool StartProcessAsUser(string appPath, string cmdLine, string workDir, bool visible, IntPtr token)
        {
            return false;
        }

        public static bool CloseHandle(IntPtr handle)
        {
            return true;
        }

        public static FileInfo[] GetCrashdumpsFiles()
        {
            var folder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welravex", "Crashdumps"));
            return folder.Exists ? folder.GetFiles() : new FileInfo[0];
        }
    }
}

// Stand-in for the file-system filter driver SDK (not the vendor's code): its Win32 helper
// declarations, answered from managed code, the file system and /proc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EaseFilterApi
{
    /// <summary>
    /// Handles map to searches, processes and threads; a thread start address is known only for a main thread.
    /// </summary>
    public static partial class EaseFilterApi
    {
        [Flags]
        public enum ProcessAccessFlags : uint
        {
            All = 0x001F0FFF,
        }

        [Flags]
        public enum ThreadAccess : uint
        {
            QueryInformation = 0x0040,
        }

        public enum ThreadInfoClass
        {
            ThreadQuerySetWin32StartAddress = 9,
        }

        public enum EnumModuleTypes : uint
        {
            LIST_MODULES_ALL = 0x03,
        }

        public struct WIN32_FIND_DATAW
        {
            public FileAttributes dwFileAttributes;
            public string cFileName;
        }

        /// <summary>
        /// What a handle stands for: a directory search, a process or a thread.
        /// </summary>
        private class Handle
        {
            public IEnumerator<WIN32_FIND_DATAW> Find;
            public int ProcessId;
            public int ThreadId;
            public SortedDictionary<long, string> Modules;
        }

        private const int STATUS_INVALID_HANDLE = unchecked((int)0xC0000008);
        private const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
        private const int STATUS_INVALID_INFO_CLASS = unchecked((int)0xC0000003);
        private const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
        private const int STATUS_NOT_SUPPORTED = unchecked((int)0xC00000BB);
        private const long AT_ENTRY = 9;

        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        private static readonly Dictionary<IntPtr, Handle> handles = new Dictionary<IntPtr, Handle>();
        private static long lastHandle = 0;

        private static IntPtr AddHandle(Handle handle)
        {
            lock (handles)
            {
                lastHandle += 4;
                IntPtr key = new IntPtr(lastHandle);
                handles.Add(key, handle);
                return key;
            }
        }

        private static Handle GetHandle(IntPtr key)
        {
            lock (handles)
            {
                Handle handle;
                return handles.TryGetValue(key, out handle) ? handle : null;
            }
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            lock (handles)
            {
                return handles.Remove(hObject);
            }
        }

        private static string LocalPath(string path)
        {
            if (path.StartsWith(@"\\?\UNC\"))
            {
                path = @"\\" + path.Substring(8);
            }
            else if (path.StartsWith(@"\\?\"))
            {
                path = path.Substring(4);
            }
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static IEnumerable<WIN32_FIND_DATAW> FindEntries(DirectoryInfo directory, string pattern)
        {
            if (pattern == "*")
            {
                yield return new WIN32_FIND_DATAW { cFileName = ".", dwFileAttributes = FileAttributes.Directory };
                yield return new WIN32_FIND_DATAW { cFileName = "..", dwFileAttributes = FileAttributes.Directory };
            }
            foreach (FileSystemInfo info in directory.EnumerateFileSystemInfos(pattern))
            {
                yield return new WIN32_FIND_DATAW { cFileName = info.Name, dwFileAttributes = info.Attributes };
            }
        }

        public static IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATAW lpFindFileData)
        {
            lpFindFileData = new WIN32_FIND_DATAW();
            try
            {
                string path = LocalPath(lpFileName);
                DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(path));
                if (!directory.Exists)
                {
                    return InvalidHandleValue;
                }
                IEnumerator<WIN32_FIND_DATAW> find = FindEntries(directory, Path.GetFileName(path)).GetEnumerator();
                if (!find.MoveNext())
                {
                    return InvalidHandleValue;
                }
                lpFindFileData = find.Current;
                return AddHandle(new Handle { Find = find });
            }
            catch (Exception)
            {
                return InvalidHandleValue;
            }
        }

        public static bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATAW lpFindFileData)
        {
            lpFindFileData = new WIN32_FIND_DATAW();
            Handle handle = GetHandle(hFindFile);
            if (handle == null || handle.Find == null)
            {
                return false;
            }
            try
            {
                if (!handle.Find.MoveNext())
                {
                    return false;
                }
                lpFindFileData = handle.Find.Current;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool FindClose(IntPtr hFindFile)
        {
            Handle handle = GetHandle(hFindFile);
            if (handle == null || handle.Find == null)
            {
                return false;
            }
            handle.Find.Dispose();
            return CloseHandle(hFindFile);
        }

        public static IntPtr OpenProcess(ProcessAccessFlags processAccess, bool bInheritHandle, int processId)
        {
            if (processId <= 0 || !Directory.Exists("/proc/" + processId))
            {
                return IntPtr.Zero;
            }
            return AddHandle(new Handle { ProcessId = processId });
        }

        private static SortedDictionary<long, string> ReadModules(int processId)
        {
            SortedDictionary<long, string> modules = new SortedDictionary<long, string>();
            Dictionary<string, long> bases = new Dictionary<string, long>();
            foreach (string line in File.ReadAllLines("/proc/" + processId + "/maps"))
            {
                int pathStart = line.IndexOf('/');
                if (pathStart < 0)
                {
                    continue;
                }
                string fileName = line.Substring(pathStart);
                long start = long.Parse(line.Substring(0, line.IndexOf('-')), NumberStyles.HexNumber);
                long known;
                if (!bases.TryGetValue(fileName, out known) || start < known)
                {
                    bases[fileName] = start;
                }
            }
            foreach (KeyValuePair<string, long> item in bases)
            {
                modules.Add(item.Value, item.Key);
            }
            return modules;
        }

        public static int EnumProcessModulesEx(IntPtr hProcess, IntPtr lphModule, uint cb, out uint lpcbNeeded, uint dwFilterFlag)
        {
            lpcbNeeded = 0;
            Handle handle = GetHandle(hProcess);
            if (handle == null || handle.ProcessId == 0)
            {
                return 0;
            }
            try
            {
                handle.Modules = ReadModules(handle.ProcessId);
            }
            catch (Exception)
            {
                return 0;
            }
            lpcbNeeded = (uint)(handle.Modules.Count * IntPtr.Size);
            int i = 0;
            foreach (long moduleBase in handle.Modules.Keys)
            {
                if ((i + 1) * IntPtr.Size > cb)
                {
                    break;
                }
                Marshal.WriteIntPtr(lphModule, i * IntPtr.Size, new IntPtr(moduleBase));
                i++;
            }
            return 1;
        }

        public static uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, StringBuilder lpBaseName, int nSize)
        {
            lpBaseName.Length = 0;
            Handle handle = GetHandle(hProcess);
            if (handle == null || handle.ProcessId == 0 || nSize <= 0)
            {
                return 0;
            }
            string fileName;
            try
            {
                SortedDictionary<long, string> modules = handle.Modules ?? ReadModules(handle.ProcessId);
                if (!modules.TryGetValue(hModule.ToInt64(), out fileName))
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
            if (fileName.Length >= nSize)
            {
                fileName = fileName.Substring(0, nSize - 1);
            }
            lpBaseName.Append(fileName);
            return (uint)fileName.Length;
        }

        public static IntPtr OpenThread(ThreadAccess dwDesiredAccess, bool bInheritHandle, int dwThreadId)
        {
            try
            {
                foreach (string line in File.ReadAllLines("/proc/" + dwThreadId + "/status"))
                {
                    if (line.StartsWith("Tgid:"))
                    {
                        int processId = int.Parse(line.Substring(5).Trim());
                        return AddHandle(new Handle { ProcessId = processId, ThreadId = dwThreadId });
                    }
                }
            }
            catch (Exception)
            {
            }
            return IntPtr.Zero;
        }

        private static long ReadWord(byte[] data, int offset)
        {
            return IntPtr.Size == 8 ? BitConverter.ToInt64(data, offset) : BitConverter.ToUInt32(data, offset);
        }

        public static int NtQueryInformationThread(IntPtr threadHandle, ThreadInfoClass threadInformationClass,
            IntPtr threadInformation, int threadInformationLength, IntPtr returnLength)
        {
            Handle handle = GetHandle(threadHandle);
            if (handle == null || handle.ThreadId == 0)
            {
                return STATUS_INVALID_HANDLE;
            }
            if (threadInformationClass != ThreadInfoClass.ThreadQuerySetWin32StartAddress)
            {
                return STATUS_INVALID_INFO_CLASS;
            }
            if (threadInformationLength < IntPtr.Size)
            {
                return STATUS_INFO_LENGTH_MISMATCH;
            }
            if (handle.ThreadId != handle.ProcessId)
            {
                return STATUS_NOT_SUPPORTED;
            }
            byte[] auxv;
            try
            {
                auxv = File.ReadAllBytes("/proc/" + handle.ProcessId + "/auxv");
            }
            catch (Exception)
            {
                return STATUS_ACCESS_DENIED;
            }
            for (int i = 0; i + 2 * IntPtr.Size <= auxv.Length; i += 2 * IntPtr.Size)
            {
                if (ReadWord(auxv, i) == AT_ENTRY)
                {
                    Marshal.WriteIntPtr(threadInformation, new IntPtr(ReadWord(auxv, i + IntPtr.Size)));
                    if (returnLength != IntPtr.Zero)
                    {
                        Marshal.WriteInt32(returnLength, IntPtr.Size);
                    }
                    return 0;
                }
            }
            return STATUS_NOT_SUPPORTED;
        }
    }
}

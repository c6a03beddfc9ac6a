/*
 * Decides whether a thread's start address lies in a module other than ntdll.dll, and caches that
 * verdict per process and thread id for about one second. CheckMainThread checks the cache under a
 * lock. On a miss it calls CheckMainProcessThread outside the lock. That method opens the process
 * and lists its modules by base address (GetModules). It then reads the thread's Win32 start
 * address (GetThreadStartAddress) and maps the address to a module (FindModule). An entry is
 * dropped when it is found expired on lookup, and every expired entry is purged once the cache
 * holds more than 1000 items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DalneVia.EaseFilter
{
    using EaseFilterApi = global::EaseFilterApi.EaseFilterApi;

    /// <summary>
    /// One cached verdict: the module that holds the thread's start address, that address, and
    /// whether it counts as main. AccessTime is the moment the lookup began and drives the
    /// one-second expiry.
    /// </summary>
    [DebuggerDisplay("ModuleName={ModuleName}, StartAddress={StartAddress}, IsMain={IsMain}")]
    public class EaseFilterMainThreadCacheItem
    {
        public string ModuleName { get; set; }
        public IntPtr StartAddress { get; set; }
        public bool IsMain { get; set; }
        public DateTime AccessTime { get; set; }
    }

    public class EaseFilterMainThreadCache
    {
        /// <summary>
        /// Keyed by process and thread id; CheckMainThread takes lock(items) around every read and
        /// write it makes.
        /// </summary>
        private Dictionary<EaseFilterProcessThreadKey, EaseFilterMainThreadCacheItem> items;

        public EaseFilterMainThreadCache()
        {
            items = new Dictionary<EaseFilterProcessThreadKey, EaseFilterMainThreadCacheItem>();
        }

        public void Clear()
        {
            items.Clear();
        }

        private SortedDictionary<long, string> GetModules(IntPtr handle)
        {
            SortedDictionary<long, string> modules = new SortedDictionary<long, string>();
            // Room for 10024 module handles; EnumProcessModulesEx fills at most the byte size
            // computed below.
            IntPtr[] modulePointers = new IntPtr[10024];
            // Pinned so native code can write into the managed array at a fixed address; the
            // finally block releases the pin on every path.
            GCHandle gch = GCHandle.Alloc(modulePointers, GCHandleType.Pinned);
            try
            {
                IntPtr pModule = gch.AddrOfPinnedObject();
                uint bytesNeeded = (uint)(Marshal.SizeOf(typeof(IntPtr)) * modulePointers.Length);
                uint bytesNeeded2;
                if (EaseFilterApi.EnumProcessModulesEx(handle, pModule, bytesNeeded, out bytesNeeded2, (uint)EaseFilterApi.EnumModuleTypes.LIST_MODULES_ALL) == 1)
                {
                    // The API reports bytes, so dividing by pointer size gives the count, e.g. 800
                    // bytes on a 64-bit process gives 100 modules.
                    int ModuleCount = (int)(bytesNeeded2 / Marshal.SizeOf(typeof(IntPtr)));
                    StringBuilder moduleName = new StringBuilder(1024);
                    for (int i = 0; i < ModuleCount; i++)
                    {
                        // The same StringBuilder is reused; ToString copies the current name
                        // before the next call overwrites it.
                        EaseFilterApi.GetModuleFileNameEx(handle, modulePointers[i], moduleName, moduleName.Capacity);
                        modules.Add((long)modulePointers[i], moduleName.ToString());
                    }
                }
                return modules;
            }
            finally
            {
                gch.Free();
            }
        }

        private IntPtr GetThreadStartAddress(int threadId)
        {
            // Opened with query rights only; if the handle cannot be opened, IntPtr.Zero is
            // returned and callers treat it as unknown.
            IntPtr handle = EaseFilterApi.OpenThread((EaseFilterApi.ThreadAccess.QueryInformation), false, (int)threadId);
            if (handle == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            // Unmanaged buffer of pointer size that receives the start address from
            // NtQueryInformationThread.
            IntPtr addr = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                int ret = EaseFilterApi.NtQueryInformationThread(handle, EaseFilterApi.ThreadInfoClass.ThreadQuerySetWin32StartAddress, addr, IntPtr.Size, IntPtr.Zero);
                // A nonzero status means the query failed, and that failure is also reported as
                // IntPtr.Zero.
                if (ret != 0)
                {
                    return IntPtr.Zero;
                }
                return Marshal.ReadIntPtr(addr);
            }
            finally
            {
                // Both the thread handle and the buffer are released here, including on the early
                // failure return.
                EaseFilterApi.CloseHandle(handle);
                Marshal.FreeHGlobal(addr);
            }
        }

        /// <summary>
        /// Walks the bases in ascending order and returns the name of the last module whose base is
        /// not above the address. With a.dll at 0x1000 and b.dll at 0x5000, address 0x3000 gives
        /// a.dll, 0x0800 gives "" and 0x9000 gives b.dll, because module sizes are not checked.
        /// </summary>
        private string FindModule(SortedDictionary<long, string> modules, IntPtr startAddress)
        {
            long a = startAddress.ToInt64();
            string prevModuleName = "";
            foreach (var module in modules)
            {
                if (a < module.Key)
                {
                    return prevModuleName;
                }
                prevModuleName = module.Value;
            }
            return prevModuleName;
        }

        /// <summary>
        /// Returns true only when a start address was read and its module does not end with
        /// ntdll.dll. If no start address is found, moduleName stays "unknown" and startAddress
        /// stays zero.
        /// </summary>
        private bool CheckMainProcessThread(int processId, int threadId, out string moduleName, out IntPtr startAddress)
        {
            moduleName = "unknown";
            startAddress = IntPtr.Zero;

            IntPtr handle = EaseFilterApi.OpenProcess(EaseFilterApi.ProcessAccessFlags.All, false, processId);

            try
            {
                SortedDictionary<long, string> modules = GetModules(handle);
                startAddress = GetThreadStartAddress(threadId);
                if (startAddress == IntPtr.Zero)
                {
                    return false;
                }
                moduleName = FindModule(modules, startAddress);
                // Compared in lower case, so NTDLL.DLL and ntdll.dll both make the thread count as
                // not main.
                return !moduleName.ToLower().EndsWith("ntdll.dll");
            }
            finally
            {
                EaseFilterApi.CloseHandle(handle);
            }
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private void GarbageCollect(DateTime now)
        {
            List<EaseFilterProcessThreadKey> removeItems = new List<EaseFilterProcessThreadKey>();
            foreach(var item in items)
            {
                if (item.Value.AccessTime.AddSeconds(1) < now)
                {
                    removeItems.Add(item.Key);
                }
            }

            foreach(var key in removeItems)
            {
                items.Remove(key);
            }
        }

        public bool CheckMainThread(UInt32 processId, UInt32 threadId)
        {
            DateTime now = DateTime.Now;
            EaseFilterProcessThreadKey key = new EaseFilterProcessThreadKey { ProcessId = processId, ThreadId = threadId };

            lock (items)
            {
                // Sweeping only above 1000 entries keeps the common lookup cheap while still
                // bounding the cache's growth.
                if (items.Count > 1000)
                {
                    GarbageCollect(now);
                }

                if (items.ContainsKey(key))
                {
                    // An entry older than one second is removed so that the code below recomputes
                    // it; a fresher entry answers directly.
                    if (items[key].AccessTime.AddSeconds(1) < now)
                    {
                        items.Remove(key);
                    }
                    else
                    {
                        return items[key].IsMain;
                    }
                }
            }


            string moduleName;
            IntPtr startAddress;
            // Runs outside the lock so slow native calls do not block other callers; two callers
            // may therefore compute the same key at once.
            bool result = CheckMainProcessThread((int)processId, (int)threadId, out moduleName, out startAddress);

            lock (items)
            {
                // The first writer wins, and a result computed concurrently by a later caller is
                // returned but not stored.
                if (!items.ContainsKey(key))
                {
                    items.Add(key, new EaseFilterMainThreadCacheItem { IsMain = result, ModuleName = moduleName, StartAddress = startAddress, AccessTime = now });
                }
            }

            return result;
        }
    }
}

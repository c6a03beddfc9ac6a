// Stand-in for the file-system filter driver SDK (not the vendor's code): the driver connection.
// A FileSystemWatcher on each watched folder plays the driver: the files it reports created,
// written, renamed and deleted become driver messages, a pre-operation that asks the registered
// callback for a block decision and then the post-operations, in the order a driver sends them.
// The process is the one that holds the file open at that moment (found in /proc), when there is
// one. A FileSystemWatcher reports an operation after it happened, so a blocked operation is not
// undone: its post-operation messages are withheld, as a driver that failed the request would
// never send them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EaseFilterApi
{
    /// <summary>
    /// The callback's answer: FILTER_COMPLETE_PRE_OPERATION in FilterStatus fails the
    /// pre-operation with ReturnStatus.
    /// </summary>
    public class MessageReplyData
    {
        public uint MessageId;
        public uint MessageType;
        public uint ReturnStatus;
        public uint FilterStatus;
    }

    public static partial class EaseFilterApi
    {
        /// <summary>
        /// sendData and replyData are GCHandle.ToIntPtr handles of the MessageSendData and the
        /// MessageReplyData, valid during the call.
        /// </summary>
        public delegate bool FilterDelegate(IntPtr sendData, IntPtr replyData);

        public const uint FILTER_COMPLETE_PRE_OPERATION = 0x00000002;

        /// <summary>
        /// A file whose operations are collected until it has been quiet for QuietTime.
        /// </summary>
        private class FileSession
        {
            public string FileName;
            public bool Created;
            public bool Written;
            public DateTime CreateTime;
            public DateTime Touched;
            public FileHolder Holder;
        }

        private class FileHolder
        {
            public uint ProcessId;
            public string ProcessName;
            public byte[] Sid;
        }

        private class FilterRule
        {
            public string Folder;
            public bool Control;
            public List<Regex> Excludes = new List<Regex>();
        }

        private class DeletedFile
        {
            public string FileName;
            public DateTime Time;
        }

        private static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan PairTime = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan UnknownPairTime = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan ScanTime = TimeSpan.FromMilliseconds(200);
        private const int MaxKnown = 100000;

        private static readonly object filterLock = new object();
        private static readonly object scanLock = new object();
        private static Dictionary<string, List<string>> openFiles = new Dictionary<string, List<string>>();
        private static DateTime scanTime = DateTime.MinValue;
        private static readonly List<FilterRule> filterRules = new List<FilterRule>();
        private static readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private static readonly Dictionary<string, FileSession> sessions = new Dictionary<string, FileSession>();
        private static readonly List<DeletedFile> deletedFiles = new List<DeletedFile>();
        private static readonly HashSet<string> directories = new HashSet<string>();
        private static readonly Dictionary<string, Tuple<long, long>> identities = new Dictionary<string, Tuple<long, long>>();
        private static readonly List<Action> operations = new List<Action>();
        private static FilterDelegate callback;
        private static Thread dispatcher;
        private static volatile bool filterStarted;
        private static string lastError = "";
        private static int lastMessageId;
        private static long lastFileObject;

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern IntPtr ReadLinkNative(string path, byte[] buffer, IntPtr size);

        public static bool RegisterMessageCallback(FilterDelegate filterCallback)
        {
            lock (filterLock)
            {
                callback = filterCallback;
                return true;
            }
        }

        /// <summary>
        /// filterMask is a folder followed by "*"; control asks for the pre-operation messages.
        /// </summary>
        public static bool AddFilterRule(string filterMask, bool control)
        {
            lock (filterLock)
            {
                filterRules.Add(new FilterRule { Folder = ResolveFolder(filterMask.TrimEnd('*')), Control = control });
                return true;
            }
        }

        /// <summary>
        /// The mask's "*" stands for any part of a path and "?" for one character.
        /// </summary>
        public static bool AddExcludeFileMaskToFilterRule(string filterMask, string excludeMask)
        {
            lock (filterLock)
            {
                string folder = ResolveFolder(filterMask.TrimEnd('*'));
                FilterRule rule = filterRules.FirstOrDefault(r => r.Folder == folder);
                if (rule == null)
                {
                    lastError = "No filter rule " + filterMask;
                    return false;
                }
                string pattern = Regex.Escape(LocalPath(excludeMask)).Replace(@"\*", ".*").Replace(@"\?", ".");
                rule.Excludes.Add(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase));
                return true;
            }
        }

        /// <summary>
        /// Watches the folders of the filter rules; a folder holding other file systems is
        /// watched without them.
        /// </summary>
        public static bool StartFilter(int altitude)
        {
            lock (filterLock)
            {
                if (callback == null)
                {
                    lastError = "No message callback is registered";
                    return false;
                }
                List<string> mounts = MountPoints();
                foreach (FilterRule rule in filterRules)
                {
                    if (!Directory.Exists(rule.Folder))
                    {
                        Trace.WriteLine("Filter folder does not exist: " + rule.Folder);
                        continue;
                    }
                    WatchTree(rule.Folder.Length > 1 ? rule.Folder.TrimEnd('/') : rule.Folder, mounts);
                }
                filterStarted = true;
                dispatcher = new Thread(Dispatch) { IsBackground = true, Name = "filter driver" };
                dispatcher.Start();
                return true;
            }
        }

        public static void StopFilter()
        {
            Thread thread;
            lock (filterLock)
            {
                filterStarted = false;
                foreach (FileSystemWatcher watcher in watchers)
                {
                    watcher.Dispose();
                }
                watchers.Clear();
                filterRules.Clear();
                sessions.Clear();
                deletedFiles.Clear();
                directories.Clear();
                operations.Clear();
                thread = dispatcher;
                dispatcher = null;
            }
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
            lock (filterLock)
            {
                callback = null;
            }
        }

        public static string GetLastErrorMessage()
        {
            return lastError;
        }

        private static string LocalFolder(string folder)
        {
            folder = LocalPath(folder);
            return folder.EndsWith("/") ? folder : folder + "/";
        }

        /// <summary>
        /// Folder names are not case-sensitive for a driver: a part that does not exist as given
        /// is looked up without regard to case.
        /// </summary>
        private static string ResolveFolder(string folder)
        {
            string path = LocalFolder(folder);
            if (Directory.Exists(path) || !path.StartsWith("/"))
            {
                return path;
            }
            string resolved = "/";
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string exact = resolved + part;
                string found = Directory.Exists(exact) ? exact : Directory.GetDirectories(resolved)
                    .FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return path;
                }
                resolved = found + "/";
            }
            return resolved;
        }

        private static List<string> MountPoints()
        {
            try
            {
                return File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')).Where(p => p.Length > 1)
                    .Select(p => p[1].Replace(@"\040", " ")).Where(m => m != "/").ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        private static void WatchTree(string folder, List<string> mounts)
        {
            string prefix = folder.TrimEnd('/') + "/";
            bool holdsMounts = mounts.Any(m => m.StartsWith(prefix));
            AddWatcher(folder, !holdsMounts);
            if (holdsMounts)
            {
                foreach (string directory in Directory.GetDirectories(folder).Where(d => !mounts.Contains(d)))
                {
                    WatchTree(directory, mounts);
                }
            }
        }

        private static void AddWatcher(string folder, bool recursive)
        {
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = recursive,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            watcher.Created += (s, e) => OnCreated(e.FullPath);
            watcher.Changed += (s, e) => OnChanged(e.FullPath);
            watcher.Deleted += (s, e) => OnDeleted(e.FullPath);
            watcher.Renamed += (s, e) => OnRenamed(e.OldFullPath, e.FullPath);
            try
            {
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Folder " + folder + " cannot be watched: " + ex.Message);
                watcher.Dispose();
            }
        }

        private static FilterRule FindRule(string fileName)
        {
            return filterRules.FirstOrDefault(r => fileName.StartsWith(r.Folder, StringComparison.OrdinalIgnoreCase)
                && !r.Excludes.Any(x => x.IsMatch(fileName)));
        }

        private static Tuple<long, long> Identity(string fileName)
        {
            var info = new FileInfo(fileName);
            return info.Exists ? Tuple.Create(info.Length, info.LastWriteTimeUtc.Ticks) : null;
        }

        /// <summary>
        /// A rename reaches a FileSystemWatcher under Mono as a create of the new name and a
        /// delete of the old one: they are one rename when the new file is the old one (same size
        /// and time), or, for a file not seen before, when they come together in one folder.
        /// </summary>
        private static bool IsSameFile(string oldFileName, string newFileName, TimeSpan apart)
        {
            Tuple<long, long> identity;
            if (oldFileName == newFileName || directories.Contains(oldFileName))
            {
                return false;
            }
            if (identities.TryGetValue(oldFileName, out identity))
            {
                return apart <= PairTime && Equals(identity, Identity(newFileName));
            }
            return apart <= UnknownPairTime && Path.GetDirectoryName(oldFileName) == Path.GetDirectoryName(newFileName);
        }

        private static void OnCreated(string fileName)
        {
            DateTime now = DateTime.Now;
            bool isDirectory = Directory.Exists(fileName);
            lock (filterLock)
            {
                if (isDirectory)
                {
                    Remember(directories, fileName);
                    return;
                }
                if (!filterStarted || FindRule(fileName) == null || PairWithDeleted(fileName, now))
                {
                    return;
                }
                FileSession session = GetSession(fileName, now);
                session.Created = true;
                session.CreateTime = now;
                Remember(identities, fileName);
            }
        }

        /// <summary>
        /// What is known of the files and folders seen is forgotten all at once past MaxKnown
        /// entries.
        /// </summary>
        private static void Remember(HashSet<string> known, string fileName)
        {
            if (known.Count > MaxKnown)
            {
                known.Clear();
            }
            known.Add(fileName);
        }

        private static void Remember(Dictionary<string, Tuple<long, long>> known, string fileName)
        {
            if (known.Count > MaxKnown)
            {
                known.Clear();
            }
            known[fileName] = Identity(fileName);
        }

        private static bool PairWithDeleted(string fileName, DateTime now)
        {
            lock (filterLock)
            {
                DeletedFile deleted = deletedFiles.FirstOrDefault(d => IsSameFile(d.FileName, fileName, now - d.Time));
                if (deleted == null)
                {
                    return false;
                }
                deletedFiles.Remove(deleted);
                QueueRename(deleted.FileName, fileName, null);
                return true;
            }
        }

        private static void OnChanged(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            lock (filterLock)
            {
                if (!filterStarted || FindRule(fileName) == null)
                {
                    return;
                }
                GetSession(fileName, DateTime.Now).Written = true;
                Remember(identities, fileName);
            }
        }

        private static void OnDeleted(string fileName)
        {
            DateTime now = DateTime.Now;
            lock (filterLock)
            {
                if (!filterStarted || FindRule(fileName) == null || directories.Remove(fileName))
                {
                    return;
                }
                FileSession created = sessions.Values.FirstOrDefault(s => s.Created && s.FileName != fileName
                    && IsSameFile(fileName, s.FileName, now - s.CreateTime));
                FlushSession(fileName);
                if (created != null)
                {
                    sessions.Remove(created.FileName);
                    QueueRename(fileName, created.FileName, created.Holder);
                    return;
                }
                deletedFiles.Add(new DeletedFile { FileName = fileName, Time = now });
            }
        }

        private static void OnRenamed(string oldFileName, string fileName)
        {
            lock (filterLock)
            {
                if (!filterStarted || (FindRule(oldFileName) == null && FindRule(fileName) == null))
                {
                    return;
                }
                FlushSession(oldFileName);
                QueueRename(oldFileName, fileName, null);
            }
        }

        private static FileSession GetSession(string fileName, DateTime now)
        {
            FileSession session;
            if (!sessions.TryGetValue(fileName, out session))
            {
                session = new FileSession { FileName = fileName };
                sessions.Add(fileName, session);
            }
            session.Touched = now;
            return session;
        }

        private static void FlushSession(string fileName)
        {
            FileSession session;
            if (sessions.TryGetValue(fileName, out session))
            {
                sessions.Remove(fileName);
                operations.Add(() => SendSession(session));
            }
        }

        private static void QueueRename(string oldFileName, string fileName, FileHolder holder)
        {
            Tuple<long, long> identity;
            if (identities.TryGetValue(oldFileName, out identity))
            {
                identities.Remove(oldFileName);
                identities[fileName] = identity;
            }
            operations.Add(() => SendRename(oldFileName, fileName, holder));
        }

        private static void Dispatch()
        {
            while (filterStarted)
            {
                List<FileSession> unknown;
                lock (filterLock)
                {
                    unknown = sessions.Values.Where(s => s.Holder == null).ToList();
                }
                foreach (FileSession session in unknown)
                {
                    FileHolder holder = FindHolder(session.FileName, session.Touched);
                    lock (filterLock)
                    {
                        session.Holder = session.Holder ?? holder;
                    }
                }
                List<Action> ready;
                lock (filterLock)
                {
                    DateTime now = DateTime.Now;
                    foreach (FileSession session in sessions.Values.Where(s => now - s.Touched > QuietTime).ToList())
                    {
                        FlushSession(session.FileName);
                    }
                    foreach (DeletedFile deleted in deletedFiles.Where(d => now - d.Time > QuietTime).ToList())
                    {
                        deletedFiles.Remove(deleted);
                        identities.Remove(deleted.FileName);
                        operations.Add(() => SendDelete(deleted.FileName));
                    }
                    ready = operations.ToList();
                    operations.Clear();
                }
                foreach (Action operation in ready)
                {
                    try
                    {
                        operation();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Filter message not sent: " + ex.Message);
                    }
                }
                Thread.Sleep(50);
            }
        }

        private static void SendSession(FileSession session)
        {
            session.Holder = session.Holder ?? FindHolder(session.FileName, session.Touched);
            IntPtr fileObject = new IntPtr(Interlocked.Increment(ref lastFileObject) * 8);
            MessageSendData create = NewMessage(MessageType.PRE_CREATE, session.FileName, session.Holder, fileObject);
            create.DesiredAccess = (uint)(WinData.DisiredAccess.GENERIC_READ | WinData.DisiredAccess.GENERIC_WRITE);
            create.Disposition = (uint)(session.Created ? WinData.Disposition.FILE_CREATE : WinData.Disposition.FILE_OPEN);
            create.SharedAccess = (uint)WinData.ShareAccess.FILE_SHARE_READ;
            if (session.Created && SendPre(create))
            {
                return;
            }
            create.MessageType = (uint)MessageType.POST_CREATE;
            create.CreateStatus = (uint)(session.Created ? WinData.CreateStatus.FILE_CREATED : WinData.CreateStatus.FILE_OPENED);
            Send(Renumber(create));
            if (session.Written)
            {
                MessageSendData write = NewMessage(MessageType.POST_CACHE_WRITE, session.FileName, session.Holder, fileObject);
                Tuple<long, long> identity = Identity(session.FileName);
                write.Length = identity != null ? (uint)identity.Item1 : 0;
                Send(write);
            }
            Send(NewMessage(MessageType.POST_CLEANUP, session.FileName, session.Holder, fileObject));
            Send(NewMessage(MessageType.POST_CLOSE, session.FileName, session.Holder, fileObject));
        }

        private static void SendRename(string oldFileName, string fileName, FileHolder holder)
        {
            MessageSendData message = NewMessage(MessageType.PRE_SET_INFORMATION, oldFileName, holder ?? FindHolder(fileName, DateTime.MinValue),
                new IntPtr(Interlocked.Increment(ref lastFileObject) * 8));
            message.InfoClass = (uint)WinData.FileInfomationClass.FileRenameInformation;
            message.DataBuffer = Encoding.Unicode.GetBytes(fileName);
            message.DataBufferLength = (uint)message.DataBuffer.Length;
            if (!SendPre(message))
            {
                message.MessageType = (uint)MessageType.POST_SET_INFORMATION;
                Send(Renumber(message));
            }
        }

        private static void SendDelete(string fileName)
        {
            MessageSendData message = NewMessage(MessageType.PRE_SET_INFORMATION, fileName, null,
                new IntPtr(Interlocked.Increment(ref lastFileObject) * 8));
            message.InfoClass = (uint)WinData.FileInfomationClass.FileDispositionInformation;
            message.DataBuffer = new byte[] { 1 };
            message.DataBufferLength = 1;
            if (!SendPre(message))
            {
                message.MessageType = (uint)MessageType.POST_SET_INFORMATION;
                Send(Renumber(message));
            }
        }

        private static MessageSendData NewMessage(MessageType type, string fileName, FileHolder holder, IntPtr fileObject)
        {
            var message = new MessageSendData
            {
                MessageType = (uint)type,
                FileName = fileName,
                FileObject = fileObject,
                ProcessName = holder != null ? holder.ProcessName : "",
                ProcessId = holder != null ? holder.ProcessId : 0,
                ThreadId = holder != null ? holder.ProcessId : 0,
                Sid = holder != null ? holder.Sid : null,
                FileAttributes = File.Exists(fileName) ? (uint)new FileInfo(fileName).Attributes : 0,
                Status = (uint)WinData.NtStatus.STATUS_SUCCESS
            };
            return Renumber(message);
        }

        private static MessageSendData Renumber(MessageSendData message)
        {
            message.MessageId = (uint)Interlocked.Increment(ref lastMessageId);
            message.TransactionTime = DateTime.Now.ToFileTime();
            return message;
        }

        /// <summary>
        /// True when the callback failed the operation.
        /// </summary>
        private static bool SendPre(MessageSendData message)
        {
            FilterRule rule;
            lock (filterLock)
            {
                rule = FindRule(message.FileName);
            }
            return rule != null && rule.Control && Send(message);
        }

        private static bool Send(MessageSendData message)
        {
            FilterDelegate target = callback;
            if (target == null || !filterStarted)
            {
                return false;
            }
            var reply = new MessageReplyData { MessageId = message.MessageId, MessageType = message.MessageType };
            GCHandle sendHandle = GCHandle.Alloc(message);
            GCHandle replyHandle = GCHandle.Alloc(reply);
            try
            {
                target(GCHandle.ToIntPtr(sendHandle), GCHandle.ToIntPtr(replyHandle));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Filter callback failed: " + ex.Message);
            }
            finally
            {
                sendHandle.Free();
                replyHandle.Free();
            }
            return (reply.FilterStatus & FILTER_COMPLETE_PRE_OPERATION) != 0
                && reply.ReturnStatus == (uint)WinData.NtStatus.STATUS_ACCESS_DENIED;
        }

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            long length = (long)ReadLinkNative(path, buffer, new IntPtr(buffer.Length));
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        /// <summary>
        /// Files open in any process, path to "/proc/pid/fd/n" links. A burst of events shares one
        /// look through /proc.
        /// </summary>
        private static Dictionary<string, List<string>> ScanOpenFiles()
        {
            var result = new Dictionary<string, List<string>>();
            try
            {
                foreach (string processFolder in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
                {
                    try
                    {
                        foreach (string descriptor in Directory.GetFiles(processFolder + "/fd"))
                        {
                            string target = ReadLink(descriptor);
                            if (target != null && target.StartsWith("/"))
                            {
                                List<string> descriptors;
                                if (!result.TryGetValue(target, out descriptors))
                                {
                                    descriptors = new List<string>();
                                    result.Add(target, descriptors);
                                }
                                descriptors.Add(descriptor);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // the process ended or is another user's
                    }
                }
            }
            catch (Exception)
            {
                // no /proc here
            }
            return result;
        }

        /// <summary>
        /// The process holding the file open, one that writes it first; null when none does. /proc
        /// is read again when the last look is older than the event or than ScanTime.
        /// </summary>
        private static FileHolder FindHolder(string fileName, DateTime eventTime)
        {
            List<string> descriptors;
            lock (scanLock)
            {
                if (!openFiles.TryGetValue(fileName, out descriptors) && (scanTime < eventTime || DateTime.Now - scanTime > ScanTime))
                {
                    scanTime = DateTime.Now;
                    openFiles = ScanOpenFiles();
                    openFiles.TryGetValue(fileName, out descriptors);
                }
            }
            FileHolder reader = null;
            foreach (string descriptor in descriptors ?? new List<string>())
            {
                try
                {
                    string processFolder = Path.GetDirectoryName(Path.GetDirectoryName(descriptor));
                    var holder = new FileHolder { ProcessId = uint.Parse(Path.GetFileName(processFolder)), ProcessName = ReadLink(processFolder + "/exe") ?? "", Sid = UserSid(processFolder) };
                    string flags = File.ReadAllLines(processFolder + "/fdinfo/" + Path.GetFileName(descriptor))
                        .First(l => l.StartsWith("flags:")).Substring(6).Trim();
                    if ((Convert.ToInt32(flags, 8) & 3) != 0)
                    {
                        return holder;
                    }
                    reader = reader ?? holder;
                }
                catch (Exception)
                {
                    // the process ended or closed the file
                }
            }
            return reader;
        }

        /// <summary>
        /// The owner of a process as a Unix user SID, S-1-22-1-uid.
        /// </summary>
        private static byte[] UserSid(string processFolder)
        {
            string uid = File.ReadAllLines(processFolder + "/status").First(l => l.StartsWith("Uid:"))
                .Substring(4).Trim().Split('\t')[0];
            var sid = new SecurityIdentifier("S-1-22-1-" + uid);
            byte[] binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);
            return binary;
        }
    }
}

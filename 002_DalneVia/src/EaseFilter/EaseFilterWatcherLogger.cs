/*
 * Records every native message an EaseFilterWatcher raises as a readable log item, keeping at most
 * the newest 10000. AddWatcherEvent turns each message into strings through the Format helpers.
 * Those helpers decode raw numeric fields by matching them against enums from WinData and
 * EaseFilterApi. They decode structured data buffers too, and when a value is unknown they fall
 * back to hex. The queue is shared between the watcher's callback and the Clear and GetLog
 * readers. Every access to it locks the queue, and GetLog returns a sorted copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EaseFilterApi;

namespace DalneVia.EaseFilter
{
    public class EaseFilterWatcherLogger
    {
        /// <summary>
        /// Bounded FIFO of formatted events, oldest first. Always accessed under lock(items).
        /// </summary>
        Queue<EaseFilterWatcherLogItem> items;

        /// <summary>
        /// From here on, every native message the watcher raises reaches AddWatcherEvent.
        /// </summary>
        public EaseFilterWatcherLogger(EaseFilterWatcher watcher)
        {
            watcher.OnNativeMessage += AddWatcherEvent;
            items = new Queue<EaseFilterWatcherLogItem>();
        }

        /// <summary>
        /// When MessageType is 0x10001, InfoClass is read as a bitmask and every set
        /// EaseFilterEventType flag is named. Otherwise the MessageType enum name is used, and an
        /// unlisted value prints as its number.
        /// </summary>
        string FormatEventKind(EaseFilterApi.MessageSendData message)
        {
            string eventKind = "";
            if (message.MessageType == 0x10001)
            {
                //multi events in this state
                foreach (var item in Enum.GetValues(typeof(EaseFilterEventType)))
                {
                    // For example, with members of value 1 and 4 and an InfoClass of 5, both are
                    // listed, joined by " ,". A zero-valued member never matches this test.
                    if ((message.InfoClass & (uint)item) > 0)
                    {
                        if (eventKind.Length > 0)
                        {
                            eventKind += " ," + item.ToString();
                        }
                        else
                        {
                            eventKind = item.ToString();
                        }
                    }
                }
            }
            else
            {
                eventKind = ((EaseFilterApi.MessageType)message.MessageType).ToString();
            }
            return eventKind;
        }

        /// <summary>
        /// A member matches only when all of its bits are present. With members 0x1 and 0x3 and an
        /// access value of 0x1, only 0x1 is listed. The result ends with "; ", or is "" when
        /// nothing matches.
        /// </summary>
        string FormatDesiredAccess(uint desiredAccess)
        {
            string da = "";
            foreach (var item in Enum.GetValues(typeof(WinData.DisiredAccess)))
            {
                if ((uint)item == ((uint)item & desiredAccess))
                {
                    da += item.ToString() + "; ";
                }
            }
            return da;
        }

        string FormatCreateOptions(uint createOptions)
        {
            string co = "";
            foreach (var item in Enum.GetValues(typeof(WinData.CreateOptions)))
            {
                if ((uint)item == ((uint)item & createOptions))
                {
                    co += item.ToString() + "; ";
                }
            }
            // Falls back to the raw value when no member matched, so unknown options still show,
            // for example "(0x)40" for 0x40.
            if (String.IsNullOrEmpty(co))
            {
                co = "(0x)" + createOptions.ToString("X");
            }
            return co;
        }

        /// <summary>
        /// Needs an exact match rather than a bit test. If several members share the value, the
        /// last one enumerated wins. Unknown codes print as hex only, for example "(0x1234)".
        /// </summary>
        static string FormatStatus(uint status)
        {
            string statusString = "";
            foreach (var item in Enum.GetValues(typeof(WinData.NtStatus)))
            {
                if (status == (uint)item)
                {
                    statusString = item.ToString() + "(0x" + status.ToString("X") + ")";
                }
            }
            if (String.IsNullOrEmpty(statusString))
            {
                statusString = "(0x" + status.ToString("X") + ")";
            }
            return statusString;
        }

        /// <summary>
        /// Reads the value as a Windows FILETIME and prints it as local short date and time in the
        /// current culture. Zero prints "0". An out-of-range value makes FromFileTime throw, and
        /// the exception message is returned in place of a date.
        /// </summary>
        string FormatDateTime(long lDateTime)
        {
            try
            {
                if (lDateTime == 0)
                {
                    return "0";
                }
                else
                {
                    DateTime dateTime = DateTime.FromFileTime(lDateTime);
                    return dateTime.ToShortDateString() + " " + dateTime.ToShortTimeString();
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Decodes the buffer of a set- or query-information message according to its class. Any
        /// exception, such as a buffer too short for BitConverter or the structure, is caught and
        /// its message becomes the description.
        /// </summary>
        private string FormatInformationDataBuffer(WinData.FileInfomationClass infoClass, uint dataLength, byte[] data)
        {
            string param = "";

            try
            {
                switch (infoClass)
                {
                    case WinData.FileInfomationClass.FileRenameInformation:
                        // Decodes exactly dataLength bytes as UTF-16 and strips trailing NUL
                        // characters.
                        param = "file was renamed to " + Encoding.Unicode.GetString(data, 0, (int)dataLength).TrimEnd((Char)0);
                        break;
                    case WinData.FileInfomationClass.FileDispositionInformation:
                        param = "file was marked as deleted.";
                        break;
                    case WinData.FileInfomationClass.FileEndOfFileInformation:
                        Int64 fileSize = BitConverter.ToInt64(data, 0);
                        param = "file size was changed to:" + fileSize;
                        break;
                    case WinData.FileInfomationClass.FileBasicInformation:
                        WinData.FileBasicInformation basicInfo = new WinData.FileBasicInformation();
                        // The array is pinned so that PtrToStructure can read the struct from a
                        // stable address. The handle is freed once the copy is made.
                        GCHandle pinnedPacket = GCHandle.Alloc(data, GCHandleType.Pinned);
                        basicInfo = (WinData.FileBasicInformation)Marshal.PtrToStructure(
                                pinnedPacket.AddrOfPinnedObject(), typeof(WinData.FileBasicInformation));
                        pinnedPacket.Free();
                        param = "FileBasicInformation result,creation time:" + FormatDateTime(basicInfo.CreationTime) + "  ";
                        param += "last access time:" + FormatDateTime(basicInfo.LastAccessTime) + "   ";
                        param += "last write time:" + FormatDateTime(basicInfo.LastWriteTime) + "   ";
                        param += "file attributes:" + (FileAttributes)basicInfo.FileAttributes;
                        break;
                    case WinData.FileInfomationClass.FileStandardInformation:
                        WinData.FileStandardInformation standardInfo = new WinData.FileStandardInformation();
                        GCHandle pinnedStandard = GCHandle.Alloc(data, GCHandleType.Pinned);
                        standardInfo = (WinData.FileStandardInformation)Marshal.PtrToStructure(
                                pinnedStandard.AddrOfPinnedObject(), typeof(WinData.FileStandardInformation));
                        pinnedStandard.Free();
                        param = "FileStandardInformation result, file size:" + standardInfo.EndOfFile + "   ";
                        param += "allocation size:" + standardInfo.AllocationSize + "   ";
                        param += "isDirectory:" + standardInfo.Directory;
                        break;
                    case WinData.FileInfomationClass.FileNetworkOpenInformation:
                        WinData.FileNetworkInformation networkInfo = new WinData.FileNetworkInformation();
                        GCHandle pinnedNetwork = GCHandle.Alloc(data, GCHandleType.Pinned);
                        networkInfo = (WinData.FileNetworkInformation)Marshal.PtrToStructure(
                                pinnedNetwork.AddrOfPinnedObject(), typeof(WinData.FileNetworkInformation));
                        pinnedNetwork.Free();
                        param = "FileNetworkOpenInformation result,creation time:" + FormatDateTime(networkInfo.CreationTime) + "   ";
                        param += "last access time:" + FormatDateTime(networkInfo.LastAccessTime) + "   ";
                        param += "last write time:" + FormatDateTime(networkInfo.LastWriteTime) + "   ";
                        param += "file size:" + networkInfo.FileSize + "   ";
                        param += "file attributes:" + (FileAttributes)networkInfo.FileAttributes;
                        break;
                    case WinData.FileInfomationClass.FileInternalInformation:
                        Int64 fileId = BitConverter.ToInt64(data, 0);
                        param = "FileInternalInformation result, fileId: (0x)" + fileId.ToString("X");
                        break;
                    default:
                        // Unhandled classes show their enum name and hex value, for example
                        // "Name(1A)".
                        param = infoClass.ToString() + "(" + ((uint)infoClass).ToString("X") + ")";
                        break;
                }
            }
            catch (Exception ex)
            {
                param = ex.Message;
            }
            return param;
        }

        /// <summary>
        /// Lists every SecurityInformation flag set in infoClass, separated by ";". A zero-valued
        /// member is never listed.
        /// </summary>
        string FormatSecurityInfoClass(uint infoClass)
        {
            string classString = "";
            foreach (var item in Enum.GetValues(typeof(WinData.SecurityInformation)))
            {
                if (((UInt64)infoClass & (UInt32)item) > 0)
                {
                    if (classString.Length > 0)
                    {
                        classString += ";";
                    }
                    classString += item.ToString();
                }
            }
            return classString;
        }

        /// <summary>
        /// Builds the free-text part of a log line. Message types not covered by the rename check
        /// or the switch give "".
        /// </summary>
        string FormatDescription(EaseFilterApi.MessageSendData message)
        {
            string description = "";

            //multi events in InfoClass
            if (message.MessageType == 0x10001
                && message.InfoClass == 0x80)
            {
                // Unlike the rename case in FormatInformationDataBuffer, this decodes the whole
                // copied buffer and does not trim NULs. The early return skips the switch below.
                string newname = "";
                if (message.DataBufferLength > 0)
                {
                    Byte[] newNameByte = new Byte[message.DataBufferLength];
                    Array.Copy(message.DataBuffer, newNameByte, newNameByte.Length);
                    newname = Encoding.Unicode.GetString(newNameByte);
                }
                description = "File " + message.FileName + " was renamed to " + newname;
                return description;
            }

            switch ((EaseFilterApi.MessageType)message.MessageType)
            {
                //multi create kinds.
                case EaseFilterApi.MessageType.PRE_CREATE:
                case EaseFilterApi.MessageType.POST_CREATE:
                    // The delete-on-close note and the CreateStatus text are both conditional.
                    // Each can be absent, so the string may start with " DesiredAccess:".
                    if ((message.CreateOptions & (uint)WinData.CreateOptions.FILE_DELETE_ON_CLOSE) > 0)
                    {
                        description = "file was marked as deleted.";
                    }
                    if (message.Status == (uint)WinData.NtStatus.STATUS_SUCCESS)
                    {
                        description += "CreateStatus:" + ((WinData.CreateStatus)message.CreateStatus).ToString();
                    }
                    description += " DesiredAccess:" + FormatDesiredAccess(message.DesiredAccess);
                    description += " Disposition:" + ((WinData.Disposition)message.Disposition).ToString();
                    description += " ShareAccess:" + ((WinData.ShareAccess)message.SharedAccess).ToString();
                    description += " CreateOptions:" + FormatCreateOptions(message.CreateOptions);

                    break;
                case EaseFilterApi.MessageType.POST_FASTIO_READ:
                case EaseFilterApi.MessageType.POST_CACHE_READ:
                case EaseFilterApi.MessageType.POST_NOCACHE_READ:
                case EaseFilterApi.MessageType.POST_PAGING_IO_READ:
                    description = "read offset:" + message.Offset + " length:" + message.Length;
                    break;
                case EaseFilterApi.MessageType.POST_FASTIO_WRITE:
                case EaseFilterApi.MessageType.POST_CACHE_WRITE:
                case EaseFilterApi.MessageType.POST_NOCACHE_WRITE:
                case EaseFilterApi.MessageType.POST_PAGING_IO_WRITE:
                    description = "write offset:" + message.Offset + " length:" + message.Length;
                    break;
                case EaseFilterApi.MessageType.PRE_SET_INFORMATION:
                case EaseFilterApi.MessageType.POST_SET_INFORMATION:
                    // Set and query information share one decoder, and the InfoClass picks the
                    // layout.
                    description = FormatInformationDataBuffer((WinData.FileInfomationClass)message.InfoClass,
                        message.DataBufferLength, message.DataBuffer);
                    break;
                case EaseFilterApi.MessageType.POST_QUERY_INFORMATION:
                    description = FormatInformationDataBuffer((WinData.FileInfomationClass)message.InfoClass,
                        message.DataBufferLength, message.DataBuffer);
                    break;
                case EaseFilterApi.MessageType.POST_QUERY_SECURITY:
                    description = "query security with information class:" + FormatSecurityInfoClass(message.InfoClass);
                    break;
                case EaseFilterApi.MessageType.POST_DIRECTORY:
                    description = "browse directory with information class:" + ((WinData.FileInfomationClass)message.InfoClass).ToString();
                    break;
                case EaseFilterApi.MessageType.POST_SET_SECURITY:
                    description = "set security with information class:" + FormatSecurityInfoClass(message.InfoClass);
                    break;
                case EaseFilterApi.MessageType.POST_CLEANUP:
                    // The FileObject is printed in hex, so cleanup and close lines for one object
                    // can be matched to each other.
                    description = "all file handles to fileObject " + message.FileObject.ToString("X") + " were closed.";
                    break;
                case EaseFilterApi.MessageType.POST_CLOSE:
                    description = "all system references to fileObject " + message.FileObject.ToString("X") + " were closed.";
                    break;
            }
            return description;
        }

        /// <summary>
        /// Formats the message outside the lock, then takes the lock to resolve the user name and
        /// process name and to append. The user lookup therefore runs serialized with other
        /// callers. The process name becomes "name (pid)".
        /// </summary>
        private void AddWatcherEvent(EaseFilterWatcher watcher, IntPtr messagePtr, EaseFilterApi.MessageSendData message, bool needForLog, bool needForPrevent, bool prevented)
        {
            EaseFilterWatcherLogItem item = new EaseFilterWatcherLogItem();
            item.NativeMessage = message;

            item.Id = message.MessageId;
            item.NeedForLog = needForLog;
            item.NeedForPrevent = needForPrevent;
            item.Prevented = prevented;
            item.TransactionTime = DateTime.FromFileTime(message.TransactionTime);
            item.ThreadId = message.ThreadId;
            item.EventKind = FormatEventKind(message);
            item.FileObject = message.FileObject;
            item.FileName = message.FileName;
            item.Status = FormatStatus(message.Status);
            item.Description = FormatDescription(message);
            item.Attributes = (FileAttributes)message.FileAttributes;
            // Only bit 0x1000000 of CreateOptions decides NetworkAccess.
            item.NetworkAccess = (message.CreateOptions & 0x1000000) != 0;
            lock (items)
            {
                item.UserName = watcher.GetUserName(message.Sid);
                item.NativeProcessName = message.ProcessName;
                item.ProcessName = item.NativeProcessName + " (" + message.ProcessId + ")";
                //only store 10000 items.
                while (items.Count >= 10000)
                {
                    items.Dequeue();
                }
                items.Enqueue(item);
            }
        }

        /// <summary>
        /// Removes all retained events under the same lock the writer uses.
        /// </summary>
        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }

        /// <summary>
        /// The order comes from CompareMessages on the raw native messages, not from the formatted
        /// fields.
        /// </summary>
        int CompareItems(EaseFilterWatcherLogItem i1, EaseFilterWatcherLogItem i2)
        {
            return EaseFilterFileWatcher.CompareMessages(i1.NativeMessage, i2.NativeMessage);
        }

        /// <summary>
        /// The copy is taken under the lock, so callers get an independent list that later events
        /// do not change. It is sorted with CompareItems rather than kept in arrival order, and
        /// List.Sort is unstable, so items that compare equal may swap places.
        /// </summary>
        public List<EaseFilterWatcherLogItem> GetLog()
        {
            lock (items)
            {
                var list = items.ToList();
                list.Sort(CompareItems);
                return list;
            }
        }
    }
}

// Stand-in for the file-system filter driver SDK (not the vendor's code): the message record the
// driver sends for each file-system event, with the fields the engine reads.
using System;

namespace EaseFilterApi
{
    /// <summary>
    /// The I/O that a driver message reports.
    /// </summary>
    public enum MessageType : uint
    {
        PRE_CREATE = 1,
        POST_CREATE,
        POST_FASTIO_READ,
        POST_CACHE_READ,
        POST_NOCACHE_READ,
        POST_PAGING_IO_READ,
        POST_FASTIO_WRITE,
        POST_CACHE_WRITE,
        POST_NOCACHE_WRITE,
        POST_PAGING_IO_WRITE,
        POST_QUERY_INFORMATION,
        PRE_SET_INFORMATION,
        POST_SET_INFORMATION,
        POST_DIRECTORY,
        POST_QUERY_SECURITY,
        POST_SET_SECURITY,
        POST_CLEANUP,
        POST_CLOSE,
    }

    /// <summary>
    /// One file-system event; times are FILETIME ticks, status is an NTSTATUS.
    /// </summary>
    public struct MessageSendData
    {
        public uint MessageId;
        public uint MessageType;
        public uint ProcessId;
        public uint ThreadId;
        public string ProcessName;
        public byte[] Sid;
        public IntPtr FileObject;
        public string FileName;
        public uint FileAttributes;
        public long TransactionTime;
        public uint DesiredAccess;
        public uint Disposition;
        public uint SharedAccess;
        public uint CreateOptions;
        public uint CreateStatus;
        public uint Status;
        public uint InfoClass;
        public long Offset;
        public uint Length;
        public uint DataBufferLength;
        public byte[] DataBuffer;
    }
}

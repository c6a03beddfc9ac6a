// Stand-in for the file-system filter driver SDK (not the vendor's code): the Windows kernel
// values and information structures that driver messages carry.
using System;
using System.Runtime.InteropServices;

namespace EaseFilterApi
{
    public static class WinData
    {
        [Flags]
        public enum DisiredAccess : uint
        {
            FILE_READ_DATA = 0x00000001,
            FILE_WRITE_DATA = 0x00000002,
            FILE_APPEND_DATA = 0x00000004,
            FILE_READ_EA = 0x00000008,
            FILE_WRITE_EA = 0x00000010,
            FILE_EXECUTE = 0x00000020,
            FILE_DELETE_CHILD = 0x00000040,
            FILE_READ_ATTRIBUTES = 0x00000080,
            FILE_WRITE_ATTRIBUTES = 0x00000100,
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,
            ACCESS_SYSTEM_SECURITY = 0x01000000,
            MAXIMUM_ALLOWED = 0x02000000,
            GENERIC_ALL = 0x10000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_READ = 0x80000000,
        }

        [Flags]
        public enum CreateOptions : uint
        {
            FILE_DIRECTORY_FILE = 0x00000001,
            FILE_WRITE_THROUGH = 0x00000002,
            FILE_SEQUENTIAL_ONLY = 0x00000004,
            FILE_NO_INTERMEDIATE_BUFFERING = 0x00000008,
            FILE_SYNCHRONOUS_IO_ALERT = 0x00000010,
            FILE_SYNCHRONOUS_IO_NONALERT = 0x00000020,
            FILE_NON_DIRECTORY_FILE = 0x00000040,
            FILE_RANDOM_ACCESS = 0x00000800,
            FILE_DELETE_ON_CLOSE = 0x00001000,
            FILE_OPEN_BY_FILE_ID = 0x00002000,
            FILE_OPEN_FOR_BACKUP_INTENT = 0x00004000,
            FILE_OPEN_REPARSE_POINT = 0x00200000,
        }

        public enum Disposition : uint
        {
            FILE_SUPERSEDE = 0,
            FILE_OPEN = 1,
            FILE_CREATE = 2,
            FILE_OPEN_IF = 3,
            FILE_OVERWRITE = 4,
            FILE_OVERWRITE_IF = 5,
        }

        [Flags]
        public enum ShareAccess : uint
        {
            FILE_SHARE_READ = 0x00000001,
            FILE_SHARE_WRITE = 0x00000002,
            FILE_SHARE_DELETE = 0x00000004,
        }

        /// <summary>
        /// What a successful create did (the Information of its I/O status).
        /// </summary>
        public enum CreateStatus : uint
        {
            FILE_SUPERSEDED = 0,
            FILE_OPENED = 1,
            FILE_CREATED = 2,
            FILE_OVERWRITTEN = 3,
            FILE_EXISTS = 4,
            FILE_DOES_NOT_EXIST = 5,
        }

        public enum NtStatus : uint
        {
            STATUS_SUCCESS = 0x00000000,
            STATUS_BUFFER_OVERFLOW = 0x80000005,
            STATUS_NO_MORE_FILES = 0x80000006,
            STATUS_UNSUCCESSFUL = 0xC0000001,
            STATUS_END_OF_FILE = 0xC0000011,
            STATUS_ACCESS_DENIED = 0xC0000022,
            STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034,
            STATUS_OBJECT_NAME_COLLISION = 0xC0000035,
            STATUS_OBJECT_PATH_NOT_FOUND = 0xC000003A,
            STATUS_SHARING_VIOLATION = 0xC0000043,
            STATUS_DELETE_PENDING = 0xC0000056,
            STATUS_FILE_IS_A_DIRECTORY = 0xC00000BA,
            STATUS_NOT_A_DIRECTORY = 0xC0000103,
        }

        public enum FileInfomationClass : uint
        {
            FileDirectoryInformation = 1,
            FileFullDirectoryInformation = 2,
            FileBothDirectoryInformation = 3,
            FileBasicInformation = 4,
            FileStandardInformation = 5,
            FileInternalInformation = 6,
            FileRenameInformation = 10,
            FileNamesInformation = 12,
            FileDispositionInformation = 13,
            FileEndOfFileInformation = 20,
            FileNetworkOpenInformation = 34,
            FileIdBothDirectoryInformation = 37,
            FileIdFullDirectoryInformation = 38,
        }

        [Flags]
        public enum SecurityInformation : uint
        {
            OWNER_SECURITY_INFORMATION = 0x00000001,
            GROUP_SECURITY_INFORMATION = 0x00000002,
            DACL_SECURITY_INFORMATION = 0x00000004,
            SACL_SECURITY_INFORMATION = 0x00000008,
            LABEL_SECURITY_INFORMATION = 0x00000010,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FileBasicInformation
        {
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public uint FileAttributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FileStandardInformation
        {
            public long AllocationSize;
            public long EndOfFile;
            public uint NumberOfLinks;
            [MarshalAs(UnmanagedType.U1)]
            public bool DeletePending;
            [MarshalAs(UnmanagedType.U1)]
            public bool Directory;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FileNetworkInformation
        {
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public long AllocationSize;
            public long FileSize;
            public uint FileAttributes;
        }
    }
}

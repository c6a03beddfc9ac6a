using System;
using System.Diagnostics;

namespace DalneVia.Queues
{
    /// <summary>
    /// Why a file is applied to DeviceFiles; on Resync it is processed even when unchanged.
    /// </summary>
    public enum EApplyFileReason
    {
        Event,
        Resync,
        Scan,
    }

    /// <summary>
    /// A DeviceFiles row reduced to its id and file name.
    /// </summary>
    [DebuggerDisplay("Id={Id}, FileName={FileName}")]
    public class BaseDeviceFile
    {
        public int Id { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// A DeviceFiles row: the file as last seen and its object on the server (AmazonId).
    /// </summary>
    [DebuggerDisplay("Id={Id}, FileName={FileName}, Size={Size}, LastModified={LastModified}, Deleted={Deleted}")]
    public class DeviceFile : BaseDeviceFile
    {
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string AmazonId { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// A file in the upload queue; IsNew marks an AmazonId not yet stored in DeviceFiles.
    /// </summary>
    [DebuggerDisplay("Id={Id}, FileName={FileName}, AmazonId={AmazonId}, IsNew={IsNew}, SendTime={SendTime}")]
    public class PersistentQueueFile : DeviceFile
    {
        public bool IsNew { get; set; }
        public DateTime? SendTime { get; set; }
        public int AskingCount { get; set; }
    }
}

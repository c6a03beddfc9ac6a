/*
 * Queries WMI in the local root\CIMV2 namespace for mapped network drives and for the system
 * enclosure, copying the returned properties into plain classes. GetMappedLogicalDisks returns
 * every mapped drive keyed by lower-cased name. GetSystemEnclosure reads only the first enclosure
 * instance and classifies the machine as server, laptop or desktop from its first chassis type.
 */
using DalneVia.Common;
using Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;

namespace DalneVia.Helpers
{
    /// <summary>
    /// Holds one Win32_MappedLogicalDisk instance; Size and FreeSpace are 0 when WMI reports no
    /// value.
    /// </summary>
    [DebuggerDisplay("Name={Name}, ProviderName={ProviderName}, SessionId={SessionId}")]
    public class WMIMappedLogicalDisk
    {
        public string Name { get; set; }
        public int SessionId { get; set; }
        public string FileSystem { get; set; }
        public string ProviderName { get; set; }
        public string SystemName { get; set; }
        public UInt64 Size { get; set; }
        public UInt64 FreeSpace { get; set; }
    }

    /// <summary>
    /// The SMBIOS chassis types, as Win32_SystemEnclosure.ChassisTypes reports them.
    /// </summary>
    public enum WMIEnclosureChassisTypes
    {
        Other = 1,
        Unknown = 2,
        Desktop = 3,
        LowProfileDesktop = 4,
        PizzaBox = 5,
        MiniTower = 6,
        Tower = 7,
        Portable = 8,
        Laptop = 9,
        Notebook = 10,
        HandHeld = 11,
        DockingStation = 12,
        AllInOne = 13,
        SubNotebook = 14,
        SpaceSaving = 15,
        LunchBox = 16,
        MainSystemChassis = 17,
        ExpansionChassis = 18,
        SubChassis = 19,
        BusExpansionChassis = 20,
        PeripheralChassis = 21,
        StorageChassis = 22,
        RackMountChassis = 23,
        SealedCasePC = 24,
        MultiSystemChassis = 25,
        CompactPCI = 26,
        AdvancedTCA = 27,
        Blade = 28,
        BladeEnclosure = 29,
        Tablet = 30,
        Convertible = 31,
        Detachable = 32,
        IoTGateway = 33,
        EmbeddedPC = 34,
        MiniPC = 35,
        StickPC = 36
    }

    [DebuggerDisplay("ChassisTypes={ChassisTypes}, Manufacturer={Manufacturer}, DeviceType={DeviceType}")]
    public class WMISystemEnclosure
    {
        public WMIEnclosureChassisTypes ChassisTypes { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Maps the chassis type to a device class. Main-system and rack-mount chassis give Server,
        /// the portable-style types listed give Laptop, and every other value, including Tablet,
        /// Convertible and Unknown, gives Desktop. Example: 23 (RackMountChassis) yields Server, 10
        /// (Notebook) yields Laptop, and 3 yields Desktop.
        /// </summary>
        public EDeviceType DeviceType
        {
            get
            {
                switch (this.ChassisTypes)
                {
                    case WMIEnclosureChassisTypes.MainSystemChassis:
                    case WMIEnclosureChassisTypes.RackMountChassis:
                        return EDeviceType.Server;
                    case WMIEnclosureChassisTypes.Portable:
                    case WMIEnclosureChassisTypes.Laptop:
                    case WMIEnclosureChassisTypes.Notebook:
                    case WMIEnclosureChassisTypes.HandHeld:
                    case WMIEnclosureChassisTypes.DockingStation:
                    case WMIEnclosureChassisTypes.SubNotebook:
                    case WMIEnclosureChassisTypes.ExpansionChassis:
                    case WMIEnclosureChassisTypes.PeripheralChassis:
                        return EDeviceType.Laptop;
                    default:
                        return EDeviceType.Desktop;
                }
            }
        }
    }

    public class WMIHelper
    {
        /// <summary>
        /// Every query in this class runs through here, so all of them target root\CIMV2 on the
        /// local machine.
        /// </summary>
        private static ManagementObjectSearcher CreateManagementObjectSearcher(string query)
        {
            return new ManagementObjectSearcher(@"root\CIMV2", query);
        }

        /// <summary>
        /// Returns the first object the query yields, or null when it yields none; the enumerator
        /// is disposed either way.
        /// </summary>
        private static ManagementObject GetSingleObject(ManagementObjectSearcher searcher)
        {
            using (var collection = searcher.Get().GetEnumerator())
            {
                if (collection.MoveNext())
                {
                    return collection.Current as ManagementObject;
                }
                return null;
            }
        }

        /// <summary>
        /// Keys are lower-cased drive names, so a name repeated across sessions keeps the last entry.
        /// </summary>
        public static Dictionary<string, WMIMappedLogicalDisk> GetMappedLogicalDisks()
        {
            var dict = new Dictionary<string, WMIMappedLogicalDisk>();
            using (var searcher = CreateManagementObjectSearcher("SELECT Name,SessionId,FileSystem,ProviderName,SystemName,Size,FreeSpace FROM Win32_MappedLogicalDisk"))
            {

                var collection = searcher.Get();
                foreach (var managementObj in collection)
                {
                    var rec = new WMIMappedLogicalDisk();
                    rec.Name = (string)managementObj["Name"];
                    // SessionId is cast to string and parsed, so a non-numeric value throws
                    // FormatException and stops the whole listing.
                    rec.SessionId = int.Parse((string)managementObj["SessionId"]);
                    rec.FileSystem = (string)managementObj["FileSystem"];
                    rec.ProviderName = (string)managementObj["ProviderName"];
                    rec.SystemName = (string)managementObj["SystemName"];
                    // A null Size or FreeSpace, as for a disconnected drive, is recorded as 0.
                    rec.Size = (UInt64)(managementObj["Size"] ?? 0UL);
                    rec.FreeSpace = (UInt64)(managementObj["FreeSpace"] ?? 0UL);
                    dict[rec.Name.ToLower()] = rec;
                }
            }
            return dict;
        }


        /// <summary>
        /// Returns null when WMI yields no enclosure instance. Only the first element of the
        /// ChassisTypes array is kept. For example, an array {9, 12} gives Laptop, and an empty
        /// array throws IndexOutOfRangeException.
        /// </summary>
        public static WMISystemEnclosure GetSystemEnclosure()
        {
            using (var searcher = CreateManagementObjectSearcher("SELECT ChassisTypes,Manufacturer,SerialNumber,Version FROM Win32_SystemEnclosure"))
            {
                var managementObj = GetSingleObject(searcher);
                if (managementObj != null)
                {
                    var rec = new WMISystemEnclosure { 
                        ChassisTypes = (WMIEnclosureChassisTypes)(((UInt16[])managementObj["ChassisTypes"])[0]),
                        Manufacturer = (string)managementObj["Manufacturer"],
                        SerialNumber = (string)managementObj["SerialNumber"],
                        Version = (string)managementObj["Version"]
                    };
                    return rec;
                }
                return null;
            }
        }

      }
}

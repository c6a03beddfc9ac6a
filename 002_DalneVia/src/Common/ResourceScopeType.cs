/*
 * Defines integer enums for network resource scope, resource type and display type, with values
 * matching the native header constants.
 */
using System.Linq;

namespace DalneVia.Common
{
    // taken from winnetwk.h
    public enum ResourceScope : int
    {
        /// <summary>
        /// There is no Flags attribute: each value is its own code, so Remembered (3) is not
        /// Connected combined with GlobalNetwork.
        /// </summary>
        Connected = 0x00000001,
        GlobalNetwork = 0x00000002,
        Remembered = 0x00000003,
        Recent = 0x00000004,
        Context = 0x00000005,
    }
    public enum ResourceType : int
    {
        Any = 0x00000000,
        Disk = 0x00000001,
        Print = 0x00000002,
        Reserved = 0x00000008,
    }

    public enum ResourceDisplaytype : int
    {
        Generic = 0x00000000,
        Domain = 0x00000001,
        Server = 0x00000002,
        Share = 0x00000003,
        File = 0x00000004,
        Group = 0x00000005,
        Network = 0x00000006,
        Root = 0x00000007,
        Shareadmin = 0x00000008,
        Directory = 0x00000009,
        Tree = 0x0000000A,
        Ndscontainer = 0x0000000B,
    }

}

using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace TaldaLin
{
    /// <summary>
    /// Registers one client IPC channel per client id, once per AppDomain, so remoting proxies have
    /// a transport.
    /// </summary>
    public class IPCDetectorClient
    {
        /// <summary>
        /// The id is appended, so "ipc detector client " plus "7" gives the channel name "ipc
        /// detector client 7".
        /// </summary>
        static string channelName = "ipc detector client "; //I add client id later

        public IPCDetectorClient(String clientId)
        {
        
            // Registering an already-used channel name throws, so existing channels are reused.
            if (ChannelServices.GetChannel(channelName + clientId) == null)
            {
                //IpcClientChannel: Ipc channel for client side  
                //1. first param: channel properties (its name)
                //2. second param: sink provider (default)
                IpcClientChannel ipcclientControlChannel = new IpcClientChannel(new Hashtable { { "name", channelName + clientId } }
                    , null);
                // The false argument turns off channel security.
                ChannelServices.RegisterChannel(ipcclientControlChannel, false);
            }
        }

    }
}

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace TaldaLin
{
    /// <summary>
    /// Same scheme as IPCDetectorClient, with one fixed channel name shared by the whole AppDomain.
    /// </summary>
    public class IPCServiceClient
    {
        static string channelName = "ipc service client";
        public IPCServiceClient()
        {
        
            // Skipping an already-registered name avoids the exception that a second registration
            // throws.
            if (ChannelServices.GetChannel(channelName) == null)
            {
                //IpcClientChannel: Ipc channel for client side  
                //1. first param: name of the channel
                //2. second param: sink provider (default)
                IpcClientChannel ipcclientControlChannel = new IpcClientChannel(channelName
                    , null);
                // The false argument turns off channel security.
                ChannelServices.RegisterChannel(ipcclientControlChannel, false);
            }
        }
    }
}

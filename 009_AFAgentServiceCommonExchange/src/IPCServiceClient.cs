/*
 * Sets up its own IPC client channel, with a name separate from the detector client's, registering
 * it only when no channel with that name exists yet.
 */
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;

namespace AFAgentServiceCommon.Exchange
{
    public class IPCServiceClient
    {
        private static string channelName = "ipc service client";
        public IPCServiceClient()
        {
            IChannel channel = ChannelServices.GetChannel(channelName);
            // Later constructions skip this block and keep the channel already registered.
            if (channel == null)
            {
                channel = new IpcClientChannel(new Hashtable { { "name", channelName } }, null);
                ChannelServices.RegisterChannel(channel, false);
            }
        }
    }
}

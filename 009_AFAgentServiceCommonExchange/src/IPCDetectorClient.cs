/*
 * Registers a named IPC client channel in the application domain the first time an instance is
 * built, so later remoting calls can go through it.
 */
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;

namespace AFAgentServiceCommon.Exchange
{
    public class IPCDetectorClient
    {
        private static string channelName = "ipc detector client";
        public IPCDetectorClient()
        {
            IChannel channel = ChannelServices.GetChannel(channelName);
            // Checking by name first lets later instances reuse the registered channel instead of
            // registering it again.
            if (channel == null)
            {
                channel = new IpcClientChannel(new Hashtable { { "name", channelName } }, null);
                ChannelServices.RegisterChannel(channel, false);
            }
        }
    }
}

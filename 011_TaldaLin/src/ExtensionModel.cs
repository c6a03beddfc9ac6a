using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Text;
using System.Xml.Serialization;
using AFAgentServiceCommon.Exchange;

namespace TaldaLin
{
    /// <summary>
    /// Binds lazily to the agent's remoting endpoint and rebinds after a reset. A null api from
    /// GetApi makes IsFileEncrypted report false.
    /// </summary>
    public class ExtensionModel
    {
        // As ExtensionModel is created by explorer it is not guarranteed
        // that we will have access to a sessionId at the time we call
        // Activator.GetObject(). Lazy initialisation of clientIPCApi
        // allow all creation of ExtensionModel to complete before 
        // binding to the RPC port
        string clientId;
        private IPCDetectorClient client;
        private IAgentShellApi api;

        public ExtensionModel(string id)
        {
            clientId = id;
        }

        private IAgentShellApi GetApi()
        {
            // The null test runs outside the lock, so two threads can both reach ReinitApi. That
            // only replaces the proxy with an equivalent one.
            if (api == null)
            {
                lock (this)
                {
                    if (client == null)
                    {
                        // One time only - client will always register the same channel
                        client = new IPCDetectorClient(clientId);
                    }
                    // Runs on every first bind, including when an earlier client already
                    // registered the channel.
                    ReinitApi();
                }
            }
            else
            {
                try
                {
                    // Ping costs one round trip per call. It is the only way a reset connection
                    // gets noticed before the real request.
                    api.Ping();
                }
                catch (RemotingException)
                {
                    // Reconnect if IPC connection has reset
                    lock (this)
                    {
                        // The proxy is rebuilt even if the agent is still down. In that case the
                        // following call throws.
                        api = null;
                        ReinitApi();
                    }
                }
            }
            return api;
        }

        private void ReinitApi()
        {
            // Must match the port the agent's server channel listens on, or every call fails with
            // a remoting error.
            int portNumber = 9190;
            //Control to access our service remotely
            api = (IAgentShellApi)Activator.GetObject(typeof(IAgentShellApi), string.Format("ipc://local:{0}/AgentDataApi", portNumber));
        }

        public bool IsFileEncrypted(string path)
        {
            // The local shadows the field so a concurrent reconnect can't swap the proxy between
            // the null check and the call.
            IAgentShellApi api = GetApi();
            return api != null &&
                api.GetFileState(Encoding.UTF8.GetBytes(path), Process.GetCurrentProcess().SessionId) == (int)EAgentDataIconState.eAppState_FileEncrypted;
        }

        public void DecryptFile(string fileName, int seconds)
        {
            // Unlike IsFileEncrypted, no null guard, so any remoting failure propagates to the
            // caller.
            GetApi().DecryptForTime(fileName, seconds, Process.GetCurrentProcess().SessionId);
        }

        public EAgentDataIconState GetIconState(string path, ShellIconInfo iconInfo)
        {
            iconInfo.FileName = path;
            iconInfo.State = (EAgentDataIconState)GetApi().GetFileState(Encoding.UTF8.GetBytes(path), Process.GetCurrentProcess().SessionId);
            return iconInfo.State;
        }

        public HashSet<string> GetFileTypes()
        {
            return GetApi().GetFileTypes();
        }

        public int GetAllowedDecryptCount()
        {
            return GetApi().GetAllowedDecryptCount();
        }

        public AgentDataFileInfo GetFileInfo(string fileName)
        {
            using (StringReader reader = new StringReader(GetApi().GetFileInfo(fileName)))
            {
                return (AgentDataFileInfo)new XmlSerializer(typeof(AgentDataFileInfo)).Deserialize(reader);
            }
        }

        public void RescanFile(string fileName)
        {
            GetApi().RescanFile(fileName);
        }

  }
}

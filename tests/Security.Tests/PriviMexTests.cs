using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;
using AFAgentServiceCommon.Classes;
using AFAgentServiceCommon.Exchange;
using DalneVia.Common;
using LanveVanClient;
using PriviMex;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The sign-in manager against an agent side that records the requests it gets.
    /// </summary>
    [Collection("Engine")]
    public class PriviMexTests
    {
        private class RecordingAgent : MarshalByRefObject, IServiceExchangeHandler
        {
            public List<object> Requests = new List<object>();

            public object ProcessRequest(object request)
            {
                Requests.Add(request);
                return request is ConfigRequest ? new ConfigAnswer { ConfigFile = new ConfigFile { AgentKey = "AAAA-1111" } } : null;
            }
        }

        private class Owner : ILogginOwner
        {
            public void SignedIn(ConfigFile configFile)
            {
            }
        }

        private static RecordingAgent SignIn(string userName, string password, string installKey, out LoginForm form)
        {
            var agent = new RecordingAgent();
            var channel = new IpcServerChannel(new Hashtable { { "name", "test agent" }, { "portName", "local:9190" } }, null);
            ChannelServices.RegisterChannel(channel, false);
            ObjRef reference = RemotingServices.Marshal(agent, "ServiceExchange", typeof(RecordingAgent));
            // A message box the form shows is closed as soon as it opens.
            var closer = new System.Threading.Timer(_ =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is LoginForm)).ToList())
                    box.BeginInvoke((Action)box.Close);
            }, null, 500, 500);
            try
            {
                TestEnvironment.Ensure();
                form = new LoginForm();
                form.SilentRun(new Owner(), new ServiceExchange(), userName, password, installKey);
                return agent;
            }
            finally
            {
                closer.Dispose();
                RemotingServices.Disconnect(agent);
                channel.StopListening(null);
                ChannelServices.UnregisterChannel(channel);
            }
        }

        [Fact]
        public void SilentSignInWithInstallKeySendsTheKey()
        {
            RecordingAgent agent = SignIn(null, null, "AAAA-1111", out LoginForm form);

            var logIn = Assert.IsType<LogInRequest>(agent.Requests.Last());
            Assert.Equal("AAAA-1111", logIn.ConfigFile.AgentKey);
            Assert.True(logIn.ConfigFile.UseAgentkey);
            Assert.False(form.Visible);
        }

        [Fact]
        public void UserNameWithoutPasswordFallsBackToTheWindowWhoseLogHoldsNoKey()
        {
            TestEnvironment.Ensure();
            string folder = Path.Combine(Path.GetTempPath(), "privimex-" + Guid.NewGuid().ToString("N")) + "/";
            IAgentLog previousLog = AgentGlobal.Log;
            var log = new ServiceLog(folder, "PriviMexLog", "txt", 10);
            AgentGlobal.Log = log;
            RecordingAgent agent;
            LoginForm form;
            try
            {
                agent = SignIn("user@example.org", "", null, out form);
            }
            finally
            {
                AgentGlobal.Log = previousLog;
                log.Dispose();
            }

            Assert.DoesNotContain(agent.Requests, r => r is LogInRequest);
            Assert.True(form.Visible);
            form.Close();
            string text = File.ReadAllText(Directory.GetFiles(folder).Single());
            Assert.Contains("Run. userName:", text);
            Assert.DoesNotContain("AAAA-1111", text);
        }
    }
}

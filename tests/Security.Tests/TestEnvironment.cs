using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Backend;
using DalneVia.Common;
using DalneVia.Helpers;
using Newtonsoft.Json.Linq;

namespace Security.Tests
{
    /// <summary>
    /// One engine environment per test run: the backend stand-in in this process on a free port and
    /// a fresh database, both named in MySetting.xml before AgentGlobal and ServerApi first read it.
    /// Tests that use it share static engine state, so they belong to the "Engine" collection.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object sync = new object();

        public static BackendServer Backend { get; private set; }

        public static string ServerUrl { get; private set; }

        public static string DatabaseFile { get; private set; }

        public static void Ensure()
        {
            lock (sync)
            {
                if (Backend != null)
                    return;
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                string posted = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
                var backend = new BackendServer(JObject.Parse(File.ReadAllText(Path.Combine(dir, "backend.json"))), posted);
                new Thread(() => backend.Run(port)) { IsBackground = true }.Start();
                ServerUrl = $"http://127.0.0.1:{port}/";
                DatabaseFile = Path.Combine(posted, "Database.db3");
                // Written where AgentConfigurationManager looks for it: BaseDirectory + "MySetting.xml" in
                // this host (whose base has no trailing separator), and beside the programs the tests start.
                string settings = $"<configuration><appSettings><add key=\"ServerURL\" value=\"{ServerUrl}\" />" +
                    $"<add key=\"DatabaseFileName\" value=\"{DatabaseFile}\" /></appSettings></configuration>";
                File.WriteAllText(dir + "MySetting.xml", settings);
                File.WriteAllText(Path.Combine(dir, "MySetting.xml"), settings);
                AgentGlobal.Log = new EmptyAgentLog();
                DatabaseUpdater.CheckDatabaseVersion();
                DatabaseUpdater.UpdateDatabase();
                for (int i = 0; i < 50 && !Listening(port); i++)
                    Thread.Sleep(100);
                Backend = backend;
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}

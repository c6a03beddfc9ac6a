using System;
using System.Linq;
using System.Windows.Forms;
using AFAgentServiceCommon.Classes;
using AFAgentServiceCommon.Exchange;
using DalneVia.Common;
using LanveVanClient;

namespace PriviMex
{
    static class Program
    {
        private class LoginOwner : ILogginOwner
        {
            public void SignedIn(ConfigFile configFile)
            {
                AgentGlobal.Log.AddLine("Signed in" + (configFile.UseAgentkey ? " with the installation key" : " as " + configFile.UserName), "main");
            }
        }

        /// <summary>
        /// PriviMex.exe [username=... password=...] [installkey=...]: with any of them the sign-in is
        /// silent, else the sign-in window opens.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AgentGlobal.Log = new ServiceLog(AppDomain.CurrentDomain.BaseDirectory + @"Log\", "PriviMexLog", "txt", 10);
            Application.EnableVisualStyles();
            var parameters = args.Select(a => a.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim().ToLower(), p => p[1].Trim());
            var form = new LoginForm();
            var owner = new LoginOwner();
            var exchange = new ServiceExchange();
            if (parameters.Count > 0)
            {
                parameters.TryGetValue("username", out string userName);
                parameters.TryGetValue("password", out string password);
                parameters.TryGetValue("installkey", out string installKey);
                form.SilentRun(owner, exchange, userName, password, installKey);
            }
            else
            {
                form.Run(owner, exchange);
            }
            if (form.Visible)
                Application.Run(form);
        }
    }
}

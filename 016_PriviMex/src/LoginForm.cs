/*
 * Login window for the agent, with two entry paths that share the owner, serverExchange and
 * configFile fields. Run asks the service for the stored config, fills the controls from it and
 * shows the form for interactive sign-in. SilentRun takes credentials directly, checks them,
 * builds a fresh ConfigFile and signs in without showing anything. When those credentials fail the
 * check, SilentRun falls back to Run. Both paths store owner and serverExchange before any request
 * is made.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LanveVanClient;
using DalneVia.Common;
using AFAgentServiceCommon.Classes;
using AFAgentServiceCommon.Exchange;

namespace PriviMex
{
    public class LoginForm : BaseLoginForm
    {
        private IContainer components;

        public LoginForm()
        {
            InitializeComponent();

            Text = "Welravex login";
        }


        public void Run(ILogginOwner owner, ServiceExchange serverExchange)
        {
            this.owner = owner;
            this.serverExchange = serverExchange;

            try
            {
                // A failed request, or an answer that is not a ConfigAnswer, ends in the catch
                // block, because `as` yields null and reading ConfigFile then throws.
                var answer = serverExchange.ClientRequest(new ConfigRequest()) as ConfigAnswer;
                configFile = answer.ConfigFile;
            }
            catch (Exception)
            {
                // An existing configFile is kept; an empty ConfigFile is created only when none
                // exists, so the controls always have a config to load from.
                if (configFile == null)
                {
                    configFile = new ConfigFile();
                }
            }

            // The password and the installation key are written as masks so they never reach the log.
            AgentGlobal.Log.AddLine($"Run. userName: {configFile.UserName}, password: ***, " +
                                    $"aseAgentKey: {configFile.UseAgentkey}, installKey: ***", "main");
            LoadControlValuesFromConfig();
            SetControlState();

            Show();
        }


        /// <summary>
        /// Accepts exactly one way to sign in: a user name together with a password, or an
        /// installation key alone. For example, user "a" with an empty password shows the password
        /// error and returns false. Any rejected case shows its own message box before returning
        /// false.
        /// </summary>
        bool CheckSilentParams(string userName, string password, string installKey)
        {
            bool result = false;

            if (!String.IsNullOrEmpty(userName))
            {
                if (String.IsNullOrEmpty(password))
                {
                    MessageBox.Show(LanveVanClient.Resources.passwordIsNotDefined, "Error",
                        MessageBoxButtons.OK);
                }
                else if (!String.IsNullOrEmpty(installKey))
                {
                    MessageBox.Show(LanveVanClient.Resources.userNameBothInstallKeyDefined, "Error",
                        MessageBoxButtons.OK);
                }
                else
                {
                    result = true;
                }
            }
            else if (!String.IsNullOrEmpty(installKey))
            {
                if (!String.IsNullOrEmpty(userName))
                {
                    MessageBox.Show(LanveVanClient.Resources.userNameBothInstallKeyDefined,
                        "Error", MessageBoxButtons.OK);
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                MessageBox.Show(LanveVanClient.Resources.userNameOrInstallKeyShouldBe, "Error", MessageBoxButtons.OK);
            }

            return result;
        }


        public void SilentRun(ILogginOwner owner, ServiceExchange serverExchange, string userName, string password,
                              string installKey)
        {
            // On failed validation the error box has already been shown, and the interactive form
            // opens next.
            if (CheckSilentParams(userName, password, installKey))
            {
                this.owner = owner;
                this.serverExchange = serverExchange;

                configFile = new ConfigFile
                {
                    UserName     = userName,
                    Password     = password,
                    AgentKey     = installKey,
                    UseAgentkey = !String.IsNullOrEmpty(installKey)
                };

                try
                {
                    InternalDoSignIn();
                    // signIn is set only when InternalDoSignIn returns without throwing; any
                    // exception message is shown to the user instead.
                    signIn = true;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK);
                }
            }
            else
            {
                Run(owner, serverExchange);
            }
        }


        protected override void InternalDoSignIn()
        {
            // Runs before the login request, so if it throws, no LogInRequest is sent.
            CheckServiceWork();

            serverExchange.ClientRequest(new LogInRequest { ConfigFile = configFile });
        }


        protected override string GetAgentKeyName()
        {
            return "Installation key";
        }


        /// <summary>
        /// Compares trimmed, lower-cased text, so " KVE_Test " also matches; any other text is left
        /// as typed.
        /// </summary>
        private void agentKeyEdit_Leave(object sender, EventArgs e)
        {
            if (agentKeyEdit.Text.Trim().ToLower() == "kve_test")
            {
                agentKeyEdit.Text = "0000-0000-0000-0000";
            }
            else if (agentKeyEdit.Text.Trim().ToLower() == "kve_prod")
            {
                agentKeyEdit.Text = "XXXX-XXXX-XXXX-XXXX";
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Besides setting size and captions, this wires the key field's Leave handler, so shortcut
        /// replacement happens when focus leaves the field.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            signInButton.Text = "Sign In";

            AutoScaleDimensions = new SizeF(6F, 13F);
            ClientSize = new Size(260, 367);
            agentKeyEdit.Leave += new EventHandler(agentKeyEdit_Leave);
            Name = "LoginForm";
            Text = "Welravex login";

            ResumeLayout(false);
            PerformLayout();
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;
using AFAgentServiceCommon.Classes;
using AFAgentServiceCommon.Exchange;

namespace LanveVanClient
{
    /// <summary>
    /// Told when the sign-in window has signed the agent in.
    /// </summary>
    public interface ILogginOwner
    {
        void SignedIn(ConfigFile configFile);
    }

    /// <summary>
    /// The sign-in window: a user name with a password, or an installation key, sent to the agent
    /// service.
    /// </summary>
    public class BaseLoginForm : Form
    {
        protected ILogginOwner owner;
        protected ServiceExchange serverExchange;
        protected ConfigFile configFile;
        protected bool signIn;

        protected RadioButton userModeRadio;
        protected RadioButton keyModeRadio;
        protected TextBox userNameEdit;
        protected TextBox passwordEdit;
        protected TextBox agentKeyEdit;
        protected Button signInButton;

        public BaseLoginForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            userModeRadio = new RadioButton { Text = "User name and password", Location = new Point(12, 12), Size = new Size(236, 20), Checked = true };
            userNameEdit = new TextBox { Location = new Point(28, 40), Size = new Size(220, 20) };
            passwordEdit = new TextBox { Location = new Point(28, 70), Size = new Size(220, 20), PasswordChar = '*' };
            keyModeRadio = new RadioButton { Text = GetAgentKeyName(), Location = new Point(12, 110), Size = new Size(236, 20) };
            agentKeyEdit = new TextBox { Location = new Point(28, 138), Size = new Size(220, 20) };
            signInButton = new Button { Location = new Point(88, 320), Size = new Size(84, 28) };

            userModeRadio.CheckedChanged += (sender, e) => SetControlState();
            userNameEdit.TextChanged += (sender, e) => SetControlState();
            passwordEdit.TextChanged += (sender, e) => SetControlState();
            agentKeyEdit.TextChanged += (sender, e) => SetControlState();
            signInButton.Click += signInButton_Click;
            Controls.AddRange(new Control[] { userModeRadio, userNameEdit, passwordEdit, keyModeRadio, agentKeyEdit, signInButton });
        }

        protected virtual string GetAgentKeyName()
        {
            return "Agent key";
        }

        protected void LoadControlValuesFromConfig()
        {
            userNameEdit.Text = configFile.UserName;
            passwordEdit.Text = configFile.Password;
            agentKeyEdit.Text = configFile.AgentKey;
            keyModeRadio.Checked = configFile.UseAgentkey;
            userModeRadio.Checked = !configFile.UseAgentkey;
        }

        protected void SetControlState()
        {
            bool keyMode = keyModeRadio.Checked;
            userNameEdit.Enabled = !keyMode;
            passwordEdit.Enabled = !keyMode;
            agentKeyEdit.Enabled = keyMode;
            signInButton.Enabled = keyMode ? agentKeyEdit.Text.Trim().Length > 0
                : userNameEdit.Text.Trim().Length > 0 && passwordEdit.Text.Length > 0;
        }

        /// <summary>
        /// Throws when the agent service does not answer.
        /// </summary>
        protected void CheckServiceWork()
        {
            try
            {
                serverExchange.ClientRequest(new ConfigRequest());
            }
            catch (Exception ex)
            {
                throw new Exception("The Welravex Agent service is not running", ex);
            }
        }

        protected virtual void InternalDoSignIn()
        {
            serverExchange.ClientRequest(new LogInRequest { ConfigFile = configFile });
        }

        private void signInButton_Click(object sender, EventArgs e)
        {
            configFile.UseAgentkey = keyModeRadio.Checked;
            configFile.UserName = configFile.UseAgentkey ? "" : userNameEdit.Text.Trim();
            configFile.Password = configFile.UseAgentkey ? "" : passwordEdit.Text;
            configFile.AgentKey = configFile.UseAgentkey ? agentKeyEdit.Text.Trim() : "";
            try
            {
                InternalDoSignIn();
                signIn = true;
                owner.SignedIn(configFile);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK);
            }
        }
    }
}

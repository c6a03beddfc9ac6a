/*
 * Runs a small key dialog that installs, signs in, or uninstalls an agent, either interactively or
 * silently from command-line arguments. ParseArgs sets the mode, the keys and the silent flag, and
 * TuneForm adapts the window to the mode. CheckResult then runs DoCheckResult on a worker thread,
 * which either authenticates with the server and stores the settings, or checks the uninstall key,
 * removes a filter driver and reports the removal. CheckResulFinished turns the outcome into a
 * closed form, a dialog or a process exit code: 0 on success, 2 on failure or window close, and 3
 * when a silent check runs longer than 60 seconds.
 */
using Entities;
using UpdateKernel;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AFAgentServiceCommon.Exchange;
using AFAgentServiceCommon.Classes;
using DalneVia.Helpers;

namespace FenvoRa
{
   public class MainForm : Form
   {
      private WorkMode mode;
      private string partnerKey;
      private string customerName;
      private ESubscriptionType subscriptionType;
      private string key;
      /// <summary>
      /// Set in CheckResult and cleared in CheckResulFinished, so it is non-null only while a check
      /// runs; SetControlState and MainForm_FormClosing rely on this to lock the controls and block
      /// closing.
      /// </summary>
      private Thread checkThread;
      /// <summary>
      /// Called only after a successful check in Login mode; ShowLogin sets it.
      /// </summary>
      private Action onAfterLogin;
      private AgentConfigurationManager configurationManager;
      private ServerExchange serverExchange;

      private System.ComponentModel.IContainer components = null;
      private PictureBox logoPictureBox;
      protected Label keyLabel;
      private Panel keyPanel;
      protected TextBox keyEdit;
      private Panel loginButtonPanel;
      protected Button loginButton;
      private Label supportLabel;
      private Label signUpLabel;

      public MainForm()
      {
         Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

         // Registered before the rest of the constructor runs, so any later failure to resolve
         // that assembly reaches the handler below.
         LoadNewtonJson();

         InitializeComponent();

         mode = WorkMode.Unknown;
         partnerKey = "";
         customerName = "";
         subscriptionType = ESubscriptionType.PreScan;
         key = "";
         SilentMode = false;
         ConfigFile = new ConfigFile();
         checkThread = null;
         onAfterLogin = null;
         configurationManager = new AgentConfigurationManager();
         serverExchange = new ServerExchange(configurationManager.GetServerURL());
      }

      private void LoadNewtonJson()
      {
         
            // Any requested name containing the library name gets the bundled file; returning null
            // for other names lets the normal resolution failure go ahead.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
               try
               {
                  if (args.Name.Contains("Newtonsoft.Json"))
                  {
                     return SystemUtils.LoadAssembly("Newtonsoft.Json.13.dll");
                  }

                  return null;
               }
               catch (Exception ex)
               {
                  // A load failure is shown to the user, and null is then returned, so the
                  // original resolution error still surfaces.
                  MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK);
               }

               return null;
            };

      }

      private static string ReadDeviceIdentifierRegistry()
      {
         var swKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", false);
         swKey = swKey.OpenSubKey("Welravex");
         if (swKey != null)
         {
            return swKey.GetValue("DeviceIdentifier", "") as string;
         }

         return "";
      }

      public bool ParseArgs(string[] args)
      {
         try
         {
            foreach (var arg in args)
            {
               // Each argument must split into exactly two parts around '=', with spaces trimmed;
               // for example "subscriptionType = OneTimeScan" gives the name "subscriptionType"
               // and the value "OneTimeScan", which the lower-cased name then matches.
               var sl = arg.Split('=').Select(p => p.Trim()).ToList();
               if (sl.Count != 2)
                  throw new Exception($"Invalid arg {arg}");
               switch (sl[0].ToLower())
               {
                  case "mode":
                     // Any value other than "install" selects Uninstall, so "mode=remove" means
                     // Uninstall.
                     mode = sl[1].ToLower() == "install" ? WorkMode.Install : WorkMode.Uninstall;
                     break;
                  case "partnerkey":
                     partnerKey = sl[1];
                     break;
                  case "customername":
                     customerName = sl[1];
                     break;
                  case "subscriptiontype":
                     // An empty value, as in "subscriptiontype=", keeps the PreScan default.
                     if (sl[1].ToLower() == "onetimescan")
                        subscriptionType = ESubscriptionType.OneTimeScan;
                     else if (sl[1].ToLower() == "monitoring" || string.IsNullOrEmpty(sl[1]))
                        subscriptionType = ESubscriptionType.PreScan;
                     else
                        throw new Exception($"Invalid arg value {sl[1]}");
                     break;
                  case "key":
                     key = sl[1];
                     break;
                  default:
                     throw new Exception("Invalid arg name " + sl[0]);
               }
            }

            // Without a mode argument the run is rejected, because WorkMode.Unknown is only the
            // starting value.
            if (mode == WorkMode.Unknown)
               throw new Exception("Mode should be set");

            if (mode == WorkMode.Uninstall)
            {
               ConfigFile.Load();
               // An uninstall runs silently when a key is passed, or when no uninstall key is
               // stored, since then there is nothing to ask the user for.
               SilentMode = !string.IsNullOrEmpty(key) || string.IsNullOrEmpty(ConfigFile.UninstallKey);
            }
            else
               SilentMode = !string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(partnerKey) && !string.IsNullOrEmpty(customerName);

            return true;
         }
         catch (Exception ex)
         {
            MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK);
         }

         // Reached only after the error message has been shown; false tells the caller that the
         // arguments were unusable.
         return false;
      }

      /// <summary>
      /// Marks a failure that DoCheckResult does not retry, unlike network or server errors.
      /// </summary>
      public class EInvalidCredential:Exception
      {
         public EInvalidCredential() : base("The credentials provided are incorrect")
         {

         }
      }

      private void AuthentificateByKey()
      {
         var authData = new AgentTokenByKeyRequest { AgentKey = key };

         var token = serverExchange.SendJsonRequest<AgentTokenResponse>("api/Login/token/byAgentKey", authData);
         // Token is preferred and AccessToken is the fallback; when both are empty the credential
         // is treated as invalid.
         serverExchange.AuthToken = !string.IsNullOrEmpty(token.Token) ? token.Token : token.AccessToken;
         if (string.IsNullOrEmpty(serverExchange.AuthToken))
            throw new EInvalidCredential();
      }

      private void AuthentificateByPartnerKey()
      {
         // The subscription type is sent as its integer enum value.
         var authData = new AgentAgentKeyByTenantNameRequest { PartnerKey = partnerKey, Name = customerName, SubscriptionType = (int)subscriptionType };
         try
         {
            var r = serverExchange.SendJsonRequest<AgentAgentKeyByTenantNameAnswer>("api/Agent/setupCustomerWhileAgentInstallation", authData);
         }
         catch (Exception ex)
         {
            // A server error whose message contains "validationerrors", in any case, is reported
            // as bad credentials so that it is not retried; other errors are rethrown and retried.
            if (ex.Message.ToLower().Contains("validationerrors"))
               throw new EInvalidCredential();
            throw;
         }

      }

      private void TryAuthentificate()
      {
         // A direct key takes precedence over the partner key and customer name pair.
         if (!string.IsNullOrEmpty(key))
            AuthentificateByKey();
         else
            AuthentificateByPartnerKey();
      }

      public void UninstallDriver(string serviceName, string fileName)
      {
         try
         {
            // The driver is first unloaded through the filter manager so its file is no longer in
            // use, then removed with PowerShell, and finally deleted directly if it still exists.
            var fltmcStart = new System.Diagnostics.ProcessStartInfo
            {
               CreateNoWindow = true,
               UseShellExecute = false,
               FileName = "fltmc",
               Arguments = "unload " + serviceName,
               WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            using (var exeProcess = System.Diagnostics.Process.Start(fltmcStart))
            {
               exeProcess.WaitForExit();
            }

            var powershellStart = new System.Diagnostics.ProcessStartInfo
            {
               CreateNoWindow = true,
               UseShellExecute = false,
               FileName = "powershell",
               Arguments = "remove-item -Path $Env:WinDir\\System32\\drivers\\" + fileName + " -Force",
               WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            using (var exeProcess = System.Diagnostics.Process.Start(powershellStart))
            {
               exeProcess.WaitForExit();
            }

            var filePath = Path.Combine(Environment.SystemDirectory, "drivers\\" + fileName);
            if (File.Exists(filePath))
               File.Delete(filePath);
         }
         catch
         {
         }
      }

      private void SendUninstalled()
      {
         try
         {
            var deviceId = RegistryHelper.GetRegistryValue<string>("", "DeviceIdentifier");
            // The report is sent only when both a stored agent key and a device identifier exist;
            // any failure is ignored so that the uninstall still succeeds.
            if (!string.IsNullOrEmpty(ConfigFile.AgentKey) && !string.IsNullOrEmpty(deviceId))
            {
               UpdateServerApi.Authentificate(ConfigFile.AgentKey);
                  UpdateServerApi.SendUninstalled(deviceId, ConfigFile.DeviceName);
            }
         }
         catch
         {
         }
      }

      private void CheckResulFinished(Exception error)
      {
         // Cleared before SetControlState so the edit box and the button are enabled again.
         checkThread = null;

         SetControlState();
         if (error != null)
         {
            if (SilentMode)
            {
               Console.Error.WriteLine(error.Message);
               // A silent failure ends the process with code 2, so the message box below is shown
               // only in interactive mode.
               Environment.Exit(2);
            }
            MessageBox.Show(error.Message, "Error", MessageBoxButtons.OK);
         }
         else
         {
            if (mode == WorkMode.Login)
            {
               onAfterLogin?.Invoke();
               // The handler is detached first, because it would otherwise end the process when
               // this successful login closes the form.
               FormClosed -= MainForm_FormClosed;
               Close();
            }
            else
               Environment.Exit(0);
         }
      }

      private void DoCheckResult()
      {
         Exception error = null;
         try
         {
            switch (mode)
            {
               case WorkMode.Install:
               case WorkMode.Login:
                  // tryIndex counts failed attempts: attempts at 0, 1 and 2 are followed by a 500
                  // ms pause, and a failure at 3 is rethrown, which gives four attempts in all; an
                  // invalid credential is rethrown at once.
                  var tryIndex = 0;
                  var useFirstKey = false;
                  do
                  {
                     try
                     {
                        TryAuthentificate();
                     }
                     catch (Exception ex)
                     {
                        if (ex is EInvalidCredential || tryIndex >= 3)
                           throw;
                        tryIndex++;
                        System.Threading.Thread.Sleep(500);
                        // continue jumps to the while condition, which is still true, so the loop
                        // tries again.
                        continue;
                     }

                     ConfigFile.AgentKey = key;
                     ConfigFile.PartnerKey = partnerKey;
                     ConfigFile.CustomerName = customerName;
                     ConfigFile.SubscriptionType = subscriptionType;
                     if (mode == WorkMode.Install)
                     {
                        // Only Install writes the file; Login keeps the values in memory.
                        ConfigFile.Save();
                     }
                     useFirstKey = true;
                  } while (!useFirstKey);
                  break;
               default:
                  // The key check is skipped when no uninstall key is stored, and the comparison
                  // ignores case.
                  if (!string.IsNullOrEmpty(ConfigFile.UninstallKey) && key.ToLower() != ConfigFile.UninstallKey.ToLower())
                     throw new Exception("Uninstalltion key is wrong");

                  UninstallDriver("Welravex", "Welravex.sys");

                  try
                  {
                     SignalFile.Create("uninstall.signal");
                  }
                  catch
                  {
                  }

                  SendUninstalled();
                  break;
            }
         }
         catch (Exception ex)
         {
            error = ex;
         }

      if (!SilentMode)
         {
            // Interactive runs hand the result to the UI thread, which blocks this worker until
            // the handler returns; silent runs handle it on this thread.
            Invoke((MethodInvoker)(() => CheckResulFinished(error)));
         }
         else
         {
            CheckResulFinished(error);
         }
      }

      public void CheckResult()
      {
         checkThread = new Thread(DoCheckResult);
         // Kept in a local variable because CheckResulFinished sets checkThread to null, possibly
         // before Join is called.
         var thread = checkThread;
         SetControlState();
         checkThread.Start();
         if (SilentMode)
         {
            // Only silent runs block the caller, for at most 60 000 ms, and end the process with
            // code 3 on timeout.
            if (!thread.Join(60000))
               Environment.Exit(3);
         }
      }

      public void TuneForm()
      {
         Text = (mode == WorkMode.Install||mode == WorkMode.Login) ? "Welravex Login" : "Uninstall Welravex?";
         keyLabel.Text = (mode == WorkMode.Install||mode == WorkMode.Login) ? "Installation Key" : "Uninstallation Key";
         loginButton.Text = (mode == WorkMode.Install || mode == WorkMode.Login) ? "Sign In" : "Uninstall";
         int initialKeyWidth = 214;
         int initialKeyHeight = 23;
         int keyHeight;
         int keyWidth;
         // At 120 DPI the border panel is 3 px wider and 2 px taller than the 214×23 edit box,
         // which gives 217×25; at other DPI values it is 4 px larger each way, which gives 218×27.
         if (CreateGraphics().DpiX == 120) // 125%
         {
            keyHeight = initialKeyHeight + 2;
            keyWidth = initialKeyWidth + 3;
         }
         else
         {
            keyHeight = initialKeyHeight + 4;
            keyWidth = initialKeyWidth + 4;
         }

         // The edit box sits at (2, 2) inside its panel, so the panel's highlight colour shows as
         // a frame around it.
         keyEdit.Location = new Point(2, 2);
         keyEdit.Size = new Size(initialKeyWidth, initialKeyHeight);
         keyPanel.Size = new Size(keyWidth, keyHeight);

         ActiveControl = keyEdit;
         SetControlState();
      }

      private void SetControlState()
      {
         keyEdit.Enabled = checkThread == null;
         // The button needs a non-empty key and no running check.
         loginButton.Enabled = !string.IsNullOrEmpty(keyEdit.Text) && checkThread == null;
      }

      private void signUpLabel_Click(object sender, EventArgs e)
      {
         System.Diagnostics.Process.Start(configurationManager.GetServerURL() + "/Account/SignUp/");

      }

      private void supportLabel_Click(object sender, EventArgs e)
      {
         System.Diagnostics.Process.Start("https://support.example");
      }

      private void keyEdit_Leave(object sender, EventArgs e)
      {
         // When focus leaves the box, the trimmed, case-insensitive shorthand words are replaced
         // by fixed keys, with one set for sign-in modes and another for uninstall.
         if (mode == WorkMode.Install||mode == WorkMode.Login)
         {
            if (keyEdit.Text.Trim().ToLower() == "kve_test")
               keyEdit.Text = "0000-0000-0000-0000";
            else if (keyEdit.Text.Trim().ToLower() == "kve_prod")
               keyEdit.Text = "<INSTALL_KEY>";
         }
         else
         {
            if (keyEdit.Text.Trim().ToLower() == "kve_test")
               keyEdit.Text = "2222-2222-2222-2222";
            else if (keyEdit.Text.Trim().ToLower() == "kve_prod")
               keyEdit.Text = "<UNINSTALL_KEY>";
         }
      }

      private void keyEdit_TextChanged(object sender, EventArgs e)
      {
         SetControlState();
      }

      private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
      {
         // Closing is refused while the worker thread runs, since it still calls back into the
         // form.
         e.Cancel = (checkThread != null);
      }

      private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
      {
         // Closing the window, except after a successful login, ends the process with the same code as a failed silent check.
         Environment.Exit(2);
      }

      private void loginButton_Click(object sender, EventArgs e)
      {
         // The trimmed text replaces any key given on the command line.
         key = keyEdit.Text.Trim();
         CheckResult();
      }

      private void MainForm_Shown(object sender, EventArgs e)
      {
         if (mode != WorkMode.Login)
         {
            WindowState = FormWindowState.Minimized; // Needs to be applied to make window appear in front
            WindowState = FormWindowState.Normal;
         }
      }

      public void ShowLogin(Action onAfterLogin)
      {
         // Switches the form to an interactive sign-in, so failures are shown in dialogs rather
         // than ending the process.
         mode = WorkMode.Login;
         SilentMode = false;
         this.onAfterLogin = onAfterLogin;
         TuneForm();
         if (WindowState == FormWindowState.Minimized)
         {
            WindowState = FormWindowState.Normal;
         }
         keyEdit.Text = "";
         Show();
      }

      /// <summary>
      /// Chooses between console output with exit codes and dialogs, and decides whether
      /// DoCheckResult goes through the UI thread.
      /// </summary>
      public bool SilentMode { get; private set; }

      /// <summary>
      /// In this form it is loaded only when parsing uninstall arguments, and saved only after a
      /// successful install.
      /// </summary>
      public ConfigFile ConfigFile { get; private set; }

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Each input control is placed at (2, 2) inside a panel 4 px larger in both directions, for
      /// example a 214×28 button in a 218×32 panel, so the panel's highlight colour forms a border.
      /// </summary>
      private void InitializeComponent()
      {
         var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
         this.logoPictureBox = new PictureBox();
         this.keyLabel = new Label();
         this.keyPanel = new Panel();
         this.keyEdit = new TextBox();
         this.loginButtonPanel = new Panel();
         this.loginButton = new Button();
         this.supportLabel = new Label();
         this.signUpLabel = new Label();
         ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).BeginInit();
         this.keyPanel.SuspendLayout();
         this.loginButtonPanel.SuspendLayout();
         this.SuspendLayout();
         // 
         // logoPictureBox
         // 
         this.logoPictureBox.Image = ((Image)(resources.GetObject("logoPictureBox.Image")));
         this.logoPictureBox.Location = new Point(25, 27);
         this.logoPictureBox.Name = "logoPictureBox";
         this.logoPictureBox.Size = new Size(193, 41);
         this.logoPictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
         this.logoPictureBox.TabIndex = 30;
         this.logoPictureBox.TabStop = false;
         // 
         // keyLabel
         // 
         this.keyLabel.AutoSize = true;
         this.keyLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
         this.keyLabel.Location = new Point(22, 121);
         this.keyLabel.Name = "keyLabel";
         this.keyLabel.Size = new Size(37, 20);
         this.keyLabel.TabIndex = 31;
         this.keyLabel.Text = "Key";
         // 
         // keyPanel
         // 
         this.keyPanel.BackColor = SystemColors.Highlight;
         this.keyPanel.Controls.Add(this.keyEdit);
         this.keyPanel.Location = new Point(21, 141);
         this.keyPanel.Name = "keyPanel";
         this.keyPanel.Size = new Size(218, 28);
         this.keyPanel.TabIndex = 32;
         // 
         // keyEdit
         // 
         this.keyEdit.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
         this.keyEdit.Location = new Point(2, 2);
         this.keyEdit.Name = "keyEdit";
         this.keyEdit.Size = new Size(214, 26);
         this.keyEdit.TabIndex = 22;
         this.keyEdit.TextChanged += new EventHandler(this.keyEdit_TextChanged);
         this.keyEdit.Leave += new EventHandler(this.keyEdit_Leave);
         // 
         // loginButtonPanel
         // 
         this.loginButtonPanel.BackColor = SystemColors.Highlight;
         this.loginButtonPanel.Controls.Add(this.loginButton);
         this.loginButtonPanel.Location = new Point(19, 196);
         this.loginButtonPanel.Name = "loginButtonPanel";
         this.loginButtonPanel.Size = new Size(218, 32);
         this.loginButtonPanel.TabIndex = 33;
         // 
         // loginButton
         // 
         this.loginButton.BackColor = SystemColors.ButtonFace;
         this.loginButton.FlatStyle = FlatStyle.Flat;
         this.loginButton.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
         this.loginButton.Location = new Point(2, 2);
         this.loginButton.Name = "loginButton";
         this.loginButton.Size = new Size(214, 28);
         this.loginButton.TabIndex = 31;
         this.loginButton.UseVisualStyleBackColor = false;
         this.loginButton.Click += new EventHandler(this.loginButton_Click);
         // 
         // supportLabel
         // 
         this.supportLabel.AutoSize = true;
         this.supportLabel.Cursor = Cursors.Hand;
         this.supportLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
         this.supportLabel.ForeColor = SystemColors.HotTrack;
         this.supportLabel.Location = new Point(170, 264);
         this.supportLabel.Name = "supportLabel";
         this.supportLabel.Size = new Size(74, 20);
         this.supportLabel.TabIndex = 35;
         this.supportLabel.Text = "Support";
         this.supportLabel.Click += new EventHandler(this.supportLabel_Click);
         // 
         // signUpLabel
         // 
         this.signUpLabel.AutoSize = true;
         this.signUpLabel.Cursor = Cursors.Hand;
         this.signUpLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
         this.signUpLabel.ForeColor = SystemColors.HotTrack;
         this.signUpLabel.Location = new Point(20, 264);
         this.signUpLabel.Name = "signUpLabel";
         this.signUpLabel.Size = new Size(72, 20);
         this.signUpLabel.TabIndex = 34;
         this.signUpLabel.Text = "Sign up";
         this.signUpLabel.Click += new EventHandler(this.signUpLabel_Click);
         // 
         // MainForm
         // 
         this.AutoScaleDimensions = new SizeF(6F, 13F);
         this.AutoScaleMode = AutoScaleMode.Font;
         this.BackColor = SystemColors.Window;
         this.ClientSize = new Size(260, 290);
         this.Controls.Add(this.supportLabel);
         this.Controls.Add(this.signUpLabel);
         this.Controls.Add(this.loginButtonPanel);
         this.Controls.Add(this.keyPanel);
         this.Controls.Add(this.keyLabel);
         this.Controls.Add(this.logoPictureBox);
         this.FormBorderStyle = FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "MainForm";
         this.StartPosition = FormStartPosition.CenterScreen;
         this.Text = "Main Form";
         this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
         this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
         this.Shown += new EventHandler(this.MainForm_Shown);
         ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).EndInit();
         this.keyPanel.ResumeLayout(false);
         this.keyPanel.PerformLayout();
         this.loginButtonPanel.ResumeLayout(false);
         this.ResumeLayout(false);
         this.PerformLayout();
      }

      /// <summary>
      /// Unknown is only the initial value and ParseArgs rejects it; Login is set only by
      /// ShowLogin, while Install and Uninstall come from the arguments.
      /// </summary>
      public enum WorkMode
      {
         Unknown,
         Install,
         Uninstall,
         Login
      }
   }
}

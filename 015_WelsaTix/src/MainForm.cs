/*
 * Lets the user pick a folder or a single file, supplies a key either from typed tenant
 * credentials or from a server lookup with a temporary key, and decrypts matching files on a
 * background thread. The Decrypt click prepares the shared encryption queue on the UI thread, then
 * starts DoDecryption, which walks folders with ScanFolder and hands each matching file to
 * ProcessFile. Progress and errors go to the list box through AddLogLine, which marshals to the UI
 * thread. The terminated flag lets the Break button stop the walk, and decryptThread being null or
 * not decides the button's label and whether a click starts or stops a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using DalneVia.EaseFilter;
using Entities;
using DalneVia.Helpers;
using DalneVia.Common;

namespace WelsaTix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Non-null only while a run is active; DoDecryption clears it just before reporting
        /// completion so SetControlStates shows "Decrypt" again.
        /// </summary>
        Thread decryptThread = null;
        /// <summary>
        /// Set on the UI thread by the Break click and polled by ScanFolder on the worker thread.
        /// </summary>
        bool terminated = false;
        EaseFilterSettings settings;
        /// <summary>
        /// True when the last log line is a progress file name that the next progress line may
        /// replace.
        /// </summary>
        bool fileAdded;
        int totalDecrypted;
        int totalError;
        private ByteArrayComparer byteArrayComparer;

        public MainForm()
        {
            InitializeComponent();
            AgentGlobal.EncryptionKernel = new EncryptionKernel();
            this.byteArrayComparer = new ByteArrayComparer();
            AgentGlobal.Log = new EmptyAgentLog();
        }

        private void LoadNewtonJson()
        {
            // Registered from Load, so it must be in place before any code needs Newtonsoft.Json.
            // The DLL is read into a byte array and loaded from memory; for any other assembly
            // name the handler returns null and normal resolution fails as usual.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    if (args.Name.Contains("Newtonsoft.Json"))
                    {
                        using (FileStream stream = new FileStream(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Newtonsoft.Json.13.dll"),
                                 FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            byte[] assemblyData = new byte[stream.Length];
                            stream.Read(assemblyData, 0, assemblyData.Length);
                            return Assembly.Load(assemblyData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddLogLine("Unable to load assembly: " + ex.Message);
                }
                return null;
            };
        }

        private void CheckAgentIsRunning()
        {
            // If a process named AFAgentService is running, the form closes during Load.
            Process[] processes = Process.GetProcessesByName("AFAgentService");
            if (processes != null && processes.Length > 0)
            {
                MessageBox.Show("Agent service is running. You should stop it to use decryptor", "Error", MessageBoxButtons.OK);
                this.Close();
            }
        }

        private void InternalAddLogLine(string text)
        {
            logListBox.Items.Add(text);
        }

        private void AddLogLine(string text)
        {
            // Both logging helpers may be called from the decryption thread, so list box changes
            // go through Invoke when needed.
            Action action = () => InternalAddLogLine(text);

            if (logListBox.InvokeRequired)
                logListBox.Invoke((MethodInvoker)delegate { action(); });
            else
                action();
        }

        private void InternalRemoveLastLogLine()
        {
            if (logListBox.Items.Count > 0)
                logListBox.Items.RemoveAt(logListBox.Items.Count - 1);
        }

        private void RemoveLastLogLine()
        {
            Action action = () => InternalRemoveLastLogLine();

            if (logListBox.InvokeRequired)
                logListBox.Invoke((MethodInvoker)delegate { action(); });
            else
                action();
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            folderDialog.SelectedPath = folderEdit.Text;
            if (folderDialog.ShowDialog() == DialogResult.OK)
                folderEdit.Text = folderDialog.SelectedPath;
        }

        private void SetControlStates()
        {
            decryptButton.Text = decryptThread != null ? "Break" : "Decrypt";
            decryptButton.Enabled = true;
        }

        private void ProcessFile(string fileName, int totalCount)
        {
            // Shows progress on every tenth file only, replacing the previous progress line:
            // counts 0, 10, 20 each log a name and remove the prior one. In single-file mode the
            // count passed is 1, so no name is logged.
            if (totalCount % 10 == 0)
            {
                if (fileAdded)
                    RemoveLastLogLine();
                AddLogLine(fileName);
                fileAdded = true;
            }

            try
            {
                List<int> keyVersions = new List<int>();
                // Only files the queue reports as encrypted are decrypted; others are skipped
                // without being counted.
                if (AgentGlobal.EncryptionQueue.CheckFileEncrypted(fileName, -1, DriveType.Fixed, ref keyVersions, "<WelsaTix>"))
                {
                    AgentGlobal.EncryptionQueue.DecryptFile(fileName, DriveType.Fixed, -1);
                    totalDecrypted++;
                }

            }
            catch (Exception ex)
            {
                AddLogLine("  ERROR: " + ex.ToString());
                // Clearing the flag keeps the error line from being removed as if it were a
                // progress line.
                fileAdded = false;
                totalError++;
            }

        }

        /// <summary>
        /// folderName must end with a backslash, since the search pattern and child paths are built
        /// by appending to it. totalCount is shared across the whole recursion so progress
        /// numbering runs over all folders.
        /// </summary>
        private void ScanFolder(string folderName, ref int totalCount, int level, Action<string, int> onProcessFile)
        {
            // Termination is checked on entry and after each subfolder returns, not between files
            // of the same folder.
            if (this.terminated)
                return;

            IntPtr invalid = new IntPtr(-1);
            EaseFilterApi.WIN32_FIND_DATAW fInfo = new EaseFilterApi.WIN32_FIND_DATAW();
            IntPtr hFile = EaseFilterApi.FindFirstFileW(FileUtils.LongPath(folderName) + "*", ref fInfo);
            try
            {
                if (hFile != invalid)
                {
                    do
                    {
                        // Dot entries and reparse points are skipped so the walk does not revisit
                        // folders or follow links, and files starting with ntuser.dat are left
                        // alone.
                        if ((fInfo.cFileName == ".") || (fInfo.cFileName == "..")
                            || ((fInfo.dwFileAttributes & FileAttributes.ReparsePoint) != 0)
                            || (fInfo.cFileName.ToLower().StartsWith("ntuser.dat")))
                        {
                            continue;
                        }

                        string fullName = folderName + fInfo.cFileName;
                        if ((fInfo.dwFileAttributes & FileAttributes.Directory) == 0)
                        {
                            // The extension keeps its dot, for example "report.docx" gives
                            // ".docx", matching the dotted form DoDecryption adds to settings; a
                            // name with no dot gives an empty extension.
                            int dotPos = fInfo.cFileName.LastIndexOf('.');
                            string ext = dotPos >= 0 ? fInfo.cFileName.Substring(dotPos) : string.Empty;
                            if (settings.IsFileNeed(ext))
                            {
                                onProcessFile((fullName), totalCount);
                                totalCount++;
                            }
                        }
                        else
                        {
                            // Excluded folders are checked with a trailing backslash, the same
                            // form used for recursion.
                            if (!settings.IsDisabledFolder(fullName + @"\"))
                                ScanFolder(fullName + @"\", ref totalCount, level + 1, onProcessFile);

                            if (this.terminated)
                                return;
                        }

                    } while (EaseFilterApi.FindNextFile(hFile, ref fInfo));
                }
            }
            finally
            {
                if (hFile != invalid)
                    EaseFilterApi.FindClose(hFile);
            }
        }

        private void DoDecryption()
        {
            if (radioButtonFolder.Checked)
            {
                string scanRootFolder = this.folderEdit.Text.Trim();
                // For "c:\temp\welravex" the root is "c:\"; the scan runs only if
                // settings.RootFolders, built by Prepare, has an entry for that drive, and
                // otherwise nothing is scanned.
                string rootDrive = Path.GetPathRoot(scanRootFolder).ToLower();

                settings = new EaseFilterSettings();
                settings.FolderSettings.Add(new EaseFilterFolderSetting(scanRootFolder, EaseFilterFolderType.EncryptionIncludeFolder));
                FolderRuleHelper.FillFolderSettingsForDecryptor(settings.FolderSettings);

                // A list like "docx, xlsx, pptx" becomes ".docx", ".xlsx", ".pptx"; empty items
                // between commas are dropped.
                foreach (string ext in this.extensionsEdit.Text.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    settings.Extensions.Add("." + ext.Trim().ToLower());

                settings.Prepare(false);

                int totalCount = 0;
                fileAdded = false;
                if (settings.RootFolders.ContainsKey(rootDrive))
                    ScanFolder(settings.RootFolders[rootDrive] + '\\', ref totalCount, 0, ProcessFile);
            }
            else
                ProcessFile(this.fileEdit.Text, 1);

            // Removes the trailing progress line so the summary follows the last error or the
            // start lines.
            if (fileAdded)
                RemoveLastLogLine();

            decryptThread = null;
            DecryptionFinished();
        }

        private void DecryptionFinished()
        {
            string message = terminated ? "Decryption terminated" : "Decryption finished";
            AddLogLine(message);
            if (!terminated)
                AddLogLine(string.Format("Decrypted: {0}, Errors: {1}", totalDecrypted, totalError));

            // SetControlStates touches controls, so it is invoked on the UI thread.
            this.Invoke((MethodInvoker)delegate { SetControlStates();});
        }

        private void decryptButton_Click(object sender, EventArgs e)
        {
            // A click with no running thread starts a run; a click while one runs only asks it to
            // stop.
            if (decryptThread == null)
            {
                decryptButton.Enabled = false;
                try
                {
                    logListBox.Items.Clear();
                    AddLogLine("Decryption started");
                    AddLogLine("");
                    terminated = false;
                    totalDecrypted = 0;
                    totalError = 0;
                    // Runs on the UI thread before the worker starts; if it throws, the button is
                    // re-enabled and the exception propagates to the application's thread
                    // exception handler.
                    PreparingConfiguration();
                }
                catch
                {
                    decryptButton.Enabled = true;
                    throw;
                }
                decryptThread = new Thread(this.DoDecryption);
                decryptThread.Start();

                SetControlStates();
            }
            else
                terminated = true;
        }

        private void PreparingConfiguration()
        {
            try
            {
                int tenantId = -1;
                string key = string.Empty;

                if (radioButtonTenantId.Checked)
                {
                    // An empty tenant id becomes -1; non-numeric text makes int.Parse throw, which
                    // is logged and rethrown.
                    tenantId = !string.IsNullOrEmpty(tenantIdEdit.Text.Trim()) ? int.Parse(tenantIdEdit.Text.Trim()) : -1;
                    key = passwordEdit.Text;
                }
                else
                {
                    AddLogLine("Connecting to server...");

                    UserHelper.InitForHttps();
                    // The temporary key authenticates against the server, after which the tenant
                    // id and encryption key come from the tenant info reply instead of the edits.
                    UserHelper.AuthenticateDecryptorV2(installKeyEdit.Text);
                    AddLogLine("Retrieving encryption key...");
                    TenantInfoResponseMessage tenantInfo = UserHelper.GetTenantInfo();

                    tenantId = tenantInfo.TenantId;
                    AddLogLine(string.Format("Success. Got key for '{0}'", tenantInfo.TenantName));
                    key = tenantInfo.EncryptionKey;
                }

                AgentGlobal.EncryptionQueue.Prepare(key, tenantId, true);
            }
            catch (Exception ex)
            {
                AddLogLine("  ERROR: " + ex.ToString());
                throw;
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            LoadNewtonJson();
            CheckAgentIsRunning();
        }

        private void browseFile_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                fileEdit.Text = openFileDialog.FileName;
        }

        private void CreateFileCopy(string fileName)
        {
            File.Copy(fileName, fileName + ".copy", true);
        }

        private void DeleteFileCopy(string fileName)
        {
            if (File.Exists(fileName + ".copy"))
                File.Delete(fileName + ".copy");
        }

        private bool CheckFileFirstBytes(string fileName, byte[] etalon)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] bytesInFile = new byte[etalon.Length];
                if (stream.Read(bytesInFile, 0, bytesInFile.Length) == etalon.Length)
                    return byteArrayComparer.Equals(bytesInFile, etalon);
                else
                    return true;
            }
        }

        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Only the tenant radio button raises this handler, but its CheckedChanged fires on
            // every switch between the two buttons of the group.
            installKeyEdit.Enabled = radioButtonInstallKey.Checked;
            tenantIdEdit.Enabled = radioButtonTenantId.Checked;
            passwordEdit.Enabled = radioButtonTenantId.Checked;

            CheckDecryptEnabled();
        }

        private void CheckDecryptEnabled()
        {
            // Only checks that the fields are non-empty, the folder without its spaces. Path, tenant
            // id and key are not validated until the run starts.
            bool locationEntered = radioButtonFolder.Checked ? folderEdit.Text.Trim().Length > 0 : fileEdit.Text.Length > 0;

            if (radioButtonInstallKey.Checked)
                decryptButton.Enabled = installKeyEdit.Text.Length > 0 && locationEntered;
            else
                decryptButton.Enabled = tenantIdEdit.Text.Length > 0 && passwordEdit.Text.Length > 0 && locationEntered;
        }

        private void fileEdit_TextChanged(object sender, EventArgs e)
        {
            CheckDecryptEnabled();
        }

        private void folderEdit_TextChanged(object sender, EventArgs e)
        {
            CheckDecryptEnabled();
        }

        private void edit_TextChanged(object sender, EventArgs e)
        {
            CheckDecryptEnabled();
        }

        private void radioButtonFolder_CheckedChanged(object sender, EventArgs e)
        {
            // Only the folder radio button raises this handler; it fires on every switch between
            // the two location buttons.
            folderEdit.Enabled = radioButtonFolder.Checked;
            browseButton.Enabled = radioButtonFolder.Checked;

            fileEdit.Enabled = radioButtonFile.Checked;
            browseFile.Enabled = radioButtonFile.Checked;

            CheckDecryptEnabled();
        }
    }
}

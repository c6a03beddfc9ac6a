/*
 * Decrypts files in place, either one chosen file or every matching file under a folder, using a
 * key from either a typed tenant ID and password or from the server via a temporary key. A Decrypt
 * click runs PreparingConfiguration on the UI thread to set tenantId and prepare the encryption
 * kernel, then starts DoDecryption on a worker thread, which walks folders with ScanFolder and
 * hands each matched file to ProcessFile. Worker code writes the log through AddLogLine and
 * RemoveLastLogLine, which marshal onto the UI thread. The shared terminated flag lets a second
 * click stop the walk, and DecryptionFinished logs totals and resets the button through
 * SetControlStates.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Security;
using System.Reflection;

using DalneVia.EaseFilter;
using AFAgentServiceCommon.Classes;
using System.Linq;
using AFAgentServiceCommon.Exchange;
using Entities;
using DalneVia.Helpers;
using DalneVia.Common;
using TaldaLin;

namespace WelsaTix
{
    using EaseFilterApi = global::EaseFilterApi.EaseFilterApi;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Null while idle; set by decryptButton_Click and cleared by DoDecryption just before
        /// finishing, so whether it is null decides the Decrypt/Break button state.
        /// </summary>
        private Thread decryptThread;
        /// <summary>
        /// Set by a Break click on the UI thread and polled by ScanFolder on the worker; it is only
        /// checked on entry and after each subfolder, so a file already in progress always
        /// completes.
        /// </summary>
        private bool terminated;
        /// <summary>
        /// Rebuilt by each folder run in DoDecryption and read by ScanFolder to filter files and
        /// skip disabled folders; not used in single-file mode.
        /// </summary>
        private EaseFilterSettings settings;
        /// <summary>
        /// True while the last log line is a progress line with a file name, so the next progress
        /// line replaces it instead of piling up.
        /// </summary>
        private bool fileAdded;
        /// <summary>
        /// Reset on each Decrypt click, incremented by the worker and reported by
        /// DecryptionFinished.
        /// </summary>
        private int totalDecrypted;
        private int totalError;
        private ByteArrayComparer byteArrayComparer;
        /// <summary>
        /// Prepared with the key in PreparingConfiguration before any run; the executor wraps this
        /// same instance and does the per-file checks and decryption.
        /// </summary>
        private EncryptionKernel encryptionKernel;
        private EncryptionExecutor encryptionExecutor;
        /// <summary>
        /// -1 when the tenant ID box is empty; otherwise parsed from the box or taken from the
        /// server response.
        /// </summary>
        private int tenantId;
        private AgentConfigurationManager configurationManager = null;
        /// <summary>
        /// Built once with the configured server URL; Authenticate stores the auth token on it for
        /// later requests such as GetTenantInfo.
        /// </summary>
        private ServerExchange serverExchange = null;
        public MainForm(bool restoreEnabled)
        {
            InitializeComponent();

            decryptThread = null;
            terminated = false;

            byteArrayComparer = new ByteArrayComparer();
            // When hidden, the box keeps its unchecked default, so ProcessFile takes the normal
            // decrypt path.
            restoreCheckBox.Visible = restoreEnabled;
           
            encryptionKernel = new EncryptionKernel();
            encryptionExecutor = new EncryptionExecutor(encryptionKernel);
            configurationManager = new AgentConfigurationManager();
            serverExchange = new ServerExchange(configurationManager.GetServerURL());
        }

        /// <summary>
        /// Any assembly request whose name contains "Newtonsoft.Json" is answered with
        /// Newtonsoft.Json.13.dll; other names, or a failed load (which is logged), return null so
        /// the runtime's normal failure applies.
        /// </summary>
        void LoadNewtonJson()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    if (args.Name.Contains("Newtonsoft.Json"))
                    {
                        return SystemUtils.LoadAssembly("Newtonsoft.Json.13.dll");
                    }
                }
                catch (Exception ex)
                {
                    AddLogLine($"Unable to load assembly: {ex.Message}");
                }             
                return null;
            };
        }

        /// <summary>
        /// Closes the form if any process named AFAgentService is running, after telling the user
        /// to stop it.
        /// </summary>
        private void CheckAgentIsRunning()
        {
            Process[] processes = Process.GetProcessesByName("AFAgentService");
            if(null != processes && processes.Length != 0)
            {
                MessageBox.Show("Agent service is running. You should stop it to use decryptor", "Error", MessageBoxButtons.OK);
                this.Close();
            }

        }

        private void InternalAddLogLine(string text)
        {
            logListBox.Items.Add(text);
        }

        /// <summary>
        /// When called off the UI thread the add runs synchronously through Invoke, so worker log
        /// lines keep their order.
        /// </summary>
        private void AddLogLine(string text)
        {
            if(logListBox.InvokeRequired)
            {
                logListBox.Invoke(new MethodInvoker(() => { InternalAddLogLine(text); }));
                return;
            }
            InternalAddLogLine(text);
        }

        private void InternalRemoveLastLogLine()
        {
            if (logListBox.Items.Count > 0)
            {
                logListBox.Items.RemoveAt(logListBox.Items.Count - 1);
            }
        }

        /// <summary>
        /// Same marshalling as AddLogLine; does nothing on an empty list.
        /// </summary>
        private void RemoveLastLogLine()
        {
            if (logListBox.InvokeRequired)
            {
                logListBox.Invoke(new MethodInvoker(() => { InternalRemoveLastLogLine(); }));
                return;
            }
            InternalRemoveLastLogLine();
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            folderDialog.SelectedPath = folderEdit.Text;
            if (folderDialog.ShowDialog() == DialogResult.OK)
                folderEdit.Text = folderDialog.SelectedPath;
        }

        /// <summary>
        /// While a run is active the button reads Break and stays enabled so it can stop the run;
        /// when idle it reads Decrypt and its enabled state comes from the field checks.
        /// </summary>
        private void SetControlStates()
        {
            decryptButton.Text = (decryptThread != null) ? "Break" : "Decrypt";
            if (decryptThread != null)
                decryptButton.Enabled = true;
            else
                CheckDecryptEnabled();
        }

        /// <summary>
        /// Used only in restore mode; the check is case-insensitive, e.g. "Report.DOCX" gives
        /// ".docx" and passes, "notes.txt" fails.
        /// </summary>
        private bool RestorableExtension(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLower();
            switch (ext)
            {
                case ".doc":
                case ".xls":
                case ".ppt":
                case ".pdf":
                case ".sldprt":
                case ".docx":
                case ".xlsx":
                case ".pptx":
                    return true;

                default:
                    return false;
            };
        }

        private void ProcessFile(string fileName, int totalCount)
        {
            // Only every tenth file (totalCount 0, 10, 20, ...) is shown, replacing the previous
            // progress line, so the log shows a moving file name instead of one line per file.
            if (totalCount % 10 == 0)
            {
                if (fileAdded)
                    RemoveLastLogLine();

                AddLogLine(fileName);

                fileAdded = true;
            }

            try
            {
                List<int> ignoreIndexes = new List<int>();
                // Restore mode works on the opposite set: files not recognised as encrypted but
                // with a restorable extension go to AddFooterToBrokenFileAndDecrypt, and count
                // only when it returns true.
                if (restoreCheckBox.Checked)
                {
                    if (!encryptionExecutor.IsFileEncrypted(
                        fileName,
                        ref ignoreIndexes,
                        false))
                    {
                        if (RestorableExtension(fileName)
                            && encryptionExecutor.AddFooterToBrokenFileAndDecrypt(
                                fileName,
                                tenantId))
                           totalDecrypted++;
                    }
                }
                else
                {
                    // Normal mode decrypts only files the executor reports as encrypted; others
                    // are skipped without counting.
                    if (encryptionExecutor.IsFileEncrypted(
                        fileName,
                        ref ignoreIndexes,
                        false))
                    {
                        encryptionExecutor.DecryptFileInplace(
                            fileName,
                            tenantId,
                            false);
                            
                        totalDecrypted++;
                    }
                }
            }
            catch (Exception e)
            {
                AddLogLine("  ERROR: " + e.ToString());

                // The error line now follows the progress line, so the flag is cleared to keep the
                // next progress update from removing the error.
                fileAdded = false;
                totalError++;
            }
        }

        /// <summary>
        /// Recursive; folderName must end with a backslash because entry names and the "*" pattern
        /// are appended directly. The count is passed by ref so numbering continues across
        /// subfolders.
        /// </summary>
        private void ScanFolder(string folderName, ref int totalCount, 
            int level, Action<string, int> onProcessFile)
        {
            if (terminated)
                return;

            // The value FindFirstFileW returns on failure, e.g. for an unreadable folder, in which
            // case the folder is skipped without a log line.
            IntPtr InvalidHandleValue = new IntPtr(-1);
            EaseFilterApi.WIN32_FIND_DATAW findData;
            IntPtr findHandle = EaseFilterApi.FindFirstFileW(FileUtils.LongPath(folderName) + "*", out findData);

            try
            {
                if (findHandle != InvalidHandleValue)
                {
                    do
                    {
                        // Skips the "." and ".." entries, any reparse point (so junctions and
                        // symbolic links are not followed), and names starting with ntuser.dat.
                        if (findData.cFileName == "." ||
                            findData.cFileName == ".." ||
                            (findData.dwFileAttributes & FileAttributes.ReparsePoint)
                             != 0 || findData.cFileName.ToLower().StartsWith(
                                "ntuser.dat"))
                            continue;

                        string fullName = folderName + findData.cFileName;
                        bool isDirectory =
                            (findData.dwFileAttributes & FileAttributes.Directory)
                            != 0;
                        string fullNameLower = fullName.ToLower();

                        if (!isDirectory)
                        {
                            // The extension keeps its dot and uses the last one, e.g. "a.b.docx"
                            // gives ".docx"; a name without a dot gives an empty string.
                            int i = findData.cFileName.LastIndexOf('.');
                            string ext = (i >= 0) ? findData.cFileName.
                                Substring(i) : "";

                            if (settings.IsFileNeed(fullNameLower, ext))
                            {
                                // The index passed is the count before this file, so the first
                                // matched file gets 0 and is shown in the log.
                                onProcessFile(fullName, totalCount);
                                totalCount++;
                            }
                        }
                        else
                        {
                            // A trailing backslash is added so the check sees the folder in the
                            // same form as the recursive call uses.
                            if (!settings.IsDisabledFolder(fullNameLower + "\\"))
                            {
                                ScanFolder(fullName + "\\", ref totalCount,
                                    level + 1,
                                    onProcessFile);
                            }

                            // Checked after each subfolder so a Break stops the whole walk instead
                            // of carrying on through the current folder's remaining entries.
                            if (terminated)
                                return;
                        }

                    } while (EaseFilterApi.FindNextFile(findHandle,
                        out findData));
                }
            }
            finally
            {
                // Runs even when processing throws or the walk returns early, so the search handle
                // is always closed once opened.
                if (findHandle != InvalidHandleValue)
                    EaseFilterApi.FindClose(findHandle);
            }
        }

        /// <summary>
        /// Worker thread entry. In folder mode the comma list in the extensions box becomes
        /// lowercase dotted entries, e.g. "docx, xlsx, pptx" gives ".docx", ".xlsx", ".pptx", with
        /// empty entries from ",," dropped.
        /// </summary>
        private void DoDecryption()
        {
            if (radioButtonFolder.Checked)
            {
                string path = folderEdit.Text.Trim();

                // The lowercased drive root, e.g. "c:\" for "c:\temp\welravex", is the key used to
                // find the start folder in settings.RootFolders after Prepare.
                string root = Path.GetPathRoot(path).ToLower();

                settings = new EaseFilterSettings();

                //add folder 
                settings.FolderSettings.Add(
                    new EaseFilterFolderSetting(path, EaseFilterFolderType.EncryptionIncludeFolder));

                FolderRuleHelper.FillFolderSettingsForDecryptor(settings.FolderSettings);

                string[] exts = extensionsEdit.Text.Trim().Split(
                    new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string ext in exts)
                    settings.Extensions.Add("." + ext.Trim().ToLower());

                settings.Prepare(false);

                int totalCount = 0;

                fileAdded = false;

                // If the root has no entry after Prepare, nothing is scanned and the run ends with
                // zero counts.
                if (settings.RootFolders.ContainsKey(root))
                {
                    ScanFolder(
                        settings.RootFolders[root] + "\\",
                        ref totalCount,
                        0,
                        ProcessFile);
                }
            }
            else
            {
                // File mode passes 1, which is not a multiple of 10, so no progress line is logged
                // for the single file.
                ProcessFile(fileEdit.Text, 1);
            }

            // Drops the trailing progress line so the log ends with any errors and the summary.
            if (fileAdded)
                RemoveLastLogLine();

            // Cleared before DecryptionFinished so SetControlStates puts the button back to
            // "Decrypt" and enables it when the fields are filled in.
            decryptThread = null;
            DecryptionFinished();
        }

        /// <summary>
        /// Runs on the worker; log lines go through AddLogLine, while SetControlStates touches
        /// controls directly and is therefore invoked on the UI thread.
        /// </summary>
        private void DecryptionFinished() 
        {
            string terminatedText = (terminated) ?
                   "Decryption terminated" : "Decryption finished";

            AddLogLine(terminatedText);

            if (!terminated)
                AddLogLine(String.Format("Decrypted: {0}, Errors: {1}",
                    totalDecrypted, totalError));

            this.Invoke(new MethodInvoker(() =>
                {
                    SetControlStates();
                }));
        }

        /// <summary>
        /// A click while idle starts a run; a click while running only sets terminated. If
        /// preparation throws, the button is re-enabled, no thread starts and the exception
        /// propagates from the handler.
        /// </summary>
        private void decryptButton_Click(object sender, EventArgs e)
        {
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

                    // Runs on the UI thread, including any server calls, and must finish before
                    // the worker starts so tenantId and the kernel key are set.
                    PreparingConfiguration();
                }
                catch 
                {
                    decryptButton.Enabled = true;

                    throw;
                }

                decryptThread = new Thread(DoDecryption);
                decryptThread.Start();

                SetControlStates();
            }
            else
            {
                terminated = true;
            }
        }

        /// <summary>
        /// Token is preferred, AccessToken used when Token is empty; if both are empty it throws
        /// with a user-facing message. Must precede GetTenantInfo, which relies on the stored
        /// token.
        /// </summary>
        private void Authenticate(string tempKey)
        {
          
            var requestMessage = new AgentTokenByTempKeyRequest
            {
                TempKey = tempKey
            };
            var authResponse = serverExchange.SendJsonRequest<AgentTokenResponse>("api/Login/token/byTempKey", requestMessage);
         
            serverExchange.AuthToken = !string.IsNullOrEmpty(authResponse.Token) ? authResponse.Token : authResponse.AccessToken;
            
            if(string.IsNullOrEmpty(serverExchange.AuthToken))
            {
                throw new Exception("The temporary key provided is incorrect");
            }
        }

        /// <summary>
        /// Sent with no body; the response supplies the tenant ID, tenant name and encryption key.
        /// </summary>
        private TenantInfoResponseMessage GetTenantInfo()
        {
            return serverExchange.SendJsonRequest<TenantInfoResponseMessage>("api/WelsaTix/getData", null);
        }

        /// <summary>
        /// Tenant-ID mode: an empty box gives -1 and non-numeric text makes int.Parse throw.
        /// Temporary-key mode: tenant ID and key come from the server. Any failure is logged and
        /// rethrown to decryptButton_Click.
        /// </summary>
        private void PreparingConfiguration()
        {
            try
            {
                tenantId = -1;
                string pwd = "";

                if (radioButtonTenantId.Checked)
                {
                    tenantId = !String.IsNullOrEmpty(tenantIdEdit.Text.Trim()) ?
                                  int.Parse(tenantIdEdit.Text.Trim()) : -1;

                    pwd = passwordEdit.Text;
                }
                else
                {
                    AddLogLine("Connecting to server...");
                    Authenticate(installKeyEdit.Text.Trim());
                    AddLogLine("Retrieving encryption key...");
                    var customerEntity = GetTenantInfo();
                    tenantId = customerEntity.TenantId;
                    AddLogLine($"Success. Got key for '{customerEntity.TenantName}'");
                    pwd = customerEntity.EncryptionKey;
                }

                encryptionKernel.Prepare(pwd);
                
            }
            catch (Exception ex)
            {
                AddLogLine("  ERROR: " + ex.ToString());

                throw;
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Registered before anything else on load, so later JSON use can resolve the assembly.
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
            // Writes "<name>.copy" beside the file, overwriting any existing copy.
            File.Copy(fileName, fileName + ".copy", true);
        }

        private void DeleteFileCopy(string fileName)
        {
            if (File.Exists(fileName + ".copy"))
                File.Delete(fileName + ".copy");
        }

        /// <summary>
        /// Compares the first etalon.Length bytes with etalon; a file shorter than that returns
        /// true, e.g. a 2-byte file against a 4-byte pattern. FileShare.ReadWrite lets it read
        /// files other processes hold open for writing.
        /// </summary>
        private bool CheckFileFirstBytes(string fileName, byte[] etalon)
        {
            using (FileStream fs =
                new FileStream(fileName, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] x = new byte[etalon.Length];
                int bLen = fs.Read(x, 0, x.Length);

                if (bLen == etalon.Length)
                {
                    return byteArrayComparer.Equals(x, etalon);
                }
            }

            return true;
        }

        /// <summary>
        /// Wired only to the tenant ID button; since both buttons share a group, switching either
        /// one toggles it, so this runs on every switch.
        /// </summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            installKeyEdit.Enabled = radioButtonInstallKey.Checked;
            tenantIdEdit.Enabled = radioButtonTenantId.Checked;
            passwordEdit.Enabled = radioButtonTenantId.Checked;
            
            CheckDecryptEnabled();
        }

        /// <summary>
        /// Whitespace-only folder text counts as empty; tenant mode needs both tenant ID and
        /// password filled in.
        /// </summary>
        private void CheckDecryptEnabled()
        {
            // Whitespace-only folder text counts as empty; other fields only need to be non-empty.
            bool locationReady = radioButtonFolder.Checked ?
                folderEdit.Text.Trim().Length != 0 : fileEdit.Text.Length != 0;

            if (radioButtonInstallKey.Checked)
            {
                decryptButton.Enabled =
                    (installKeyEdit.Text.Length != 0) && locationReady;
            }
            else
            {
                decryptButton.Enabled =
                    (tenantIdEdit.Text.Length != 0) &&
                    (passwordEdit.Text.Length != 0) && locationReady;
            }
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

        /// <summary>
        /// Wired only to the folder button; the shared group makes it fire on every switch between
        /// folder and file.
        /// </summary>
        private void radioButtonFolder_CheckedChanged(object sender, EventArgs e)
        {
            folderEdit.Enabled = radioButtonFolder.Checked;
            browseButton.Enabled = radioButtonFolder.Checked;

            fileEdit.Enabled = radioButtonFile.Checked;
            browseFile.Enabled = radioButtonFile.Checked;

            CheckDecryptEnabled();
        }
    }
}

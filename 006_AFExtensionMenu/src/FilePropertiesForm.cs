/*
 * A Windows Forms window that shows one file's scan, risk assessment and encryption state as
 * reported by the model. ShowForm stores the file name, LoadData pulls a fresh AgentDataFileInfo
 * snapshot and fills the text boxes and the classifier grid, and SetControlState then sets panel
 * heights, visibility and button enablement from that same snapshot. Refresh and Rescan repeat the
 * LoadData then SetControlState sequence, and Rescan first asks the model to rescan. The helpers
 * all read fileInfo, so they may only run after LoadData has set it. The advanced checkbox resizes
 * the form and re-runs SetControlState to show or hide the encryption error row.
 */
using TaldaLin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AFExtensionMenu
{
    public partial class FilePropertiesForm : Form
    {
        /// <summary>
        /// Source of file snapshots and rescans, supplied by the constructor and kept for the
        /// form's lifetime.
        /// </summary>
        private ExtensionModel model;
        /// <summary>
        /// Path given to ShowForm; reused for every reload, for rescans and as the detector's
        /// command-line argument.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Null until the first LoadData; every status helper dereferences it without a check.
        /// </summary>
        private AgentDataFileInfo fileInfo;

        /// <summary>
        /// TuneControls must follow InitializeComponent, because the text boxes exist only after
        /// it. The designer gives the bottom panel 89 pixels; setting 54 here (89 - 35) starts the
        /// form with the advanced error row collapsed, matching the 35-pixel step in
        /// advancedCheckBox_Click.
        /// </summary>
        public FilePropertiesForm(ExtensionModel model)
        {
            this.model = model;
            fileInfo = null;
            fileName = "";
            InitializeComponent();
            this.Icon = Properties.Resources.MenuIcon;
            TuneControls();
            this.Height = 576;
            bottomPanel.Height = 54;
        }

        /// <summary>
        /// A read-only text box still lets the user select and copy its text, which a Label does
        /// not. Clearing TabStop keeps these boxes out of keyboard tab order.
        /// </summary>
        private void TextboxToLabel(TextBox textBox)
        {
            // Make textbox background == form background
            // Prevent user interaction
            textBox.ReadOnly = true;
            textBox.BorderStyle = BorderStyle.None;
            textBox.BackColor = this.BackColor;
            textBox.TabStop = false;
        }

        /// <summary>
        /// The form's BackColor is read at this moment, so these boxes keep that colour even if the
        /// form colour changes later.
        /// </summary>
        private void TuneControls()
        {
            // Reverse color of textbox with the label
            TextboxToLabel(fileNameTextBox);
            TextboxToLabel(registrationStateTextBox);
            TextboxToLabel(serverIdTextBox);
            TextboxToLabel(contentErrorTextBox);
            TextboxToLabel(totalRiskTextBox);
            TextboxToLabel(totalSensetiveRiskTextBox);
            TextboxToLabel(contentStateTextBox);
            TextboxToLabel(actualEncryptionStatusTextBox);
            TextboxToLabel(expectedEncryptionStatusTextBox);
            TextboxToLabel(explainEncryptionTextBox);
            TextboxToLabel(encryptionErrorTextBox);
        }

        // Control states depend on data loaded
        // Need to reapply after every data reloading
        private void SetControlState()
        {
            // Set heights depend on error visibility
            bool contentError = (fileInfo.BlackListDate.HasValue || fileInfo.ParseResult != AgentDataContentParseResult.OK) && !fileInfo.InContentSearchQueue;
            contentTopPanel.Height = contentError ? 110 : 70;
            contentErrorTextBox.Visible = contentError;

            // Disable runner button for non-text files
            runDetectorButton.Enabled = fileInfo.IsText;

            // Enable re-scan button only if file exists
            rescanButton.Enabled = fileInfo.Found;

            // Show advanced encryption details
            bool showErrors = advancedCheckBox.Checked;
            // Only visibility is toggled here; the matching height change is made in
            // advancedCheckBox_Click.
            encryptionErrorLabel.Visible = showErrors;
            encryptionErrorTextBox.Visible = showErrors;
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a found file with no AmazonId
        /// reports "Scanned: pending server sync" even if it is also in the upload queue.
        /// </summary>
        private string GetRegistrationStatus()
        {
            if (!fileInfo.Found)
                return "Pending scan";
            if (string.IsNullOrEmpty(fileInfo.AmazonId))
                return "Scanned: pending server sync";
            if (fileInfo.InUploadQueue)
                return "Modified: pending server sync";
            return "Synced to server";
        }

        // Parse result description
        private string GetParseResultText()
        {
            // EncryptedDiffAgent is shown as "InternalEncrypted". OK and any value not listed fall
            // to "Unknown", but GetContentErrorText calls this only when the result is not OK.
            switch (fileInfo.ParseResult)
            {
                case AgentDataContentParseResult.EncryptedDiffCustomer:
                    return "EncryptedDiffCustomer";

                case AgentDataContentParseResult.ParsingError:
                    return "ParsingError";

                case AgentDataContentParseResult.CantOpenFile:
                    return "CantOpenFile";

                case AgentDataContentParseResult.Canceled:
                    return "Canceled";

                case AgentDataContentParseResult.Locked:
                    return "Locked";

                case AgentDataContentParseResult.Unprocessed:
                    return "Unprocessed";

                case AgentDataContentParseResult.EncryptedDiffAgent:
                    return "InternalEncrypted";

                default:
                    return "Unknown";
            }
        }

        private string GetContentErrorText()
        {
            // The blacklist date takes priority over any parse failure, and it is formatted with
            // the current culture's month names.
            if (fileInfo.BlackListDate != null)
            {
                // File succeded parse black-list condition earlier 
                return string.Format("File is in black list since {0}", fileInfo.BlackListDate.Value.ToString("dd MMM yyyy"));
            }
            else if (fileInfo.ParseResult != AgentDataContentParseResult.OK)
            {
                // A null BrokenDescription still produces the separator, e.g. "Locked. " with
                // nothing after it.
                return string.Format("{0}. {1}", GetParseResultText(), (fileInfo.BrokenDescription ?? ""));
            }
            // Empty when the file is neither blacklisted nor failed; SetControlState then hides
            // the box.
            return "";
        }

        /// <summary>
        /// The search queue is checked before the upload queue, so a file in both reports "Pending
        /// assessment".
        /// </summary>
        private string GetContentStatus()
        {
            if (fileInfo.InContentSearchQueue)
                return "Pending assessment";
            if (fileInfo.InContentUploadQueue)
                return "Assessed: pending server sync";
            return "Synced to server";
        }

        private string GetActualEncryptionStatus()
        {
            // This reflects the agent's recorded state, independent of the expected state computed
            // by IsEncryptionNeed.
            string text = fileInfo.RealIsEncrypted ? "Encrypted" : "Not Encrypted";

            if (fileInfo.InEncryptionQueue)
                text += ": pending agent verification";

            return text;
        }

        // Determine encryption need by classifiers and encryption policies
        // Wait 6 hours if requested
        private bool IsEncryptionNeed(out bool disabled, out TimeSpan decryptForDelay, out AgentDataContentEntry foundEntry, out bool delayPassed)
        {
            // Returns true only if encryption is enabled, no decryption delay is running, and a
            // matching classifier's delay has passed. The out values exist so
            // FillEncryptionExplanation can say which branch decided.
            foundEntry = null;
            delayPassed = false;

            // Encryption disabled
            disabled = true;

            // Remaining time of decryption delay
            decryptForDelay = TimeSpan.Zero;

            DateTime now = DateTime.Now;

            if (!fileInfo.EncryptionDisabled)
            {
                // Encryption enabled
                disabled = false;

                // The delay is stored in ticks. A nonzero value means a temporary decryption
                // window is active, and the method returns false with disabled false and the
                // remaining time set.
                decryptForDelay = TimeSpan.FromTicks(fileInfo.DecryptForDelay);
                if (decryptForDelay == TimeSpan.Zero)
                {
                    // Search entries with explicit encrypt override
                    foreach (var entry in fileInfo.ContentEntries.Where(e => e.OverrideOther))
                    {
                        foundEntry = entry;
                        // Override entries are checked first. For example, if the file was last
                        // modified 10 days ago and an encrypting override entry has DelayDays 7,
                        // then 10 > 7 and the result is true. If no override passes, foundEntry
                        // stays on the last override seen, and the non-override search below is
                        // then skipped.
                        if (entry.IsEncrypted && now - fileInfo.LastModified > new TimeSpan(entry.DelayDays, 0, 0, 0))
                        {
                            delayPassed = true;
                            return true;
                        }
                    }

                    // File has entry with explicit encrypt override. Accept solution without search any other classifiers.
                    if (foundEntry != null)
                        return false;

                    // Search entries classifiers
                    // Couple entries with encrypt override can't not exist simultaneously but let's search correctly as Agent did
                    foreach (var entry in fileInfo.ContentEntries.Where(e => e.IsEncrypted && !e.OverrideOther))
                    {
                        // This path is reached only when no override entry exists. The first
                        // encrypting classifier whose delay has passed decides; otherwise
                        // foundEntry keeps the last one examined, so the explanation can report a
                        // delay not yet passed.
                        foundEntry = entry;
                        if (now - fileInfo.LastModified > new TimeSpan(entry.DelayDays, 0, 0, 0))
                        {
                            delayPassed = true;
                            return true;
                        }
                    }

                    // No encrypting classifier has a passed delay; foundEntry is null only when
                    // none matched at all.
                    return false;
                }
            }

            // Reached when encryption is disabled or a decryption delay is running.
            return false;
        }

        private void FillEncryptionExplanation()
        {
            if (fileInfo.Found)
            {
                // The out values are used only to choose the explanation lines, so their meanings
                // must stay in step with IsEncryptionNeed.
                bool expected = IsEncryptionNeed(out bool disabled, out TimeSpan decryptForDelay, out AgentDataContentEntry foundEntry, out bool delayPassed);
                expectedEncryptionStatusTextBox.Text = expected ? "File should be encrypted" : "File should not be encrypted";

                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.AppendLine("What determines this file’s expected encryption status?");
                if (!disabled)
                {
                    if (decryptForDelay == TimeSpan.Zero)
                    {
                        if (foundEntry != null)
                        {
                            // The entry can be an override with encryption off, which is why both
                            // "enabled" and "disabled" are possible.
                            builder.AppendLine(string.Format("- The file is flagged by {0}, which has encryption {1}", foundEntry.Caption, foundEntry.IsEncrypted ? "enabled" : "disabled"));
                            if (foundEntry.OverrideOther)
                                builder.AppendLine(string.Format("- {0} overrides other classifiers", foundEntry.Caption));
                            // Days are truncated, so a file modified 9.8 days ago reads as 9 days,
                            // even when a 9-day delay has already passed.
                            if (foundEntry.IsEncrypted)
                                builder.AppendLine(string.Format("- The encryption delay has {0} (file last modified {1} days ago, encryption delay set to {2})", delayPassed ? "passed" : "not passed", Math.Truncate((DateTime.Now - fileInfo.LastModified).TotalDays), foundEntry.DelayDays));
                        }
                        else
                        {
                            builder.AppendLine("The file is not flagged by any classifier with encryption");
                        }
                    }
                    else
                    {
                        // The remaining time is shown as hours and minutes, e.g. 5 h 30 min as
                        // "05:30".
                        builder.AppendLine(string.Format("6-hour decryption enabled. Remaining: {0}", decryptForDelay.ToString("hh\\:mm")));
                    }
                }
                else
                {
                    builder.AppendLine("Encryption is disabled for this device");
                }

                explainEncryptionTextBox.Text = builder.ToString();
            }
            else
            {
                // Files the agent has not found get no expectation and no explanation.
                expectedEncryptionStatusTextBox.Text = "File is not manageable";
                explainEncryptionTextBox.Text = "";
            }
        }

        private void LoadData()
        {
            // Each call replaces fileInfo with a fresh snapshot from the model, so all fields
            // below describe the same state.
            fileInfo = model.GetFileInfo(fileName);
            fileNameTextBox.Text = fileInfo.FileName;
            registrationStateTextBox.Text = GetRegistrationStatus();
            // A missing server ID shows as blank rather than throwing on assignment.
            serverIdTextBox.Text = fileInfo.AmazonId ?? "";
            contentErrorTextBox.Text = GetContentErrorText();

            // Fill content entries
            decimal totalRisk = 0;
            decimal totalSensetiveRisk = 0;
            // Clearing first keeps Refresh and Rescan from appending duplicate rows.
            entriesGridView.Rows.Clear();
            // Sorting on the lower-cased caption gives a case-insensitive order.
            foreach (var entry in fileInfo.ContentEntries.OrderBy(e => e.Caption.ToLower()))
            {
                // Each entry's CountUniqueEntries flag decides whether unique or total matches are
                // priced.
                int count = entry.CountUniqueEntries ? entry.UniqueEntryCount : entry.EntryCount;
                // For example, 4 matches at CostUSD 2.5 give a risk of 10. Rows show rounded
                // values, but the totals add the unrounded ones, so two rows of 0.4 each show 0
                // while the total shows $1.
                decimal entryRisk = count * entry.CostUSD;
                entriesGridView.Rows.Add(entry.Caption, entry.IsSensetive, count, Math.Round(entryRisk));
                totalRisk += entryRisk;
                // The sensitive total uses the same count times cost product, limited to entries
                // marked sensitive.
                if (entry.IsSensetive)
                    totalSensetiveRisk += count * entry.CostUSD;
            }

            // Fill content totals
            totalRiskTextBox.Text = string.Format("${0}", Math.Round(totalRisk));
            totalSensetiveRiskTextBox.Text = string.Format("${0}", Math.Round(totalSensetiveRisk));
            contentStateTextBox.Text = GetContentStatus();

            // Encryption data
            actualEncryptionStatusTextBox.Text = GetActualEncryptionStatus();
            // When the error key is NoError, the fixed text is shown instead of
            // EncryptionErrorMessage.
            encryptionErrorTextBox.Text = fileInfo.EncryptionErrorKey == AgentDataEncryptionErrorKey.NoError ? "No Error" : fileInfo.EncryptionErrorMessage;
            // Runs last because it calls IsEncryptionNeed against the snapshot just loaded.
            FillEncryptionExplanation();
        }

        public void ShowForm(string fileName)
        {
            // fileName must be set before LoadData, which queries the model with it.
            this.fileName = fileName;
            LoadData();
            SetControlState();

            // Shown modeless, so the caller continues while the window stays open.
            Show();
        }

        private void refreshButton_Click(object sender, EventArgs e)
        {
            // Only re-reads the model; nothing is asked to change.
            LoadData();
            SetControlState();
        }

        private void rescanButton_Click(object sender, EventArgs e)
        {
            // The reload shows whatever the model reports once RescanFile returns.
            model.RescanFile(fileName);
            LoadData();
            SetControlState();
        }

        private void runDetectorButton_Click(object sender, EventArgs e)
        {
            // Prepare start info
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = true;
            // With UseShellExecute set, the shell resolves the detector name. The Process object
            // is disposed at once, but disposing it does not stop the launched program.
            startInfo.FileName = fileInfo.ContentDetectorName;
            // The quotes keep a path containing spaces as a single argument.
            startInfo.Arguments = "\"" + fileName + "\"";
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            startInfo.RedirectStandardOutput = false;

            // Start the process with the info we specified.
            using (var exeProcess = System.Diagnostics.Process.Start(startInfo))
            {
            }
        }

        private void advancedCheckBox_Click(object sender, EventArgs e)
        {
            // Speed up resizing
            this.SuspendLayout();
            // CheckBox toggles Checked before raising Click, so the new state is read here.
            // Checking adds 35 pixels, e.g. 576 to 611 and the bottom panel from 54 to 89, the
            // designer's full height.
            try
            {
                // Try to prevent incorrect layout after show controls
                int delta = (advancedCheckBox.Checked ? 1 : -1) * (35);// Height of error control with label
                this.Height += delta;
                bottomPanel.Height += delta;
            }
            finally
            {
                // In finally so layout resumes even if a resize throws.
                this.ResumeLayout();
            }

            // Update control visibility
            SetControlState();
        }
    }

    partial class FilePropertiesForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is created only when the designer adds container-owned components, hence
            // the null check.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.bottomPanel = new System.Windows.Forms.Panel();
            this.encryptionErrorTextBox = new System.Windows.Forms.TextBox();
            this.encryptionErrorLabel = new System.Windows.Forms.Label();
            this.advancedCheckBox = new System.Windows.Forms.CheckBox();
            this.runDetectorButton = new System.Windows.Forms.Button();
            this.rescanButton = new System.Windows.Forms.Button();
            this.refreshButton = new System.Windows.Forms.Button();
            this.centerPanel = new System.Windows.Forms.Panel();
            this.contentGroupBox = new System.Windows.Forms.GroupBox();
            this.contentEnriesPanel = new System.Windows.Forms.Panel();
            this.entriesGridView = new System.Windows.Forms.DataGridView();
            this.captionColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.sensetiveColumn = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.entryCountColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.riskColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.contentTopPanel = new System.Windows.Forms.Panel();
            this.contentErrorTextBox = new System.Windows.Forms.TextBox();
            this.contentStateTextBox = new System.Windows.Forms.TextBox();
            this.contentStateLabel = new System.Windows.Forms.Label();
            this.totalSensetiveRiskTextBox = new System.Windows.Forms.TextBox();
            this.totalSensetiveRiskLabel = new System.Windows.Forms.Label();
            this.totalRiskTextBox = new System.Windows.Forms.TextBox();
            this.totalRiskLabel = new System.Windows.Forms.Label();
            this.encryptionGroupBox = new System.Windows.Forms.GroupBox();
            this.expectedEncryptionStatusTextBox = new System.Windows.Forms.TextBox();
            this.expectedEncryptionStatusLabel = new System.Windows.Forms.Label();
            this.explainEncryptionTextBox = new System.Windows.Forms.TextBox();
            this.actualEncryptionStatusTextBox = new System.Windows.Forms.TextBox();
            this.actualEncryptionStatusLabel = new System.Windows.Forms.Label();
            this.discoveryGroupBox = new System.Windows.Forms.GroupBox();
            this.serverIdTextBox = new System.Windows.Forms.TextBox();
            this.serverIdLabel = new System.Windows.Forms.Label();
            this.registrationStateTextBox = new System.Windows.Forms.TextBox();
            this.registrationStateLabel = new System.Windows.Forms.Label();
            this.fileNameTextBox = new System.Windows.Forms.TextBox();
            this.fileNameLabel = new System.Windows.Forms.Label();
            this.bottomPanel.SuspendLayout();
            this.centerPanel.SuspendLayout();
            this.contentGroupBox.SuspendLayout();
            this.contentEnriesPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.entriesGridView)).BeginInit();
            this.contentTopPanel.SuspendLayout();
            this.encryptionGroupBox.SuspendLayout();
            this.discoveryGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // bottomPanel
            // 
            this.bottomPanel.Controls.Add(this.encryptionErrorTextBox);
            this.bottomPanel.Controls.Add(this.encryptionErrorLabel);
            this.bottomPanel.Controls.Add(this.advancedCheckBox);
            this.bottomPanel.Controls.Add(this.runDetectorButton);
            this.bottomPanel.Controls.Add(this.rescanButton);
            this.bottomPanel.Controls.Add(this.refreshButton);
            this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bottomPanel.Location = new System.Drawing.Point(0, 475);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new System.Drawing.Size(513, 89);
            this.bottomPanel.TabIndex = 2;
            // 
            // encryptionErrorTextBox
            // 
            this.encryptionErrorTextBox.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.encryptionErrorTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.encryptionErrorTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.encryptionErrorTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.encryptionErrorTextBox.Location = new System.Drawing.Point(129, 61);
            this.encryptionErrorTextBox.Name = "encryptionErrorTextBox";
            this.encryptionErrorTextBox.Size = new System.Drawing.Size(368, 13);
            this.encryptionErrorTextBox.TabIndex = 9;
            // 
            // encryptionErrorLabel
            // 
            this.encryptionErrorLabel.AutoSize = true;
            this.encryptionErrorLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.encryptionErrorLabel.Location = new System.Drawing.Point(13, 60);
            this.encryptionErrorLabel.Name = "encryptionErrorLabel";
            this.encryptionErrorLabel.Size = new System.Drawing.Size(82, 13);
            this.encryptionErrorLabel.TabIndex = 8;
            this.encryptionErrorLabel.Text = "Encryption Error";
            // 
            // advancedCheckBox
            // 
            this.advancedCheckBox.AutoSize = true;
            this.advancedCheckBox.Location = new System.Drawing.Point(360, 19);
            this.advancedCheckBox.Name = "advancedCheckBox";
            this.advancedCheckBox.Size = new System.Drawing.Size(105, 17);
            this.advancedCheckBox.TabIndex = 3;
            this.advancedCheckBox.Text = "Show Advanced";
            this.advancedCheckBox.UseVisualStyleBackColor = true;
            this.advancedCheckBox.Click += new System.EventHandler(this.advancedCheckBox_Click);
            // 
            // runDetectorButton
            // 
            this.runDetectorButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.runDetectorButton.Location = new System.Drawing.Point(178, 14);
            this.runDetectorButton.Name = "runDetectorButton";
            this.runDetectorButton.Size = new System.Drawing.Size(167, 28);
            this.runDetectorButton.TabIndex = 2;
            this.runDetectorButton.Text = "Run AFContentDetector";
            this.runDetectorButton.UseVisualStyleBackColor = true;
            this.runDetectorButton.Click += new System.EventHandler(this.runDetectorButton_Click);
            // 
            // rescanButton
            // 
            this.rescanButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rescanButton.Location = new System.Drawing.Point(97, 14);
            this.rescanButton.Name = "rescanButton";
            this.rescanButton.Size = new System.Drawing.Size(75, 28);
            this.rescanButton.TabIndex = 1;
            this.rescanButton.Text = "Rescan";
            this.rescanButton.UseVisualStyleBackColor = true;
            this.rescanButton.Click += new System.EventHandler(this.rescanButton_Click);
            // 
            // refreshButton
            // 
            this.refreshButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.refreshButton.Location = new System.Drawing.Point(16, 13);
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.Size = new System.Drawing.Size(75, 28);
            this.refreshButton.TabIndex = 0;
            this.refreshButton.Text = "Refresh";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
            // 
            // centerPanel
            // 
            this.centerPanel.Controls.Add(this.contentGroupBox);
            this.centerPanel.Controls.Add(this.encryptionGroupBox);
            this.centerPanel.Controls.Add(this.discoveryGroupBox);
            this.centerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.centerPanel.Location = new System.Drawing.Point(0, 0);
            this.centerPanel.Name = "centerPanel";
            this.centerPanel.Size = new System.Drawing.Size(513, 475);
            this.centerPanel.TabIndex = 3;
            // 
            // contentGroupBox
            // 
            this.contentGroupBox.Controls.Add(this.contentEnriesPanel);
            this.contentGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contentGroupBox.Location = new System.Drawing.Point(0, 109);
            this.contentGroupBox.Name = "contentGroupBox";
            this.contentGroupBox.Size = new System.Drawing.Size(513, 214);
            this.contentGroupBox.TabIndex = 4;
            this.contentGroupBox.TabStop = false;
            this.contentGroupBox.Text = "Risk Assessment";
            // 
            // contentEnriesPanel
            // 
            this.contentEnriesPanel.Controls.Add(this.entriesGridView);
            this.contentEnriesPanel.Controls.Add(this.contentTopPanel);
            this.contentEnriesPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentEnriesPanel.Location = new System.Drawing.Point(3, 16);
            this.contentEnriesPanel.Name = "contentEnriesPanel";
            this.contentEnriesPanel.Size = new System.Drawing.Size(507, 195);
            this.contentEnriesPanel.TabIndex = 1;
            // 
            // entriesGridView
            // 
            this.entriesGridView.AllowUserToAddRows = false;
            this.entriesGridView.AllowUserToDeleteRows = false;
            this.entriesGridView.AllowUserToResizeRows = false;
            this.entriesGridView.BackgroundColor = System.Drawing.SystemColors.ButtonFace;
            this.entriesGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.entriesGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.captionColumn,
            this.sensetiveColumn,
            this.entryCountColumn,
            this.riskColumn});
            this.entriesGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.entriesGridView.EnableHeadersVisualStyles = false;
            this.entriesGridView.Location = new System.Drawing.Point(0, 100);
            this.entriesGridView.Name = "entriesGridView";
            this.entriesGridView.ReadOnly = true;
            this.entriesGridView.RowHeadersVisible = false;
            this.entriesGridView.RowHeadersWidth = 51;
            this.entriesGridView.Size = new System.Drawing.Size(507, 95);
            this.entriesGridView.TabIndex = 1;
            // 
            // captionColumn
            // 
            this.captionColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.captionColumn.FillWeight = 60F;
            this.captionColumn.HeaderText = "Classifier";
            this.captionColumn.MinimumWidth = 6;
            this.captionColumn.Name = "captionColumn";
            this.captionColumn.ReadOnly = true;
            this.captionColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // sensetiveColumn
            // 
            this.sensetiveColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.sensetiveColumn.FillWeight = 5F;
            this.sensetiveColumn.HeaderText = "S";
            this.sensetiveColumn.MinimumWidth = 6;
            this.sensetiveColumn.Name = "sensetiveColumn";
            this.sensetiveColumn.ReadOnly = true;
            this.sensetiveColumn.ToolTipText = "Sensitive";
            // 
            // entryCountColumn
            // 
            this.entryCountColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.entryCountColumn.DefaultCellStyle = dataGridViewCellStyle1;
            this.entryCountColumn.FillWeight = 15F;
            this.entryCountColumn.HeaderText = "Count";
            this.entryCountColumn.MinimumWidth = 6;
            this.entryCountColumn.Name = "entryCountColumn";
            this.entryCountColumn.ReadOnly = true;
            this.entryCountColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.entryCountColumn.ToolTipText = "Entries Count";
            // 
            // riskColumn
            // 
            this.riskColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.riskColumn.DefaultCellStyle = dataGridViewCellStyle2;
            this.riskColumn.FillWeight = 20F;
            this.riskColumn.HeaderText = "Risk, $";
            this.riskColumn.MinimumWidth = 6;
            this.riskColumn.Name = "riskColumn";
            this.riskColumn.ReadOnly = true;
            this.riskColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // contentTopPanel
            // 
            this.contentTopPanel.Controls.Add(this.contentErrorTextBox);
            this.contentTopPanel.Controls.Add(this.contentStateTextBox);
            this.contentTopPanel.Controls.Add(this.contentStateLabel);
            this.contentTopPanel.Controls.Add(this.totalSensetiveRiskTextBox);
            this.contentTopPanel.Controls.Add(this.totalSensetiveRiskLabel);
            this.contentTopPanel.Controls.Add(this.totalRiskTextBox);
            this.contentTopPanel.Controls.Add(this.totalRiskLabel);
            this.contentTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.contentTopPanel.Location = new System.Drawing.Point(0, 0);
            this.contentTopPanel.Name = "contentTopPanel";
            this.contentTopPanel.Size = new System.Drawing.Size(507, 100);
            this.contentTopPanel.TabIndex = 0;
            // 
            // contentErrorTextBox
            // 
            this.contentErrorTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.contentErrorTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.contentErrorTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contentErrorTextBox.ForeColor = System.Drawing.Color.Red;
            this.contentErrorTextBox.Location = new System.Drawing.Point(12, 57);
            this.contentErrorTextBox.Multiline = true;
            this.contentErrorTextBox.Name = "contentErrorTextBox";
            this.contentErrorTextBox.Size = new System.Drawing.Size(482, 31);
            this.contentErrorTextBox.TabIndex = 8;
            // 
            // contentStateTextBox
            // 
            this.contentStateTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.contentStateTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.contentStateTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contentStateTextBox.Location = new System.Drawing.Point(105, 32);
            this.contentStateTextBox.Name = "contentStateTextBox";
            this.contentStateTextBox.Size = new System.Drawing.Size(392, 13);
            this.contentStateTextBox.TabIndex = 7;
            // 
            // contentStateLabel
            // 
            this.contentStateLabel.AutoSize = true;
            this.contentStateLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.contentStateLabel.Location = new System.Drawing.Point(10, 31);
            this.contentStateLabel.Name = "contentStateLabel";
            this.contentStateLabel.Size = new System.Drawing.Size(37, 13);
            this.contentStateLabel.TabIndex = 6;
            this.contentStateLabel.Text = "Status";
            // 
            // totalSensetiveRiskTextBox
            // 
            this.totalSensetiveRiskTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.totalSensetiveRiskTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.totalSensetiveRiskTextBox.Location = new System.Drawing.Point(372, 7);
            this.totalSensetiveRiskTextBox.Name = "totalSensetiveRiskTextBox";
            this.totalSensetiveRiskTextBox.Size = new System.Drawing.Size(81, 13);
            this.totalSensetiveRiskTextBox.TabIndex = 5;
            // 
            // totalSensetiveRiskLabel
            // 
            this.totalSensetiveRiskLabel.AutoSize = true;
            this.totalSensetiveRiskLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.totalSensetiveRiskLabel.Location = new System.Drawing.Point(205, 6);
            this.totalSensetiveRiskLabel.Name = "totalSensetiveRiskLabel";
            this.totalSensetiveRiskLabel.Size = new System.Drawing.Size(101, 13);
            this.totalSensetiveRiskLabel.TabIndex = 4;
            this.totalSensetiveRiskLabel.Text = "Total Sensitive Risk";
            // 
            // totalRiskTextBox
            // 
            this.totalRiskTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.totalRiskTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.totalRiskTextBox.Location = new System.Drawing.Point(104, 7);
            this.totalRiskTextBox.Name = "totalRiskTextBox";
            this.totalRiskTextBox.Size = new System.Drawing.Size(81, 13);
            this.totalRiskTextBox.TabIndex = 3;
            // 
            // totalRiskLabel
            // 
            this.totalRiskLabel.AutoSize = true;
            this.totalRiskLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.totalRiskLabel.Location = new System.Drawing.Point(9, 6);
            this.totalRiskLabel.Name = "totalRiskLabel";
            this.totalRiskLabel.Size = new System.Drawing.Size(55, 13);
            this.totalRiskLabel.TabIndex = 2;
            this.totalRiskLabel.Text = "Total Risk";
            // 
            // encryptionGroupBox
            // 
            this.encryptionGroupBox.Controls.Add(this.expectedEncryptionStatusTextBox);
            this.encryptionGroupBox.Controls.Add(this.expectedEncryptionStatusLabel);
            this.encryptionGroupBox.Controls.Add(this.explainEncryptionTextBox);
            this.encryptionGroupBox.Controls.Add(this.actualEncryptionStatusTextBox);
            this.encryptionGroupBox.Controls.Add(this.actualEncryptionStatusLabel);
            this.encryptionGroupBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.encryptionGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.encryptionGroupBox.Location = new System.Drawing.Point(0, 323);
            this.encryptionGroupBox.Name = "encryptionGroupBox";
            this.encryptionGroupBox.Size = new System.Drawing.Size(513, 152);
            this.encryptionGroupBox.TabIndex = 3;
            this.encryptionGroupBox.TabStop = false;
            this.encryptionGroupBox.Text = "Encryption";
            // 
            // expectedEncryptionStatusTextBox
            // 
            this.expectedEncryptionStatusTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.expectedEncryptionStatusTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.expectedEncryptionStatusTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.expectedEncryptionStatusTextBox.Location = new System.Drawing.Point(129, 51);
            this.expectedEncryptionStatusTextBox.Name = "expectedEncryptionStatusTextBox";
            this.expectedEncryptionStatusTextBox.Size = new System.Drawing.Size(368, 13);
            this.expectedEncryptionStatusTextBox.TabIndex = 11;
            // 
            // expectedEncryptionStatusLabel
            // 
            this.expectedEncryptionStatusLabel.AutoSize = true;
            this.expectedEncryptionStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.expectedEncryptionStatusLabel.Location = new System.Drawing.Point(13, 50);
            this.expectedEncryptionStatusLabel.Name = "expectedEncryptionStatusLabel";
            this.expectedEncryptionStatusLabel.Size = new System.Drawing.Size(85, 13);
            this.expectedEncryptionStatusLabel.TabIndex = 10;
            this.expectedEncryptionStatusLabel.Text = "Expected Status";
            // 
            // explainEncryptionTextBox
            // 
            this.explainEncryptionTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.explainEncryptionTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.explainEncryptionTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.explainEncryptionTextBox.ForeColor = System.Drawing.SystemColors.WindowText;
            this.explainEncryptionTextBox.Location = new System.Drawing.Point(16, 76);
            this.explainEncryptionTextBox.Multiline = true;
            this.explainEncryptionTextBox.Name = "explainEncryptionTextBox";
            this.explainEncryptionTextBox.Size = new System.Drawing.Size(482, 64);
            this.explainEncryptionTextBox.TabIndex = 9;
            // 
            // actualEncryptionStatusTextBox
            // 
            this.actualEncryptionStatusTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.actualEncryptionStatusTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.actualEncryptionStatusTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.actualEncryptionStatusTextBox.Location = new System.Drawing.Point(129, 26);
            this.actualEncryptionStatusTextBox.Name = "actualEncryptionStatusTextBox";
            this.actualEncryptionStatusTextBox.Size = new System.Drawing.Size(368, 13);
            this.actualEncryptionStatusTextBox.TabIndex = 5;
            // 
            // actualEncryptionStatusLabel
            // 
            this.actualEncryptionStatusLabel.AutoSize = true;
            this.actualEncryptionStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.actualEncryptionStatusLabel.Location = new System.Drawing.Point(13, 25);
            this.actualEncryptionStatusLabel.Name = "actualEncryptionStatusLabel";
            this.actualEncryptionStatusLabel.Size = new System.Drawing.Size(70, 13);
            this.actualEncryptionStatusLabel.TabIndex = 4;
            this.actualEncryptionStatusLabel.Text = "Actual Status";
            // 
            // discoveryGroupBox
            // 
            this.discoveryGroupBox.Controls.Add(this.serverIdTextBox);
            this.discoveryGroupBox.Controls.Add(this.serverIdLabel);
            this.discoveryGroupBox.Controls.Add(this.registrationStateTextBox);
            this.discoveryGroupBox.Controls.Add(this.registrationStateLabel);
            this.discoveryGroupBox.Controls.Add(this.fileNameTextBox);
            this.discoveryGroupBox.Controls.Add(this.fileNameLabel);
            this.discoveryGroupBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.discoveryGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.discoveryGroupBox.Location = new System.Drawing.Point(0, 0);
            this.discoveryGroupBox.Name = "discoveryGroupBox";
            this.discoveryGroupBox.Size = new System.Drawing.Size(513, 109);
            this.discoveryGroupBox.TabIndex = 2;
            this.discoveryGroupBox.TabStop = false;
            this.discoveryGroupBox.Text = "File Details";
            // 
            // serverIdTextBox
            // 
            this.serverIdTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.serverIdTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.serverIdTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serverIdTextBox.Location = new System.Drawing.Point(107, 76);
            this.serverIdTextBox.Name = "serverIdTextBox";
            this.serverIdTextBox.Size = new System.Drawing.Size(393, 13);
            this.serverIdTextBox.TabIndex = 5;
            // 
            // serverIdLabel
            // 
            this.serverIdLabel.AutoSize = true;
            this.serverIdLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serverIdLabel.Location = new System.Drawing.Point(12, 75);
            this.serverIdLabel.Name = "serverIdLabel";
            this.serverIdLabel.Size = new System.Drawing.Size(52, 13);
            this.serverIdLabel.TabIndex = 4;
            this.serverIdLabel.Text = "Server ID";
            // 
            // registrationStateTextBox
            // 
            this.registrationStateTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.registrationStateTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.registrationStateTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.registrationStateTextBox.Location = new System.Drawing.Point(107, 51);
            this.registrationStateTextBox.Name = "registrationStateTextBox";
            this.registrationStateTextBox.Size = new System.Drawing.Size(393, 13);
            this.registrationStateTextBox.TabIndex = 3;
            // 
            // registrationStateLabel
            // 
            this.registrationStateLabel.AutoSize = true;
            this.registrationStateLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.registrationStateLabel.Location = new System.Drawing.Point(12, 50);
            this.registrationStateLabel.Name = "registrationStateLabel";
            this.registrationStateLabel.Size = new System.Drawing.Size(65, 13);
            this.registrationStateLabel.TabIndex = 2;
            this.registrationStateLabel.Text = "Scan Status";
            // 
            // fileNameTextBox
            // 
            this.fileNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.fileNameTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.fileNameTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.fileNameTextBox.Location = new System.Drawing.Point(108, 26);
            this.fileNameTextBox.Name = "fileNameTextBox";
            this.fileNameTextBox.Size = new System.Drawing.Size(393, 13);
            this.fileNameTextBox.TabIndex = 1;
            // 
            // fileNameLabel
            // 
            this.fileNameLabel.AutoSize = true;
            this.fileNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.fileNameLabel.Location = new System.Drawing.Point(13, 25);
            this.fileNameLabel.Name = "fileNameLabel";
            this.fileNameLabel.Size = new System.Drawing.Size(35, 13);
            this.fileNameLabel.TabIndex = 0;
            this.fileNameLabel.Text = "Name";
            // 
            // FilePropertiesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(513, 564);
            this.Controls.Add(this.centerPanel);
            this.Controls.Add(this.bottomPanel);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(500, 450);
            this.Name = "FilePropertiesForm";
            this.Text = "Welravex Properties";
            this.bottomPanel.ResumeLayout(false);
            this.bottomPanel.PerformLayout();
            this.centerPanel.ResumeLayout(false);
            this.contentGroupBox.ResumeLayout(false);
            this.contentEnriesPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.entriesGridView)).EndInit();
            this.contentTopPanel.ResumeLayout(false);
            this.contentTopPanel.PerformLayout();
            this.encryptionGroupBox.ResumeLayout(false);
            this.encryptionGroupBox.PerformLayout();
            this.discoveryGroupBox.ResumeLayout(false);
            this.discoveryGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        /// <summary>
        /// The control fields below are created in InitializeComponent; code-behind methods assume
        /// they are non-null, so it must run first.
        /// </summary>
        private System.Windows.Forms.Panel bottomPanel;
        private System.Windows.Forms.Button refreshButton;
        private System.Windows.Forms.Panel centerPanel;
        private System.Windows.Forms.GroupBox discoveryGroupBox;
        private System.Windows.Forms.TextBox serverIdTextBox;
        private System.Windows.Forms.Label serverIdLabel;
        private System.Windows.Forms.TextBox registrationStateTextBox;
        private System.Windows.Forms.Label registrationStateLabel;
        private System.Windows.Forms.TextBox fileNameTextBox;
        private System.Windows.Forms.Label fileNameLabel;
        private System.Windows.Forms.GroupBox contentGroupBox;
        private System.Windows.Forms.GroupBox encryptionGroupBox;
        private System.Windows.Forms.Panel contentEnriesPanel;
        private System.Windows.Forms.DataGridView entriesGridView;
        private System.Windows.Forms.Panel contentTopPanel;
        private System.Windows.Forms.TextBox totalSensetiveRiskTextBox;
        private System.Windows.Forms.Label totalSensetiveRiskLabel;
        private System.Windows.Forms.TextBox totalRiskTextBox;
        private System.Windows.Forms.Label totalRiskLabel;
        private System.Windows.Forms.TextBox contentStateTextBox;
        private System.Windows.Forms.Label contentStateLabel;
        private System.Windows.Forms.DataGridViewTextBoxColumn captionColumn;
        private System.Windows.Forms.DataGridViewCheckBoxColumn sensetiveColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn entryCountColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn riskColumn;
        private System.Windows.Forms.Button rescanButton;
        private System.Windows.Forms.TextBox actualEncryptionStatusTextBox;
        private System.Windows.Forms.Label actualEncryptionStatusLabel;
        private System.Windows.Forms.TextBox contentErrorTextBox;
        private System.Windows.Forms.TextBox explainEncryptionTextBox;
        private System.Windows.Forms.Button runDetectorButton;
        private System.Windows.Forms.TextBox expectedEncryptionStatusTextBox;
        private System.Windows.Forms.Label expectedEncryptionStatusLabel;
        private System.Windows.Forms.CheckBox advancedCheckBox;
        private System.Windows.Forms.TextBox encryptionErrorTextBox;
        private System.Windows.Forms.Label encryptionErrorLabel;
    }
}

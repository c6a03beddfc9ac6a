namespace WelsaTix
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.topPanel = new System.Windows.Forms.Panel();
            this.groupBoxRescueWay = new System.Windows.Forms.GroupBox();
            this.installKeyEdit = new System.Windows.Forms.TextBox();
            this.radioButtonInstallKey = new System.Windows.Forms.RadioButton();
            this.radioButtonTenantId = new System.Windows.Forms.RadioButton();
            this.passwordEdit = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.tenantIdEdit = new System.Windows.Forms.TextBox();
            this.groupBoxLocation = new System.Windows.Forms.GroupBox();
            this.radioButtonFile = new System.Windows.Forms.RadioButton();
            this.radioButtonFolder = new System.Windows.Forms.RadioButton();
            this.browseFile = new System.Windows.Forms.Button();
            this.fileEdit = new System.Windows.Forms.TextBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.folderEdit = new System.Windows.Forms.TextBox();
            this.decryptButton = new System.Windows.Forms.Button();
            this.extensionsEdit = new System.Windows.Forms.TextBox();
            this.extensionsLabel = new System.Windows.Forms.Label();
            this.bottomPanel = new System.Windows.Forms.Panel();
            this.logListBox = new System.Windows.Forms.ListBox();
            this.folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.topPanel.SuspendLayout();
            this.groupBoxRescueWay.SuspendLayout();
            this.groupBoxLocation.SuspendLayout();
            this.bottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.Controls.Add(this.groupBoxRescueWay);
            this.topPanel.Controls.Add(this.groupBoxLocation);
            this.topPanel.Controls.Add(this.decryptButton);
            this.topPanel.Controls.Add(this.extensionsEdit);
            this.topPanel.Controls.Add(this.extensionsLabel);
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Location = new System.Drawing.Point(0, 0);
            this.topPanel.Margin = new System.Windows.Forms.Padding(6);
            this.topPanel.Name = "topPanel";
            this.topPanel.Size = new System.Drawing.Size(846, 497);
            this.topPanel.TabIndex = 0;
            // 
            // groupBoxRescueWay
            // 
            this.groupBoxRescueWay.Controls.Add(this.installKeyEdit);
            this.groupBoxRescueWay.Controls.Add(this.radioButtonInstallKey);
            this.groupBoxRescueWay.Controls.Add(this.radioButtonTenantId);
            this.groupBoxRescueWay.Controls.Add(this.passwordEdit);
            this.groupBoxRescueWay.Controls.Add(this.passwordLabel);
            this.groupBoxRescueWay.Controls.Add(this.tenantIdEdit);
            this.groupBoxRescueWay.Location = new System.Drawing.Point(10, 155);
            this.groupBoxRescueWay.Name = "groupBoxRescueWay";
            this.groupBoxRescueWay.Size = new System.Drawing.Size(822, 181);
            this.groupBoxRescueWay.TabIndex = 30;
            this.groupBoxRescueWay.TabStop = false;
            this.groupBoxRescueWay.Text = "Rescue Type";
            // 
            // installKeyEdit
            // 
            this.installKeyEdit.Enabled = false;
            this.installKeyEdit.Location = new System.Drawing.Point(257, 132);
            this.installKeyEdit.Margin = new System.Windows.Forms.Padding(6);
            this.installKeyEdit.Name = "installKeyEdit";
            this.installKeyEdit.Size = new System.Drawing.Size(543, 31);
            this.installKeyEdit.TabIndex = 32;
            this.installKeyEdit.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // radioButtonInstallKey
            // 
            this.radioButtonInstallKey.AutoSize = true;
            this.radioButtonInstallKey.Location = new System.Drawing.Point(13, 136);
            this.radioButtonInstallKey.Name = "radioButtonInstallKey";
            this.radioButtonInstallKey.Size = new System.Drawing.Size(192, 29);
            this.radioButtonInstallKey.TabIndex = 31;
            this.radioButtonInstallKey.Text = "Temporary key:";
            this.radioButtonInstallKey.UseVisualStyleBackColor = true;
            // 
            // radioButtonTenantId
            // 
            this.radioButtonTenantId.AutoSize = true;
            this.radioButtonTenantId.Checked = true;
            this.radioButtonTenantId.Location = new System.Drawing.Point(13, 43);
            this.radioButtonTenantId.Name = "radioButtonTenantId";
            this.radioButtonTenantId.Size = new System.Drawing.Size(142, 29);
            this.radioButtonTenantId.TabIndex = 30;
            this.radioButtonTenantId.TabStop = true;
            this.radioButtonTenantId.Text = "Tenant ID:";
            this.radioButtonTenantId.UseVisualStyleBackColor = true;
            this.radioButtonTenantId.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // passwordEdit
            // 
            this.passwordEdit.Location = new System.Drawing.Point(257, 84);
            this.passwordEdit.Margin = new System.Windows.Forms.Padding(6);
            this.passwordEdit.Name = "passwordEdit";
            this.passwordEdit.PasswordChar = '*';
            this.passwordEdit.Size = new System.Drawing.Size(543, 31);
            this.passwordEdit.TabIndex = 29;
            this.passwordEdit.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(43, 89);
            this.passwordLabel.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(112, 25);
            this.passwordLabel.TabIndex = 28;
            this.passwordLabel.Text = "Password:";
            // 
            // tenantIdEdit
            // 
            this.tenantIdEdit.Location = new System.Drawing.Point(257, 43);
            this.tenantIdEdit.Margin = new System.Windows.Forms.Padding(6);
            this.tenantIdEdit.Name = "tenantIdEdit";
            this.tenantIdEdit.Size = new System.Drawing.Size(543, 31);
            this.tenantIdEdit.TabIndex = 27;
            this.tenantIdEdit.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // groupBoxLocation
            // 
            this.groupBoxLocation.Controls.Add(this.radioButtonFile);
            this.groupBoxLocation.Controls.Add(this.radioButtonFolder);
            this.groupBoxLocation.Controls.Add(this.browseFile);
            this.groupBoxLocation.Controls.Add(this.fileEdit);
            this.groupBoxLocation.Controls.Add(this.browseButton);
            this.groupBoxLocation.Controls.Add(this.folderEdit);
            this.groupBoxLocation.Location = new System.Drawing.Point(10, 8);
            this.groupBoxLocation.Name = "groupBoxLocation";
            this.groupBoxLocation.Size = new System.Drawing.Size(822, 141);
            this.groupBoxLocation.TabIndex = 29;
            this.groupBoxLocation.TabStop = false;
            this.groupBoxLocation.Text = "Location";
            // 
            // radioButtonFile
            // 
            this.radioButtonFile.AutoSize = true;
            this.radioButtonFile.Location = new System.Drawing.Point(13, 87);
            this.radioButtonFile.Name = "radioButtonFile";
            this.radioButtonFile.Size = new System.Drawing.Size(84, 29);
            this.radioButtonFile.TabIndex = 28;
            this.radioButtonFile.Text = "File:";
            this.radioButtonFile.UseVisualStyleBackColor = true;
            // 
            // radioButtonFolder
            // 
            this.radioButtonFolder.AutoSize = true;
            this.radioButtonFolder.Checked = true;
            this.radioButtonFolder.Location = new System.Drawing.Point(13, 37);
            this.radioButtonFolder.Name = "radioButtonFolder";
            this.radioButtonFolder.Size = new System.Drawing.Size(110, 29);
            this.radioButtonFolder.TabIndex = 27;
            this.radioButtonFolder.TabStop = true;
            this.radioButtonFolder.Text = "Folder:";
            this.radioButtonFolder.UseVisualStyleBackColor = true;
            this.radioButtonFolder.CheckedChanged += new System.EventHandler(this.radioButtonFolder_CheckedChanged);
            // 
            // browseFile
            // 
            this.browseFile.Enabled = false;
            this.browseFile.Location = new System.Drawing.Point(751, 79);
            this.browseFile.Margin = new System.Windows.Forms.Padding(6);
            this.browseFile.Name = "browseFile";
            this.browseFile.Size = new System.Drawing.Size(49, 44);
            this.browseFile.TabIndex = 21;
            this.browseFile.Text = "...";
            this.browseFile.UseVisualStyleBackColor = true;
            this.browseFile.Click += new System.EventHandler(this.browseFile_Click);
            // 
            // fileEdit
            // 
            this.fileEdit.Enabled = false;
            this.fileEdit.Location = new System.Drawing.Point(164, 86);
            this.fileEdit.Margin = new System.Windows.Forms.Padding(6);
            this.fileEdit.Name = "fileEdit";
            this.fileEdit.Size = new System.Drawing.Size(575, 31);
            this.fileEdit.TabIndex = 20;
            this.fileEdit.TextChanged += new System.EventHandler(this.fileEdit_TextChanged);
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(751, 26);
            this.browseButton.Margin = new System.Windows.Forms.Padding(6);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(49, 44);
            this.browseButton.TabIndex = 10;
            this.browseButton.Text = "...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // folderEdit
            // 
            this.folderEdit.Location = new System.Drawing.Point(164, 33);
            this.folderEdit.Margin = new System.Windows.Forms.Padding(6);
            this.folderEdit.Name = "folderEdit";
            this.folderEdit.Size = new System.Drawing.Size(575, 31);
            this.folderEdit.TabIndex = 9;
            this.folderEdit.Text = "c:\\temp\\welravex";
            this.folderEdit.TextChanged += new System.EventHandler(this.folderEdit_TextChanged);
            // 
            // decryptButton
            // 
            this.decryptButton.Enabled = false;
            this.decryptButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.decryptButton.Location = new System.Drawing.Point(564, 360);
            this.decryptButton.Margin = new System.Windows.Forms.Padding(6);
            this.decryptButton.Name = "decryptButton";
            this.decryptButton.Size = new System.Drawing.Size(246, 113);
            this.decryptButton.TabIndex = 6;
            this.decryptButton.Text = "Decrypt";
            this.decryptButton.UseVisualStyleBackColor = true;
            this.decryptButton.Click += new System.EventHandler(this.decryptButton_Click);
            // 
            // extensionsEdit
            // 
            this.extensionsEdit.Location = new System.Drawing.Point(216, 360);
            this.extensionsEdit.Margin = new System.Windows.Forms.Padding(6);
            this.extensionsEdit.Name = "extensionsEdit";
            this.extensionsEdit.Size = new System.Drawing.Size(312, 31);
            this.extensionsEdit.TabIndex = 12;
            this.extensionsEdit.Text = "docx, xlsx, pptx";
            // 
            // extensionsLabel
            // 
            this.extensionsLabel.AutoSize = true;
            this.extensionsLabel.Location = new System.Drawing.Point(18, 360);
            this.extensionsLabel.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.extensionsLabel.Name = "extensionsLabel";
            this.extensionsLabel.Size = new System.Drawing.Size(124, 25);
            this.extensionsLabel.TabIndex = 11;
            this.extensionsLabel.Text = "Extensions:";
            // 
            // bottomPanel
            // 
            this.bottomPanel.Controls.Add(this.logListBox);
            this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.bottomPanel.Location = new System.Drawing.Point(0, 497);
            this.bottomPanel.Margin = new System.Windows.Forms.Padding(6);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new System.Drawing.Size(846, 335);
            this.bottomPanel.TabIndex = 1;
            // 
            // logListBox
            // 
            this.logListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logListBox.FormattingEnabled = true;
            this.logListBox.ItemHeight = 25;
            this.logListBox.Location = new System.Drawing.Point(0, 0);
            this.logListBox.Margin = new System.Windows.Forms.Padding(6);
            this.logListBox.Name = "logListBox";
            this.logListBox.Size = new System.Drawing.Size(846, 335);
            this.logListBox.TabIndex = 2;
            // 
            // openFileDialog
            // 
            this.openFileDialog.DefaultExt = "*.*";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(846, 832);
            this.Controls.Add(this.bottomPanel);
            this.Controls.Add(this.topPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(6);
            this.MinimumSize = new System.Drawing.Size(850, 511);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Welravex Decryptor";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.topPanel.ResumeLayout(false);
            this.topPanel.PerformLayout();
            this.groupBoxRescueWay.ResumeLayout(false);
            this.groupBoxRescueWay.PerformLayout();
            this.groupBoxLocation.ResumeLayout(false);
            this.groupBoxLocation.PerformLayout();
            this.bottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.Button decryptButton;
        private System.Windows.Forms.TextBox extensionsEdit;
        private System.Windows.Forms.Label extensionsLabel;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.TextBox folderEdit;
        private System.Windows.Forms.Panel bottomPanel;
        private System.Windows.Forms.ListBox logListBox;
        private System.Windows.Forms.FolderBrowserDialog folderDialog;
        private System.Windows.Forms.Button browseFile;
        private System.Windows.Forms.TextBox fileEdit;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.RadioButton radioButtonFile;
        private System.Windows.Forms.RadioButton radioButtonFolder;
        private System.Windows.Forms.GroupBox groupBoxLocation;
        private System.Windows.Forms.GroupBox groupBoxRescueWay;
        private System.Windows.Forms.TextBox installKeyEdit;
        private System.Windows.Forms.RadioButton radioButtonInstallKey;
        private System.Windows.Forms.RadioButton radioButtonTenantId;
        private System.Windows.Forms.TextBox passwordEdit;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.TextBox tenantIdEdit;
    }
}

#pragma warning disable 1591

namespace SynolixUI
{
    partial class SynolixUI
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SynolixUI));
            this.tabs = new System.Windows.Forms.TabControl();
            this.tabProxy = new System.Windows.Forms.TabPage();
            this.pbWrite = new System.Windows.Forms.ProgressBar();
            this.btnForeign = new System.Windows.Forms.Button();
            this.btnUSD = new System.Windows.Forms.Button();
            this.grpMessages = new System.Windows.Forms.GroupBox();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblCopied = new System.Windows.Forms.Label();
            this.lblToken = new System.Windows.Forms.Label();
            this.lblConnected = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btn_connected = new System.Windows.Forms.Button();
            this.btnGetToken = new System.Windows.Forms.Button();
            this.btnShowConfig = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.tabSettings = new System.Windows.Forms.TabPage();
            this.btnWrite = new System.Windows.Forms.Button();
            this.laneSpinner = new System.Windows.Forms.NumericUpDown();
            this.btnTokenTest = new System.Windows.Forms.Button();
            this.btnReset = new System.Windows.Forms.Button();
            this.btnCloseSettings = new System.Windows.Forms.Button();
            this.lvSettings = new System.Windows.Forms.ListView();
            this.colSetting = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.colValue = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.chkDCCPrompting = new System.Windows.Forms.CheckBox();
            this.tabs.SuspendLayout();
            this.tabProxy.SuspendLayout();
            this.grpMessages.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.tabSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.laneSpinner)).BeginInit();
            this.SuspendLayout();
            // 
            // tabs
            // 
            this.tabs.Alignment = System.Windows.Forms.TabAlignment.Left;
            this.tabs.Controls.Add(this.tabProxy);
            this.tabs.Controls.Add(this.tabSettings);
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabs.Location = new System.Drawing.Point(0, 0);
            this.tabs.Multiline = true;
            this.tabs.Name = "tabs";
            this.tabs.SelectedIndex = 0;
            this.tabs.Size = new System.Drawing.Size(345, 160);
            this.tabs.TabIndex = 0;
            // 
            // tabProxy
            // 
            this.tabProxy.BackgroundImage = global::SynolixUI.Properties.Resources.WPP_backdrop3;
            this.tabProxy.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.tabProxy.Controls.Add(this.pbWrite);
            this.tabProxy.Controls.Add(this.btnForeign);
            this.tabProxy.Controls.Add(this.btnUSD);
            this.tabProxy.Controls.Add(this.grpMessages);
            this.tabProxy.Controls.Add(this.lblCopied);
            this.tabProxy.Controls.Add(this.lblToken);
            this.tabProxy.Controls.Add(this.lblConnected);
            this.tabProxy.Controls.Add(this.lblStatus);
            this.tabProxy.Controls.Add(this.btn_connected);
            this.tabProxy.Controls.Add(this.btnGetToken);
            this.tabProxy.Controls.Add(this.btnShowConfig);
            this.tabProxy.Controls.Add(this.pictureBox1);
            this.tabProxy.Location = new System.Drawing.Point(23, 4);
            this.tabProxy.Name = "tabProxy";
            this.tabProxy.Padding = new System.Windows.Forms.Padding(3);
            this.tabProxy.Size = new System.Drawing.Size(318, 152);
            this.tabProxy.TabIndex = 0;
            this.tabProxy.Text = "Proxy";
            this.tabProxy.UseVisualStyleBackColor = true;
            // 
            // pbWrite
            // 
            this.pbWrite.BackColor = System.Drawing.Color.WhiteSmoke;
            this.pbWrite.Location = new System.Drawing.Point(10, 84);
            this.pbWrite.Name = "pbWrite";
            this.pbWrite.Size = new System.Drawing.Size(301, 15);
            this.pbWrite.Step = 0;
            this.pbWrite.TabIndex = 10;
            this.pbWrite.Visible = false;
            // 
            // btnForeign
            // 
            this.btnForeign.Location = new System.Drawing.Point(272, 80);
            this.btnForeign.Name = "btnForeign";
            this.btnForeign.Size = new System.Drawing.Size(42, 23);
            this.btnForeign.TabIndex = 9;
            this.btnForeign.Text = "XXX";
            this.btnForeign.UseVisualStyleBackColor = true;
            this.btnForeign.Visible = false;
            this.btnForeign.Click += new System.EventHandler(this.btnForeign_Click);
            // 
            // btnUSD
            // 
            this.btnUSD.Location = new System.Drawing.Point(13, 80);
            this.btnUSD.Name = "btnUSD";
            this.btnUSD.Size = new System.Drawing.Size(42, 23);
            this.btnUSD.TabIndex = 8;
            this.btnUSD.Text = "YYY";
            this.btnUSD.UseVisualStyleBackColor = true;
            this.btnUSD.Visible = false;
            this.btnUSD.Click += new System.EventHandler(this.btnUSD_Click);
            // 
            // grpMessages
            // 
            this.grpMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpMessages.Controls.Add(this.txtLog);
            this.grpMessages.Location = new System.Drawing.Point(6, 159);
            this.grpMessages.Name = "grpMessages";
            this.grpMessages.Size = new System.Drawing.Size(306, 0);
            this.grpMessages.TabIndex = 4;
            this.grpMessages.TabStop = false;
            this.grpMessages.Text = "Message Log";
            // 
            // txtLog
            // 
            this.txtLog.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Location = new System.Drawing.Point(3, 16);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(300, 0);
            this.txtLog.TabIndex = 2;
            this.txtLog.Visible = false;
            // 
            // lblCopied
            // 
            this.lblCopied.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblCopied.BackColor = System.Drawing.Color.Transparent;
            this.lblCopied.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCopied.Location = new System.Drawing.Point(15, 83);
            this.lblCopied.Name = "lblCopied";
            this.lblCopied.Size = new System.Drawing.Size(288, 16);
            this.lblCopied.TabIndex = 2;
            this.lblCopied.Text = "Token has been copied to your clipboard";
            this.lblCopied.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.lblCopied.Visible = false;
            // 
            // lblToken
            // 
            this.lblToken.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lblToken.BackColor = System.Drawing.Color.Transparent;
            this.lblToken.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblToken.Location = new System.Drawing.Point(17, 65);
            this.lblToken.Name = "lblToken";
            this.lblToken.Size = new System.Drawing.Size(288, 20);
            this.lblToken.TabIndex = 1;
            this.lblToken.Text = "0000000000000000";
            this.lblToken.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblToken.Visible = false;
            // 
            // lblConnected
            // 
            this.lblConnected.BackColor = System.Drawing.Color.Transparent;
            this.lblConnected.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblConnected.ForeColor = System.Drawing.SystemColors.Control;
            this.lblConnected.Location = new System.Drawing.Point(36, 3);
            this.lblConnected.MaximumSize = new System.Drawing.Size(82, 20);
            this.lblConnected.MinimumSize = new System.Drawing.Size(82, 20);
            this.lblConnected.Name = "lblConnected";
            this.lblConnected.Size = new System.Drawing.Size(82, 20);
            this.lblConnected.TabIndex = 7;
            this.lblConnected.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblStatus
            // 
            this.lblStatus.BackColor = System.Drawing.Color.Transparent;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new System.Drawing.Point(17, 42);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(288, 22);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Not Connected";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btn_connected
            // 
            this.btn_connected.BackColor = System.Drawing.Color.Transparent;
            this.btn_connected.BackgroundImage = global::SynolixUI.Properties.Resources.redsmall;
            this.btn_connected.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btn_connected.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.btn_connected.FlatAppearance.BorderSize = 0;
            this.btn_connected.FlatAppearance.MouseDownBackColor = System.Drawing.SystemColors.Control;
            this.btn_connected.FlatAppearance.MouseOverBackColor = System.Drawing.SystemColors.Control;
            this.btn_connected.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_connected.Location = new System.Drawing.Point(13, 5);
            this.btn_connected.MaximumSize = new System.Drawing.Size(17, 17);
            this.btn_connected.MinimumSize = new System.Drawing.Size(17, 17);
            this.btn_connected.Name = "btn_connected";
            this.btn_connected.Size = new System.Drawing.Size(17, 17);
            this.btn_connected.TabIndex = 6;
            this.btn_connected.UseVisualStyleBackColor = false;
            // 
            // btnGetToken
            // 
            this.btnGetToken.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnGetToken.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.btnGetToken.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.btnGetToken.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGetToken.Location = new System.Drawing.Point(196, 114);
            this.btnGetToken.Name = "btnGetToken";
            this.btnGetToken.Size = new System.Drawing.Size(46, 28);
            this.btnGetToken.TabIndex = 1;
            this.btnGetToken.Text = "Token";
            this.btnGetToken.UseVisualStyleBackColor = false;
            this.btnGetToken.Click += new System.EventHandler(this.btnGetToken_Click);
            // 
            // btnShowConfig
            // 
            this.btnShowConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnShowConfig.BackgroundImage = global::SynolixUI.Properties.Resources.smallgear;
            this.btnShowConfig.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btnShowConfig.Location = new System.Drawing.Point(276, 113);
            this.btnShowConfig.MaximumSize = new System.Drawing.Size(30, 30);
            this.btnShowConfig.MinimumSize = new System.Drawing.Size(30, 30);
            this.btnShowConfig.Name = "btnShowConfig";
            this.btnShowConfig.Size = new System.Drawing.Size(30, 30);
            this.btnShowConfig.TabIndex = 0;
            this.btnShowConfig.UseVisualStyleBackColor = true;
            this.btnShowConfig.Click += new System.EventHandler(this.btnShowConfig_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.ErrorImage = null;
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new System.Drawing.Point(5, 30);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(310, 80);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // tabSettings
            // 
            this.tabSettings.Controls.Add(this.chkDCCPrompting);
            this.tabSettings.Controls.Add(this.btnWrite);
            this.tabSettings.Controls.Add(this.laneSpinner);
            this.tabSettings.Controls.Add(this.btnTokenTest);
            this.tabSettings.Controls.Add(this.btnReset);
            this.tabSettings.Controls.Add(this.btnCloseSettings);
            this.tabSettings.Controls.Add(this.lvSettings);
            this.tabSettings.Location = new System.Drawing.Point(23, 4);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.Padding = new System.Windows.Forms.Padding(3);
            this.tabSettings.Size = new System.Drawing.Size(318, 152);
            this.tabSettings.TabIndex = 1;
            this.tabSettings.Text = "Settings";
            this.tabSettings.UseVisualStyleBackColor = true;
            // 
            // btnWrite
            // 
            this.btnWrite.BackColor = System.Drawing.Color.Red;
            this.btnWrite.Location = new System.Drawing.Point(223, 3);
            this.btnWrite.Name = "btnWrite";
            this.btnWrite.Size = new System.Drawing.Size(51, 34);
            this.btnWrite.TabIndex = 15;
            this.btnWrite.Text = "Write Device";
            this.btnWrite.UseVisualStyleBackColor = false;
            this.btnWrite.Click += new System.EventHandler(this.btnWrite_Click);
            // 
            // laneSpinner
            // 
            this.laneSpinner.Location = new System.Drawing.Point(63, 0);
            this.laneSpinner.Name = "laneSpinner";
            this.laneSpinner.Size = new System.Drawing.Size(42, 20);
            this.laneSpinner.TabIndex = 13;
            // 
            // btnTokenTest
            // 
            this.btnTokenTest.BackColor = System.Drawing.SystemColors.ControlLight;
            this.btnTokenTest.Location = new System.Drawing.Point(142, 3);
            this.btnTokenTest.Name = "btnTokenTest";
            this.btnTokenTest.Size = new System.Drawing.Size(75, 35);
            this.btnTokenTest.TabIndex = 12;
            this.btnTokenTest.Text = "Test Connectivity";
            this.btnTokenTest.UseVisualStyleBackColor = false;
            this.btnTokenTest.Click += new System.EventHandler(this.btnTokenTest_Click);
            // 
            // btnReset
            // 
            this.btnReset.BackColor = System.Drawing.Color.Red;
            this.btnReset.Location = new System.Drawing.Point(0, -3);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(54, 23);
            this.btnReset.TabIndex = 11;
            this.btnReset.Text = "Cancel";
            this.btnReset.UseVisualStyleBackColor = false;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // btnCloseSettings
            // 
            this.btnCloseSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCloseSettings.BackgroundImage = global::SynolixUI.Properties.Resources.CloseIcon;
            this.btnCloseSettings.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btnCloseSettings.Location = new System.Drawing.Point(280, 8);
            this.btnCloseSettings.Name = "btnCloseSettings";
            this.btnCloseSettings.Size = new System.Drawing.Size(30, 30);
            this.btnCloseSettings.TabIndex = 1;
            this.btnCloseSettings.UseVisualStyleBackColor = true;
            this.btnCloseSettings.Click += new System.EventHandler(this.btnCloseSettings_Click);
            // 
            // lvSettings
            // 
            this.lvSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvSettings.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colSetting,
            this.colValue});
            this.lvSettings.GridLines = true;
            this.lvSettings.Location = new System.Drawing.Point(3, 44);
            this.lvSettings.Name = "lvSettings";
            this.lvSettings.Size = new System.Drawing.Size(312, 105);
            this.lvSettings.TabIndex = 0;
            this.lvSettings.UseCompatibleStateImageBehavior = false;
            this.lvSettings.View = System.Windows.Forms.View.Details;
            // 
            // colSetting
            // 
            this.colSetting.Text = "Setting";
            this.colSetting.Width = 150;
            // 
            // colValue
            // 
            this.colValue.Text = "Value";
            this.colValue.Width = 150;
            // 
            // chkDCCPrompting
            // 
            this.chkDCCPrompting.AutoSize = true;
            this.chkDCCPrompting.Checked = true;
            this.chkDCCPrompting.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDCCPrompting.Location = new System.Drawing.Point(3, 26);
            this.chkDCCPrompting.Name = "chkDCCPrompting";
            this.chkDCCPrompting.Size = new System.Drawing.Size(98, 17);
            this.chkDCCPrompting.TabIndex = 16;
            this.chkDCCPrompting.Text = "DCC Prompting";
            this.chkDCCPrompting.UseVisualStyleBackColor = true;
            this.chkDCCPrompting.CheckedChanged += new System.EventHandler(this.chkDCCPrompting_CheckedChanged);
            // 
            // SynolixUI
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(345, 160);
            this.Controls.Add(this.tabs);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SynolixUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Freeway Commerce Connect";
            this.TopMost = true;
            this.tabs.ResumeLayout(false);
            this.tabProxy.ResumeLayout(false);
            this.grpMessages.ResumeLayout(false);
            this.grpMessages.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tabSettings.ResumeLayout(false);
            this.tabSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.laneSpinner)).EndInit();
            this.ResumeLayout(false);

        }
        
        #endregion

        private System.Windows.Forms.TabControl tabs;
        private System.Windows.Forms.TabPage tabSettings;
        private System.Windows.Forms.Button btnShowConfig;
        private System.Windows.Forms.Button btnGetToken;
        private System.Windows.Forms.GroupBox grpMessages;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Label lblToken;
        private System.Windows.Forms.Label lblCopied;
        public System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnCloseSettings;
        private System.Windows.Forms.ListView lvSettings;
        private System.Windows.Forms.ColumnHeader colSetting;
        private System.Windows.Forms.ColumnHeader colValue;
        public System.Windows.Forms.Button btn_connected;
        public System.Windows.Forms.Label lblConnected;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnUSD;
        private System.Windows.Forms.Button btnForeign;
        public System.Windows.Forms.TabPage tabProxy;
        private System.Windows.Forms.Button btnReset;
        private System.Windows.Forms.Button btnTokenTest;
        private System.Windows.Forms.NumericUpDown laneSpinner;
        private System.Windows.Forms.Button btnWrite;
        private System.Windows.Forms.ProgressBar pbWrite;
        private System.Windows.Forms.CheckBox chkDCCPrompting;
    }
}

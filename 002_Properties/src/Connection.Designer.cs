namespace ET1120
{
    partial class Connection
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
            this.scanningPB = new System.Windows.Forms.ProgressBar();
            this.panel1 = new System.Windows.Forms.Panel();
            this.scanningTitleL = new System.Windows.Forms.Label();
            this.skipL = new System.Windows.Forms.Label();
            this.manualLL = new System.Windows.Forms.LinkLabel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.statusL = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.warningIconL = new System.Windows.Forms.PictureBox();
            this.warningL = new System.Windows.Forms.Label();
            this.tabsTC = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.manualConnectStatusL = new System.Windows.Forms.Label();
            this.connectB = new System.Windows.Forms.Button();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.automaticScanL = new System.Windows.Forms.Label();
            this.switchToAutomaticLB = new System.Windows.Forms.LinkLabel();
            this.addrL = new System.Windows.Forms.Label();
            this.baudL = new System.Windows.Forms.Label();
            this.portL = new System.Windows.Forms.Label();
            this.addrNUD = new System.Windows.Forms.NumericUpDown();
            this.baudlistCB = new System.Windows.Forms.ComboBox();
            this.portlistCB = new System.Windows.Forms.ComboBox();
            this.panel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.warningIconL)).BeginInit();
            this.tabsTC.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.addrNUD)).BeginInit();
            this.SuspendLayout();
            // 
            // scanningPB
            // 
            this.scanningPB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.scanningPB.Location = new System.Drawing.Point(6, 42);
            this.scanningPB.Name = "scanningPB";
            this.scanningPB.Size = new System.Drawing.Size(488, 12);
            this.scanningPB.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Window;
            this.panel1.Controls.Add(this.scanningTitleL);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(497, 36);
            this.panel1.TabIndex = 1;
            // 
            // scanningTitleL
            // 
            this.scanningTitleL.AutoSize = true;
            this.scanningTitleL.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.scanningTitleL.Location = new System.Drawing.Point(0, 0);
            this.scanningTitleL.Name = "scanningTitleL";
            this.scanningTitleL.Size = new System.Drawing.Size(127, 31);
            this.scanningTitleL.TabIndex = 0;
            this.scanningTitleL.Text = "Scanning";
            // 
            // skipL
            // 
            this.skipL.AutoSize = true;
            this.skipL.Location = new System.Drawing.Point(3, 0);
            this.skipL.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.skipL.Name = "skipL";
            this.skipL.Size = new System.Drawing.Size(288, 13);
            this.skipL.TabIndex = 2;
            this.skipL.Text = "To skip scanning and manually enter connection paramters ";
            // 
            // manualLL
            // 
            this.manualLL.AutoSize = true;
            this.manualLL.Location = new System.Drawing.Point(291, 0);
            this.manualLL.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.manualLL.Name = "manualLL";
            this.manualLL.Size = new System.Drawing.Size(56, 13);
            this.manualLL.TabIndex = 3;
            this.manualLL.TabStop = true;
            this.manualLL.Text = "click here.";
            this.manualLL.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.manualLL_LinkClicked);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.skipL);
            this.flowLayoutPanel1.Controls.Add(this.manualLL);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(6, 104);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(488, 15);
            this.flowLayoutPanel1.TabIndex = 4;
            // 
            // statusL
            // 
            this.statusL.AutoSize = true;
            this.statusL.Location = new System.Drawing.Point(9, 57);
            this.statusL.Name = "statusL";
            this.statusL.Size = new System.Drawing.Size(0, 13);
            this.statusL.TabIndex = 5;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.warningIconL);
            this.panel2.Controls.Add(this.panel1);
            this.panel2.Controls.Add(this.statusL);
            this.panel2.Controls.Add(this.warningL);
            this.panel2.Controls.Add(this.scanningPB);
            this.panel2.Controls.Add(this.flowLayoutPanel1);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(3, 3);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(497, 119);
            this.panel2.TabIndex = 6;
            // 
            // warningIconL
            // 
            this.warningIconL.Location = new System.Drawing.Point(9, 78);
            this.warningIconL.Name = "warningIconL";
            this.warningIconL.Size = new System.Drawing.Size(16, 16);
            this.warningIconL.TabIndex = 7;
            this.warningIconL.TabStop = false;
            // 
            // warningL
            // 
            this.warningL.AutoSize = true;
            this.warningL.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.warningL.Location = new System.Drawing.Point(30, 79);
            this.warningL.Name = "warningL";
            this.warningL.Size = new System.Drawing.Size(0, 13);
            this.warningL.TabIndex = 6;
            // 
            // tabsTC
            // 
            this.tabsTC.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabsTC.Controls.Add(this.tabPage1);
            this.tabsTC.Controls.Add(this.tabPage2);
            this.tabsTC.Location = new System.Drawing.Point(-7, -25);
            this.tabsTC.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.tabsTC.Name = "tabsTC";
            this.tabsTC.SelectedIndex = 0;
            this.tabsTC.Size = new System.Drawing.Size(511, 151);
            this.tabsTC.TabIndex = 7;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.panel2);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(503, 125);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.manualConnectStatusL);
            this.tabPage2.Controls.Add(this.connectB);
            this.tabPage2.Controls.Add(this.flowLayoutPanel2);
            this.tabPage2.Controls.Add(this.addrL);
            this.tabPage2.Controls.Add(this.baudL);
            this.tabPage2.Controls.Add(this.portL);
            this.tabPage2.Controls.Add(this.addrNUD);
            this.tabPage2.Controls.Add(this.baudlistCB);
            this.tabPage2.Controls.Add(this.portlistCB);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(503, 125);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // manualConnectStatusL
            // 
            this.manualConnectStatusL.AutoSize = true;
            this.manualConnectStatusL.Location = new System.Drawing.Point(29, 41);
            this.manualConnectStatusL.Name = "manualConnectStatusL";
            this.manualConnectStatusL.Size = new System.Drawing.Size(0, 13);
            this.manualConnectStatusL.TabIndex = 23;
            // 
            // connectB
            // 
            this.connectB.Location = new System.Drawing.Point(394, 15);
            this.connectB.Name = "connectB";
            this.connectB.Size = new System.Drawing.Size(75, 23);
            this.connectB.TabIndex = 22;
            this.connectB.Text = "Connect";
            this.connectB.UseVisualStyleBackColor = true;
            this.connectB.Click += new System.EventHandler(this.connectB_Click);
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.Controls.Add(this.automaticScanL);
            this.flowLayoutPanel2.Controls.Add(this.switchToAutomaticLB);
            this.flowLayoutPanel2.Location = new System.Drawing.Point(15, 86);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new System.Drawing.Size(431, 17);
            this.flowLayoutPanel2.TabIndex = 15;
            // 
            // automaticScanL
            // 
            this.automaticScanL.AutoSize = true;
            this.automaticScanL.Location = new System.Drawing.Point(3, 0);
            this.automaticScanL.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.automaticScanL.Name = "automaticScanL";
            this.automaticScanL.Size = new System.Drawing.Size(117, 13);
            this.automaticScanL.TabIndex = 2;
            this.automaticScanL.Text = "For automatic scanning";
            // 
            // switchToAutomaticLB
            // 
            this.switchToAutomaticLB.AutoSize = true;
            this.switchToAutomaticLB.Location = new System.Drawing.Point(120, 0);
            this.switchToAutomaticLB.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.switchToAutomaticLB.Name = "switchToAutomaticLB";
            this.switchToAutomaticLB.Size = new System.Drawing.Size(56, 13);
            this.switchToAutomaticLB.TabIndex = 3;
            this.switchToAutomaticLB.TabStop = true;
            this.switchToAutomaticLB.Text = "click here.";
            this.switchToAutomaticLB.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.switchToAutomaticLB_LinkClicked);
            // 
            // addrL
            // 
            this.addrL.AutoSize = true;
            this.addrL.Location = new System.Drawing.Point(254, 18);
            this.addrL.Name = "addrL";
            this.addrL.Size = new System.Drawing.Size(48, 13);
            this.addrL.TabIndex = 21;
            this.addrL.Text = "Address:";
            // 
            // baudL
            // 
            this.baudL.AutoSize = true;
            this.baudL.Location = new System.Drawing.Point(139, 18);
            this.baudL.Name = "baudL";
            this.baudL.Size = new System.Drawing.Size(35, 13);
            this.baudL.TabIndex = 20;
            this.baudL.Text = "Baud:";
            // 
            // portL
            // 
            this.portL.AutoSize = true;
            this.portL.Location = new System.Drawing.Point(29, 18);
            this.portL.Name = "portL";
            this.portL.Size = new System.Drawing.Size(29, 13);
            this.portL.TabIndex = 19;
            this.portL.Text = "Port:";
            // 
            // addrNUD
            // 
            this.addrNUD.Location = new System.Drawing.Point(308, 15);
            this.addrNUD.Maximum = new decimal(new int[] {
            247,
            0,
            0,
            0});
            this.addrNUD.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.addrNUD.Name = "addrNUD";
            this.addrNUD.Size = new System.Drawing.Size(68, 20);
            this.addrNUD.TabIndex = 18;
            this.addrNUD.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // baudlistCB
            // 
            this.baudlistCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.baudlistCB.FormattingEnabled = true;
            this.baudlistCB.Location = new System.Drawing.Point(180, 15);
            this.baudlistCB.Name = "baudlistCB";
            this.baudlistCB.Size = new System.Drawing.Size(68, 21);
            this.baudlistCB.TabIndex = 17;
            // 
            // portlistCB
            // 
            this.portlistCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.portlistCB.FormattingEnabled = true;
            this.portlistCB.Location = new System.Drawing.Point(64, 15);
            this.portlistCB.Name = "portlistCB";
            this.portlistCB.Size = new System.Drawing.Size(68, 21);
            this.portlistCB.TabIndex = 16;
            // 
            // Connection
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 118);
            this.Controls.Add(this.tabsTC);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Connection";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Connection";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Connection_KeyDown);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.warningIconL)).EndInit();
            this.tabsTC.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.addrNUD)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ProgressBar scanningPB;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label scanningTitleL;
        private System.Windows.Forms.Label skipL;
        private System.Windows.Forms.LinkLabel manualLL;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Label statusL;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.TabControl tabsTC;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Label manualConnectStatusL;
        private System.Windows.Forms.Button connectB;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.Label automaticScanL;
        private System.Windows.Forms.LinkLabel switchToAutomaticLB;
        private System.Windows.Forms.Label addrL;
        private System.Windows.Forms.Label baudL;
        private System.Windows.Forms.Label portL;
        private System.Windows.Forms.NumericUpDown addrNUD;
        private System.Windows.Forms.ComboBox baudlistCB;
        private System.Windows.Forms.ComboBox portlistCB;
        private System.Windows.Forms.Label warningL;
        private System.Windows.Forms.PictureBox warningIconL;
    }
}

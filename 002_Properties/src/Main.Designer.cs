using System.Windows.Forms;
namespace ET1120
{
    partial class Main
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
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.containerFLP = new System.Windows.Forms.FlowLayoutPanel();
            this.mainDGW = new System.Windows.Forms.DataGridView();
            this.statusSS = new System.Windows.Forms.StatusStrip();
            this.statusSL = new System.Windows.Forms.ToolStripStatusLabel();
            this.connectionSL = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.connectB = new System.Windows.Forms.ToolStripButton();
            this.exportB = new System.Windows.Forms.ToolStripButton();
            this.importB = new System.Windows.Forms.ToolStripButton();
            this.aboutB = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.filterTSL = new System.Windows.Forms.ToolStripLabel();
            this.filterTST = new System.Windows.Forms.ToolStripTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.mainDGW)).BeginInit();
            this.statusSS.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // containerFLP
            // 
            this.containerFLP.AutoScroll = true;
            this.containerFLP.Location = new System.Drawing.Point(654, 311);
            this.containerFLP.Name = "containerFLP";
            this.containerFLP.Size = new System.Drawing.Size(321, 271);
            this.containerFLP.TabIndex = 1;
            this.containerFLP.WrapContents = false;
            // 
            // mainDGW
            // 
            this.mainDGW.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCellsExceptHeader;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.mainDGW.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.mainDGW.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.mainDGW.DefaultCellStyle = dataGridViewCellStyle2;
            this.mainDGW.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainDGW.Location = new System.Drawing.Point(0, 25);
            this.mainDGW.Name = "mainDGW";
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.mainDGW.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.mainDGW.Size = new System.Drawing.Size(975, 535);
            this.mainDGW.TabIndex = 2;
            // 
            // statusSS
            // 
            this.statusSS.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusSL,
            this.connectionSL});
            this.statusSS.Location = new System.Drawing.Point(0, 560);
            this.statusSS.Name = "statusSS";
            this.statusSS.Size = new System.Drawing.Size(975, 22);
            this.statusSS.TabIndex = 3;
            this.statusSS.Text = "statusStrip1";
            // 
            // statusSL
            // 
            this.statusSL.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.statusSL.Name = "statusSL";
            this.statusSL.Size = new System.Drawing.Size(956, 17);
            this.statusSL.Spring = true;
            this.statusSL.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // connectionSL
            // 
            this.connectionSL.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.connectionSL.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenInner;
            this.connectionSL.Name = "connectionSL";
            this.connectionSL.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.connectionSL.Size = new System.Drawing.Size(4, 17);
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectB,
            this.exportB,
            this.importB,
            this.aboutB,
            this.toolStripSeparator1,
            this.filterTSL,
            this.filterTST});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.toolStrip1.ShowItemToolTips = false;
            this.toolStrip1.Size = new System.Drawing.Size(975, 25);
            this.toolStrip1.TabIndex = 4;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // connectB
            // 
            this.connectB.Image = ((System.Drawing.Image)(resources.GetObject("connectB.Image")));
            this.connectB.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.connectB.Name = "connectB";
            this.connectB.Size = new System.Drawing.Size(72, 22);
            this.connectB.Text = "&Connect";
            this.connectB.Click += new System.EventHandler(this.connectB_Click);
            // 
            // exportB
            // 
            this.exportB.Image = global::ET1120.Properties.Resources.export;
            this.exportB.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.exportB.Name = "exportB";
            this.exportB.Size = new System.Drawing.Size(60, 22);
            this.exportB.Text = "&Export";
            this.exportB.Click += new System.EventHandler(this.exportB_Click);
            // 
            // importB
            // 
            this.importB.Image = global::ET1120.Properties.Resources.import;
            this.importB.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.importB.Name = "importB";
            this.importB.Size = new System.Drawing.Size(63, 22);
            this.importB.Text = "&Import";
            this.importB.Click += new System.EventHandler(this.importB_Click);
            // 
            // aboutB
            // 
            this.aboutB.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.aboutB.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.aboutB.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.aboutB.Name = "aboutB";
            this.aboutB.Size = new System.Drawing.Size(23, 22);
            this.aboutB.Text = "toolStripButton1";
            this.aboutB.Click += new System.EventHandler(this.aboutB_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // filterTSL
            // 
            this.filterTSL.Image = global::ET1120.Properties.Resources.search_filter;
            this.filterTSL.Name = "filterTSL";
            this.filterTSL.Size = new System.Drawing.Size(52, 22);
            this.filterTSL.Text = "&Filter:";
            // 
            // filterTST
            // 
            this.filterTST.Name = "filterTST";
            this.filterTST.Size = new System.Drawing.Size(100, 25);
            this.filterTST.TextChanged += new System.EventHandler(this.filterTST_TextChanged);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(975, 582);
            this.Controls.Add(this.mainDGW);
            this.Controls.Add(this.statusSS);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.containerFLP);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Main";
            this.Text = "ET112X Configuration Utulity";
            ((System.ComponentModel.ISupportInitialize)(this.mainDGW)).EndInit();
            this.statusSS.ResumeLayout(false);
            this.statusSS.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private FlowLayoutPanel containerFLP;
        private DataGridView mainDGW;
        private StatusStrip statusSS;
        private ToolStripStatusLabel statusSL;
        private ToolStripStatusLabel connectionSL;
        private ToolStrip toolStrip1;
        private ToolStripButton connectB;
        private ToolStripButton exportB;
        private ToolStripButton importB;
        private ToolStripButton aboutB;
        private ToolStripTextBox filterTST;
        private ToolStripLabel filterTSL;
        private ToolStripSeparator toolStripSeparator1;
    }
}

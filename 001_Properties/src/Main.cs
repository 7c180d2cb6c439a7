/*
 * Hosts the main window that talks to a Modbus RTU device and shows its master and slave modules
 * in a virtual-mode grid, with one column per module and one row per register from the JSON file
 * chosen by device model. Once SetDevice receives an open port, GenerateUI builds the rows, the
 * row mappings, the read ranges and a zeroed value cache. A background thread then polls every
 * module, stores changed values in that shared cache under a lock, and asks the grid to redraw the
 * affected cells. The grid takes its display values from the cache. User edits are captured when
 * pushed and written to the device when the cell edit ends. Export saves the cache as JSON, and
 * import writes such a file back to the device.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Collections.Generic;
using Modbus.Device;

using log4net;

using Procurios.Public;

namespace ET1120 {
	public class Main : System.Windows.Forms.Form {
		/// <summary>
		/// Set in the constructor so other code can reach the form through Instance; the most
		/// recently constructed form replaces any earlier one.
		/// </summary>
		private static Main m_instance = null;

		/// <summary>
		/// Wraps one entry of a register's Values list, a table with Text and Value keys. ToString
		/// supplies the label the combobox shows. CellEndEdit matches that label against the pushed
		/// value, and CellValueNeeded maps a cached number back to the item.
		/// </summary>
		private class RegisterComboboxItem {
			private Hashtable m_value;

			public RegisterComboboxItem(Hashtable ht) {
				m_value = ht;
			}

			/// <summary>
			/// Parses the stored Value on every read, so a non-number or a value outside 0–65535
			/// throws here, not when the item is built.
			/// </summary>
			public UInt16 Value {
				get {
					// We can assume that all values are in range
					return UInt16.Parse(m_value["Value"].ToString());
				}
			}

			public override string ToString() {
				return m_value["Text"].ToString();
			}
		}

		protected delegate void DisconnectedDelegate();
		private delegate void SetDeviceDelegate(SerialPort port, byte addr, int nmod, string model, string rev);
		private delegate void UpdateCellHackDelegate();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.FlowLayoutPanel containerFLP;
		private System.Windows.Forms.DataGridView mainDGW;
		private System.Windows.Forms.StatusStrip statusSS;
		private System.Windows.Forms.ToolStripStatusLabel statusSL;
		private System.Windows.Forms.ToolStripStatusLabel connectionSL;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton connectB;
		private System.Windows.Forms.ToolStripButton exportB;
		private System.Windows.Forms.ToolStripButton importB;
		private System.Windows.Forms.ToolStripButton aboutB;
		private System.Windows.Forms.ToolStripTextBox filterTST;
		private System.Windows.Forms.ToolStripLabel filterTSL;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.ComponentModel.IContainer components = null;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private Connection			m_connectionWindow = null;
		private static About 		m_about = null;
		/// <summary>
		/// Volatile because the poll thread reads it on every loop pass while the UI thread sets it
		/// when the form closes.
		/// </summary>
		private volatile bool		m_stop = false;
		private bool				m_viewEnabled = false;
		/// <summary>
		/// Original grid fore colors, captured in the constructor so ViewEnabled can restore them
		/// after greying the grid out.
		/// </summary>
		private Color       m_colH;
		private Color       m_rowH;
		private Color       m_c;
		public static Config Config;

		// Device related stuff
		private SerialPort		  	  m_port;
		/// <summary>
		/// Created over m_port in SetDevice and used both by the poll thread and by writes from the
		/// UI thread.
		/// </summary>
		private IModbusMaster	  	  m_master;
		/// <summary>
		/// One slave address for all modules; modules are told apart only by register address,
		/// using m_modMultiply.
		/// </summary>
		private byte			  	  m_addr;
		/// <summary>
		/// Number of modules polled, master included: SetDevice stores the slave count plus one,
		/// which equals the grid's column count.
		/// </summary>
		private int				  	  m_nmod;
		private Thread 			  	  m_thread;
		/// <summary>
		/// Holds row, column and value from CellValuePushed until CellEndEdit consumes it; null
		/// means no edit is pending.
		/// </summary>
		private object[]		  	  m_pushed;

		// Mappings
		private Dictionary<string, int> m_mappings = new Dictionary<string, int>();
		/// <summary>
		/// Register kinds in the order used by m_ranges and the poll results: holding, input, coil,
		/// discrete. These letters form part of every cache and mapping key.
		/// </summary>
		private readonly string[]  	  m_registers = { "h", "i", "c", "d" };

		// Our ranges
		private List<Range>[]       m_ranges = { new List<Range>(), new List<Range>(), new List<Range>(), new List<Range>() };
		/// <summary>
		/// Decoded register description. Its Registers list is kept index-aligned with the grid
		/// rows, so a row index selects that row's register table.
		/// </summary>
		private Hashtable           m_et1120config;
		/// <summary>
		/// Last known value per cell, keyed as module_letter_offset; for example, 2_h_5 is holding
		/// offset 5 of the second slave. Registers hold UInt16, and coils and discretes may hold
		/// bool once polled.
		/// </summary>
		private Hashtable			m_cache = new Hashtable();
		/// <summary>
		/// While true, the poll loop skips reads but keeps checking m_stop.
		/// </summary>
		private bool				m_pauseUpdate = false;
		/// <summary>
		/// Address stride between modules: module n's register at offset k is at n times this value
		/// plus k. SetDevice sets it from the model.
		/// </summary>
		private int					m_modMultiply = 1000;

		/// <summary>
		/// Captures the default colors before anything restyles the grid, then switches the grid to
		/// virtual mode so cells keep no values of their own. Display comes from CellValueNeeded,
		/// and edits go out through CellValuePushed and CellEndEdit.
		/// </summary>
		public Main() {
			// Required for Windows Form Designer support
			InitializeComponent();

			log.Info("ET1120 Configurator started");

			m_instance = this;

			// Store colors
			m_colH = mainDGW.ColumnHeadersDefaultCellStyle.ForeColor;
			m_rowH = mainDGW.RowHeadersDefaultCellStyle.ForeColor;
			m_c = mainDGW.ForeColor;

			Config = new Config();
			connectionSL.Text = Config.GetString("LDisconnected", "Disconnected");

			mainDGW.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			mainDGW.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
			mainDGW.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 12);
			mainDGW.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			mainDGW.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
			mainDGW.RowHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
			mainDGW.VirtualMode = true;
			mainDGW.CellValueNeeded += new DataGridViewCellValueEventHandler(mainDGW_CellValueNeeded);
			mainDGW.CellValuePushed += new DataGridViewCellValueEventHandler(mainDGW_CellValuePushed);
			mainDGW.RowValidated += new DataGridViewCellEventHandler(mainDGW_RowValidated);
			mainDGW.RowDirtyStateNeeded += new QuestionEventHandler(mainDGW_RowDirtyStateNeeded);
			mainDGW.CancelRowEdit += new QuestionEventHandler(mainDGW_CancelRowEdit);
			mainDGW.CellEnter += new DataGridViewCellEventHandler(mainDGW_CellEnter);

			// Committing on every dirty change makes a combobox selection push its value at once
			// instead of waiting for the cell to lose focus.
			mainDGW.CurrentCellDirtyStateChanged += new EventHandler(mainDGW_CurrentCellDirtyStateChanged);
			mainDGW.CellEndEdit += new DataGridViewCellEventHandler(mainDGW_CellEndEdit);

			// Set images
			this.aboutB.Image = ET1120.Properties.Resources.icon.ToBitmap();

			// Try something, let's get rid of the text for the buttons, we need more space for fields.
			connectB.DisplayStyle = exportB.DisplayStyle = importB.DisplayStyle = ToolStripItemDisplayStyle.Image;

			connectB.Text = Config.GetString("LConnect", "&Connect");
			exportB.Text = Config.GetString("LExport", "&Export");
			importB.Text = Config.GetString("LImport", "&Import");
			filterTSL.Text = Config.GetString("LFilter", "&Filter");
			this.Text = Config.GetString("LTitle", "ET1120 Configuration Tool");

			this.Load += new EventHandler(Main_Load);
		}

		/// <summary>
		/// Writes the value captured by CellValuePushed, but only when that push belongs to the
		/// cell whose edit just ended. The value is converted by the register's Type and Input
		/// settings, range-checked, and written as a holding register or coil. It is then stored in
		/// the cache so the grid shows it before the next poll. Failures are logged and shown in
		/// the status bar. The pending push is then cleared, except when a combobox label finds no
		/// item.
		/// </summary>
		private void mainDGW_CellEndEdit(object sender, DataGridViewCellEventArgs e) {
			if (m_pushed == null)
				return;
		
			if ((int)m_pushed[0] == e.RowIndex && (int)m_pushed[1] == e.ColumnIndex) {
				try {
					ArrayList list = (ArrayList)m_et1120config["Registers"];
					// The row index doubles as the register index because GenerateUI keeps the
					// Registers list aligned with the rows.
					Hashtable ht = (Hashtable)list[e.RowIndex];

					// Confirm necessary?
					if (ht.ContainsKey("Confirm") && (Boolean)ht["Confirm"]) {
						if (MessageBox.Show(Config.GetString("LConfirmText", "You will be disconnected from the device with this change. Are you sure ?"),Config.GetString("LConfirmCaption", "Are you sure"), MessageBoxButtons.YesNo) != DialogResult.Yes) {
							m_pushed = null;
							return;
						}

						// Events may misbehave, need to disable them.
						mainDGW.CellEndEdit -= new DataGridViewCellEventHandler(mainDGW_CellEndEdit);
					}

					object o = m_pushed[2];
					// UInt16.MaxValue serves as the no-match marker for the combobox search, so an
					// item whose Value is 65535 counts as not found.
					UInt16 newValue = UInt16.MaxValue;
					string cellType = ht.GetString("Type", "Text").ToLowerInvariant();
					if (cellType.Equals("combobox")) {
						DataGridViewComboBoxCell cbc = (DataGridViewComboBoxCell)mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex];
						RegisterComboboxItem val = null;
						// Compares each item's label with the pushed value and takes the number of
						// the first item that matches.
						foreach (Object item in cbc.Items) {
							val = (RegisterComboboxItem)item;
							if (val.ToString().Equals(o)) {
								newValue = val.Value;
								break;
							}
						}

						if (newValue == UInt16.MaxValue) {
							log.Error("No value");
							return;
						}
					} else if (cellType.Equals("text")) {
						// Signed integer input is parsed as Int16 and stored as its
						// two's-complement bits, so "-5" becomes 65531. Unsigned input is parsed
						// directly as UInt16. Bad or out-of-range text throws and ends in the
						// catch below.
						string input = ht.GetString("Input", "Integer").ToLowerInvariant();
						Int32 min, max;
						if (input.Equals("integer")) {
							if (ht.ContainsKey("Signed") && (Boolean)ht["Signed"]) {
								min = ht.GetInt("Min", Int16.MinValue);
								max = ht.GetInt("Max", Int16.MaxValue);
								newValue = (UInt16)Int16.Parse(o.ToString());
							} else {
								min = ht.GetInt("Min", 0);
								max = ht.GetInt("Max", UInt16.MaxValue);
								newValue = UInt16.Parse(o.ToString());
							}
						} else if (input.Equals("float")) {
							// Float input is multiplied by Precision (default 10) and rounded, so
							// "12.34" becomes 123. Min and Max are given in display units and
							// scaled the same way, so a Max of 50.5 becomes 505.
							float prec = ht.GetFloat("Precision", 10f);
							if (ht.ContainsKey("Signed") && (Boolean)ht["Signed"]) {
								min = (int)Math.Round(ht.GetFloat("Min", Int16.MinValue / prec) * prec);
								max = (int)Math.Round(ht.GetFloat("Max", Int16.MaxValue / prec) * prec);
								float f = float.Parse(o.ToString());
								newValue = (UInt16)Convert.ToInt16(Math.Round(f * prec));
							} else {
								min = (int)Math.Round(ht.GetFloat("Min", 0) * prec);
								max = (int)Math.Round(ht.GetFloat("Max", 6553) * prec);
								float f = float.Parse(o.ToString());
								newValue = Convert.ToUInt16(Math.Round(f * prec));
							}
						} else {
							log.Error("Unknown input type");
							throw new Exception("Unknown input");
						}

						// Signed values are turned back from their bit pattern before the range
						// check, so 65531 is compared as -5.
						Int32 newVal = (ht.ContainsKey("Signed") && (Boolean)ht["Signed"]) ? (Int32)(Int16)newValue : newValue;
						if (newVal < min)
							throw new Exception(Config.GetString("LErrorMin", "Value below minimum"));
						else if (newVal > max)
							throw new Exception(Config.GetString("LErrorMax", "Value above maximum"));

					} else if (cellType.Equals("checkbox")) {
						throw new Exception("Not supported yet");
					} else {
						throw new Exception("Unknown type");
					}

					// Only holding registers and coils can be written; for a coil, any nonzero
					// value writes on.
					string regType = ht.GetString("RegType", "Holding").ToLowerInvariant();
					UInt16 offset = (UInt16)Int32.Parse(ht["Offset"].ToString());
					// The column index is the module index: offset 5 in column 2 with a stride of
					// 1000 goes to address 2005.
					UInt16 realAddress = (UInt16)(offset + m_modMultiply * e.ColumnIndex);
					string key = "";

					if (regType.Equals("holding")) {
						key = "h";
						m_master.WriteSingleRegister(m_addr, realAddress, newValue);
					} else if (regType.Equals("input")) {
						throw new Exception("Cannot not write to input register");
					} else if (regType.Equals("discrete")) {
						throw new Exception("Cannot not write to input register");
					} else if (regType.Equals("coil")) {
						key = "c";
						m_master.WriteSingleCoil(m_addr, realAddress, newValue != 0);
					} else {
						throw new Exception("Unknown reg type");
					}

					// Stored under the lock the poll thread also uses; if the device later reports
					// a different value, the next poll overwrites this one.
					string cacheKey = e.ColumnIndex + "_" + key + "_" + offset;
					lock (m_cache)
						m_cache[cacheKey] = newValue;

					StatusInfo("OK");
				} catch (Exception ex) {
					log.Error("Could not write: " + ex.Message);
					StatusWarn(ex.Message);
				}

				m_pushed = null;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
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
			this.connectionSL.BorderSides = ((System.Windows.Forms.ToolStripStatusLabelBorderSides)((((System.Windows.Forms.ToolStripStatusLabelBorderSides.Left | System.Windows.Forms.ToolStripStatusLabelBorderSides.Top) 
            | System.Windows.Forms.ToolStripStatusLabelBorderSides.Right) 
            | System.Windows.Forms.ToolStripStatusLabelBorderSides.Bottom)));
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

		private void Main_Load(object sender, EventArgs e) {
		}

		private void mainDGW_CurrentCellDirtyStateChanged(object sender, System.EventArgs e) {
			mainDGW.CommitEdit(DataGridViewDataErrorContexts.Commit);
		}

		/// <summary>
		/// Starts editing as soon as a cell is entered and, for combobox cells, opens the drop-down
		/// so a single click picks a value. BeginEdit must run first because EditingControl exists
		/// only while editing.
		/// </summary>
		private void mainDGW_CellEnter(object sender, DataGridViewCellEventArgs e) {
			mainDGW.BeginEdit(true);
			DataGridViewCell cell = mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex];
			if (cell is DataGridViewComboBoxCell) {
				if (mainDGW.EditingControl != null) {
					if (mainDGW.EditingControl is ComboBox) {
						ComboBox cb = mainDGW.EditingControl as ComboBox;
						cb.DroppedDown = true;
					}
				}
			}
		}

		private void cb_SelectedIndexChanged(object sender, System.EventArgs e) {
			// Copies the edited text into the cell and commits it right away.
			mainDGW.CurrentCell.Value   = mainDGW.CurrentCell.EditedFormattedValue;
			mainDGW.CommitEdit(DataGridViewDataErrorContexts.Commit);

			if (mainDGW.CurrentCell.RowIndex == 1) {
				ComboBox comboBox = (ComboBox)sender;
			}
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			base.OnClosing(e);

			// Disconnect!
			m_stop = true;
			// Waits in 10 ms slices instead of one blocking Join, and returns once the thread has
			// seen m_stop or has ended after a read failure.
			if (m_thread != null)
				while (!m_thread.Join(10))
					Application.DoEvents(); // the poll thread may be waiting in an Invoke
		}

		public static Main Instance {
			get { return m_instance; }
		}

		/// <summary>
		/// Creates the connection dialog and shows it modally at once. ShowDialog blocks, so
		/// AllowUserToAddRows is turned off only after the dialog closes.
		/// </summary>
		protected override void OnShown(EventArgs e) {
			base.OnShown(e);

			m_connectionWindow = new Connection(this);
			connectToolStripMenuItem_Click(null, EventArgs.Empty);

			mainDGW.AllowUserToAddRows = false;
		} 

		private void connectToolStripMenuItem_Click(object sender, EventArgs e) {
			m_connectionWindow.StartPosition = FormStartPosition.CenterParent;
			m_connectionWindow.ShowDialog(this);
		}

		/// <summary>
		/// Called with an open port and moves itself onto the UI thread with a blocking Invoke. It
		/// picks the stride from the model, closes the connection dialog, builds the grid and
		/// starts the poll thread. If GenerateUI throws, no edit handler is attached and no polling
		/// starts.
		/// </summary>
		internal void SetDevice(SerialPort port, byte addr, int nmod, string model, string rev) {
			if (this.InvokeRequired) {
				this.Invoke(new SetDeviceDelegate(SetDevice), new object[] { port, addr, nmod, model, rev });
			} else {
				// One model string selects a stride of 4096 and the other 1000; any other model
				// throws before the port, master or address are stored.
				if (model == "ET1120")
					m_modMultiply = 4096;
				else if (model == "ET1121") {
					m_modMultiply = 1000;
				} else
					throw new Exception("Unknown device model");

				m_connectionWindow.ShowManualConnect();
				m_connectionWindow.Close();
				m_port = port;
				m_master = ModbusSerialMaster.CreateRtu(port);
				m_addr = addr;
				// Adds one for the master, so nmod slaves give nmod + 1 modules, matching the nmod
				// + 1 grid columns.
				m_nmod = nmod + 1;

				connectionSL.Image = ET1120.Properties.Resources.connect;
				connectionSL.Text = String.Format(Config.GetString("LSConnected", "Connected to {0}"), addr + "@" + port.BaudRate);

				// Generate our grid?
				try {
					GenerateUI(nmod, model);
					// The first row stays read-only until the poll thread finishes its first
					// module pass and UpdateCellHack releases it.
					mainDGW.Rows[0].ReadOnly = true;
				} catch (Exception) {
					log.Error("Could not generate UI, possible corrupt ET1120.json file.");
					StatusWarn("Could not generate UI, possible corrupt ET1120.json file.");
					return;
				}
				mainDGW.CellEndEdit += new DataGridViewCellEventHandler(mainDGW_CellEndEdit);

				m_thread = new Thread(new ThreadStart(UpdateValues));
				m_thread.Start();

				// Wait until the update thread runs
				while (!m_thread.IsAlive);
				Thread.Sleep(1);		
			}
		}

		/// <summary>
		/// Disabling clears the selection, disables the grid and greys all its text; enabling
		/// restores the colors saved in the constructor.
		/// </summary>
		protected bool ViewEnabled {
			get {
				return m_viewEnabled;
			}
			set {
				if (value) {
					mainDGW.Enabled = true;
					mainDGW.ForeColor             = m_c;
					mainDGW.ColumnHeadersDefaultCellStyle.ForeColor = m_colH;
					mainDGW.RowHeadersDefaultCellStyle.ForeColor    = m_rowH;
				} else {
					foreach (DataGridViewCell cell in mainDGW.SelectedCells)
						cell.Selected = false;
					mainDGW.Enabled = false;
					mainDGW.ForeColor = Color.Gray;
					mainDGW.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gray;
					mainDGW.RowHeadersDefaultCellStyle.ForeColor    = Color.Gray;
				}

				m_viewEnabled = value;
			}
		}

		/// <summary>
		/// Rebuilds the grid from scratch: one Master column plus one per slave, then one row per
		/// register from the model's JSON file. It also rebuilds m_mappings, the read ranges and
		/// the zeroed cache. A missing or undecodable file throws, and SetDevice catches that.
		/// </summary>
		protected void GenerateUI(int slaves, string model) {
			// Cleanup
			mainDGW.CurrentCell = null;
			mainDGW.Columns.Clear();
			mainDGW.Rows.Clear();
			m_cache.Clear();
			m_mappings.Clear();

			// Add master
			mainDGW.Columns.Add("Master", "Master");

			// Add n slaves
			for (int i = 0; i < slaves; ++i) {
				mainDGW.Columns.Add("Slave" + (i + 1), "Slave" + (i + 1));
			}

			StreamReader sr = null;

			if (model == "ET1120")
				sr = new StreamReader("ET1120.json");
			else if (model == "ET1121")
				sr = new StreamReader("ET1121.json");
			else
				throw new Exception("Unknown device model");

			using (sr)
				m_et1120config = (Hashtable)JSON.JsonDecode(sr.ReadToEnd());

			ArrayList list = (ArrayList)m_et1120config["Registers"];
			// Iterates over a copy so registers that fail can be removed from the real list
			// without breaking the enumerator.
			IEnumerator it = new ArrayList(list).GetEnumerator();
			// Index of the next grid row, advanced only when a row was actually added.
			int lno = 0;
			List<UInt16> lh = new List<UInt16>();
			List<UInt16> li = new List<UInt16>();
			List<UInt16> lc = new List<UInt16>();
			List<UInt16> ld = new List<UInt16>();

			while (it.MoveNext()) {
				try {
					Hashtable row = (Hashtable)it.Current;

					// Create row
					DataGridViewRow dgwr = new DataGridViewRow();

					if (row.ContainsKey("ReadOnly") && (bool)row["ReadOnly"])
						dgwr.ReadOnly = true;
				
					string type = row["RegType"].ToString();
					UInt16 offset = UInt16.Parse(row["Offset"].ToString());

					// RegType picks the mapping letter and the offset list that feeds that kind's
					// read ranges. A type outside the four adds neither, yet its row is still
					// shown.
					if (type.Equals("Holding", StringComparison.CurrentCultureIgnoreCase)) {
						m_mappings.Add("h_" + offset, lno);
						lh.Add(offset);
					} else if (type.Equals("Input", StringComparison.CurrentCultureIgnoreCase)) {
						m_mappings.Add("i_" + offset, lno);
						li.Add(offset);
					} else if (type.Equals("Coil", StringComparison.CurrentCultureIgnoreCase)) {
						m_mappings.Add("c_" + offset, lno);
						lc.Add(offset);
					} else if (type.Equals("Discrete", StringComparison.CurrentCultureIgnoreCase)) {
						m_mappings.Add("d_" + offset, lno);
						ld.Add(offset);
					}

					// The header shows RegType's first letter, the one-based offset and the Header
					// text, so holding offset 4 with header X reads H5 - X. The filter box matches
					// against this text.
					dgwr.HeaderCell.Value = type[0] + "" + (offset + 1) + " - " + row.GetString("Header");
					dgwr.HeaderCell.ToolTipText = row.GetString("Description");

					// One cell per module column; in combobox rows, every cell gets its own item
					// list built from Values.
					for (int i = 0; i < slaves + 1; ++i) {
						string cellType = row.GetString("Type");
						if (cellType.Equals("Combobox", StringComparison.CurrentCultureIgnoreCase)) {
							DataGridViewComboBoxCell cell = new DataGridViewComboBoxCell();

							ArrayList values = (ArrayList)row.Get("Values");
							IEnumerator it2 = values.GetEnumerator();
							while (it2.MoveNext()) {
								Hashtable val = (Hashtable)it2.Current;
								cell.Items.Add(new RegisterComboboxItem(val));
							}
							dgwr.Cells.Add(cell);
						} else {
							
							DataGridViewTextBoxCell cell = new DataGridViewTextBoxCell();
							dgwr.Cells.Add(cell);
						}
					}

					// Add
					mainDGW.Rows.Add(dgwr);

				} catch (Exception e) {
					// A duplicate letter and offset makes m_mappings.Add throw, and a missing key
					// or bad offset makes parsing fail; either way the register gets no row.
					log.Error("Error at line " + (lno + 1) + ": " + e.Message);
					// A register that the grid has no row for leaves the list too: rows and registers keep one index
					if (mainDGW.Rows.Count == lno || mainDGW.Rows[lno].IsNewRow) {
						list.RemoveAt(lno);
						continue;
					}
				}

				++lno;
			}

			// Ranges from an earlier connection are dropped before the new ones are added.
			foreach (List<Range> li2 in m_ranges)
				li2.Clear();

			// Add all ranges
			m_ranges[0].AddRange(Utils.ExtractRanges(lh.ToArray()));
			m_ranges[1].AddRange(Utils.ExtractRanges(li.ToArray()));
			m_ranges[2].AddRange(Utils.ExtractRanges(lc.ToArray()));
			m_ranges[3].AddRange(Utils.ExtractRanges(ld.ToArray()));

			// Populate our cache
			for (int i = 0; i < 8; ++i) {
				for (int j = 0; j < 4; ++j) {
					foreach (Range range in m_ranges[j]) {
						for (int k = range.Min; k <= range.Max; ++k) {
							m_cache.Add(i + "_" + m_registers[j] + "_" + k, (UInt16)0);
						}
					}
				}
			}
		}

		private void mainDGW_CancelRowEdit(object sender, QuestionEventArgs e) {
		}

		/// <summary>
		/// Reports the row as dirty exactly while the current cell is; in virtual mode, the grid
		/// asks this to decide whether a row edit is pending.
		/// </summary>
		private void mainDGW_RowDirtyStateNeeded(object sender, System.Windows.Forms.QuestionEventArgs e) {
			e.Response = mainDGW.IsCurrentCellDirty;
		}

		private void mainDGW_RowValidated(object sender, DataGridViewCellEventArgs e) {
		}

		/// <summary>
		/// Supplies each cell's display value from the cache. The row's register table picks the
		/// cache key, the colors and how the raw 16-bit value is shown. Slave columns of a
		/// MasterOnly register are made read-only and left without a value.
		/// </summary>
		private void mainDGW_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e) {
			ArrayList list = (ArrayList)m_et1120config["Registers"];
			if (e.RowIndex >= list.Count) {
				log.Error("CellValueNeeded requested unknown register");
				return;
			}

			Hashtable ht = (Hashtable)list[e.RowIndex];

			if (ht.ContainsKey("MasterOnly") && (Boolean)ht["MasterOnly"] && e.ColumnIndex > 0) {
				mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly = true;
				return;
			}

			// Generate key
			int offset = int.Parse(ht["Offset"].ToString());
			object value;
			if (((String)ht["RegType"]).Equals("Input", StringComparison.CurrentCultureIgnoreCase))
				value = m_cache[e.ColumnIndex + "_i_" + offset];
			else if (((String)ht["RegType"]).Equals("Holding", StringComparison.CurrentCultureIgnoreCase))
				value = m_cache[e.ColumnIndex + "_h_" + offset];
			else if (((String)ht["RegType"]).Equals("Discrete", StringComparison.CurrentCultureIgnoreCase))
				value = m_cache[e.ColumnIndex + "_d_" + offset];
			else if (((String)ht["RegType"]).Equals("Coil", StringComparison.CurrentCultureIgnoreCase))
				value = m_cache[e.ColumnIndex + "_c_" + offset];
			else
				return;

			// Polled coils and discretes may be stored as bool; mapping them to 1 or 0 lets them
			// share the combobox and text conversions below.
			if (value.ToString().ToLowerInvariant().Equals("true")) {
				value = (UInt16)1;
			} else if (value.ToString().ToLowerInvariant().Equals("false")) {
				value = (UInt16)0;
			}

			// Determine type
			string type = ht.GetString("Type", "Text").ToLowerInvariant();

			// Custom colors
			DataGridViewCell styledCell = mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex];
			// Colors are given by name and resolved with Color.FromName.
			if (ht.ContainsKey("BgColor"))
				styledCell.Style.BackColor = Color.FromName(ht.GetString("BgColor"));
			if (ht.ContainsKey("FgColor"))
				styledCell.Style.ForeColor = Color.FromName(ht.GetString("FgColor"));

			if (type.Equals("combobox")) {
				DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex];

				// Read-only comboboxes are drawn flat and, unless DontColor is set, colored green
				// for 1 and red for 0; other values keep the earlier color.
				if (ht.ContainsKey("ReadOnly") && (bool)ht["ReadOnly"]) {
					cell.FlatStyle = FlatStyle.Flat;
					if (!ht.ContainsKey("DontColor") || !(bool)ht["DontColor"])
					{
						if ((UInt16)value == 1)
							cell.Style.BackColor = System.Drawing.Color.Green;
						else if ((UInt16)value == 0)
							cell.Style.BackColor = System.Drawing.Color.Red;
					}
				}

				UInt16 val = Convert.ToUInt16(value);

				// Shows the item whose Value equals the cached number; when none matches, e.Value
				// stays unset.
				foreach (Object obj in cell.Items) {
					RegisterComboboxItem item = (RegisterComboboxItem)obj;
					if (item.Value == val) {
						e.Value = item;
						return;
					}
				}

			} else if (type.Equals("text")) {
				// Text cells show the raw value, or for float input that value divided by
				// Precision. With precision 10, raw 65531 shows -0.5 on a signed register and
				// 6553.1 on an unsigned one.
				string input = ht.GetString("Input", "Integer").ToLowerInvariant();
				UInt16 v = UInt16.Parse(value.ToString());
				if (input.Equals("float")) {
					float prec = ht.GetFloat("Precision", 10f);
					float val = (ht.ContainsKey("Signed") && (Boolean)ht["Signed"] ? (Int32)(Int16)v : v) / prec;
					e.Value = val;
				} else {
					if (ht.ContainsKey("Signed") && (Boolean)ht["Signed"])
						e.Value = (Int16)v;
					else
						e.Value = v;
				}
			} else {
				log.Error("Value needed, unknown Type.");
				e.Value = "N/A";
			}
		}

		/// <summary>
		/// Only records the edit; the write happens in CellEndEdit, where it can still be confirmed
		/// or rejected.
		/// </summary>
		private void mainDGW_CellValuePushed(object sender, System.Windows.Forms.DataGridViewCellValueEventArgs e) {
			m_pushed = new object[] { e.RowIndex, e.ColumnIndex, e.Value };
		}

		/// <summary>
		/// Moves onto the UI thread with a blocking Invoke, then makes the first row editable again
		/// after SetDevice locked it.
		/// </summary>
		private void UpdateCellHack() {
			if (this.InvokeRequired) {
				this.Invoke(new UpdateCellHackDelegate(UpdateCellHack));
			} else {
				mainDGW.Rows[0].ReadOnly = false;			
			}
		}

		/// <summary>
		/// Poll loop running on m_thread. For each module, it reads every range of every kind,
		/// compares the results with the cache, stores changes under the lock and asks the UI
		/// thread to redraw the matching cell. It ends when m_stop is set, or when any read throws,
		/// in which case Disconnected closes the port.
		/// </summary>
		protected void UpdateValues() {
			do {
				if (m_stop)
					return;

				if (m_pauseUpdate)
					continue;

				for (int i = 0; i < m_nmod; ++i) {
					// Module i's registers start at i times the stride, so module 3 with a stride
					// of 1000 starts at 3000.
					UInt16 realOffset = (UInt16)(m_modMultiply * i);
					try {
						List<UInt16> tmp = new List<ushort>();
						foreach (Range range in m_ranges[0]) {
							tmp.AddRange(m_master.ReadHoldingRegisters(m_addr, (UInt16)(realOffset + range.Min), range.Len));
						} 
						UInt16[] uh = tmp.ToArray();
						Thread.Sleep(10);
						tmp.Clear();

						foreach (Range range in m_ranges[1]) {
							tmp.AddRange(m_master.ReadInputRegisters(m_addr, (UInt16)(realOffset + range.Min), range.Len));
						}
						UInt16[] ui = tmp.ToArray();
						Thread.Sleep(10);

						List<bool> tmp2 = new List<bool>();
						foreach (Range range in m_ranges[2]) {
							tmp2.AddRange(m_master.ReadCoils(m_addr, (UInt16)(realOffset + range.Min), range.Len));
						}
						bool[] bc = tmp2.ToArray();
						Thread.Sleep(10);
						tmp2.Clear();

						foreach (Range range in m_ranges[3]) {
							tmp2.AddRange(m_master.ReadInputs(m_addr, (UInt16)(realOffset + range.Min), range.Len));
						}
						bool[] bd = tmp2.ToArray();
						Thread.Sleep(10);

						// Result arrays in m_registers order, so curRegNum picks both the array
						// and the key letter.
						object[] arr = { uh, ui, bc, bd };

						for (int curRegNum = 0; curRegNum < 4; ++curRegNum)
						{
							int max = 0;
							foreach (Range range in m_ranges[curRegNum])
							{
								max += range.Len;
							}
							// Reads were concatenated range by range, so position j is mapped back
							// to its offset by walking the ranges. With ranges Min 0 Len 3 and Min
							// 10 Len 2, j = 3 skips the first three and gives offset 10, and j = 4
							// gives 11.
							for (UInt16 j = 0; j < max; ++j)
							{
								int offset = 0, preceding = 0;
								foreach (Range range in m_ranges[curRegNum])
								{
									if (j < range.Len + preceding)
									{
										offset = range.Min + j - preceding;
										break;
									}

									preceding += range.Len;
								}
								string key = i + "_" + m_registers[curRegNum] + "_" + offset;
								bool change = false;
								// Value comparison for each
								if (curRegNum < 2) {
									UInt16 old = Convert.ToUInt16(m_cache[key]);
									UInt16 value = ((UInt16[])arr[curRegNum])[j];
									if (old != value)
									{
										change = true;
										lock (m_cache)
											m_cache[key] = value;
									}
								} else {
									bool old = Convert.ToBoolean(m_cache[key]);
									bool value = ((bool[])arr[curRegNum])[j];
									if (old != value)
									{
										change = true;
										lock (m_cache)
											m_cache[key] = value;
									}
								}
								if (change)
								{
									// Invalidate
									foreach (Hashtable ht in (ArrayList)m_et1120config["Registers"])
									{
										// Find correct register
										if (m_mappings.ContainsKey(m_registers[curRegNum] + "_" + offset))
										{
											int number = m_mappings[m_registers[curRegNum] + "_" + offset];
											int column = i;
											// The grid belongs to the UI thread, so the redraw is
											// posted with BeginInvoke, which does not wait. Row
											// and column are copied into locals for the lambda.
											// Redrawing makes the grid call CellValueNeeded, which
											// reads the new cache value.
											mainDGW.BeginInvoke((MethodInvoker)(() => mainDGW.InvalidateCell(mainDGW.Rows[number].Cells[column])));
										}
									}
								}
							}
						}

						// After the first completed pass over a module, the row locked in
						// SetDevice is released.
						if (mainDGW.Rows[0].ReadOnly)
							UpdateCellHack();
					} catch (Exception ex) {
						log.Error("Disconnected, terminating UploadValues thread: " + ex.Message);
						Disconnected();
						return;
					}
				}
			} while(true);
		}

		/// <summary>
		/// Runs on the UI thread, using Invoke when called from the poll thread. It closes the port
		/// if open, logging rather than throwing on failure, and shows the disconnected status. It
		/// reopens the connection dialog unless the form is closing or the dialog is already
		/// visible.
		/// </summary>
		protected void Disconnected() {
			if (this.InvokeRequired == true) {
				this.Invoke(new DisconnectedDelegate(Disconnected));
			} else {
				try {
					log.Debug("Closing port.");
					if (m_port.IsOpen) {
						log.Debug("Port is opened, trying to close it.");
						try {
							m_port.Close();
						} catch (Exception ex) {
							log.Error("Error closing the port: " + ex.Message);
						}
					} else {
						log.Debug("Port is not opened anyway.");
					}
				} catch (Exception ex) {
					log.Error("Closing port: " + ex.Message);
				}

				connectionSL.Image = ET1120.Properties.Resources.disconnect;
				connectionSL.Text = Config.GetString("LDisconnected", "Disconnected");

				m_connectionWindow.ShowScanning();
				if (!m_stop && !m_connectionWindow.Visible) {
					m_connectionWindow.ShowDialog(this);	
				}
			}
		}

		/// <summary>
		/// Shows status text with an info icon, while StatusWarn uses a warning icon.
		/// </summary>
		void StatusInfo(string str) {
			statusSL.Text = str;
			statusSL.Image = ET1120.Properties.Resources.get_info.ToBitmap();
		}

		void StatusWarn(string str) {
			statusSL.Text = str;
			statusSL.Image = ET1120.Properties.Resources.warning.ToBitmap();
		}

		/// <summary>
		/// One About window is reused for the whole process because m_about is static.
		/// </summary>
		private void aboutToolStripMenuItem_Click(object sender, System.EventArgs e) {
			if (m_about == null)
				m_about = new About();

			m_about.StartPosition = FormStartPosition.CenterParent;
			m_about.ShowDialog();
		}

		private void connectB_Click(object sender, System.EventArgs e) {
			m_connectionWindow.StartPosition = FormStartPosition.CenterParent;
			m_connectionWindow.ShowDialog(this);	
		}

		/// <summary>
		/// Reads a JSON file whose keys use the cache layout module_letter_offset, as written by
		/// export, and writes it to the device. Only h and c entries are used. Each module gets a
		/// 40-slot holding array and an 8-slot coil array, so larger offsets throw. Slots missing
		/// from the file are written as 0 or false.
		/// </summary>
		private void importB_Click(object sender, EventArgs e) {
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = Config.GetString("LFExtET1", "ET1120 Configuration files") + " (*.et1)|*.et1|" + Config.GetString("LFExtAll", "All files") + " (*.*)|*.*";
			ofd.AddExtension = true;
			ofd.DefaultExt = "et1";
			ofd.FilterIndex = 0;

			if (ofd.ShowDialog() == DialogResult.OK) {
				using (StreamReader sr = new StreamReader(ofd.FileName)) {
					Hashtable ht = (Hashtable)JSON.JsonDecode(sr.ReadToEnd());
					IDictionaryEnumerator it = ht.GetEnumerator();
					Dictionary<UInt16, Dictionary<string, object>> values = new Dictionary<ushort, Dictionary<string, object>>();

					while (it.MoveNext()) {
						DictionaryEntry entry = (DictionaryEntry)it.Current;
						string key = (string)entry.Key;
						string[] arr = key.Split('_');

						UInt16 id = UInt16.Parse(arr[0]);
						string type = arr[1];
						int offset = Int32.Parse(arr[2]);

						if (!values.ContainsKey(id)) {
							values[id] = new Dictionary<string, object>();
							Dictionary<string, object> onedev = values[id];
							onedev["h"] = new UInt16[40];
							onedev["c"] = new bool[8];
						}

						if (type == "h") {
							UInt16[] arr2 = (UInt16[])values[id]["h"];
							arr2[offset] = Convert.ToUInt16(entry.Value);
						}

						if (type == "c") {
							bool[] arr2 = (bool[])values[id]["c"];
							arr2[offset] = Convert.ToBoolean(entry.Value);
						}
					}

					Dictionary<UInt16, Dictionary<string, object>>.Enumerator it2 = values.GetEnumerator();
					while (it2.MoveNext()) {
						UInt16 id = it2.Current.Key;
						UInt16[] holdingRegs = (UInt16[])it2.Current.Value["h"];
						// Slots 28 and 29 are overwritten from the live connection: the current
						// address, and a code from the current baud rate, from 1 for 2400 up to 5
						// for 38400. Any other rate leaves the imported value in place.
						holdingRegs[28] = m_addr;
						switch (m_port.BaudRate) {
						case 2400:
							holdingRegs[29] = 1;
							break;
						case 4800:
							holdingRegs[29] = 2;
							break;
						case 9600:
							holdingRegs[29] = 3;
							break;
						case 19200:
							holdingRegs[29] = 4;
							break;
						case 38400:
							holdingRegs[29] = 5;
							break;
						}

						bool[] coil = (bool[])it2.Current.Value["c"];

						// Set new write timeout
						int oldWriteTimeout = m_master.Transport.WriteTimeout;
						// Raised to 5000 for the bulk writes and restored after each module,
						// including on the skip path.
						m_master.Transport.WriteTimeout = 5000;

						// Catch out of reach devices
						if (id > m_nmod - 1) {
							m_master.Transport.WriteTimeout = oldWriteTimeout;
							continue;
						}

						// Holding registers go out as four writes of ten each, at the module base
						// plus 0, 10, 20 and 30; then all eight coils are written from the module
						// base.
						for (int i = 0; i < 4; ++i) {
							UInt16[] tmp = new UInt16[10];
							Array.Copy(holdingRegs, i*10, tmp, 0, 10);
							m_master.WriteMultipleRegisters(m_addr, (UInt16)(id * m_modMultiply + i*10), tmp);
						}
						m_master.WriteMultipleCoils(m_addr, (UInt16)(id * m_modMultiply), coil);

						// Clean up
						m_master.Transport.WriteTimeout = oldWriteTimeout;
					}
				}
			} 
		}

		/// <summary>
		/// Serializes the whole cache under the lock, giving one entry per module_letter_offset key
		/// with the last polled or written value; import reads the same layout.
		/// </summary>
		private void exportB_Click(object sender, EventArgs e) {
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Filter = "ET1120 Configuration File (*.et1)|*.et1|All files (*.*)|*.*";
			sfd.DefaultExt = "et1";
			sfd.AddExtension = true;
			sfd.FilterIndex = 0;

			if (sfd.ShowDialog() == DialogResult.OK) {
				using (StreamWriter sw = new StreamWriter(sfd.FileName)) {
					string str;
					lock (m_cache)
						str = JSON.JsonEncode(m_cache);
					sw.Write(str);
				}
			} 

		}

		private void aboutB_Click(object sender, EventArgs e) {
			if (m_about == null)
				m_about = new About();

			m_about.StartPosition = FormStartPosition.CenterParent;
			m_about.ShowDialog();
		}

		/// <summary>
		/// Shows rows whose header text contains the filter text, ignoring case; an empty filter
		/// shows every row.
		/// </summary>
		private void filterTST_TextChanged(object sender, EventArgs e) {
			foreach (DataGridViewRow row in mainDGW.Rows) {
				row.Visible = row.HeaderCell.Value.ToString().ToLowerInvariant().Contains(filterTST.Text.ToLowerInvariant());
			}
		}
	}
}

/*
 * Runs the main window of a Modbus configuration tool: a virtual-mode grid whose rows come from a
 * per-model JSON register list and whose columns are the master and each slave module. SetDevice
 * builds the Modbus master and the grid, then starts a poll thread that reads every module's
 * holding, input, coil and discrete ranges into m_cache and asks the UI thread to repaint changed
 * cells. CellValueNeeded reads the displayed values back out of that cache. Edits go from
 * CellValuePushed through m_pushed to CellEndEdit, which validates them, writes the register and
 * updates the cache. Export saves the cache as JSON, and import writes such a file's holding
 * registers and coils back to the device; both need SetDevice to have run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Modbus;
using Modbus.Device;
using System.IO.Ports;
using System.Collections;
using Procurios.Public;
using System.Text;
using System.IO;

namespace ET1120
{
    public partial class Main : Form
    {
        /// <summary>
        /// Set to the last constructed window; read through Instance.
        /// </summary>
        private static Main m_instance = null;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by both about handlers, created on first use and reused afterwards.
        /// </summary>
        private static About m_about = null;

        // [0] = Holding registers, [1] = Input registers, [2] = Coils, [3] = Discrete inputs
        private Dictionary<String, int> m_mappings = new Dictionary<string, int>();
        /// <summary>
        /// Counts read from each module on every poll, in the order of the comment above.
        /// GenerateUI prefills the cache with the same counts.
        /// </summary>
        private ushort[] m_ranges = new ushort[] { 40, 6, 8, 3 };
        /// <summary>
        /// One-letter register kinds used in cache keys "column_kind_offset", for example "2_h_5",
        /// and in m_mappings keys "kind_offset", for example "h_5", which map to a grid row index.
        /// </summary>
        private readonly String[] m_registers = new String[] { "h", "i", "c", "d" };

        /// <summary>
        /// Holds the last known value of every register of modules 0 to 7, keyed as above. The poll
        /// thread and the edit handler write to it under a lock on itself, and CellValueNeeded and
        /// export read it. Holding and input values are UInt16. Coil and discrete values start as
        /// UInt16 0 and become bool once they have been polled.
        /// </summary>
        private Hashtable m_cache = new Hashtable();
        /// <summary>
        /// Address distance between consecutive modules: register k of module n sits at k + n *
        /// m_modMultiply. SetDevice sets it to 4096 or 1000 depending on the model.
        /// </summary>
        private int m_modMultiply = 1000;

        /// <summary>
        /// Created in OnShown and reused for every connect and reconnect dialog.
        /// </summary>
        private Connection m_connectionWindow;
        /// <summary>
        /// Grid text colors captured in the constructor, so that ViewEnabled can restore them after
        /// graying the grid.
        /// </summary>
        private Color m_colH;
        private Color m_rowH;
        private Color m_c;
        private SerialPort m_port;
        /// <summary>
        /// Created in SetDevice over m_port. Every read and write in this class goes through it
        /// with unit address m_addr.
        /// </summary>
        private IModbusMaster m_master;
        private byte m_addr;
        /// <summary>
        /// Number of modules polled: the master plus nmod slaves, so a module index equals its grid
        /// column index.
        /// </summary>
        private int m_nmod;
        private Thread m_thread;
        private bool m_viewEnabled;
        /// <summary>
        /// Decoded JSON register list. Its "Registers" array is indexed in step with the grid rows.
        /// </summary>
        private Hashtable m_et1120config;
        /// <summary>
        /// Read only by UpdateValues, which skips polling while it is true.
        /// </summary>
        private bool m_pauseUpdate;

        public Main()
        {
            InitializeComponent();

            log.Info("ET1120 Configurator started");
            m_instance = this;

            // Remembers the designer's default colors before anything changes them; ViewEnabled
            // puts these back.
            m_colH = mainDGW.ColumnHeadersDefaultCellStyle.ForeColor;
            m_rowH = mainDGW.RowHeadersDefaultCellStyle.ForeColor;
            m_c = mainDGW.ForeColor;
            
            // Load the configuration file
            Config = new Config();

            // Update default status text
            connectionSL.Text = Config.GetString("LDisconnected", "Disconnected");

            mainDGW.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            mainDGW.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            mainDGW.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 12);
            mainDGW.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            mainDGW.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            mainDGW.RowHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // In virtual mode the grid holds no values itself. It asks CellValueNeeded for each
            // visible cell and hands edits to CellValuePushed.
            mainDGW.VirtualMode = true;
            mainDGW.CellValueNeeded += new DataGridViewCellValueEventHandler(mainDGW_CellValueNeeded);
            mainDGW.CellValuePushed += new DataGridViewCellValueEventHandler(mainDGW_CellValuePushed);
            mainDGW.RowValidated += new DataGridViewCellEventHandler(mainDGW_RowValidated);
            mainDGW.RowDirtyStateNeeded += new QuestionEventHandler(mainDGW_RowDirtyStateNeeded);
            mainDGW.CancelRowEdit += new QuestionEventHandler(mainDGW_CancelRowEdit);
            mainDGW.CellEnter += new DataGridViewCellEventHandler(mainDGW_CellEnter);
            mainDGW.CurrentCellDirtyStateChanged += new EventHandler(mainDGW_CurrentCellDirtyStateChanged);
            mainDGW.CellEndEdit += new DataGridViewCellEventHandler(mainDGW_CellEndEdit);

            aboutB.Image = Properties.Resources.icon.ToBitmap();
            connectB.DisplayStyle = exportB.DisplayStyle = importB.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            connectB.Text = Config.GetString("LConnect", "&Connect");
            exportB.Text = Config.GetString("LExport", "&Export");
            importB.Text = Config.GetString("LImport", "&Import");
            filterTSL.Text = Config.GetString("LFilter", "&Filter");
            Text = Config.GetString("LTitle", "ET1120 Configuration Tool");
            Load += new EventHandler(Main_Load);
        }

        /// <summary>
        /// Turns the value recorded by CellValuePushed into a device write, but only when m_pushed
        /// matches this cell. It validates the value against the register's JSON description,
        /// writes it over Modbus and stores it in the cache. Any exception, including parse and
        /// range failures, lands in the catch, which logs it and shows it in the status bar without
        /// writing.
        /// </summary>
        void mainDGW_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (m_pushed != null)
            {
                // There is some changed value that has not been reported as changed
                // fix it here
                if ((int)m_pushed[0] == e.RowIndex && (int)m_pushed[1] == e.ColumnIndex)
                {
                    try
                    {
                        // The row index equals the register index because GenerateUI drops
                        // registers it could not turn into a row.
                        ArrayList registers = (ArrayList)m_et1120config["Registers"];
                        Hashtable reg = (Hashtable)(registers[e.RowIndex]);

                        // Registers flagged Confirm ask first. Any answer other than Yes discards
                        // the pending value without writing.
                        if (reg.ContainsKey("Confirm") && (bool)reg["Confirm"] == true)
                        {
                            if (MessageBox.Show(Config.GetString("LConfirmText", "You will be disconnected from the device with this change. Are you sure ?"), Config.GetString("LConfirmCaption", "Are you sure"), MessageBoxButtons.YesNo) != DialogResult.Yes)
                            {
                                m_pushed = null;
                                return;
                            }

                            // Remove event handler otherwise it will send the change twice
                            mainDGW.CellEndEdit -= mainDGW_CellEndEdit;
                        }

                        object newValueObject = m_pushed[2];
                        // UInt16.MaxValue marks "no option matched" for the combobox branch below.
                        ushort newValue = UInt16.MaxValue;
                        // Type, and RegType further down, are compared lowercased, so "Combobox"
                        // and "COMBOBOX" both match.
                        String type = reg.GetString("Type","Text").ToLowerInvariant();
                        if (type.Equals("combobox"))
                        {
                            DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)(mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex]);
                            RegisterComboboxItem selItem = null;
                            // The pushed value is compared with each option's display text; the
                            // first match supplies the number to write.
                            foreach (Object item in cell.Items)
                            {
                                selItem = (RegisterComboboxItem)item;
                                if (selItem.ToString().Equals(newValueObject))
                                {
                                    newValue = (ushort)selItem.Value;
                                    break;
                                }
                            }

                            if (newValue == UInt16.MaxValue)
                            {
                                log.Error("No value");
                                return;
                            }
                        }
                        else if (type.Equals("text"))
                        {
                            String input = reg.GetString("Input","Integer").ToLowerInvariant();
                            int min, max;

                            if (input.Equals("integer"))
                            {
                                // Signed input is parsed as Int16 and kept as its two's-complement
                                // bit pattern, so "-1" becomes 65535. Min and Max are then checked
                                // against the signed reading.
                                if (reg.ContainsKey("Signed") && (bool)reg["Signed"] == true)
                                {
                                    min = reg.GetInt("Min", Int16.MinValue);
                                    max = reg.GetInt("Max", Int16.MaxValue);
                                    newValue = (ushort)Int16.Parse(newValueObject.ToString());
                                }
                                else
                                {
                                    min = reg.GetInt("Min", UInt16.MinValue);
                                    max = reg.GetInt("Max", UInt16.MaxValue);
                                    newValue = UInt16.Parse(newValueObject.ToString());
                                }
                            }
                            else if (input.Equals("float"))
                            {
                                // Float input is scaled by Precision and rounded to an integer.
                                // With Precision 10, "12.34" becomes 123 and "-1.5" becomes -15,
                                // stored as 65521. Min and Max are scaled the same way, so a Max
                                // of 100 allows up to 1000.
                                float precision = reg.GetFloat("Precision", 10);

                                if (reg.ContainsKey("Signed") && (bool)reg["Signed"] == true)
                                {
                                    min = (int)Math.Round(reg.GetFloat("Min", Int16.MinValue / precision) * precision);
                                    max = (int)Math.Round(reg.GetFloat("Max", Int16.MaxValue / precision) * precision);
                                    newValue = (ushort)Convert.ToInt16(Math.Round(Single.Parse(newValueObject.ToString())*precision));
                                }
                                else
                                {
                                    min = (int)Math.Round(reg.GetFloat("Min", UInt16.MinValue) * precision);
                                    // With precision 10, the 6553f here scales to 65530.
                                    max = (int)Math.Round(reg.GetFloat("Max", 6553f) * precision);
                                    newValue = Convert.ToUInt16(Math.Round(Single.Parse(newValueObject.ToString())*precision));
                                }
                            }
                            else
                            {
                                log.Error("Unknown input type");
                                throw new Exception("Unknown input");
                            }

                            // Signed registers are range-checked on their signed reading, so a
                            // stored 65521 is compared as -15.
                            int newVal = (reg.ContainsKey("Signed") && (bool)reg["Signed"] == true) ? (int)(short)newValue : newValue;

                            if (newVal < min)
                            {
                                throw new Exception(Config.GetString("LErrorMin", "Value below minimum"));
                            }
                            if (newVal > max)
                            {
                                throw new Exception(Config.GetString("LErrorMax", "Value above maximum"));
                            }
                        }
                        else if (type.Equals("checkbox"))
                        {
                            throw new Exception("Not supported yet");
                        }
                        else
                        {
                            throw new Exception("Unknown type");
                        }

                        // Perform value update
                        String regType = reg.GetString("RegType","Holding").ToLowerInvariant();
                        // The write address adds the column's module block. Offset 5 in column 2
                        // goes to 5 + 2 * 1000 = 2005 with a stride of 1000, or to 8197 with 4096.
                        ushort offset = (UInt16)Int32.Parse(reg["Offset"].ToString());
                        ushort totalOffset = (ushort)(offset + m_modMultiply * e.ColumnIndex);
                        String regHashType = "";

                        if (regType.Equals("holding"))
                        {
                            regHashType = "h";
                            m_master.WriteSingleRegister(m_addr, totalOffset, newValue);
                        }
                        else if (regType.Equals("input"))
                        {
                            throw new Exception("Cannot not write to input register");
                        }
                        else if (regType.Equals("discrete"))
                        {
                            throw new Exception("Cannot not write to input register");
                        }
                        else if (regType.Equals("coil"))
                        {
                            regHashType = "c";
                            // Coils treat any non-zero value as on.
                            m_master.WriteSingleCoil(m_addr, totalOffset, newValue != 0);
                        }
                        else
                        {
                            throw new Exception("Unknown reg type");
                        }

                        // The cache key uses the configured offset, not totalOffset, which matches
                        // the keys used by UpdateValues and CellValueNeeded. The grid therefore
                        // shows the new value before the next poll.
                        String cacheReg = e.ColumnIndex+"_"+regHashType+"_"+offset;

                        lock (m_cache)
                        {
                            m_cache[cacheReg] = newValue;
                        }

                        StatusInfo("OK");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Could not write: " + ex.Message);
                        StatusWarn(ex.Message);
                    }

                    // Clearing m_pushed here means a second CellEndEdit call for the same edit
                    // finds nothing to write.
                    m_pushed = null;
                }
            }
        }

        void Main_Load(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Committing on every dirty change fires CellValuePushed at once, so a combobox pick is
        /// written without first leaving the cell.
        /// </summary>
        void mainDGW_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            mainDGW.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Entering a cell starts editing immediately and opens a combobox's list, so one click is
        /// enough to pick a value.
        /// </summary>
        void mainDGW_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            mainDGW.BeginEdit(true);

            DataGridViewCell cell = mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell is DataGridViewComboBoxCell)
            {
                if (mainDGW.EditingControl != null && mainDGW.EditingControl is ComboBox)
                {
                    ComboBox cb = mainDGW.EditingControl as ComboBox;
                    cb.DroppedDown = true;
                }
            }


        }

        /// <summary>
        /// Copies the combobox's edited value into the current cell and commits it.
        /// </summary>
        void cb_SelectedIndexChanged(object sender, EventArgs e) {
            mainDGW.CurrentCell.Value = mainDGW.CurrentCell.EditedFormattedValue;
            mainDGW.CommitEdit(DataGridViewDataErrorContexts.Commit);

            if (mainDGW.CurrentCell.RowIndex == 1)
            {
                ComboBox combo = (ComboBox)sender;
            }
        }

        /// <summary>
        /// Set by OnClosing and polled by UpdateValues; it is volatile so the poll thread sees the
        /// change.
        /// </summary>
        volatile bool m_stop = false;

        /// <summary>
        /// Text lookup created in the constructor; every label and message in this class goes
        /// through its GetString.
        /// </summary>
        public static Config Config;

        /// <summary>
        /// Stops the poll thread before the window goes away. m_stop makes UpdateValues return on
        /// its next loop pass. The short Join timeouts let queued Invoke calls run on this thread,
        /// so the poll thread can reach that check.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            m_stop = true;
            if (m_thread != null)
            {
                while (!m_thread.Join(10))
                {
                    Application.DoEvents(); // the poll thread may be waiting in an Invoke
                }
            }
        }

        /// <summary>
        /// Returns the last constructed window, for code that holds no reference to it.
        /// </summary>
        public static Main Instance
        {
            get
            {
                return m_instance;
            }
        }

        /// <summary>
        /// The connection dialog is modal, so AllowUserToAddRows is switched off only after
        /// ShowDialog returns.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Fake close of connection window, show only at start then exit it
            m_connectionWindow = new Connection(this);

            connectToolStripMenuItem_Click(null, EventArgs.Empty);
            mainDGW.AllowUserToAddRows = false;
        }

        /// <summary>
        /// Shows the connection dialog centred over this window; OnShown calls it at start-up.
        /// </summary>
        void connectToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            m_connectionWindow.StartPosition = FormStartPosition.CenterParent;
            m_connectionWindow.ShowDialog(this);
        }

        /// <summary>
        /// Called when a device is found, possibly from another thread; in that case it re-runs
        /// itself on the UI thread through Invoke. It picks the address stride from the model,
        /// closes the connection dialog, creates the Modbus master and the grid, then starts the
        /// poll thread. An unknown model throws before any field changes.
        /// </summary>
        internal void SetDevice(SerialPort port, byte addr, int nmod, String model, String rev)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetDeviceDelegate(SetDevice),
                    new Object[] { port, addr, nmod, model, rev });
                return;
            }

            if (model == "ET1120")
            {
                m_modMultiply = 4096;
            }
            else if(model == "ET1121")
            {
                m_modMultiply = 1000;
            }
            else
            {
                 throw new Exception("Unknown device model");
            }

            m_connectionWindow.ShowManualConnect();
            m_connectionWindow.Close();

            m_port = port;
            m_master = ModbusSerialMaster.CreateRtu(port);
            m_addr = addr;
            m_nmod = nmod+1; // Number of NMOD to control
            
            connectionSL.Image = Properties.Resources.connect;
            connectionSL.Text = String.Format(Config.GetString("LSConnected", "Connected to {0}"), addr+"@"+port.BaudRate);

            try
            {
                GenerateUI(nmod, model);
                // Row 0 stays read-only until UpdateValues finishes its first successful module
                // pass and UpdateCellHack clears the flag.
                mainDGW.Rows[0].ReadOnly = true;
            }
            catch (Exception)
            {
                log.Error("Could not generate UI, possible corrupt ET1120.json file.");
                StatusWarn("Could not generate UI, possible corrupt ET1120.json file.");

                // Without a grid the poll thread is not started.
                return;
            }

            mainDGW.CellEndEdit += new DataGridViewCellEventHandler(mainDGW_CellEndEdit);

            // Start thread updating values
            m_thread = new Thread(this.UpdateValues);
            m_thread.Start();
            do
            {
                // HACK: Wait for thread to start running
            }
            while (!m_thread.IsAlive);

            // Reschedule thread so it can run
            Thread.Sleep(1);
            
        }

        /// <summary>
        /// Clears the selected cells before disabling, so no highlight stays on the grayed grid.
        /// Enabling restores the colors saved in the constructor.
        /// </summary>
        protected bool ViewEnabled
        {
            set
            {
                if (value == true)
                {
                    mainDGW.Enabled = true;
                    mainDGW.ForeColor = m_c;
                    mainDGW.ColumnHeadersDefaultCellStyle.ForeColor = m_colH;
                    mainDGW.RowHeadersDefaultCellStyle.ForeColor = m_rowH;
                }
                else
                {
                    foreach (DataGridViewCell cell in mainDGW.SelectedCells)
                    {
                        cell.Selected = false;
                    }

                    mainDGW.Enabled = false;
                    mainDGW.ForeColor = Color.Gray;
                    mainDGW.ColumnHeadersDefaultCellStyle.ForeColor = Color.Gray;
                    mainDGW.RowHeadersDefaultCellStyle.ForeColor = Color.Gray;
                }
                m_viewEnabled = value;
            }
            get
            {
                return m_viewEnabled;
            }
        }

        /// <summary>
        /// Rebuilds the grid for a model: one Master column plus one column per slave, and one row
        /// per register in the model's JSON file. It also resets the cache and the row mappings, so
        /// it must run before polling starts. An unknown model or an unreadable file throws back to
        /// SetDevice.
        /// </summary>
        protected void GenerateUI(int slaves, String model)
        {
            mainDGW.CurrentCell = null;
            mainDGW.Columns.Clear();
            mainDGW.Rows.Clear();
            m_cache.Clear();
            m_mappings.Clear();

            mainDGW.Columns.Add("Master", "Master");
            for (int i = 0; i < slaves; i++)
            {
                mainDGW.Columns.Add("Slave" + (i + 1), "Slave" + (i + 1));
            }

            // The cache always covers modules 0 to 7, whatever the slave count: 8 * (40 + 6 + 8 +
            // 3) = 456 zero entries.
            for (int i = 0; i < 8; i++)
            {
                // Holding Registers
                for (int j = 0; j < m_ranges[0]; j++)
                {
                    m_cache.Add(i + "_" + m_registers[0] + "_" + j, (UInt16)0);
                }

                // Input Registers
                for (int j = 0; j < m_ranges[1]; j++)
                {
                    m_cache.Add(i + "_" + m_registers[1] + "_" + j, (UInt16)0);
                }

                // Coils
                for (int j = 0; j < m_ranges[2]; j++)
                {
                    m_cache.Add(i + "_" + m_registers[2] + "_" + j, (UInt16)0);
                }

                // Discrete inputs
                for (int j = 0; j < m_ranges[3]; j++)
                {
                    m_cache.Add(i + "_" + m_registers[3] + "_" + j, (UInt16)0);
                }
            }

            StreamReader sr = null;
            

            if (model == "ET1120")
            {
                // The register file is opened by its bare name, so it is looked up relative to the
                // current working directory.
                sr = new StreamReader("ET1120.json");
                
            }
            else if (model == "ET1121")
            {
                sr = new StreamReader("ET1121.json");
                
            }
            else
            {
                throw new Exception("Unknown device model");
            }

            using (sr)
            {
                m_et1120config = (Hashtable)Procurios.Public.JSON.JsonDecode(sr.ReadToEnd());
            }
            ArrayList registers = (ArrayList)m_et1120config["Registers"];
            // Enumerating a copy lets the catch below remove entries from the original list
            // without breaking the loop.
            IEnumerator registerEnumerator = new ArrayList(registers).GetEnumerator();

            int lineNo = 0;
            while (registerEnumerator.MoveNext())
            {
                try
                {
                    Hashtable reg = (Hashtable)registerEnumerator.Current;
                    DataGridViewRow row = new DataGridViewRow();

                    if (reg.ContainsKey("ReadOnly") && (Boolean)(reg["ReadOnly"]) == true)
                    {
                        row.ReadOnly = true;
                    }

                    // Create mappings
                    String type = reg["RegType"].ToString();
                    // Each register maps "kind_offset" to its row; for example, Holding at offset
                    // 4 on row 3 gives "h_4" -> 3. A repeated kind and offset makes Add throw, and
                    // that register ends up in the catch.
                    UInt16 type_offset = UInt16.Parse(reg["Offset"].ToString());
                    if (type.Equals("Holding", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_mappings.Add("h_" + type_offset, lineNo);
                    }
                    else if (type.Equals("Input", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_mappings.Add("i_" + type_offset, lineNo);
                    }
                    else if (type.Equals("Coil", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_mappings.Add("c_" + type_offset, lineNo);
                    }
                    else if (type.Equals("Discrete", StringComparison.CurrentCultureIgnoreCase))
                    {
                        m_mappings.Add("d_" + type_offset, lineNo);
                    }

                    // The header is the first letter of RegType, the one-based offset and the
                    // Header text: Holding, offset 4, "Mode" shows as "H5 - Mode". The filter box
                    // matches against this text.
                    row.HeaderCell.Value = type[0] + "" + (type_offset + 1) + " - " + reg.GetString("Header");
                    row.HeaderCell.ToolTipText = reg.GetString("Description");

                    // Adds one cell per column, master included. Each combobox cell gets its own
                    // option objects built from the register's Values list.
                    for (int i = 0; i < slaves + 1; i++)
                    {
                        String cellType = reg.GetString("Type");
                        if (cellType.Equals("Combobox", StringComparison.CurrentCultureIgnoreCase))
                        {
                            DataGridViewComboBoxCell cell = new DataGridViewComboBoxCell();
                            ArrayList options = (ArrayList)reg.Get("Values");

                            foreach (Hashtable option in options)
                            {
                                cell.Items.Add(new RegisterComboboxItem(option));
                            }

                            row.Cells.Add(cell);
                        }
                        else // Plain text or null
                        {
                            DataGridViewTextBoxCell cell = new DataGridViewTextBoxCell();
                            row.Cells.Add(cell);
                        }
                    }

                    mainDGW.Rows.Add(row);
                }
                catch (Exception ex)
                {
                    log.Error("Error at line " + (lineNo + 1) + ": " + ex.Message);
                    // A register that the grid has no row for leaves the list too: rows and registers keep one index
                    if (mainDGW.Rows.Count == lineNo || mainDGW.Rows[lineNo].IsNewRow)
                    {
                        registers.RemoveAt(lineNo);
                        continue;
                    }
                }

                // lineNo advances only after a register kept its row, so it stays equal to the
                // index of the next row.
                lineNo++;
            }
        }

        private void mainDGW_CancelRowEdit(object sender, System.Windows.Forms.QuestionEventArgs e)
        {
        }

        /// <summary>
        /// Virtual mode asks whether the row has unsaved changes; the answer is whether the current
        /// cell is dirty.
        /// </summary>
        private void mainDGW_RowDirtyStateNeeded(object sender, System.Windows.Forms.QuestionEventArgs e)
        {
            e.Response = mainDGW.IsCurrentCellDirty;
        }

        private void mainDGW_RowValidated(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {

        }

        /// <summary>
        /// Supplies each visible cell from the cache. The row's register picks the cache key
        /// column_kind_offset, and the register's Type and Input decide how the raw 16-bit value is
        /// shown.
        /// </summary>
        private void mainDGW_CellValueNeeded(object sender, System.Windows.Forms.DataGridViewCellValueEventArgs e)
        {
            ArrayList registers = (ArrayList)m_et1120config["Registers"];

            if (e.RowIndex > registers.Count)
            {
                log.Error("CellValueNeeded requested unknown register");
                return;
            }

            Hashtable reg = ((Hashtable)(registers[e.RowIndex]));
            // MasterOnly registers exist only in the master column; slave cells are made read-only
            // and left empty.
            if (reg.ContainsKey("MasterOnly") && (bool)reg["MasterOnly"] == true && e.ColumnIndex > 0)
            {
                mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly = true;
                return;
            }

            int offset = Int32.Parse(reg["Offset"].ToString());
            Object value;
            
            if (((String)reg["RegType"]).Equals("Input", StringComparison.CurrentCultureIgnoreCase))
            {
                value = m_cache[e.ColumnIndex + "_i_" + offset];
            }
            else if (((String)reg["RegType"]).Equals("Holding", StringComparison.CurrentCultureIgnoreCase))
            {
                value = m_cache[e.ColumnIndex + "_h_" + offset];
            }
            else if (((String)reg["RegType"]).Equals("Discrete", StringComparison.CurrentCultureIgnoreCase))
            {
                value = m_cache[e.ColumnIndex + "_d_" + offset];
            }
            else if (((String)reg["RegType"]).Equals("Coil", StringComparison.CurrentCultureIgnoreCase))
            {
                value = m_cache[e.ColumnIndex + "_c_" + offset];
            }
            else
            {
                return;
            }

            // Polled coils and discrete inputs are cached as bool. Turning them into 1 or 0 lets
            // the code below treat every value as a number.
            if (value.ToString().ToLowerInvariant().Equals("true"))
            {
                value = (UInt16)1;
            }
            else if (value.ToString().ToLowerInvariant().Equals("false"))
            {
                value = (UInt16)0;
            }

            String type = reg.GetString("Type","Text").ToLowerInvariant();
            DataGridViewCell styledCell = mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex];

            // BgColor and FgColor hold color names such as "Red", resolved through Color.FromName.
            if (reg.ContainsKey("BgColor"))
            {
                styledCell.Style.BackColor = Color.FromName(reg.GetString("BgColor"));
            }

            if (reg.ContainsKey("FgColor"))
            {
                styledCell.Style.ForeColor = Color.FromName(reg.GetString("FgColor"));
            }

            if (type.Equals("combobox"))
            {

                DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)(mainDGW.Rows[e.RowIndex].Cells[e.ColumnIndex]);

                // Read-only combobox registers show as flat cells, green for 1 and red for 0,
                // unless DontColor is set.
                if (reg.ContainsKey("ReadOnly") && (bool)reg["ReadOnly"] == true)
                {
                    cell.FlatStyle = FlatStyle.Flat;
                    
                    // Coloring
                    if (!reg.ContainsKey("DontColor") || (bool)reg["DontColor"] == false)
                    {
                        if ((ushort)value == 1)
                        {
                            cell.Style.BackColor = Color.Green;
                        }
                        else if ((ushort)value == 0)
                        {
                            cell.Style.BackColor = Color.Red;
                        } 
                    }
                }

                // Shows the option whose Value equals the cached number. With no match, e.Value
                // stays unset.
                UInt16 key = Convert.ToUInt16(value);
                
                foreach (Object obj in cell.Items)
                {
                    RegisterComboboxItem item = (RegisterComboboxItem)obj;

                    if (item.Value == key)
                    {
                        e.Value = item;
                        return;
                    }
                }

            }
            else if (type.Equals("text"))
            {
                String inputType = reg.GetString("Input","Integer").ToLowerInvariant();
                UInt16 convValue = UInt16.Parse(value.ToString());


                // Float registers are divided by Precision: raw 123 with Precision 10 shows 12.3.
                // A Signed raw 65521 is read as -15 and shows -1.5.
                if (inputType.Equals("float"))
                {
                    float precision = reg.GetFloat("Precision", 10f);
                    float convValue2 = (reg.ContainsKey("Signed") && (bool)reg["Signed"] == true ? (int)(Int16)convValue : convValue) / precision;
                    
                    e.Value = convValue2;
                    return;
                }

                // Signed integer registers show the Int16 reading of the same bits, so 65535 shows
                // as -1.
                if (reg.ContainsKey("Signed") && (bool)reg["Signed"] == true)
                {
                    e.Value = (Int16)convValue;
                    return;
                }
                
                e.Value = convValue;
                return;
            }
            else
            {
                log.Error("Value needed, unknown Type.");
                e.Value = "N/A";
            }
            return;
        }

        /// <summary>
        /// Holds the row, column and value of the latest pushed edit until CellEndEdit consumes it.
        /// </summary>
        object[] m_pushed = null;

        /// <summary>
        /// Virtual mode hands every committed edit here. The value is only recorded; the write
        /// happens in CellEndEdit.
        /// </summary>
        private void mainDGW_CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            m_pushed = new Object[] { e.RowIndex, e.ColumnIndex, e.Value };
        }

        delegate void UpdateCellHackDelegate();
        /// <summary>
        /// Makes row 0 editable again. The poll thread calls it, so it marshals itself onto the UI
        /// thread.
        /// </summary>
        private void UpdateCellHack()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateCellHackDelegate(UpdateCellHack));
                return;
            }

            mainDGW.Rows[0].ReadOnly = false;
        }

        /// <summary>
        /// Poll loop that runs on its own thread. For each module it reads the four ranges starting
        /// at slave * m_modMultiply, stores changed values in the cache and queues a repaint of the
        /// matching cell. It returns when m_stop is set, or when a read throws, in which case it
        /// first runs Disconnected.
        /// </summary>
        protected void UpdateValues()
        {
            while (true)
            {
                if (m_stop)
                {
                    return;
                }

                if (m_pauseUpdate)
                {
                    continue;
                }

                for (int slave = 0; slave < m_nmod; slave++)
                {
                    // Start of the module's block: slave 2 reads from address 2000 with a stride
                    // of 1000, or from 8192 with 4096.
                    UInt16 offset = (UInt16)(m_modMultiply * slave);

                    try
                    {
                        UInt16[] holdingRegs = m_master.ReadHoldingRegisters(m_addr, offset, m_ranges[0]);
                        // A 10 ms pause separates consecutive requests to the device.
                        Thread.Sleep(10);
                        UInt16[] inputRegs = m_master.ReadInputRegisters(m_addr, offset, m_ranges[1]);
                        Thread.Sleep(10);
                        bool[] coils = m_master.ReadCoils(m_addr, offset, m_ranges[2]);
                        Thread.Sleep(10);
                        bool[] discrete = m_master.ReadInputs(m_addr, offset, m_ranges[3]);
                        Thread.Sleep(10);

                        Object[] rets = new Object[] { holdingRegs, inputRegs, coils, discrete };

                        for (int curRegNum = 0; curRegNum < 4; curRegNum++)
                        {
                            // Compare range and notify if change
                            for (UInt16 i = 0; i < m_ranges[curRegNum]; i++)
                            {
                                String cacheReg = slave + "_" + m_registers[curRegNum] + "_" + i;
                                Boolean hasChanged = false;

                                // Indexes 0 and 1 are the UInt16 ranges, and 2 and 3 the bool
                                // ranges. Comparing with the cached value in the matching type
                                // means only real changes trigger a repaint.
                                if (curRegNum < 2)
                                {
                                    UInt16 oldValue = Convert.ToUInt16(m_cache[cacheReg]);
                                    UInt16 newValue = ((UInt16[])rets[curRegNum])[i];

                                    if (oldValue != newValue)
                                    {
                                        hasChanged = true;
                                        lock (m_cache)
                                        {
                                            m_cache[cacheReg] = newValue;
                                        }
                                    }
                                }
                                else
                                {
                                    Boolean oldValue = Convert.ToBoolean(m_cache[cacheReg]);
                                    Boolean newValue = ((Boolean[])rets[curRegNum])[i];

                                    if (oldValue != newValue)
                                    {
                                        hasChanged = true;
                                        lock (m_cache)
                                        {
                                            m_cache[cacheReg] = newValue;
                                        }
                                    }
                                }

                                if (hasChanged)
                                {
                                    // try to find correct row in cache
                                    ArrayList regs = (ArrayList)m_et1120config["Registers"];
                                    foreach (Hashtable reg in regs)
                                    {
                                        // The row comes from m_mappings by kind and offset.
                                        // Registers missing from the JSON list have no row and are
                                        // not repainted.
                                        if (m_mappings.ContainsKey(m_registers[curRegNum] + "_" + i))
                                        {
                                            // num and column are per-iteration copies, so each
                                            // queued repaint uses its own row and column.
                                            // BeginInvoke runs the repaint on the UI thread
                                            // without making the poll wait.
                                            int num = m_mappings[m_registers[curRegNum] + "_" + i];
                                            int column = slave;
                                            mainDGW.BeginInvoke((MethodInvoker)(() => mainDGW.InvalidateCell(mainDGW.Rows[num].Cells[column])));
                                        }
                                    }
                                }
                            }
                        }

                        // Row 0 becomes editable after the first successful pass.
                        if (mainDGW.Rows[0].ReadOnly == true)
                        {
                            UpdateCellHack();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failed request ends the thread; Disconnected then closes the port
                        // and brings back the connection dialog.
                        log.Error("Disconnected, terminating UploadValues thread: " + ex.Message);
                        Disconnected();
                        return;
                    }
                }
            }
        }

        protected delegate void DisconnectedDelegate();

        /// <summary>
        /// Runs on the UI thread, re-invoking itself when needed. It closes the port and logs any
        /// failure, marks the status as disconnected, and switches the connection dialog to its
        /// scanning view.
        /// </summary>
        protected void Disconnected()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new DisconnectedDelegate(Disconnected));
                return;
            }

            try
            {
                log.Debug("Closing port.");
                if (m_port.IsOpen)
                {
                    log.Debug("Port is opened, trying to close it.");
                    try
                    {
                        m_port.Close();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error closing the port: " + ex.Message);
                    }
                }
                else
                {
                    log.Debug("Port is not opened anyway.");
                }
            }
            catch (Exception ex)
            {
                log.Error("Closing port: " + ex.Message);
            }

            connectionSL.Image = Properties.Resources.disconnect;
            connectionSL.Text = Config.GetString("LDisconnected", "Disconnected");
            m_connectionWindow.ShowScanning();
            // m_stop is true while the window is closing, so no dialog appears during shutdown or
            // when one is already open.
            if (!m_stop && !m_connectionWindow.Visible)
            {
                m_connectionWindow.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shows status bar text with an info icon; StatusWarn does the same with a warning icon.
        /// </summary>
        private void StatusInfo(string str)
        {
            statusSL.Text = str;
            statusSL.Image = Properties.Resources.get_info.ToBitmap();
        }

        private void StatusWarn(string str)
        {
            statusSL.Text = str;
            statusSL.Image = Properties.Resources.warning.ToBitmap();
        }

        /// <summary>
        /// Shows the shared about box modally, creating it on first use.
        /// </summary>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (m_about == null)
            {
                m_about = new About();
            }

            m_about.StartPosition = FormStartPosition.CenterParent;
            m_about.ShowDialog();
        }

        private void connectB_Click(object sender, EventArgs e)
        {
            m_connectionWindow.StartPosition = FormStartPosition.CenterParent;
            m_connectionWindow.ShowDialog(this);
        }

        /// <summary>
        /// Reads a file in the export format: a JSON object keyed like the cache,
        /// "dev_kind_offset". It writes each listed module's holding registers and coils back to
        /// the device. Input and discrete entries are read but not written.
        /// </summary>
        private void importB_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = Config.GetString("LFExtET1", "ET1120 Configuration files") + " (*.et1)|*.et1|" + Config.GetString("LFExtAll", "All files") + " (*.*)|*.*";
            ofd.AddExtension = true;
            ofd.DefaultExt = "et1";
            ofd.FilterIndex = 0;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                using (StreamReader sr = new StreamReader(ofd.FileName))
                {
                    Hashtable hashTable = (Hashtable)Procurios.Public.JSON.JsonDecode(sr.ReadToEnd());

                    // Split all values for devices
                    IDictionaryEnumerator enums = hashTable.GetEnumerator();
                    Dictionary<UInt16, Dictionary<String, object>> values = new Dictionary<ushort, Dictionary<String, object>>();

                    while (enums.MoveNext())
                    {
                        DictionaryEntry entry = (DictionaryEntry)enums.Current;
                        String key = (String)entry.Key;
                        String[] keys = key.Split('_');
                        // Each key needs three parts separated by underscores; "1_h_7" means
                        // module 1, holding register 7. Offsets must fit the arrays below: under
                        // 40 for holding registers and under 8 for coils.
                        UInt16 dev = UInt16.Parse(keys[0]);
                        String regType = keys[1];
                        Int32 offset = Int32.Parse(keys[2]);

                        // New device?
                        if (!values.ContainsKey(dev))
                        {
                            // Every module starts with 40 zero registers and 8 off coils, so
                            // entries missing from the file are written as zero or off.
                            values[dev] = new Dictionary<String, object>()
                            {
                                {"h", new UInt16[40]},
                                {"c", new Boolean[8]}
                            };
                        }

                        // Move entries into the register dictionaries
                        // holding register?
                        if (regType == "h")
                        {
                            UInt16[] holdingRegs = (UInt16[])values[dev]["h"];
                            // Convert accepts the stored value whether it was exported as a number
                            // or as a boolean; the same holds for coils below.
                            holdingRegs[offset] = Convert.ToUInt16(entry.Value);
                        }

                        // Coil?
                        if (regType == "c")
                        {
                            Boolean[] coils = (Boolean[])values[dev]["c"];
                            coils[offset] = Convert.ToBoolean(entry.Value);
                        }
                    }

                    // Write to device
                    foreach (KeyValuePair<UInt16, Dictionary<String, object>> kv in values)
                    {
                        UInt16 key = kv.Key;

                        UInt16[] holdingRegs = (UInt16[])values[key]["h"];

                        // Update some stuff
                        holdingRegs[28] = m_addr; // Set device address

                        // Register 29 gets the code for the port's current baud rate, with 2400 to
                        // 38400 mapping to 1 to 5; other rates keep the imported value. Together
                        // with register 28, this keeps the device on the current connection's
                        // address and speed.
                        switch (m_port.BaudRate)
                        {
                            case 2400: holdingRegs[29] = 1; break;
                            case 4800: holdingRegs[29] = 2; break;
                            case 9600: holdingRegs[29] = 3; break;
                            case 19200: holdingRegs[29] = 4; break;
                            case 38400: holdingRegs[29] = 5; break;
                        }

                        Boolean[] coilsReg = (Boolean[])values[key]["c"];

                        // The write timeout is raised to 5000 ms for the block writes and restored
                        // afterwards.
                        Int32 txTimeout = m_master.Transport.WriteTimeout;
                        m_master.Transport.WriteTimeout = 5000;
                        // Modules beyond the connected count are skipped: with m_nmod 3, only keys
                        // 0, 1 and 2 are written.
                        if (key <= m_nmod - 1)
                        {
                            // Holding registers go out in four writes of 10 each; with a stride of
                            // 1000, module 1 is written at 1000, 1010, 1020 and 1030.
                            for (int r = 0; r < 4; r++)
                            {
                                ushort[] tmpRegs = new ushort[10];
                                Array.Copy(holdingRegs, r * 10, tmpRegs, 0, 10);
                                m_master.WriteMultipleRegisters(m_addr, (UInt16)(key * m_modMultiply + (r * 10)), tmpRegs);
                            }
                            m_master.WriteMultipleCoils(m_addr, (UInt16)(key * m_modMultiply), coilsReg);
                        }
                        m_master.Transport.WriteTimeout = txTimeout;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the whole cache as a JSON object, including all eight module slots, in the format
        /// importB_Click reads back. The lock keeps the poll thread from changing values while the
        /// cache is encoded.
        /// </summary>
        private void exportB_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "ET1120 Configuration File (*.et1)|*.et1|All files (*.*)|*.*";
            sfd.DefaultExt = "et1";
            sfd.AddExtension = true;
            sfd.FilterIndex = 0;

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                using (StreamWriter sw = new StreamWriter(sfd.FileName))
                {
                    string modBusSetup;
                    lock (m_cache)
                    {
                        modBusSetup = JSON.JsonEncode(m_cache);
                    }
                    sw.Write(modBusSetup);
                }
            }
        }

        private void aboutB_Click(object sender, EventArgs e)
        {
            if (m_about == null)
            {
                m_about = new About();
            }

            m_about.StartPosition = FormStartPosition.CenterParent;
            m_about.ShowDialog();
        }

        /// <summary>
        /// Keeps a row visible when its header text contains the filter text, ignoring case: "h5"
        /// keeps "H5 - Mode" visible. An empty filter shows every row.
        /// </summary>
        private void filterTST_TextChanged(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in mainDGW.Rows)
            {
                row.Visible = row.HeaderCell.Value.ToString().ToLowerInvariant().Contains(filterTST.Text.ToLowerInvariant());
            }
        }
    }
}

/*
 * Finds an ET1120 or ET1121 device over Modbus RTU on the local serial ports, either by scanning
 * automatically or through manual port, baud and address entry. StartScan opens every numbered
 * port and starts one Worker thread per open port. Each thread probes every address at every
 * configured baud rate until a device answers or the shared m_stop flag is set. A one-second timer
 * on the UI thread turns the shared m_progress counter into the progress bar and a time estimate,
 * and restarts the scan when the number of ports changes. A match from either tab is passed on
 * with Main.Instance.SetDevice.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.IO.Ports;
using Modbus.Device;
using System.Reflection;

namespace ET1120
{
    public class Connection : Form
    {
        private ProgressBar scanningPB;
        private Panel panel1;
        private Label scanningTitleL;
        private Label skipL;
        private LinkLabel manualLL;
        private FlowLayoutPanel flowLayoutPanel1;
        private Label statusL;
        private Panel panel2;
        private TabControl tabsTC;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private Label manualConnectStatusL;
        private Button connectB;
        private FlowLayoutPanel flowLayoutPanel2;
        private Label automaticScanL;
        private LinkLabel switchToAutomaticLB;
        private Label addrL;
        private Label baudL;
        private Label portL;
        private NumericUpDown addrNUD;
        private ComboBox baudlistCB;
        private ComboBox portlistCB;
        private Label warningL;
        private PictureBox warningIconL;
        private Main m_main;
        /// <summary>
        /// Baud rates to probe, in scan order, stored as boxed ints because Worker unboxes them
        /// with (int).
        /// </summary>
        private Object[] m_baudList;
        /// <summary>
        /// Ports opened by the current scan, one worker thread each; their count sizes the progress
        /// bar.
        /// </summary>
        private List<SerialPort> m_portList;
        /// <summary>
        /// Port names seen when a scan found nothing to open; t_Tick compares its length with the
        /// current port list to notice a plugged-in adapter.
        /// </summary>
        private string[] m_portsOld;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            scanningPB = new ProgressBar();
            panel1 = new Panel();
            scanningTitleL = new Label();
            skipL = new Label();
            manualLL = new LinkLabel();
            flowLayoutPanel1 = new FlowLayoutPanel();
            statusL = new Label();
            panel2 = new Panel();
            warningIconL = new PictureBox();
            warningL = new Label();
            tabsTC = new TabControl();
            tabPage1 = new TabPage();
            tabPage2 = new TabPage();
            manualConnectStatusL = new Label();
            connectB = new Button();
            flowLayoutPanel2 = new FlowLayoutPanel();
            automaticScanL = new Label();
            switchToAutomaticLB = new LinkLabel();
            addrL = new Label();
            baudL = new Label();
            portL = new Label();
            addrNUD = new NumericUpDown();
            baudlistCB = new ComboBox();
            portlistCB = new ComboBox();
            panel1.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(warningIconL)).BeginInit();
            tabsTC.SuspendLayout();
            tabPage1.SuspendLayout();
            tabPage2.SuspendLayout();
            flowLayoutPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(addrNUD)).BeginInit();
            SuspendLayout();
            // scanningPB
            scanningPB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            scanningPB.Location = new Point(6, 42);
            scanningPB.Name = "scanningPB";
            scanningPB.Size = new Size(488, 12);
            scanningPB.TabIndex = 0;
            // panel1
            panel1.BackColor = SystemColors.Window;
            panel1.Controls.Add(scanningTitleL);
            panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(497, 36);
            panel1.TabIndex = 1;
            // scanningTitleL
            scanningTitleL.AutoSize = true;
            scanningTitleL.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(162)));
            scanningTitleL.Location = new Point(0, 0);
            scanningTitleL.Name = "scanningTitleL";
            scanningTitleL.Size = new Size(127, 31);
            scanningTitleL.TabIndex = 0;
            scanningTitleL.Text = "Scanning";
            // skipL
            skipL.AutoSize = true;
            skipL.Location = new Point(3, 0);
            skipL.Margin = new Padding(3, 0, 0, 0);
            skipL.Name = "skipL";
            skipL.Size = new Size(288, 13);
            skipL.TabIndex = 2;
            skipL.Text = "To skip scanning and manually enter connection paramters ";
            // manualLL
            manualLL.AutoSize = true;
            manualLL.Location = new Point(291, 0);
            manualLL.Margin = new Padding(0, 0, 3, 0);
            manualLL.Name = "manualLL";
            manualLL.Size = new Size(56, 13);
            manualLL.TabIndex = 3;
            manualLL.TabStop = true;
            manualLL.Text = "click here.";
            manualLL.LinkClicked += new LinkLabelLinkClickedEventHandler(manualLL_LinkClicked);
            // flowLayoutPanel1
            flowLayoutPanel1.Controls.Add(skipL);
            flowLayoutPanel1.Controls.Add(manualLL);
            flowLayoutPanel1.Location = new Point(6, 104);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(488, 15);
            flowLayoutPanel1.TabIndex = 4;
            // statusL
            statusL.AutoSize = true;
            statusL.Location = new Point(9, 57);
            statusL.Name = "statusL";
            statusL.Size = new Size(0, 13);
            statusL.TabIndex = 5;
            // panel2
            panel2.Controls.Add(warningIconL);
            panel2.Controls.Add(panel1);
            panel2.Controls.Add(statusL);
            panel2.Controls.Add(warningL);
            panel2.Controls.Add(scanningPB);
            panel2.Controls.Add(flowLayoutPanel1);
            panel2.Dock = DockStyle.Fill;
            panel2.Location = new Point(3, 3);
            panel2.Name = "panel2";
            panel2.Size = new Size(497, 119);
            panel2.TabIndex = 6;
            // warningIconL
            warningIconL.Location = new Point(9, 78);
            warningIconL.Name = "warningIconL";
            warningIconL.Size = new Size(16, 16);
            warningIconL.TabIndex = 7;
            warningIconL.TabStop = false;
            // warningL
            warningL.AutoSize = true;
            warningL.ImageAlign = ContentAlignment.MiddleLeft;
            warningL.Location = new Point(30, 79);
            warningL.Name = "warningL";
            warningL.Size = new Size(0, 13);
            warningL.TabIndex = 6;
            // tabsTC
            tabsTC.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabsTC.Controls.Add(tabPage1);
            tabsTC.Controls.Add(tabPage2);
            tabsTC.Location = new Point(-7, -25);
            tabsTC.Margin = new Padding(3, 0, 3, 3);
            tabsTC.Name = "tabsTC";
            tabsTC.SelectedIndex = 0;
            tabsTC.Size = new Size(511, 151);
            tabsTC.TabIndex = 7;
            // tabPage1
            tabPage1.Controls.Add(panel2);
            tabPage1.Location = new Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(503, 125);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "tabPage1";
            tabPage1.UseVisualStyleBackColor = true;
            // tabPage2
            tabPage2.Controls.Add(manualConnectStatusL);
            tabPage2.Controls.Add(connectB);
            tabPage2.Controls.Add(flowLayoutPanel2);
            tabPage2.Controls.Add(addrL);
            tabPage2.Controls.Add(baudL);
            tabPage2.Controls.Add(portL);
            tabPage2.Controls.Add(addrNUD);
            tabPage2.Controls.Add(baudlistCB);
            tabPage2.Controls.Add(portlistCB);
            tabPage2.Location = new Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(3);
            tabPage2.Size = new Size(503, 125);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "tabPage2";
            tabPage2.UseVisualStyleBackColor = true;
            // manualConnectStatusL
            manualConnectStatusL.AutoSize = true;
            manualConnectStatusL.Location = new Point(29, 41);
            manualConnectStatusL.Name = "manualConnectStatusL";
            manualConnectStatusL.Size = new Size(0, 13);
            manualConnectStatusL.TabIndex = 23;
            // connectB
            connectB.Location = new Point(394, 15);
            connectB.Name = "connectB";
            connectB.Size = new Size(75, 23);
            connectB.TabIndex = 22;
            connectB.Text = "Connect";
            connectB.UseVisualStyleBackColor = true;
            connectB.Click += new EventHandler(connectB_Click);
            // flowLayoutPanel2
            flowLayoutPanel2.Controls.Add(automaticScanL);
            flowLayoutPanel2.Controls.Add(switchToAutomaticLB);
            flowLayoutPanel2.Location = new Point(15, 86);
            flowLayoutPanel2.Name = "flowLayoutPanel2";
            flowLayoutPanel2.Size = new Size(431, 17);
            flowLayoutPanel2.TabIndex = 15;
            // automaticScanL
            automaticScanL.AutoSize = true;
            automaticScanL.Location = new Point(3, 0);
            automaticScanL.Margin = new Padding(3, 0, 0, 0);
            automaticScanL.Name = "automaticScanL";
            automaticScanL.Size = new Size(117, 13);
            automaticScanL.TabIndex = 2;
            automaticScanL.Text = "For automatic scanning";
            // switchToAutomaticLB
            switchToAutomaticLB.AutoSize = true;
            switchToAutomaticLB.Location = new Point(120, 0);
            switchToAutomaticLB.Margin = new Padding(0, 0, 3, 0);
            switchToAutomaticLB.Name = "switchToAutomaticLB";
            switchToAutomaticLB.Size = new Size(56, 13);
            switchToAutomaticLB.TabIndex = 3;
            switchToAutomaticLB.TabStop = true;
            switchToAutomaticLB.Text = "click here.";
            switchToAutomaticLB.LinkClicked += new LinkLabelLinkClickedEventHandler(switchToAutomaticLB_LinkClicked);
            // addrL
            addrL.AutoSize = true;
            addrL.Location = new Point(254, 18);
            addrL.Name = "addrL";
            addrL.Size = new Size(48, 13);
            addrL.TabIndex = 21;
            addrL.Text = "Address:";
            // baudL
            baudL.AutoSize = true;
            baudL.Location = new Point(139, 18);
            baudL.Name = "baudL";
            baudL.Size = new Size(35, 13);
            baudL.TabIndex = 20;
            baudL.Text = "Baud:";
            // portL
            portL.AutoSize = true;
            portL.Location = new Point(29, 18);
            portL.Name = "portL";
            portL.Size = new Size(29, 13);
            portL.TabIndex = 19;
            portL.Text = "Port:";
            // addrNUD
            addrNUD.Location = new Point(308, 15);
            addrNUD.Maximum = new decimal(new int[] { 247, 0, 0, 0 });
            addrNUD.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            addrNUD.Name = "addrNUD";
            addrNUD.Size = new Size(68, 20);
            addrNUD.TabIndex = 18;
            addrNUD.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // baudlistCB
            baudlistCB.DropDownStyle = ComboBoxStyle.DropDownList;
            baudlistCB.FormattingEnabled = true;
            baudlistCB.Location = new Point(180, 15);
            baudlistCB.Name = "baudlistCB";
            baudlistCB.Size = new Size(68, 21);
            baudlistCB.TabIndex = 17;
            // portlistCB
            portlistCB.DropDownStyle = ComboBoxStyle.DropDownList;
            portlistCB.FormattingEnabled = true;
            portlistCB.Location = new Point(64, 15);
            portlistCB.Name = "portlistCB";
            portlistCB.Size = new Size(68, 21);
            portlistCB.TabIndex = 16;
            // Connection
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(497, 118);
            Controls.Add(tabsTC);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Connection";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Connection";
            KeyDown += new KeyEventHandler(Connection_KeyDown);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(warningIconL)).EndInit();
            tabsTC.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            tabPage2.PerformLayout();
            flowLayoutPanel2.ResumeLayout(false);
            flowLayoutPanel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(addrNUD)).EndInit();
            ResumeLayout(false);
        }

        private readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private int m_last = 0;
        /// <summary>
        /// Timer ticks since the scan started, used with m_progress to estimate the probe rate.
        /// </summary>
        private int m_tick = 0;
        /// <summary>
        /// Probes attempted by all workers together, incremented only through UpdateProgressBar.
        /// </summary>
        private int m_progress = 0;
        /// <summary>
        /// Shared by the UI thread and all workers; any of them may set it to end every worker's
        /// loop, so it is volatile to make the write visible without locking.
        /// </summary>
        private volatile bool m_stop = false;

        public Connection(Main m)
        {
            InitializeComponent();

            m_main = m;

            scanningPB.Minimum = 0;
            scanningPB.Value = 1;
            scanningPB.Step = 1;

            skipL.Text = Main.Config.GetString("LScanSkip", "To skip scanning and manually enter connection parameters");
            manualLL.Text = Main.Config.GetString("LClickHere", "click here");
            scanningTitleL.Text = Main.Config.GetString("LScanning", "Scanning");
            connectB.Text = Main.Config.GetString("LConnect", "Connect");
            // The optional ScanOrder config list overrides the default order, so the most likely
            // baud rates are tried first.
            ArrayList baudRates = (ArrayList)Main.Config["ScanOrder"];
            if (baudRates == null)
            {
                baudRates = new ArrayList();
                baudRates.Add(38400);
                baudRates.Add(9600);
                baudRates.Add(19200);
                baudRates.Add(4800);
                baudRates.Add(1200);
            }
            m_baudList = new Object[baudRates.Count];
            IEnumerator i = baudRates.GetEnumerator();
            int p = 0;
            while (i.MoveNext()) {
                // Convert.ToInt32 normalises whatever numeric type the JSON decoder produced,
                // since Worker's unboxing casts need an exact int.
                m_baudList[p++] = Convert.ToInt32(i.Current);
            }
            Text = Main.Config.GetString("LCFormTitle", "Connection");
            automaticScanL.Text = Main.Config.GetString("LCAutomaticScan", "For automatic scanning");
            switchToAutomaticLB.Text = Main.Config.GetString("LClickHere", "click here");
            warningIconL.Image = Properties.Resources.warning.ToBitmap();
            SetWarning("");

            baudlistCB.Items.AddRange(new object[] {2400, 4800, 9600, 19200, 38400});
            // Index 2 preselects 9600 for manual connection.
            baudlistCB.SelectedIndex = 2;

            tabsTC.Selected += new TabControlEventHandler(tabsTC_Selected);

            // This one-second timer drives progress, time estimates and port-change detection for
            // the life of the form.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Tick+=new EventHandler(t_Tick);
            t.Interval = 1000;
            t.Start();
        }

        private void tabsTC_Selected(object sender, TabControlEventArgs e)
        {
            if(e.TabPageIndex == 0)
                return;

            string[] ports = SerialPort.GetPortNames();
            portlistCB.Items.Clear();
            portlistCB.Items.AddRange(ports);
            // Preselects the last port name; with no ports this is -1, which leaves the list
            // without a selection.
            portlistCB.SelectedIndex = ports.Length-1;
        }

        protected delegate void SetWarningDelegate(string str);
        protected void SetWarning(string str)
        {
            // Workers call this from their own threads, so the call is marshalled to the UI thread
            // before touching controls.
            if (this.InvokeRequired)
            {
                this.Invoke(new SetWarningDelegate(SetWarning), new object[] { str });
                return;
            }
            if (Visible == false)
                return;
            // An empty string hides the warning icon and text instead of showing an empty warning.
            if (str.Length == 0)
            {
                warningIconL.Hide();
                warningL.Hide();
            }
            else
            {
                warningL.Text = str;
                warningL.Show();
                warningIconL.Show();
            }
        }

        protected void StartScan() {
            m_tick = 0;
            m_last = 0;
            m_progress = 0;
            m_stop = false;
            SetWarning("");
            string[] allPorts = SerialPort.GetPortNames();

            {
                List<string> allPortsTemp = new List<string>();
                foreach (var port in allPorts) {
                    // Only names ending in a digit are kept, so a name such as COM3 is scanned.
                    if (Char.IsNumber(port[port.Length - 1]))
                        allPortsTemp.Add(port);
                }
                allPorts = allPortsTemp.ToArray();
            }

            Array.Reverse(allPorts);
            m_portList = new List<SerialPort>();
            foreach (string name in allPorts) {
                try {
                    // Every port opens at the first scan baud rate with 8 data bits, no parity and
                    // two stop bits; Worker changes the rate per probe.
                    SerialPort p = new SerialPort(name, (int)m_baudList[0], Parity.None, 8, StopBits.Two);
                    p.ReadTimeout = Main.Config.GetInt("ReadTimeout", 20);
                    p.WriteTimeout = Main.Config.GetInt("WriteTimeout", 20);
                    p.Open();
                    m_portList.Add(p);
                }
                catch (Exception ex) {
                    log.Error("Could not open port '"+name+"' :" + ex.Message);
                    SetWarning(String.Format(Main.Config.GetString("LCPortOpenError", "Could not open port {0}, it is probably used by some other application."), name));
                }
            }
            scanningPB.Minimum = 0;
            // Sized per port as baud rates times 248; for example 2 ports and 5 rates give a
            // maximum of 2480.
            scanningPB.Maximum = m_portList.Count * m_baudList.Length * 248;
            foreach (SerialPort p in m_portList) {
                // Each open port gets its own thread, so ports are scanned in parallel while
                // sharing m_progress and m_stop.
                Thread workerThread = new Thread(this.Worker);
                workerThread.Start(p);
                while (!workerThread.IsAlive) ;
                Thread.Sleep(1);
            }
            if (m_portList.Count > 0)
                statusL.Text = Main.Config.GetString("LCScanning", "Scanning");
            else {
                // Remembering the names lets t_Tick start a new scan once the port count changes.
                m_portsOld = allPorts;
                statusL.Text = Main.Config.GetString("LCScanningNot", "There's nothing to scan. Plug-in your serial port adapter if you haven't done already.");
            }
        }

        private void t_Tick(object sender, EventArgs e)
        {
            if (Visible == false)
                return;
            // A change in the number of ports while the scan tab is shown restarts the scan with
            // the new list.
            if (tabsTC.SelectedIndex == 0 && m_portsOld != null && SerialPort.GetPortNames().Length != m_portsOld.Length)
            {
                m_portsOld = SerialPort.GetPortNames();
                StartScan();
            }
            else if (m_stop)
            {
                statusL.Text = "";
                scanningPB.Value = 0;
            }
            else
            {
                m_tick++;
                scanningPB.Value = m_progress;
                // The first two ticks only move the bar, so the rate estimate is based on at least
                // three seconds.
                if (m_tick < 3)
                    return;
                m_last = m_progress;

                // Probes per second; for example 40 probes after 4 ticks give 10, and with a
                // maximum of 2480 the 2440 left give 244 seconds.
                int result = m_progress / m_tick;
                int overAll = scanningPB.Maximum - m_progress;
                if (result == 0)
                    return;
                // A rate of zero returns above, which keeps this division from failing.
                int rem = overAll / result;
                if (rem > 60)
                {
                    // Rounds up to whole minutes, so 244 seconds show as 5 minutes.
                    rem = (int)Math.Ceiling((double)rem / 60);
                    statusL.Text = rem + Main.Config.GetString("LMinRemaining", " minutes reamining");
                }
                else
                    statusL.Text = rem + Main.Config.GetString("LSecRemaining", " seconds reamining");
            }
        }

        protected void UpdateProgressBar() {
            // Several worker threads increment at once, so the increment is atomic.
            Interlocked.Increment(ref m_progress);
        }

        private delegate void UpdateStatusHandler(string str);
        protected void UpdateStatus(string str) {
            // Once a device is found or the scan is stopped, late updates from workers are
            // dropped.
            if (m_stop)
                return;
            if (this.InvokeRequired) {
                this.Invoke(new UpdateStatusHandler(UpdateStatus), new object[] { str });
                return;
            }
            statusL.Text = str;
        }

        protected string QueryModel(byte addr, ModbusSerialMaster master) {
            string ident = "";
            ushort[] id;

            try {
                // Reads the model registers from one block and, if that request fails, from a
                // second block; an error there reaches the caller.
                id = master.ReadInputRegisters(addr, 0x0e00, 0x0016);
            }
            catch (System.Exception) {
                id = master.ReadInputRegisters(addr, 0x0328, 0x000E);
            }

            // The first three registers become six ASCII characters, high byte first in each
            // register, for comparison with the model names.
            for (int i = 0; i < 3; i++)
                ident += System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(System.Net.IPAddress.NetworkToHostOrder((short)id[i])));
            return ident;
        }

        protected void Worker(Object p)
        {
            SerialPort sPort = (SerialPort)p;
            LinkedList<object[]> portAll = new LinkedList<object[]>();

            try {
                // Builds every combination of address 1 to 247 and baud rate, with addresses
                // outer, so each address is tried at all rates before the next.
                for (byte i = 1; i < 248; i++) {
                    foreach (int baudRate in m_baudList) {
                        portAll.AddLast(new Object[] { p, baudRate, i });
                    }
                }
                foreach (Object[] portBaud in portAll) {
                    // Checked before each probe so a stop from any thread or the UI ends this
                    // worker after at most one more request.
                    if (m_stop) {
                        sPort.Close();
                        throw new Exception(Main.Config.GetString("LCScanAborted", "Scanning aborted"));
                    }

                    SerialPort port = (SerialPort)portBaud[0];
                    int baudRate = (int)portBaud[1];
                    byte addr = (byte)portBaud[2];

                    ModbusSerialMaster master = ModbusSerialMaster.CreateRtu(port);
                    // No retries, so a silent address costs only one read timeout.
                    master.Transport.Retries = 0;
                    // The port's rate is changed only when it differs from the probe's rate.
                    if (port.BaudRate != baudRate)
                        port.BaudRate = baudRate;
                    UpdateProgressBar();
                    try {
                        string ident = QueryModel(addr, master);

                        // Timeouts and other errors from probing an empty address are caught below
                        // and the scan moves on.
                        if (ident.Equals("ET1120") || ident.Equals("ET1121")) {
                            ushort[] nmod = master.ReadInputRegisters(addr, 0x0004, 1);
                            // Setting the flag stops the other workers; the matching port is left
                            // open and handed over with the address, the register at 0x0004 and
                            // the model.
                            m_stop = true;
                            Main.Instance.SetDevice(sPort, addr, nmod[0], ident, "");
                            return;
                        }
                    }
                    catch (Exception) {
                    }
                }
                // No device answered on this port after every combination, so it is closed.
                sPort.Close();
            }
            catch (ThreadAbortException) {
            }
            catch (Exception ex) {
                // Reached also through the abort exception thrown above, so a stopped scan is
                // logged and shown as a warning.
                log.Error("Connection dialog error: " + ex.Message);
                sPort.Close();
                SetWarning(ex.Message);
            }
        }

        private void manualLL_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Stops the automatic scan before showing the manual tab.
            m_stop = true;
            tabsTC.SelectedIndex = 1;
        }

        private void switchToAutomaticLB_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            tabsTC.SelectedIndex = 0;
            // The flag is cleared before StartScan so new workers are not stopped at once.
            m_stop = false;
            StartScan();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing the form stops all workers at their next check.
            m_stop = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The scan starts only once the form is visible, since SetWarning ignores calls while
            // it is hidden.
            if(tabsTC.SelectedIndex == 0)
                StartScan();
        }

        public void ShowManualConnect()
        {
            tabsTC.SelectedIndex = 1;
        }

        public void ShowScanning()
        {
            tabsTC.SelectedIndex = 0;
        }

        private void connectB_Click(object sender, EventArgs e)
        {
            SerialPort port = null;
            try {
                // Uses the selected port and baud with the same 8N2 framing as the scan; a missing
                // selection throws and is reported below.
                port = new SerialPort((string)portlistCB.SelectedItem, (int)baudlistCB.SelectedItem, Parity.None, 8, StopBits.Two);
                port.ReadTimeout = Main.Config.GetInt("ReadTimeout", 20);
                port.Open();
                ModbusSerialMaster master = ModbusSerialMaster.CreateRtu(port);
                string ident = QueryModel((byte)addrNUD.Value, master);
                // Any other identification text is reported as an unknown model.
                if (ident.Equals("ET1120") || ident.Equals("ET1121")) {
                    ushort[] nmod = master.ReadInputRegisters((byte)addrNUD.Value, 0x0004, 1);
                    m_stop = true;
                    Main.Instance.SetDevice(port, (byte)addrNUD.Value, nmod[0], ident, "");
                    return;
                }
                throw new Exception("Unknown device model");
            }
            catch (System.Exception ex) {
                log.Error("Manual connect error, closing port: " + ex.Message);
                manualConnectStatusL.Text = ex.Message;
                // The port is closed only on failure; on success it is passed to SetDevice open.
                if (port != null)
                    port.Close();
            }
        }

        private void Connection_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview lets Escape close the form whichever control has focus.
            if(e.KeyCode == Keys.Escape)
                Close();
        }
    }
}

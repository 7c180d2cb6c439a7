/*
 * Finds a device that reports itself as ET1120 or ET1121 over Modbus RTU, either by scanning
 * serial ports automatically on the first tab or by probing one port, baud rate and address chosen
 * on the second tab. StartScan opens each eligible port and starts one Worker thread per port, and
 * each worker tries every address and baud pair through QueryModel. Workers and the UI share the
 * volatile m_stop flag and the m_progress counter, which a one-second timer turns into progress
 * and time-remaining text. Whichever path finds a device sets m_stop, so the other workers close
 * their ports, and hands the open port to Main.Instance.SetDevice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Modbus.Device;
using log4net;
using System.Reflection;
using ET1120.Properties;

namespace ET1120
{
    public partial class Connection : Form
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Scan baud rates in trial order, held as boxed Int32 values; the first entry is the rate
        /// each port is opened at.
        /// </summary>
        private object[] m_baudList;
        /// <summary>
        /// Ports opened by the latest StartScan, each handed to the Worker thread started for it.
        /// </summary>
        private List<SerialPort> m_portList;
        private Main m_main;
        private int m_last;
        /// <summary>
        /// Port names recorded by a scan that had nothing to open; once non-null, t_Tick rescans on
        /// the first tab when the count of port names changes.
        /// </summary>
        private String[] m_portsOld;
        /// <summary>
        /// Timer ticks since the scan started, roughly seconds, used as the divisor for the scan
        /// rate.
        /// </summary>
        private int m_tick;
        /// <summary>
        /// Probes tried so far across all workers; changed only through Interlocked in
        /// UpdateProgressBar and read by the UI timer.
        /// </summary>
        private int m_progress;
        /// <summary>
        /// Volatile so worker threads see a stop set by the UI thread or by another worker that
        /// found the device; checked before each probe.
        /// </summary>
        private volatile bool m_stop;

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

            // ScanOrder in the config, when present, sets which baud rates are scanned and in what
            // order; otherwise a fixed list starting at 38400 is used.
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
            m_baudList = new object[baudRates.Count];
            IEnumerator en = baudRates.GetEnumerator();
            int i = 0;
            while (en.MoveNext())
            {
                // Convert.ToInt32 normalises whatever numeric type the config holds, so the later
                // (int) unboxing in StartScan and Worker succeeds.
                m_baudList[i++] = Convert.ToInt32(en.Current);
            }

            this.Text = Main.Config.GetString("LCFormTitle", "Connection");
            automaticScanL.Text = Main.Config.GetString("LCAutomaticScan", "For automatic scanning");
            switchToAutomaticLB.Text = Main.Config.GetString("LClickHere", "click here");
            warningIconL.Image = Resources.warning.ToBitmap();
            SetWarning("");

            baudlistCB.Items.AddRange(new object[] { 2400, 4800, 9600, 19200, 38400 });
            // Index 2 preselects 9600 for the manual tab.
            baudlistCB.SelectedIndex = 2;
            tabsTC.Selected += new TabControlEventHandler(tabsTC_Selected);

            // One-second UI timer that drives t_Tick for progress, time estimates and port-change
            // detection.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Tick += new EventHandler(t_Tick);
            t.Interval = 1000;
            t.Start();
        }

        /// <summary>
        /// Refreshes the port list whenever the manual tab becomes selected and picks the last name
        /// returned; with no ports the index becomes -1 and nothing is selected.
        /// </summary>
        private void tabsTC_Selected(object sender, TabControlEventArgs e)
        {
            if (e.TabPageIndex == 0)
            {
                return;
            }

            String[] ports = SerialPort.GetPortNames();
            portlistCB.Items.Clear();
            portlistCB.Items.AddRange(ports);
            portlistCB.SelectedIndex = ports.Length - 1;
        }

        protected delegate void SetWarningDelegate(String str);

        /// <summary>
        /// Callable from worker threads, since it re-enters itself on the UI thread through Invoke.
        /// An empty string hides both the icon and the text, and nothing changes while the form is
        /// hidden.
        /// </summary>
        protected void SetWarning(String str)
        {
            if (InvokeRequired)
            {
                Invoke(new SetWarningDelegate(SetWarning), str);
                return;
            }

            if (!Visible)
            {
                return;
            }

            if (str.Length == 0)
            {
                warningIconL.Hide();
                warningL.Hide();
                return;
            }

            warningL.Text = str;
            warningL.Show();
            warningIconL.Show();
        }

        /// <summary>
        /// Resets the counters and the stop flag, opens the ports and starts one worker per opened
        /// port; it writes controls directly, so it runs on the UI thread.
        /// </summary>
        protected void StartScan()
        {
            m_tick = 0;
            m_last = 0;
            m_progress = 0;
            m_stop = false;

            SetWarning("");

            // Only scan ports whose names end in a digit.
            String[] ports = SerialPort.GetPortNames();
            List<String> portList = new List<String>();
            foreach (String s in ports)
            {
                if (Char.IsNumber(s[s.Length - 1]))
                {
                    portList.Add(s);
                }
            }
            ports = portList.ToArray();
            // Reverses the order GetPortNames returned, so the last names are opened and their
            // workers started first.
            Array.Reverse(ports);

            m_portList = new List<SerialPort>();

            foreach (string s in ports)
            {
                try
                {
                    // Ports open at the first scan rate with no parity, 8 data bits and two stop
                    // bits; timeouts default to 20 ms so a silent address costs little time.
                    SerialPort p = new SerialPort(s, (int)m_baudList[0], Parity.None, 8, StopBits.Two);
                    p.ReadTimeout = Main.Config.GetInt("ReadTimeout", 20);
                    p.WriteTimeout = Main.Config.GetInt("WriteTimeout", 20);
                    p.Open();
                    m_portList.Add(p);
                }
                catch (Exception e)
                {
                    // A port that fails to open is logged, reported as a warning and left out of
                    // the scan.
                    log.Error("Could not open port '" + s + "' :" + e.Message);
                    SetWarning(String.Format(Main.Config.GetString("LCPortOpenError", "Could not open port {0}, it is probably used by some other application."), s));
                }
            }
            scanningPB.Minimum = 0;
            // One step per probe: for 2 ports and 5 rates the maximum is 2 * 5 * 248 = 2480.
            scanningPB.Maximum = m_portList.Count * m_baudList.Length * 248;

            foreach (SerialPort p in m_portList)
            {
                Thread t = new Thread(new ParameterizedThreadStart(Worker));
                t.Start(p);
                while (!t.IsAlive) ;
                // The spin above holds this loop until the new thread is running, and the 1 ms
                // sleep then spaces out the thread starts.
                Thread.Sleep(1);
            }

            if (m_portList.Count > 0)
            {
                statusL.Text = Main.Config.GetString("LCScanning", "Scanning");
            }
            else
            {
                // Also reached when ports exist but none opened; recording the filtered names arms
                // the port-change check in t_Tick.
                m_portsOld = ports;
                statusL.Text = Main.Config.GetString("LCScanningNot", "There's nothing to scan. Plug-in your serial port adapter if you haven't done already.");
            }
        }

        private void t_Tick(object sender, EventArgs e)
        {
            if (!Visible)
            {
                return;
            }

            // After a scan found nothing to open, a change in how many port names exist, such as
            // an adapter being plugged in, restarts the scan.
            if (tabsTC.SelectedIndex == 0 && m_portsOld != null && SerialPort.GetPortNames().Length != m_portsOld.Length)
            {
                m_portsOld = SerialPort.GetPortNames();
                StartScan();
                return;
            }

            // Once a device is found or scanning is cancelled, the status text and bar are cleared
            // on each tick.
            if (m_stop)
            {
                statusL.Text = "";
                scanningPB.Value = 0;
                return;
            }

            ++m_tick;
            scanningPB.Value = m_progress;
            // The first two ticks only move the bar, giving the rate time to settle.
            if (m_tick < 3)
            {
                return;
            }
            m_last = m_progress;
            // Rate is probes per tick in whole numbers, and the remaining time is the remaining
            // probes divided by it: with 2480 steps and 200 done after 4 ticks, rate is 50 and
            // 2280 / 50 = 45 seconds.
            int rate = (m_progress / m_tick);
            int remaining = (scanningPB.Maximum - m_progress);
            // When fewer probes than ticks have run, the rate rounds to zero and no estimate is
            // shown.
            if (rate == 0)
            {
                return;
            }
            int remain = remaining / rate;
            if (remain > 60)
            {
                // Estimates over a minute are rounded up to whole minutes: 150 seconds shows as 3.
                remain = (int)Math.Ceiling((double)remain / 60.0);
                statusL.Text = remain + Main.Config.GetString("LMinRemaining", " minutes reamining");
            }
            else
            {
                statusL.Text = remain + Main.Config.GetString("LSecRemaining", " seconds reamining");
            }
        }

        protected void UpdateProgressBar()
        {
            // Several worker threads call this at once, so the increment must be atomic; the bar
            // itself is updated only by t_Tick on the UI thread.
            Interlocked.Increment(ref m_progress);
        }

        private delegate void UpdateStatusHandler(String str);

        /// <summary>
        /// Drops updates once scanning has stopped; otherwise marshals to the UI thread before
        /// writing the status label.
        /// </summary>
        protected void UpdateStatus(String str)
        {
            if (m_stop)
            {
                return;
            }

            if (InvokeRequired)
            {
                this.Invoke(new UpdateStatusHandler(UpdateStatus), str);
                return;
            }
            statusL.Text = str;
        }

        /// <summary>
        /// Reads 22 input registers from 0x0e00 and, if that read throws, 14 from 0x0328; an
        /// exception from the second read reaches the caller. Only the first three registers are
        /// used, each holding two ASCII characters high byte first, giving a six-character model
        /// string.
        /// </summary>
        protected String QueryModel(byte addr, ModbusSerialMaster master)
        {
            String ident = "";

            ushort[] id;
            try
            {
                id = master.ReadInputRegisters(addr, 0x0e00, 22);
            }
            catch (Exception)
            {
                id = master.ReadInputRegisters(addr, 0x0328, 14);
            }
            for (int i = 0; i < 3; ++i)
            {
                // NetworkToHostOrder puts the high byte first in memory on either byte order, so a
                // register holding 0x4554 becomes bytes 0x45, 0x54, which is "ET".
                ident += Encoding.ASCII.GetString(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((Int16)id[i])));
            }
            return ident;
        }

        /// <summary>
        /// Runs on its own thread for one opened port and works through its probe list until a
        /// known model answers, the list ends or m_stop is seen.
        /// </summary>
        protected void Worker(object p)
        {
            SerialPort port = (SerialPort)p;

            try
            {
                LinkedList<object[]> list = new LinkedList<object[]>();

                // Address scanning
                for (byte j = 1; j < 248; ++j)
                {
                    // Address is the outer loop, so each baud rate is tried at address 1 before
                    // address 2; 247 addresses times the rate count gives this port's probes.
                    foreach(int bRate in m_baudList)
                    {
                        list.AddLast(new object[] { p, bRate, j });
                    }
                }

                foreach (object[] param in list)
                {
                    // A success in another worker, a switch to the manual tab or closing the form
                    // stops this worker; the port is closed and the thrown message is logged and
                    // shown as a warning below.
                    if (m_stop)
                    {
                        port.Close();
                        throw new Exception(Main.Config.GetString("LCScanAborted", "Scanning aborted"));
                    }

                    SerialPort prt = (SerialPort)param[0];
                    int rate = (int)param[1];
                    byte addr = (byte)param[2];

                    ModbusSerialMaster master = ModbusSerialMaster.CreateRtu(prt);
                    // With no retries, a silent address costs one timeout per request.
                    master.Transport.Retries = 0;

                    // Only update the port if @rate is different from current
                    if (prt.BaudRate != rate)
                    {
                        prt.BaudRate = rate;
                    }
                    // Counted before the probe, so failed probes advance the bar too.
                    UpdateProgressBar();

                    try
                    {
                        // Any failure of a single probe, such as a timeout or an error reply, is
                        // swallowed and the next pair is tried.
                        String model = QueryModel(addr, master);
                        if (model.Equals("ET1120") || model.Equals("ET1121"))
                        {
                            // Input register 4 is read and passed to SetDevice with the port,
                            // address and model; this path does not close the port.
                            ushort[] nmod = master.ReadInputRegisters(addr, 4, 1);
                            // Set before the handover so the other workers stop at their next
                            // probe.
                            m_stop = true;
                            Main.Instance.SetDevice(port, addr, nmod[0], model, "");
                            return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Reached when no address and rate answered as a known model.
                port.Close();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                // This is also the path of the scanning-aborted exception thrown when m_stop is
                // seen.
                log.Error("Connection dialog error: " + e.Message);
                port.Close();
                SetWarning(e.Message);
            }
        }

        /// <summary>
        /// Stops the workers and switches to the manual tab, which also refreshes its port list
        /// through tabsTC_Selected.
        /// </summary>
        private void manualLL_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            m_stop = true;
            tabsTC.SelectedIndex = 1;
        }

        /// <summary>
        /// Returning to the first tab restarts a full scan from zero.
        /// </summary>
        private void switchToAutomaticLB_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            tabsTC.SelectedIndex = 0;
            m_stop = false;
            StartScan();
        }

        /// <summary>
        /// Flags the workers to stop; each closes its port at its next probe.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            m_stop = true;
        }

        /// <summary>
        /// Scanning starts here only if the form is shown on the first tab, so calling
        /// ShowManualConnect beforehand skips it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (tabsTC.SelectedIndex == 0)
            {
                StartScan();
            }
        }

        public void ShowManualConnect()
        {
            tabsTC.SelectedIndex = 1;
        }

        public void ShowScanning()
        {
            tabsTC.SelectedIndex = 0;
        }

        /// <summary>
        /// Probes only the chosen port, rate and address, using the scan's framing; unlike Worker
        /// it leaves Transport.Retries unchanged and sets no write timeout.
        /// </summary>
        private void connectB_Click(object sender, EventArgs e)
        {
            SerialPort port = null;

            try
            {
                port = new SerialPort((String)portlistCB.SelectedItem, (int)baudlistCB.SelectedItem, Parity.None, 8, StopBits.Two);
                port.ReadTimeout = Main.Config.GetInt("ReadTimeout", 20);
                port.Open();

                ModbusSerialMaster master = ModbusSerialMaster.CreateRtu(port);

                String model = QueryModel((byte)addrNUD.Value, master);
                if (model.Equals("ET1120") || model.Equals("ET1121"))
                {
                    ushort[] nmod = master.ReadInputRegisters((byte)addrNUD.Value, 4, 1);
                    m_stop = true;
                    Main.Instance.SetDevice(port, (byte)addrNUD.Value, nmod[0], model, "");
                }
                else
                {
                    // Any other model string counts as a failure, so the catch below reports it
                    // and closes the port.
                    throw new Exception("Unknown device model");
                }
            }
            catch (Exception ex)
            {
                log.Error("Manual connect error, closing port: " + ex.Message);
                manualConnectStatusL.Text = ex.Message;
                if (port != null)
                {
                    port.Close();
                }
            }
        }

        /// <summary>
        /// KeyPreview is set on the form, so Escape closes it whichever control has focus.
        /// </summary>
        private void Connection_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }
    }
}

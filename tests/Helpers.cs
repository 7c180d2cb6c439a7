using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ET1120;
using NUnit.Framework;

namespace Tests
{
    /// <summary>The device stand-in of stubs/device, started with the options a test needs.</summary>
    sealed class Device : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../.."));
        const string Link = "/dev/ttyUSB0", Pipe = "/tmp/et1120-device.pipe";
        Process m_process;

        public Device(string model = "ET1120", int address = 1, int modules = 1)
        {
            string args = Path.Combine(Root, "stubs/device/device.py") + " --model " + model + " --address " + address + " --modules " + modules;
            m_process = Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { UseShellExecute = false });
            App.Until(() => File.Exists(Link) && File.Exists(Pipe), "the stand-in's port");
            Thread.Sleep(500);
        }

        /// <summary>Sets a register of the stand-in, as the world changes a device's inputs.</summary>
        public void Set(char kind, int register, int value)
        {
            using (StreamWriter pipe = new StreamWriter(new FileStream(Pipe, FileMode.Open, FileAccess.Write)))
                pipe.Write(kind + " " + register + " " + value + "\n");
        }

        /// <summary>Sends the stand-in a signal: STOP freezes it as a device that answers no more.</summary>
        public void Signal(string name)
        {
            Process.Start("kill", "-" + name + " " + m_process.Id).WaitForExit();
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        static string Target(string link)
        {
            byte[] buffer = new byte[256];
            int length = readlink(link, buffer, buffer.Length);
            // readlink writes no terminating zero and returns -1 on failure. A target longer than
            // 256 bytes comes back cut short.
            return length < 0 ? null : Encoding.ASCII.GetString(buffer, 0, length);
        }

        /// <summary>How many files this process (the program and its tests) holds open on the stand-in's port.</summary>
        public int Opened()
        {
            string port = Target(Link);
            return Directory.GetFiles("/proc/self/fd").Count(fd => Target(fd) == port);
        }

        public void Dispose()
        {
            // Returns at once on a second call, as when a test disposes its Device before App
            // does.
            if (m_process == null)
                return;
            // A stopped process keeps TERM pending until it is continued, so CONT comes first.
            // This lets a test that sent STOP still end the process.
            Signal("CONT");
            Signal("TERM");
            m_process.WaitForExit();
            m_process = null;
            // Waits for the old link to go, so the next Device cannot take it for its own port.
            App.Until(() => !File.Exists(Link), "the stand-in's port to go");
        }
    }

    /// <summary>A file of the program's folder (config.json, a register file) with a test's own text, until disposed.</summary>
    sealed class Replaced : IDisposable
    {
        readonly string m_path, m_text;

        public Replaced(string file, string text)
        {
            m_path = Path.Combine(TestContext.CurrentContext.TestDirectory, file);
            m_text = File.ReadAllText(m_path);
            File.WriteAllText(m_path, text);
        }

        public void Dispose()
        {
            File.WriteAllText(m_path, m_text);
        }
    }

    /// <summary>The program, started on its own thread the way Program starts it.</summary>
    sealed class App : IDisposable
    {
        public Main Main;
        public Device Device;
        Thread m_thread;

        public App(Device device = null)
        {
            Device = device;
            try {
                Start();
            } catch {
                // A throwing constructor leaves no App for a using block to dispose, so the device
                // is ended here.
                if (device != null)
                    device.Dispose();
                throw;
            }
        }

        void Start()
        {
            // The program and Replaced both work on files in the test directory.
            Directory.SetCurrentDirectory(TestContext.CurrentContext.TestDirectory);
            // Main.Instance is static and outlives earlier tests, so the wait is for an instance
            // other than this one.
            Main old = Main.Instance;
            MethodInfo entry = typeof(Main).Assembly.GetType("ET1120.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            m_thread = new Thread(() => entry.Invoke(null, null));
            // WinForms needs a single-threaded apartment, for its file dialogs among others.
            m_thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if the UI hangs.
            m_thread.IsBackground = true;
            m_thread.Start();
            Until(() => Main.Instance != old && Main.Instance.IsHandleCreated, "the main window");
            Main = Main.Instance;
            Until(() => Ui(() => Dialog != null), "the Connection dialog");
        }

        public bool Ended
        {
            get { return !m_thread.IsAlive; }
        }

        public Form Dialog
        {
            get { return (Form)Field(Main, "m_connectionWindow"); }
        }

        /// <summary>Runs f on the UI thread; a UI thread blocked for 20 seconds fails the test.</summary>
        public T Ui<T>(Func<T> f)
        {
            // Already on the UI thread, for example inside an Edit posted with BeginInvoke.
            // Waiting on BeginInvoke there would block the very thread that must run f.
            if (!Main.InvokeRequired)
                return f();
            IAsyncResult call = Main.BeginInvoke(f);
            if (!call.AsyncWaitHandle.WaitOne(20000))
                Assert.Fail("The UI thread is blocked");
            return (T)Main.EndInvoke(call);
        }

        public void Ui(Action a)
        {
            Ui(() => { a(); return 0; });
        }

        /// <summary>Calls a form's event handler on the UI thread, as its control does; a modal one is left running.</summary>
        public void Click(object form, string handler, EventArgs e = null, bool modal = false)
        {
            MethodInfo m = form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic);
            Action call = () => m.Invoke(form, new object[] { null, e });
            // A handler that shows a modal dialog returns only once it closes, so it is posted
            // rather than awaited.
            if (modal)
                Main.BeginInvoke(call);
            else
                Ui(call);
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public string Text(object form, string control)
        {
            return Ui(() => { object c = Field(form, control); return (string)c.GetType().GetProperty("Text").GetValue(c); });
        }

        public void Connected()
        {
            // 60 seconds, because the scan may try several bauds and addresses.
            Until(() => Text(Main, "connectionSL").StartsWith("Connected to") && !Ui(() => Dialog.Visible), "the connection", 60);
            // Row 4 is the module's address, never 0: once the last column shows it, every module has been read,
            // and the poll changes m_cache no more, which an export enumerates.
            Until(() => Cell(4, Ui(() => Grid.ColumnCount) - 1) != "0", "the first poll of every module");
        }

        public DataGridView Grid
        {
            get { return (DataGridView)Field(Main, "mainDGW"); }
        }

        /// <summary>The text the grid shows for a cell.</summary>
        public string Cell(int row, int column)
        {
            return Ui(() => Convert.ToString(Grid.Rows[row].Cells[column].FormattedValue));
        }

        /// <summary>Types a value into a cell, or chooses a combobox's item by its text, and ends the edit, as a user does.</summary>
        public void Edit(int row, int column, string value)
        {
            Ui(() => {
                Grid.CurrentCell = Grid.Rows[row].Cells[column];
                Grid.BeginEdit(true);
                ComboBox combo = Grid.EditingControl as ComboBox;
                if (combo != null)
                    combo.SelectedIndex = combo.FindStringExact(value);
                else
                    Grid.EditingControl.Text = value;
                // EndEdit commits the value, as leaving the cell does. FindStringExact gives -1
                // for unknown text, which clears the selection.
                Grid.EndEdit();
            });
        }

        /// <summary>Answers the dialog that a job opened (a message box, a file dialog) with its button, after a file name if given.</summary>
        public void Answer(string button, string fileName = null)
        {
            // The & of a mnemonic is dropped, so "&Save" matches "Save".
            Func<Form, Button> find = f => f.Controls.OfType<Button>().FirstOrDefault(b => b.Visible && b.Text.Replace("&", "") == button);
            Until(() => Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && find(f) != null)), "a dialog with " + button);
            Button answer = Ui(() => {
                // Last picks the most recently opened form, the one a job has just shown over the
                // others.
                Form dialog = Application.OpenForms.Cast<Form>().Last(f => f.Visible && find(f) != null);
                if (fileName != null)
                    dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = fileName;
                return find(dialog);
            });
            // Posted, so the test thread does not wait on what the click closes or starts.
            Main.BeginInvoke((Action)answer.PerformClick);
        }

        /// <summary>
        /// The condition is tried first, so one that already holds costs no wait. It is polled
        /// every 100 ms.
        /// </summary>
        public static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition()) {
                if (watch.Elapsed.TotalSeconds > seconds)
                    Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // As a user would: the device unplugged, so that nothing polls it, then the Connection dialog, then the main window.
            if (Device != null) {
                // Read before the device goes, since once it goes the status reads Disconnected.
                bool connected = !Ended && Text(Main, "connectionSL").StartsWith("Connected");
                Device.Dispose();
                if (connected)
                    Until(() => Text(Main, "connectionSL") == "Disconnected", "the program to see the device gone");
            }
            // An ended program has no UI thread to invoke on.
            if (Ended)
                return;
            foreach (Form f in Ui(() => Application.OpenForms.Cast<Form>().Where(f => f != Main).ToArray())) {
                Ui(f.Close);
                Thread.Sleep(200);
            }
            // Posted because closing can raise a message box that blocks the UI thread. The loop
            // below closes such boxes.
            Main.BeginInvoke((Action)Main.Close);
            Until(() => {
                try {
                    // OpenForms is read off the UI thread here.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f != Main && f.IsHandleCreated && f.Visible)
                            f.BeginInvoke((Action)f.Close); // a message box that closing raises
                } catch (InvalidOperationException) {
                    // the UI thread changed the list of forms meanwhile
                }
                // A join of 300 ms also serves as the pause between polls.
                return m_thread.Join(300);
            }, "the program to end");
        }
    }
}

/*
 * Runs the program against a device process started for each test and checks the connection path:
 * the automatic scan, the dialog's manual connect, the refusal of an unknown model, and the grid
 * that a connection fills. Each App wraps its Device, so disposing the App unplugs the device
 * before it closes the windows.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class ConnectionTests
    {
        [Test]
        public void TheScanFindsTheDeviceAndTheGridHasAColumnPerModuleAndARowPerRegister()
        {
            using (App app = new App(new Device(modules: 2))) {
                app.Connected();
                Assert.AreEqual("Connected to 1@38400", app.Text(app.Main, "connectionSL"));
                // There is one column for the master plus one per module, so modules: 2 gives
                // three headers.
                Assert.AreEqual(new[] { "Master", "Slave1", "Slave2" }, app.Ui(() => app.Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray()));
                // The grid has one row per line of ET1120.json that names a RegType. The file is
                // read from the test folder, which App makes the current directory.
                Assert.AreEqual(File.ReadAllLines("ET1120.json").Count(l => l.Contains("RegType")), app.Ui(() => app.Grid.Rows.Count));
            }
        }

        static void ConnectByHand(App app, int address)
        {
            Form dialog = app.Dialog;
            app.Click(dialog, "manualLL_LinkClicked");
            // The port and address are set only after the dialog reports that the scan was
            // aborted.
            App.Until(() => app.Text(dialog, "warningL") == "Scanning aborted", "the scan to stop");
            app.Ui(() => ((ComboBox)App.Field(dialog, "portlistCB")).SelectedItem = "/dev/ttyUSB0");
            app.Ui(() => ((NumericUpDown)App.Field(dialog, "addrNUD")).Value = address);
            app.Click(dialog, "connectB_Click");
        }

        [Test]
        public void ManualConnectShowsTheErrorOfAWrongAddressThenConnects()
        {
            using (App app = new App(new Device(address: 200))) {
                Form dialog = app.Dialog;
                ConnectByHand(app, 201);
                // A wrong address leaves some error text and keeps the dialog open; the exact text
                // is not checked.
                Assert.IsNotEmpty(app.Text(dialog, "manualConnectStatusL"));
                Assert.IsTrue(app.Ui(() => dialog.Visible));

                app.Click(dialog, "switchToAutomaticLB_LinkClicked");
                Assert.AreEqual("Scanning", app.Text(dialog, "statusL"));
                app.Click(dialog, "Connection_KeyDown", new KeyEventArgs(Keys.Escape));
                Assert.IsFalse(app.Ui(() => dialog.Visible));
                System.Threading.Thread.Sleep(500); // the dialog's modal loop ends, as before a user's next click
                // connectB shows the dialog modally, so the click is posted with BeginInvoke;
                // waiting on it through App.Ui would block the test.
                app.Click(app.Main, "connectB_Click", modal: true);
                App.Until(() => app.Ui(() => dialog.Visible), "the dialog again");

                ConnectByHand(app, 200);
                app.Connected();
                Assert.AreEqual("Connected to 200@9600", app.Text(app.Main, "connectionSL"));
            }
        }

        [Test]
        public void ADeviceOfAnotherModelIsRefusedByHandAndByTheScanWhichLetItsPortGo()
        {
            // Limits the scan to one baud rate; Replaced restores the file when it is disposed.
            using (new Replaced("config.json", "{\"ScanOrder\": [38400]}"))
            using (App app = new App(new Device("ET1130"))) {
                Form dialog = app.Dialog;
                ConnectByHand(app, 1);
                Assert.AreEqual("Unknown device model", app.Text(dialog, "manualConnectStatusL"));
                // Opened counts this process's open descriptors on the device's port, and the
                // refusal leaves none.
                Assert.AreEqual(0, app.Device.Opened());

                app.Click(dialog, "switchToAutomaticLB_LinkClicked");
                Assert.AreEqual(1, app.Device.Opened());
                // The scan holds the port once and must then release it; 60 seconds are allowed
                // for that.
                App.Until(() => app.Device.Opened() == 0, "the scan to end and let the port go", 60);
                Assert.AreEqual("Disconnected", app.Text(app.Main, "connectionSL"));
            }
        }

        [Test]
        public void EachColumnShowsItsModulesValuesAndFollowsTheDevice()
        {
            using (App app = new App(new Device(modules: 1))) {
                app.Connected();
                // 215 shows as 21.5 in Temperature. 65531 at 4096 + 2, read as signed 16-bit, is
                // column 1's Correction of -5. 3 at offset 29 shows as 9600 in Baud rate. Setting
                // the door input turns column 1's row 9 On.
                app.Device.Set('i', 0, 215);
                app.Device.Set('h', 4096 + 2, 65531);
                app.Device.Set('h', 4096 + 29, 3);
                app.Device.Set('d', 4096, 1);
                App.Until(() => app.Cell(6, 0) == "21.5" && app.Cell(2, 1) == "-5" && app.Cell(5, 1) == "9600" && app.Cell(9, 1) == "On", "the new values");
                Assert.AreEqual("38400", app.Cell(5, 0));
                Assert.AreEqual(Color.Red, app.Ui(() => app.Grid.Rows[9].Cells[0].Style.BackColor));
                Assert.AreEqual(Color.Green, app.Ui(() => app.Grid.Rows[9].Cells[1].Style.BackColor));
            }
        }

        [Test]
        public void AnET1121HasItsModulesEvery1000Registers()
        {
            using (App app = new App(new Device("ET1121", modules: 2))) {
                app.Connected();
                // ET1121 modules start 1000 registers apart. Register 2003 is therefore offset 3
                // of column 2, the second slave, while column 1 stays 0.
                app.Device.Set('h', 2003, 77);
                App.Until(() => app.Cell(3, 2) == "77", "the second module's value");
                Assert.AreEqual("0", app.Cell(3, 1));
            }
        }
    }
}

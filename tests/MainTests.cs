/*
 * Exercises the main window's jobs on a connected device: editing cells, range and confirmation
 * checks, export and import, filtering, the About box and shutdown. A job that opens a modal
 * dialog is posted with BeginInvoke, which leaves the test thread free to answer it with
 * App.Answer. Tests that write sleep a second, so that polls would overwrite any value the device
 * did not take.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using Procurios.Public;

namespace Tests
{
    /// <summary>The jobs of the main window on a connected device: rows 0 Mode, 1 Setpoint, 2 Correction,
    /// 3 Delay, 4 Address, 5 Baud rate, 6 Temperature, 7 Modules, 8 Relay, 9 Door (ET1120.json).</summary>
    [TestFixture]
    public class MainTests
    {
        [Test]
        public void EditingWritesTheDeviceAtTheColumnsModule()
        {
            using (App app = new App(new Device(modules: 1))) {
                app.Connected();
                // Column 1 writes the first slave and column 0 writes the master.
                app.Edit(3, 1, "1234");
                app.Edit(1, 0, "25.5");
                app.Edit(8, 1, "On");
                Assert.AreEqual("OK", app.Text(app.Main, "statusSL"));
                Thread.Sleep(1000); // polls that would bring back what the device holds
                // Each edit changed only its own column: the master's delay stays 0 and its relay
                // stays Off.
                Assert.AreEqual(new[] { "1234", "0", "25.5", "On", "Off" }, new[] { app.Cell(3, 1), app.Cell(3, 0), app.Cell(1, 0), app.Cell(8, 1), app.Cell(8, 0) });
            }
        }

        [Test]
        public void AValueOutOfRangeOrNotConfirmedIsNotWritten()
        {
            using (App app = new App(new Device(modules: 1))) {
                app.Connected();
                // 101 and -101 lie just outside Correction's limits and are refused, with a status
                // that names the bound crossed.
                app.Edit(2, 0, "101");
                Assert.AreEqual("Value above maximum", app.Text(app.Main, "statusSL"));
                app.Edit(2, 0, "-101");
                Assert.AreEqual("Value below minimum", app.Text(app.Main, "statusSL"));
                app.Edit(1, 0, "6600");
                Assert.AreNotEqual("OK", app.Text(app.Main, "statusSL"));
                // Changing the address asks for confirmation in a modal box, so the edit is posted
                // to the UI thread and the test answers No.
                app.Main.BeginInvoke((MethodInvoker)(() => app.Edit(4, 0, "5")));
                app.Answer("No");
                Thread.Sleep(1000);
                // Nothing was written: the cells still read 0, 0 and address 1.
                Assert.AreEqual(new[] { "0", "0", "1" }, new[] { app.Cell(2, 0), app.Cell(1, 0), app.Cell(4, 0) });
            }
        }

        [Test]
        public void EditingFollowsEachRowsSignAndLimitsAndABadRowMovesNoOther()
        {
            // Setpoint made a signed float from -10 to 10, Delay left without a maximum, and Correction's row
            // once more before Temperature's: the same register twice, a row that the grid leaves out.
            List<string> lines = File.ReadAllLines(Path.Combine(TestContext.CurrentContext.TestDirectory, "ET1120.json")).ToList();
            // Indexes 2 and 4 are Setpoint's and Delay's lines, which are edited as text.
            lines[2] = lines[2].Replace("\"Signed\": false", "\"Signed\": true").Replace("\"Min\": 0, \"Max\": 100", "\"Min\": -10, \"Max\": 10");
            lines[4] = lines[4].Replace(", \"Max\": 3600", "");
            lines.Insert(7, lines[3]);
            using (new Replaced("ET1120.json", string.Join("\n", lines)))
            using (App app = new App(new Device())) {
                app.Connected();
                app.Device.Set('i', 0, 215);
                app.Edit(1, 0, "-5.5");
                app.Edit(3, 0, "40000");
                Thread.Sleep(1000); // polls that would bring back what the device holds
                // -5.5, below Setpoint's old minimum, and 40000, past Delay's old maximum, are
                // both kept, and Temperature is still row 6.
                Assert.AreEqual(new[] { "-5.5", "40000", "21.5" }, new[] { app.Cell(1, 0), app.Cell(3, 0), app.Cell(6, 0) });
            }
        }

        static Hashtable Export(App app, string file)
        {
            // Deleting the file first lets the wait see only this export's file.
            File.Delete(file);
            app.Click(app.Main, "exportB_Click", modal: true);
            app.Answer("Save", file);
            // The file may be seen half written, so it is decoded only once its text ends with the
            // closing brace.
            App.Until(() => File.Exists(file) && File.ReadAllText(file).TrimEnd().EndsWith("}"), "the whole exported file");
            return (Hashtable)JSON.JsonDecode(File.ReadAllText(file));
        }

        [Test]
        public void ExportWritesTheValuesReadUnderModuleTypeAndOffset()
        {
            string file = Path.Combine(Path.GetTempPath(), "export-test.et1");
            using (App app = new App(new Device(modules: 1))) {
                app.Connected();
                app.Device.Set('h', 4096 + 3, 77);
                app.Device.Set('d', 0, 1);
                App.Until(() => app.Cell(3, 1) == "77" && app.Cell(9, 0) == "On", "the values");
                Hashtable values = Export(app, file);
                // Keys join module, register kind and offset, so 77 set at 4096 + 3 is under
                // module 1, offset 3. Numbers decode as doubles and the door input as a boolean.
                Assert.AreEqual(new object[] { 77.0, 1.0, true }, new[] { values["1_h_3"], values["0_h_28"], values["0_d_0"] });
            }
        }

        [Test]
        public void ImportWritesEachModuleKeepingTheConnectionsAddressAndBaud()
        {
            string file = Path.Combine(Path.GetTempPath(), "import-test.et1");
            using (App app = new App(new Device(modules: 1))) {
                app.Connected();
                Hashtable values = Export(app, file);
                // Changes module 1's delay, the master's c register 0, the master's address and
                // baud registers, and a module 7 that the device lacks.
                values["1_h_3"] = 42;
                values["0_c_0"] = true;
                values["0_h_28"] = 99;
                values["0_h_29"] = 1;
                values["7_h_3"] = 5;
                File.WriteAllText(file, JSON.JsonEncode(values));

                app.Click(app.Main, "importB_Click", modal: true);
                app.Answer("Open", file);
                App.Until(() => app.Cell(3, 1) == "42" && app.Cell(8, 0) == "On", "the imported values");
                // The file's address 99 and baud value 1 are not applied; the cells keep the
                // connection's 1 and 38400.
                Assert.AreEqual(new[] { "1", "38400" }, new[] { app.Cell(4, 0), app.Cell(5, 0) });
            }
        }

        [Test]
        public void FilterShowsTheRowsWhoseHeaderHasTheTextInAnyCase()
        {
            using (App app = new App(new Device())) {
                app.Connected();
                app.Ui(() => ((ToolStripTextBox)App.Field(app.Main, "filterTST")).Text = "bAUD");
                // Matching ignores case, so bAUD leaves only Baud rate, row 5, visible.
                Assert.AreEqual(new[] { 5 }, app.Ui(() => app.Grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => r.Index).ToArray()));
                app.Ui(() => ((ToolStripTextBox)App.Field(app.Main, "filterTST")).Text = "");
                Assert.AreEqual(10, app.Ui(() => app.Grid.Rows.Cast<DataGridViewRow>().Count(r => r.Visible)));
            }
        }

        [Test]
        public void AboutOpensTheAboutBoxWhichCloses()
        {
            using (App app = new App()) {
                // The About box is modal, so its click is posted and the test polls until the box
                // appears.
                app.Click(app.Main, "aboutB_Click", modal: true);
                App.Until(() => app.Ui(() => Application.OpenForms.OfType<ET1120.About>().Any(f => f.Visible)), "the About box");
                app.Answer("OK");
                App.Until(() => !app.Ui(() => Application.OpenForms.OfType<ET1120.About>().Any(f => f.Visible)), "the About box to close");
            }
        }

        [Test]
        public void ClosingWhileTheDeviceIsSilentEndsTheProgram()
        {
            using (App app = new App(new Device())) {
                app.Connected();
                // STOP freezes the device process so that it answers nothing, yet closing the main
                // window must still end the UI thread.
                app.Device.Signal("STOP");
                app.Main.BeginInvoke((MethodInvoker)app.Main.Close);
                App.Until(() => app.Ended, "the program to end");
            }
        }

        [Test]
        public void WhenTheDeviceGoesTheDialogComesBackAndFindsItAgain()
        {
            using (App app = new App(new Device())) {
                app.Connected();
                // Removing the port makes the program show Disconnected and bring back the
                // Connection dialog, whose scan then finds the new Device.
                app.Device.Dispose();
                App.Until(() => app.Text(app.Main, "connectionSL") == "Disconnected" && app.Ui(() => app.Dialog.Visible), "the Connection dialog");
                // Assigned to app.Device so that App.Dispose unplugs this second device.
                app.Device = new Device();
                app.Connected();
            }
        }
    }
}

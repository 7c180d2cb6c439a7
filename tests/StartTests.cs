using System.Collections.Generic;
using System.Linq;
using ET1120;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class StartTests
    {
        [Test]
        public void WithoutDeviceTheMainWindowShowsTheConnectionDialogAndTheScansMessage()
        {
            using (App app = new App()) {
                Assert.AreEqual("ET1120 Configuration Tool", app.Ui(() => app.Main.Text));
                Assert.AreEqual("Disconnected", app.Text(app.Main, "connectionSL"));
                Assert.IsTrue(app.Ui(() => app.Dialog.Visible));
                App.Until(() => app.Text(app.Dialog, "statusL").StartsWith("There's nothing to scan"), "the scan's message");
            }
        }

#if EDITION001
        [Test]
        public void ExtractRangesGivesTheRunsOfConsecutiveOffsets()
        {
            List<Range> ranges = Utils.ExtractRanges(new ushort[] { 29, 2, 0, 28, 1, 40 });
            Assert.AreEqual(new[] { "0-2:3", "28-29:2", "40-40:1" }, ranges.Select(r => r.Min + "-" + r.Max + ":" + r.Len).ToArray());
        }
#endif
    }
}

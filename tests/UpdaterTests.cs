/*
 * Drives the firmware updater window through simulated cards. Each test builds cards from
 * `Cards.Card` entries or raw text, opens a `FirmwareUpdaterUI` over them, and then checks rows
 * looked up by serial number. Because the window changes its rows on its own schedule, the tests
 * poll with `WaitFor` instead of reading a row once. `Describe` turns a row into its status,
 * version and selection so a single assertion checks all three, and every test disposes its window
 * at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Sv2Updater;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void DetectionListsEachCardWithItsStatus()
        {
            // The fourth card is raw text instead of `Card(n)`, and the test expects it listed
            // under "DEVICE 4" with "Detection failed".
            var cards = new Cards(Cards.Card(1), Cards.Card(2, version: "2.0.0"), Cards.Card(3, pcb: "P200-01"),
                "card 4 102B0540\nProductName=Capture card\nPcbNumber=P100-02");
            // The number passed to `OpenWindow` equals the number of cards built above, here 4.
            FirmwareUpdaterUI window = cards.OpenWindow(4);

            // Each triple is status, version and selection, so a card that needs an update starts
            // out selected.
            Assert.Equal(new[] { "Update required", "1.0.0", "True" }, Describe(window, "AB10001"));
            Assert.Equal(new[] { "Updated", "2.0.0", "False" }, Describe(window, "AB10002"));
            Assert.Equal(new[] { "Unsupported", null, "False" }, Describe(window, "AB10003"));
            Assert.Equal(new[] { "Detection failed", null, "False" }, Describe(window, "DEVICE 4"));
            // A message without a percentage changes the status text alone.
            ((ProgressTracker)typeof(FirmwareUpdaterUI).GetField("progressTracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window)).UpdateItem("AB10003", -1, "Rebooting");
            // `UpdateItem` is reached through reflection because `progressTracker` is a private
            // field. The check polls until the row shows "Rebooting".
            Cards.WaitFor(() => Cards.Row(window, "AB10003").StatusText == "Rebooting");
            Cards.Dispose(window);
        }

        [Fact]
        public void PackagesMatchByPcbPrefixOrPcbAndSubsystemManufacturerAndHardwareVersion()
        {
            // Cards 1 and 2 share PCB P300-01, but only card 1 also sets SubsysID=0007, and only
            // card 1 matches a package.
            var cards = new Cards(Cards.Card(1, pcb: "P300-01", more: "SubsysID=0007"), Cards.Card(2, pcb: "P300-01"),
                Cards.Card(3, more: "Manufacturer=Other"), Cards.Card(4, more: "HardwareVersion=0"), Cards.Card(5, more: "HardwareVersion=4"));
            FirmwareUpdaterUI window = cards.OpenWindow(5);

            Assert.Equal(new[] { "Update required", "1.0.0", "True" }, Describe(window, "AB10001"));
            Assert.Equal(new[] { "Unsupported", null, "False" }, Describe(window, "AB10002"));
            Assert.Equal(new[] { "Unsupported", null, "False" }, Describe(window, "AB10003"));
            // Out of the package's hardware range: the package matches but cannot be applied.
            Assert.Equal(new[] { "Unsupported", "Unknown", "False" }, Describe(window, "AB10004"));
            // Cards 4 and 5 report a version of "Unknown" where the unmatched cards report null.
            Assert.Equal(new[] { "Unsupported", "Unknown", "False" }, Describe(window, "AB10005"));
            Cards.Dispose(window);
        }

        [Fact]
        public void ClickingACardTogglesItsSelectionAndTheNextButton()
        {
            var cards = new Cards(Cards.Card(1), Cards.Card(2), Cards.Card(3, pcb: "P200-01"));
            FirmwareUpdaterUI window = cards.OpenWindow(3);
            var next = Cards.Find<Button>(window, "buttonUpdate");
            var status = Cards.Find<Label>(window, "labelStatus");
            // Two of the three cards match a package and start selected, which gives the count of
            // 2.
            Cards.WaitFor(() => status.Text == "2 devices selected" && next.Enabled);

            // Each click toggles one card, so deselecting both selected cards disables Next.
            Cards.Click(Cards.Row(window, "AB10001"));
            Cards.WaitFor(() => status.Text == "1 device selected" && next.Enabled);
            Cards.Click(Cards.Row(window, "AB10002"));
            Cards.WaitFor(() => status.Text == "0 devices selected" && !next.Enabled);
            // A card that no package matches cannot be selected.
            Cards.Click(Cards.Row(window, "AB10003"));
            // After the ignored click on card 3, reselecting card 1 gives a count of 1, which
            // proves card 3's click changed nothing.
            Cards.Click(Cards.Row(window, "AB10001"));
            Cards.WaitFor(() => status.Text == "1 device selected" && next.Enabled);
            Assert.False(Cards.Row(window, "AB10003").IsSelected);
            Cards.Dispose(window);
        }

        [Fact]
        public void NextUpdatesTheSelectedCardsAndLogsEachCard()
        {
            // The third card refuses to start its update.
            var cards = new Cards(Cards.Card(1, more: "FPGA=1"), Cards.Card(2, more: "fail"), Cards.Card(3, more: "refuse"));
            // The log is deleted first so the assertions below read only what this run writes.
            File.Delete("/tmp/AB10001.log");
            FirmwareUpdaterUI window = cards.OpenWindow(3);
            var next = Cards.Find<Button>(window, "buttonUpdate");

            // One click updates every selected card, and the run is over once the button reads
            // "Close".
            next.PerformClick();
            Cards.WaitFor(() => next.Text == "Close" && Cards.Find<Label>(window, "labelStatus").Text == "0 devices selected");

            Assert.True(next.Enabled);
            Assert.Equal(new[] { "Updated", "2.0.0", "False" }, Describe(window, "AB10001"));
            Assert.Equal(new[] { "Update failed", "1.0.0", "False" }, Describe(window, "AB10002"));
            Assert.True(Cards.Row(window, "AB10002").UpdateError);
            // A card that refuses to start shows the same "Update failed" text as a card that
            // fails during its update.
            Assert.Equal(new[] { "Update failed", "1.0.0", "False" }, Describe(window, "AB10003"));
            string log = File.ReadAllText("/tmp/AB10001.log");
            Assert.Contains("Firmware version 1.0.0 requires an update.", log);
            Assert.Contains("Updated", log);
            Cards.Dispose(window);

            // The card now reports the package's versions.
            window = cards.OpenWindow(3);
            Assert.Equal(new[] { "Updated", "2.0.0", "False" }, Describe(window, "AB10001"));
            Cards.Dispose(window);

            // Run as a program, Next and then Close end it with the failed card's exit code.
            Process updater = UpdaterRunTests.ClickUntilExit(cards, "", "^(Next|Close)", new string[0]);
            // The pattern matches both the "Next >" label and the later "Close" label.
            Assert.Equal(1, updater.ExitCode);
        }

        [Fact]
        public void ClosingDuringAnUpdateWarnsFirst()
        {
            var cards = new Cards(Cards.Card(1));
            FirmwareUpdaterUI window = cards.OpenWindow(1);
            var next = Cards.Find<Button>(window, "buttonUpdate");
            next.PerformClick();
            Form warning = null;
            // `Close` shows a modal warning, and a WinForms timer keeps firing while that dialog
            // runs, so it can find the warning and answer it.
            var answer = new Timer { Interval = 100 };
            answer.Tick += (sender, e) =>
            {
                // Any open form other than the updater window is taken to be the warning.
                warning = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window);
                if (warning != null)
                {
                    answer.Stop();
                    warning.Controls.OfType<Button>().Single(button => button.Text == "Cancel").PerformClick();
                }
            };
            answer.Start();

            // Cancelled: the window stays and the update goes on to its end.
            window.Close();
            // This runs only after `Close` returns, so the timer must have seen and cancelled the
            // warning while `Close` was still pending.
            Assert.NotNull(warning);
            Cards.WaitFor(() => next.Text == "Close");
            Assert.Equal("Updated", Cards.Row(window, "AB10001").StatusText);
            Cards.Dispose(window);
        }

        /// <summary>
        /// The selection flag is returned as the text "True" or "False" so it fits in the same
        /// string array as the status and version.
        /// </summary>
        private static string[] Describe(Form window, string serial)
        {
            DeviceProgressIndicatorControl row = Cards.Row(window, serial);
            return new[] { row.StatusText, row.Version, row.IsSelected.ToString() };
        }
    }
}

/*
 * Runs the updater as a separate process against sets of prepared cards and checks its exit code,
 * which cards it updated and the files it writes. Run returns the exit code of a finished run,
 * while Start hands back the live process for tests that must watch its windows. Window checks go
 * through xdotool: Windows lists visible windows whose names match a pattern, and comparing
 * against a list taken before the start isolates the new process's windows. ClickUntilExit clicks
 * a named button until the process ends, restarting it when a window ignores the mouse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The updater run as a program with its options, for what ends the process.
    /// </summary>
    public class UpdaterRunTests
    {
        [Fact]
        public void GoUpdatesThePreselectedCardsAndExitsWithTheResult()
        {
            var cards = new Cards(Cards.Card(1), Cards.Card(2, version: "2.0.0"));
            // Card 2 is already at 2.0.0, so /g updates only card 1.
            Assert.Equal(0, cards.Run("/g"));
            Assert.True(cards.Updated(1));
            Assert.False(cards.Updated(2));

            cards = new Cards(Cards.Card(1), Cards.Card(2, more: "fail"));
            // One card set up to fail is enough to make the run exit with 1.
            Assert.Equal(1, cards.Run("/g"));
        }

        [Fact]
        public void SilentRunsWithoutAWindowOnScreen()
        {
            var cards = new Cards(Cards.Card(1));
            string[] earlier = Windows("PCIe Device Updater");
            // The first field of getdisplaygeometry's "width height" output is the screen width.
            int screenWidth = int.Parse(Xdotool("getdisplaygeometry").Split(' ')[0]);
            Process updater = cards.Start("/s");
            // Polls every 200 ms while the updater runs, checking each new window it shows.
            while (!updater.WaitForExit(200))
            {
                foreach (string window in Windows("PCIe Device Updater").Except(earlier))
                {
                    int left = int.Parse(Xdotool("getwindowgeometry --shell " + window).Split('\n').Single(line => line.StartsWith("X=")).Substring(2));
                    // A window counts as off screen when its left edge is negative or at or beyond
                    // the screen width.
                    Assert.True(left < 0 || left >= screenWidth, "on screen at " + left);
                }
            }
            Assert.Equal(0, updater.ExitCode);
            Assert.True(cards.Updated(1));
        }

        [Fact]
        public void UpdateAllUpdatesACardThatIsUpToDate()
        {
            var cards = new Cards(Cards.Card(1, version: "2.0.0"));
            Assert.Equal(0, cards.Run("/g /u=all"));
            Assert.True(cards.Updated(1));
        }

        [Fact]
        public void ForcedIdentifierTreatsTheCardAsThatProduct()
        {
            var cards = new Cards(Cards.Card(1, pcb: "Q555-01"));
            Assert.Equal(0, cards.Run("/g /id=p100"));
            Assert.True(cards.Updated(1));

            cards = new Cards(Cards.Card(1, pcb: "Q555-01"));
            // The identifier may carry a colon and a suffix, and both forms lead to an update.
            Assert.Equal(0, cards.Run("/g /id=P300:0007"));
            Assert.True(cards.Updated(1));
        }

        [Fact]
        public void CabAndZipPackagesAreUnpackedWhenTheUpdateStarts()
        {
            var cards = ArchivedPackage();
            // Packs firmware.bin into package.cab; deleting the loose file next means only the
            // archive can supply it.
            Process.Start("gcab", "-c -n " + cards.Folder + "package.cab " + cards.Folder + "firmware.bin").WaitForExit();
            File.Delete(cards.Folder + "firmware.bin");
            Assert.Equal(0, cards.Run("/g /cab=package.cab"));
            Assert.Equal("firmware image", File.ReadAllText(cards.Folder + "cards.txt.1.store/firmware.bin"));

            cards = ArchivedPackage();
            using (var zip = new Ionic.Zip.ZipFile())
            {
                // The empty folder name puts the file at the root of the zip.
                zip.AddFile(cards.Folder + "firmware.bin", "");
                zip.Save(cards.Folder + "package.zip");
            }
            File.Delete(cards.Folder + "firmware.bin");
            Assert.Equal(0, cards.Run("/g /zip=package.zip"));
            Assert.Equal("firmware image", File.ReadAllText(cards.Folder + "cards.txt.1.store/firmware.bin"));
        }

        [Fact]
        public void AZipThatCannotBeReadIsReportedAndExitsWithCodeOne()
        {
            var cards = new Cards(Cards.Card(1));
            File.WriteAllText(cards.Folder + "package.zip", "not a zip");
            string[] earlier = Windows("^OK$");
            // The unreadable zip raises a message box, whose OK button is clicked until the
            // updater ends.
            Process updater = ClickUntilExit(cards, "/g /zip=package.zip", "^OK$", earlier);
            Assert.Equal(1, updater.ExitCode);
            Assert.False(cards.Updated(1));
        }

        [Fact]
        public void LogFolderTakesQuotesAndAMissingSeparator()
        {
            var cards = new Cards(Cards.Card(1));
            // The backslash-escaped quotes reach the updater's argument parser, and the folder is
            // given without a trailing separator; the log is named after the card's serial.
            Assert.Equal(0, cards.Run("/g /l=\\\"" + cards.Folder + "logs\\\""));
            Assert.Contains("Updated", File.ReadAllText(cards.Folder + "logs/AB10001.log"));
        }

        [Fact]
        public void ParentPlacesTheWindowOnItsParent()
        {
            // A fixed, known position lets the parent's geometry be compared with the updater
            // window's.
            var parent = new Form { Text = "Parent", StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(200, 150) };
            parent.Show();
            // Processes pending messages so the parent is shown before its handle is passed on.
            Application.DoEvents();
            var cards = new Cards(Cards.Card(1));
            string[] earlier = Windows("PCIe Device Updater");
            Process updater = cards.Start("/parent=" + parent.Handle);
            string window = null;
            Cards.WaitFor(() => (window = Windows("PCIe Device Updater").Except(earlier).FirstOrDefault()) != null);
            // The second line of getwindowgeometry's output is the position line.
            string parentPosition = Xdotool("getwindowgeometry " + parent.Handle).Split('\n')[1];
            Cards.WaitFor(() => Xdotool("getwindowgeometry " + window).Split('\n')[1] == parentPosition);
            // The updater is still waiting for input, so it is killed once its position has been
            // seen.
            updater.Kill();
            parent.Dispose();
        }

        [Fact]
        public void CancelExitsWithCodeOneWhileACardIsSelected()
        {
            var cards = new Cards(Cards.Card(1));
            // Removes any earlier log so the assertion reads this run's log.
            File.Delete("/tmp/AB10001.log");
            string[] earlier = Windows("^Cancel$");
            // Without /g the updater waits for the user, who here presses Cancel.
            Process updater = ClickUntilExit(cards, "", "^Cancel$", earlier);
            Assert.Contains("Update required", File.ReadAllText("/tmp/AB10001.log"));
            Assert.Equal(1, updater.ExitCode);
        }

        /// <summary>
        /// A package whose firmware file is described by its size and MD5, to come from an archive.
        /// </summary>
        private static Cards ArchivedPackage()
        {
            var cards = new Cards(Cards.Card(1));
            // Upper-case hex MD5 without dashes.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(cards.Folder + "firmware.bin"))).Replace("-", "");
            // Size 14 is the length of "firmware image", the text the tests read back after
            // unpacking.
            File.WriteAllText(cards.Folder + "p100.xml", Cards.Package("<ProductIdentifier>P100</ProductIdentifier><MaximumHardwareVersion>3</MaximumHardwareVersion>",
                "<File>firmware.bin</File><Size>14</Size><MD5>" + md5 + "</MD5>"));
            return cards;
        }

        /// <summary>
        /// Starts the updater and clicks the new button of that text until the updater ends. Under
        /// Mono and Xvfb, a window now and then takes no mouse click from its start on, though it
        /// still takes keys; such a start is killed and made again, three starts at most.
        /// </summary>
        internal static Process ClickUntilExit(Cards cards, string arguments, string button, string[] earlier)
        {
            for (int start = 1; ; start++)
            {
                Process updater = cards.Start(arguments);
                // Up to 60 one-second waits, about a minute per start, clicking the button each
                // second it is found.
                for (int i = 0; i < 60 && !updater.WaitForExit(1000); i++)
                {
                    foreach (string window in Windows(button).Except(earlier))
                    {
                        // Clicks at 5,5 inside each new window matching the button text.
                        Xdotool("mousemove --window " + window + " 5 5 click 1");
                    }
                }
                // The third start is returned even when still running, so the assertion then fails
                // instead of retrying forever.
                if (updater.HasExited || start == 3)
                {
                    Assert.True(updater.HasExited);
                    return updater;
                }
                updater.Kill();
                // Waiting for the kill to finish keeps the old windows from being clicked during
                // the next start.
                updater.WaitForExit();
            }
        }

        private static string[] Windows(string name)
        {
            // The name is passed as xdotool's pattern, so "^OK$" matches only that exact title; no
            // match gives an empty array.
            return Xdotool("search --onlyvisible --name \"" + name + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Xdotool(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before waiting keeps a full output pipe from stalling xdotool.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}

using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The updater run as a program, for what ends the process.
    /// </summary>
    public class UpdaterRunTests
    {
        [Fact]
        public void AFailedCardEndsAnUnattendedRunWithExitCodeOne()
        {
            var cards = new Cards(Cards.Card(1), Cards.Card(2, more: "fail"));
            Assert.Equal(1, cards.Run("/g"));
        }

        [Fact]
        public void CancelExitsWithCodeOneWhileACardIsSelected()
        {
            var cards = new Cards(Cards.Card(1));
            System.IO.File.Delete("/tmp/AB10001.log");
            string[] earlier = Windows();
            Process updater = cards.Start("");
            string window = null;
            Cards.WaitFor(() => (window = Windows().Except(earlier).FirstOrDefault()) != null);
            // Clicks the centre of Cancel, as Mono lays the window out under Xvfb, until the window
            // takes the click once detection is over.
            for (int i = 0; i < 60 && !updater.WaitForExit(1000); i++)
            {
                Xdotool("mousemove --window " + window + " 516 296 click 1");
            }
            Assert.True(updater.HasExited);
            Assert.True(System.IO.File.ReadAllText("/tmp/AB10001.log").Contains("Update required"));
            Assert.Equal(1, updater.ExitCode);
        }

        private static string[] Windows()
        {
            return Xdotool("search --onlyvisible --name \"PCIe Device Updater\"").Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Xdotool(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}

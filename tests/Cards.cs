using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Sv2Updater;
using Xunit;

// The stand-in cards are named by one environment variable, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A folder holding the updater beside a package (P100 prefix, hardware 1 to 3, and
    /// P300:0007), with stand-in cards described by PCI_CARDS.
    /// </summary>
    internal class Cards
    {
        private static readonly string Binaries = AppDomain.CurrentDomain.BaseDirectory;

        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cards-" + Guid.NewGuid())).FullName + "/";

        public Cards(params string[] cards)
        {
            foreach (string file in Directory.GetFiles(Binaries).Where(f => !f.EndsWith(".xml")))
            {
                File.Copy(file, Folder + Path.GetFileName(file));
            }
            File.WriteAllText(Folder + "p100.xml", Package("<ProductIdentifier>P100</ProductIdentifier><MinimumHardwareVersion>1</MinimumHardwareVersion><MaximumHardwareVersion>3</MaximumHardwareVersion><Manufacturer>Example</Manufacturer>"));
            File.WriteAllText(Folder + "p300.xml", Package("<ProductIdentifier>P300:0007</ProductIdentifier><MaximumHardwareVersion>3</MaximumHardwareVersion>"));
            File.WriteAllText(Folder + "firmware.bin", "firmware image");
            File.WriteAllText(Folder + "cards.txt", string.Join("\n", cards) + "\n");
            Environment.SetEnvironmentVariable("PCI_CARDS", Folder + "cards.txt");
        }

        public static string Package(string product, string firmware = "<File>firmware.bin</File>")
        {
            return "<Package>" + product + "<Firmware><PrimaryComponent /><Name>SV2</Name><FriendlyName>Firmware</FriendlyName>" +
                "<Group>SV2</Group><Version>2.0.0</Version>" + firmware + "</Firmware></Package>";
        }

        /// <summary>
        /// A card on bus <paramref name="bus"/> with the serial number AB1000&lt;bus&gt;.
        /// </summary>
        public static string Card(int bus, string pcb = "P100-02", string version = "1.0.0", string more = "")
        {
            return "card " + bus + " 102B0540\nProductName=Capture card\nSerialNumber=AB1000" + bus + "\nPcbNumber=" + pcb +
                "\nSubsysID=0001\nManufacturer=Example\nHardwareVersion=2\nSV2=" + version + "\n" + more;
        }

        /// <summary>
        /// Opens the updater's window on this folder, as Program.Main does, and waits for the
        /// detection of every card.
        /// </summary>
        public FirmwareUpdaterUI OpenWindow(int cardCount)
        {
            var window = new FirmwareUpdaterUI();
            typeof(FirmwareUpdaterUI).GetField("sourceFolder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, Folder + "PciUpdater.exe");
            window.Show();
            FieldInfo detectionRunning = typeof(FirmwareUpdaterUI).GetField("detectionRunning", BindingFlags.NonPublic | BindingFlags.Instance);
            WaitFor(() => Rows(window).Length == cardCount && !(bool)detectionRunning.GetValue(window));
            return window;
        }

        /// <summary>
        /// Stops the window's selection worker, which would go on polling the closed window, and
        /// disposes the window; closing it would end the process.
        /// </summary>
        public static void Dispose(FirmwareUpdaterUI window)
        {
            typeof(FirmwareUpdaterUI).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, false);
            Stopwatch watch = Stopwatch.StartNew();
            WaitFor(() => watch.ElapsedMilliseconds >= 500);
            window.Dispose();
        }

        public static DeviceProgressIndicatorControl[] Rows(Form window)
        {
            return Find<FlowLayoutPanel>(window, "flowLayoutPanelDeviceList").Controls.Cast<DeviceProgressIndicatorControl>().ToArray();
        }

        public static DeviceProgressIndicatorControl Row(Form window, string serial)
        {
            return Rows(window).Single(row => row.Identifier == serial);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Runs the window's events until the condition holds; fails after a minute.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(1), "timed out");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Starts the updater in this folder as a user does: mono PciUpdater.exe with options.
        /// </summary>
        public Process Start(string arguments)
        {
            var startInfo = new ProcessStartInfo("mono", "PciUpdater.exe " + arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(startInfo);
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Whether the card on that bus was sent the firmware file, which happens only in an update.
        /// </summary>
        public bool Updated(int bus)
        {
            return File.Exists(Folder + "cards.txt." + bus + ".store/firmware.bin");
        }

        public int Run(string arguments)
        {
            Process process = Start(arguments);
            Assert.True(process.WaitForExit(120000), "the updater did not exit");
            return process.ExitCode;
        }
    }
}

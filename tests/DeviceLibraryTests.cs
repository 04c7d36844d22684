/*
 * Tests the device library against the running operating system. It covers network settings
 * through a connmanctl placed first on the PATH, the address monitor, persistent info and settings
 * files read inside a private mount namespace, CPU usage, the memory ring, the process helpers and
 * watchdog notifications. It also covers the settings, event and daemon base classes. Some tests
 * need root for mounts and for adding addresses, and several set process-wide environment
 * variables, which the assembly's disabled test parallelism keeps from clashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Utilities.Device;
using Xunit;

namespace Tests
{
    public class DeviceLibraryTests
    {
        /// <summary>
        /// Walks four levels up from the test output folder to the stubs folder. The trailing slash
        /// lets paths be appended by plain concatenation.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/"));
        /// <summary>
        /// The path of the library assembly, which CSharp hands to the csharp evaluator so that
        /// scripts can call into it.
        /// </summary>
        private static readonly string Library = typeof(DeviceHelper).Assembly.Location;

        /// <summary>
        /// Puts the connmanctl stand-in on the PATH with a copy of its example services.
        /// </summary>
        private static void UseConnman()
        {
            // Each call copies the services into a fresh temporary file, so settings changed by
            // one test never reach the next test or the source file.
            string services = Path.GetTempFileName();
            File.Copy(Stubs + "connman/services.txt", services, true);
            Environment.SetEnvironmentVariable("CONNMAN_SERVICES", services);
            // The prefix check keeps repeated calls from adding the connman folder to PATH again,
            // which works because the prepended entry itself starts with Stubs.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Stubs))
            {
                Environment.SetEnvironmentVariable("PATH", Stubs + "connman:" + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        /// <summary>
        /// Runs the shell commands as root in a private mount namespace with empty /rw and
        /// /etc/device, and returns what they print; the mount points made for it are removed.
        /// </summary>
        private static string OnDevicePaths(string commands)
        {
            // Only missing folders are created and later deleted, so an existing /rw or
            // /etc/device on the host is left in place.
            var madeMountPoints = new[] { "/rw", "/etc/device" }.Where(folder => !Directory.Exists(folder)).ToList();
            madeMountPoints.ForEach(folder => Directory.CreateDirectory(folder));
            try
            {
                // unshare -m gives the shell its own mount namespace, so the tmpfs mounts vanish
                // with it and never cover the host's folders. sh -e stops at the first failing
                // command, which makes the exit code assertion catch script errors.
                var startInfo = new ProcessStartInfo("unshare", "-m sh -e")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                Process shell = Process.Start(startInfo);
                shell.StandardInput.Write("mount -t tmpfs tmpfs /rw; mount -t tmpfs tmpfs /etc/device; mkdir /rw/firmware /rw/config /rw/web\n" + commands + "\n");
                // Closing standard input ends the script. The output is read to the end before
                // waiting, so a full pipe cannot stall the shell.
                shell.StandardInput.Close();
                string output = shell.StandardOutput.ReadToEnd();
                shell.WaitForExit();
                Assert.Equal(0, shell.ExitCode);
                return output;
            }
            finally
            {
                madeMountPoints.ForEach(folder => Directory.Delete(folder));
            }
        }

        private static string CSharp(string expression)
        {
            // The expression sits inside single quotes, so it must not contain one itself; print
            // writes its value followed by a newline.
            return "csharp -r:" + Library + " -e 'print(" + expression + ");'";
        }

        [Fact]
        public void NetworkSettingsAreReadAndChangedThroughConnmanctl()
        {
            UseConnman();
            // The copied services file yields exactly one service: the wired eth0 on DHCP.
            DeviceNetworkInterface wired = DeviceNetworkSettings.GetNetworkInterfaces().Single();
            Assert.Equal(new[] { "eth0", "dhcp", "10.0.2.15", "10.0.2.3", "lan" }, new[] { wired.Ethernet.Interface, wired.IPV4.Method, wired.IPV4.Address, wired.Nameserversettings.Nameservers, wired.Domainsettings.Domains });
            Assert.True(NetInterfaceMonitor.IsAtLeastOneAddressAssigned());

            Assert.True(DeviceNetworkSettings.SetStaticIP("eth0", "192.0.2.10", "255.255.255.0", "192.0.2.1"));
            Assert.True(DeviceNetworkSettings.SetDNSServerNames("eth0", "192.0.2.53 192.0.2.54"));
            wired = DeviceNetworkSettings.GetNetworkInterfaces().Single();
            Assert.Equal(new[] { "manual", "192.0.2.10", "192.0.2.1", "192.0.2.53 192.0.2.54" }, new[] { wired.IPV4.Method, wired.IPV4.Address, wired.IPV4.Gateway, wired.Nameserversettings.Nameservers });
            Assert.True(DeviceNetworkSettings.SetDHCP("eth0"));
            Assert.Equal("dhcp", DeviceNetworkSettings.GetNetworkInterfaces().Single().IPV4.Method);

            // No service for that interface, and an address that would add arguments.
            Assert.False(DeviceNetworkSettings.SetDHCP("eth1"));
            Assert.False(DeviceNetworkSettings.SetStaticIP("eth0", "192.0.2.10 --help", "255.255.255.0", "192.0.2.1"));
        }

        [Fact]
        public void AddressChangesAreReportedByTheMonitor()
        {
            var monitor = new NetInterfaceMonitor();
            // Start is expected to throw while no IPChanged handler is registered.
            Assert.ThrowsAny<Exception>(() => monitor.Start());
            var changes = new List<string>();
            // The handler runs off the test thread, so the list is locked both here and while the
            // test thread counts it.
            monitor.IPChanged += (sender, e) => { lock (changes) changes.Add(e.Operation + " " + e.InterfaceName + " " + e.IPAddress); };
            monitor.Start();
            try
            {
                // Adding and removing an address on loopback needs root. Each command is awaited,
                // so the ADD event comes before the DELETE.
                Process.Start("ip", "addr add 127.0.0.77/8 dev lo").WaitForExit();
                Process.Start("ip", "addr del 127.0.0.77/8 dev lo").WaitForExit();
                Cards.WaitFor(() => { lock (changes) return changes.Count >= 2; });
            }
            finally
            {
                monitor.Stop();
            }
            Assert.Equal(new[] { "ADD lo 127.0.0.77", "DELETE lo 127.0.0.77" }, changes);
        }

        [Fact]
        public void PersistentInfoTakesInfo3OverInfo2OverInfo1AndTheAlternates()
        {
            UseConnman();
            string example = "mono " + Path.GetFullPath(Path.Combine(Stubs, "../UtilitiesDevice/example/bin/Debug/net48/Utilities.Device.Example.exe"));
            // Runs the example four times. The first run sees all three info files plus the
            // alternate info1 in /rw/firmware, the second sees only the alternate serial, and the
            // last two see no info1 at all.
            string output = OnDevicePaths(
                "printf 'SerialNumber=AB123\\nProductName=First\\nPcbNumber=P1\\n' > /etc/device/info1.gg\n" +
                "printf 'ProductName=Second\\nPcbNumber=P2\\nManufacturer=Maker\\n' > /rw/firmware/info2.gg\n" +
                "printf 'ProductName=Third\\n' > /rw/firmware/info3.gg\n" +
                "printf 'SerialNumber=ALT\\n' > /rw/firmware/info1.gg\n" + example + "\n" +
                "rm /etc/device/info1.gg\n" + example + "\n" +
                "rm /rw/firmware/info1.gg\n" + example + "\n" + example);
            string[] lines = output.Split('\n').Where(line => line.StartsWith("Serial number")).ToArray();
            // Traced: the serial AB123 comes from /etc/device/info1 and the product Third from
            // info3 over First and Second. The PCB P2 and the manufacturer Maker come from info2,
            // because info3 has neither.
            Assert.Equal("Serial number: AB123, model: Third (P2), manufacturer: Maker", lines[0]);
            Assert.Equal("Serial number: ALT, model: Third (P2), manufacturer: Maker", lines[1]);
            // Without any serial number a fallback is made once, kept in info3 and read again.
            Assert.Matches("^Serial number: [0-9a-f-]{36}, ", lines[2]);
            Assert.Equal(lines[2], lines[3]);
            // The example also prints the services, which shows that the PATH set by UseConnman
            // reaches processes started inside the namespace.
            Assert.Contains("Network ethernet_0800275a1d3e_cable: eth0 ready", output);
        }

        [Fact]
        public void CpuUsageFollowsBusyProcesses()
        {
            var usage = new CPUUsage(Process.GetCurrentProcess().Id);
            // An endless shell loop gives a second process that stays busy for the whole measured
            // second.
            Process other = Process.Start("sh", "-c \"while :; do :; done\"");
            var otherUsage = new CPUUsage(other.Id);
            Thread.Sleep(100);
            usage.Update();
            otherUsage.Update();
            var end = DateTime.Now.AddSeconds(1);
            // Spinning for one second on this thread gives this process CPU time between the two
            // Update calls, which sleeping would not.
            while (DateTime.Now < end)
            {
            }
            usage.Update();
            otherUsage.Update();
            other.Kill();
            // A busy thread shows, whatever else this machine runs.
            Assert.InRange(usage.ProcessCPUUsage, 10, 100);
            // Machine-wide usage includes this process, allowing five points of slack between the
            // two readings.
            Assert.InRange(usage.TotalCPUUsage, usage.ProcessCPUUsage - 5, 100);
            Assert.InRange(otherUsage.ProcessCPUUsage, 10, 100);
        }

        [Fact]
        public void MemoryDataRingKeepsTheNewestSamplesInTimeOrder()
        {
            var ring = new MemoryDataRing<int>(3);
            long start = DateTime.UtcNow.Ticks;
            for (int sample = 1; sample <= 4; sample++)
            {
                // Time stamps run from start+1 to start+4 on a ring of three, so inserting sample
                // 4 drops sample 1.
                ring.InsertData(start + sample, sample);
            }
            Assert.Equal(new[] { 2, 3, 4 }, ring.GetDataSince(start));
            // With the later bound first, the interval takes sample 3, stamped start+3, and leaves
            // out sample 4, stamped start+4.
            Assert.Equal(new[] { 3 }, ring.GetDataFromInterval(start + 4, start + 3));
            Assert.Equal(4, ring.RetrieveLastData());
            // A late sample with an older time stamp is not the last one.
            ring.InsertData(start, 0);
            Assert.Equal(4, ring.RetrieveLastData());
        }

        [Fact]
        public void ProcessesAreRunFoundAndKilled()
        {
            string output, error;
            // The exit code of the waited process is returned: 3 from exit 3, and 0 when the
            // script ends normally. Output and error are captured separately.
            Assert.Equal(3, DeviceHelper.ExecuteProcess("sh", "-c 'echo out; echo err >&2; exit 3'", ProcessStartType.Wait, out output, true, out error));
            Assert.Equal(0, DeviceHelper.ExecuteProcess("sh", "-c 'echo out; echo err >&2'", ProcessStartType.Wait, out output, true, out error));
            Assert.Equal(new[] { "out", "err" }, new[] { output.Trim(), error.Trim() });

            Process sleeper = Process.Start("sleep", "471");
            // The lookup matches the whole command line, and the unusual argument keeps other
            // sleep processes from matching.
            Assert.Equal(sleeper.Id, DeviceHelper.GetProcessIdFromName("sleep 471"));
            Assert.True(DeviceHelper.IsProcessRunning(sleeper.Id));
            DeviceHelper.KillProcessById(sleeper.Id);
            // HasExited is already true when KillProcessById returns, and afterwards the name
            // finds no process.
            Assert.True(sleeper.HasExited);
            Assert.Null(DeviceHelper.GetProcessIdFromName("sleep 471"));
        }

        [Fact]
        public void WebUserNameComesFromTheCredentialsFile()
        {
            // Two evaluations run in the same namespace. Before .htpasswd exists the name is null
            // and prints none; after the file is written, the name is the text before the colon.
            string output = OnDevicePaths(CSharp("Utilities.Device.DeviceHelper.GetExistingApacheUserName() ?? \"none\"") + "\n" +
                "echo 'admin:$apr1$x$y' > /rw/web/.htpasswd\n" + CSharp("Utilities.Device.DeviceHelper.GetExistingApacheUserName()"));
            Assert.Equal("none\nadmin\n", output);
        }

        [Fact]
        public void WatchdogIsNotifiedUntilSigterm()
        {
            string socketPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".notify");
            using (var socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified))
            {
                // A bound datagram socket at the NOTIFY_SOCKET path receives what the listener
                // sends.
                socket.Bind(new UnixEndPoint(socketPath));
                socket.ReceiveTimeout = 5000;
                Environment.SetEnvironmentVariable("NOTIFY_SOCKET", socketPath);
                // WATCHDOG_USEC is in microseconds, so 200000 asks for a 200 ms watchdog. Each
                // Receive below waits up to five seconds for a notification.
                Environment.SetEnvironmentVariable("WATCHDOG_USEC", "200000");
                bool healthy = true;
                var listener = new WatchdogListener(() => healthy);
                var run = new Thread(listener.Run);
                run.Start();

                var buffer = new byte[64];
                Assert.Equal("WATCHDOG=1", Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer)));
                Assert.Equal("WATCHDOG=1", Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer)));
                // An unhealthy check sends nothing.
                healthy = false;
                // After the health check turns false, the pause lets any notification already
                // under way arrive and the loop drains queued datagrams. A receive with a 500 ms
                // timeout must then fail.
                Thread.Sleep(300);
                socket.ReceiveTimeout = 500;
                while (socket.Poll(0, SelectMode.SelectRead)) socket.Receive(buffer);
                Assert.Throws<SocketException>(() => socket.Receive(buffer));

                Thread.Sleep(500);
                // SIGTERM sent to this process must end Run within five seconds, and NOTIFY_SOCKET
                // is then cleared for later tests.
                Syscall.kill(Syscall.getpid(), Signum.SIGTERM);
                Assert.True(run.Join(5000));
                Environment.SetEnvironmentVariable("NOTIFY_SOCKET", null);
            }
        }

        [Fact]
        public void ProcessInitIsAliveUntilAStepTimesOut()
        {
            var init = new WatchdogProcessInit();
            init.StartStep(TimeSpan.FromSeconds(10));
            Thread.Sleep(100);
            // The second step replaces the ten-second deadline with 50 ms, so after 300 ms the
            // init is no longer alive.
            init.StartStep(TimeSpan.FromMilliseconds(50));
            Thread.Sleep(300);
            Assert.False(init.IsAlive);

            init = new WatchdogProcessInit();
            init.StartStep(TimeSpan.FromMilliseconds(200));
            // Completing before the 200 ms deadline keeps the init alive past that deadline and
            // marks it completed.
            init.Complete();
            Thread.Sleep(400);
            Assert.True(init.IsAlive && init.InitCompleted);
        }

        /// <summary>
        /// Lens throws on read while Rate is negative, so saving such an object fails partway
        /// through.
        /// </summary>
        public class CameraSettings : SettingsBase
        {
            public string Name { get; set; }
            public int Rate { get; set; }
            public string Lens { get { if (Rate < 0) throw new IOException(); return null; } set { } }

            public static CameraSettings Load(string file)
            {
                // Load returns an object, so the result is cast and given the file name it came
                // from.
                var settings = (CameraSettings)Load(file, typeof(CameraSettings));
                settings.FileName = file;
                return settings;
            }

            /// <summary>
            /// FileName is set before Rate, so the save made by AutoSaveNow goes to this file.
            /// </summary>
            public void Change(int rate, string file)
            {
                FileName = file;
                Rate = rate;
                AutoSaveNow();
            }
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            string file = Path.GetTempFileName();
            // Traced: a new object named front saves rate 30 to the file, and loading it back
            // gives both values.
            new CameraSettings { Name = "front" }.Change(30, file);
            CameraSettings loaded = CameraSettings.Load(file);
            Assert.Equal("front", loaded.Name);
            Assert.Equal(30, loaded.Rate);
            // A save that fails partway says so and keeps the saved file.
            Assert.Throws<InvalidOperationException>(() => new CameraSettings().Change(-1, file));
            Assert.Equal(30, CameraSettings.Load(file).Rate);

            // With AutoSave off, AutoSaveNow in Change writes nothing, so the file keeps rate 30.
            loaded.AutoSave = false;
            loaded.Change(60, file);
            Assert.Equal(30, CameraSettings.Load(file).Rate);
        }

        [Fact]
        public void ReadOnlySettingsAreKeyedByTheirElementPath()
        {
            // Repeated siblings keep the last text; numbers are read alike in every culture.
            string output = OnDevicePaths("echo '<S><A>x</A><B /><E>1</E><E>2</E><C>c</C><N>7</N><D>2.5</D></S>' > /rw/config/settings.xml\nLANG=de_DE.UTF-8 " +
                CSharp("Utilities.Device.ReadOnlySettings.Get(\"S/C\") + \" \" + Utilities.Device.ReadOnlySettings.Get(\"S/A\") + \" \" + Utilities.Device.ReadOnlySettings.Get(\"S/N\", 0) + \" \" + Utilities.Device.ReadOnlySettings.Get(\"S/B\", \"none\") + \" \" + Utilities.Device.ReadOnlySettings.Get(\"S/E\") + \" \" + (Utilities.Device.ReadOnlySettings.Get(\"S/D\", 0.0) == 2.5)"));
            Assert.Equal("c x 7 none 2 True\n", output);
        }

        [Fact]
        public void EventsReachEveryHandlerAndDropRemotedOnesThatFail()
        {
            var changed = new RemotingFriendlyEvent<EventArgs>();
            int calls = 0;
            EventHandler<EventArgs> gone = (sender, e) => { calls++; throw new System.Runtime.Remoting.RemotingException(); };
            changed.Register(gone);
            // Traced: the first Signal calls gone (1) and the adder (10), and gone throws and is
            // dropped. The second Signal reaches only the adder, giving 21.
            changed.Register((sender, e) => calls += 10);
            changed.Signal(this, EventArgs.Empty);
            changed.Signal(this, EventArgs.Empty);
            Assert.Equal(21, calls);

            var done = new ManualResetEvent(false);
            changed.Register((sender, e) => done.Set());
            // With true, the handlers may run after Signal returns, so the test waits up to five
            // seconds on the event set by the new handler.
            changed.Signal(this, EventArgs.Empty, true);
            Assert.True(done.WaitOne(5000));
        }

        private class Daemon : DaemonBase
        {
            public int Ticks;

            /// <summary>
            /// Passes the name and a timer value of 50 to the base class, which drives
            /// ElapsedTimerCallback.
            /// </summary>
            public Daemon() : base("test", 50)
            {
            }

            protected override void ElapsedTimerCallback(object sender, System.Timers.ElapsedEventArgs args)
            {
                // The timer callback runs on a pool thread, so the count is raised with
                // Interlocked for the test thread to read.
                Interlocked.Increment(ref Ticks);
            }
        }

        [Fact]
        public void DaemonTimerCallsItsCallback()
        {
            var daemon = new Daemon();
            // Waiting for two ticks shows that the timer fires repeatedly, not just once.
            Cards.WaitFor(() => daemon.Ticks >= 2);
        }
    }
}

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tests
{
    /// <summary>
    /// A device's shell for the firmware logic: each batch of commands runs in a local bash whose
    /// absolute paths lie under a temporary root, with "mount" reporting the device's partitions.
    /// </summary>
    internal class DeviceShell
    {
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "device-" + System.Guid.NewGuid())).FullName;
        public readonly List<string> Commands = new List<string>();

        public DeviceShell(params string[] folders)
        {
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(Root + folder);
            }
        }

        public string this[string path]
        {
            get { return File.Exists(Root + path) ? File.ReadAllText(Root + path) : null; }
            set { File.WriteAllText(Root + path, value); }
        }

        public int Run(IEnumerable<string> commands, out List<string> response)
        {
            Commands.AddRange(commands);
            string script = "mount() { echo '/dev/mmcblk0p2 on /rw type ext4 (rw)'; }\n" +
                string.Join("\n", commands.Select(command => Regex.Replace(command, @"(^|[\s=<>])/(?=[a-zA-Z])(?!dev/null)", "$1" + Root + "/")));
            var process = Process.Start(new ProcessStartInfo("bash", "-s") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root });
            process.StandardInput.Write(script);
            process.StandardInput.Close();
            process.StandardError.ReadToEndAsync();
            response = process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Replace(Root, "")).ToList();
            response.RemoveAt(response.Count - 1);
            process.WaitForExit();
            return 0;
        }
    }
}

/*
 * Provides a fake device shell that runs command batches in a local bash, with every absolute
 * device path rewritten to lie under a fresh temporary folder. The constructor builds the folder
 * tree, seeds a mount table with the /rw entry and installs an executable umount script. Run
 * prepends a bash mount function, rewrites paths in each command, pipes the script to bash and
 * strips the root from the output, so callers only see device paths. The indexer reads and writes
 * device files directly, so tests can prepare state before a run and inspect it afterwards.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tests
{
    /// <summary>
    /// A device's shell for the firmware logic: each batch of commands runs in a local bash whose
    /// absolute paths lie under a temporary root, with "mount" and "umount" keeping the device's
    /// mount table there.
    /// </summary>
    internal class DeviceShell
    {
        /// <summary>
        /// Each shell gets its own uniquely named folder, and FullName makes the root absolute so
        /// it can be prefixed to device paths.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "device-" + System.Guid.NewGuid())).FullName;
        /// <summary>
        /// Records every command passed to Run, before paths are rewritten.
        /// </summary>
        public readonly List<string> Commands = new List<string>();

        public DeviceShell(params string[] folders)
        {
            // Device paths are expected to start with "/" because they are appended to Root as
            // they are; /bin and /rw are always created since the umount script and the seeded
            // mount live there.
            foreach (string folder in folders.Concat(new[] { "/bin", "/rw" }))
            {
                Directory.CreateDirectory(Root + folder);
            }
            // The table starts with one mount on /rw, in the line format that the mount function
            // appends.
            this["/.mounts"] = "/dev/mmcblk0p2 on /rw type ext4 (rw,relatime)\n";
            // Drops the table line containing " on <path> " for the path given, with Root stripped
            // first because the caller's path has already been rewritten under Root.
            this["/bin/umount"] = "#!/bin/bash\ngrep -v \" on ${1#" + Root + "} \" " + Root + "/.mounts > " + Root + "/.mounts.new ; mv " + Root + "/.mounts.new " + Root + "/.mounts\n";
            // Without the execute bit, running the script fails with a permission error.
            Process.Start("chmod", "+x " + Root + "/bin/umount").WaitForExit();
        }

        /// <summary>
        /// Reading a missing file gives null rather than throwing; writing creates or overwrites
        /// the file, and its folder must already exist.
        /// </summary>
        public string this[string path]
        {
            get { return File.Exists(Root + path) ? File.ReadAllText(Root + path) : null; }
            set { File.WriteAllText(Root + path, value); }
        }

        /// <summary>
        /// The batch runs in one bash process, so shell state such as variables and the working
        /// directory carries from one command to the next.
        /// </summary>
        public int Run(IEnumerable<string> commands, out List<string> response)
        {
            Commands.AddRange(commands);
            // "mount" lists the device's mount table, or adds a mount to it.
            string script = "mount() { if [ $# = 0 ]; then cat " + Root + "/.mounts; elif [ \"$1\" != -o ]; then mkdir -p \"$2\"; echo \"${1#" + Root + "} on ${2#" + Root + "} type ext4 (rw,relatime)\" >> " + Root + "/.mounts; fi; }\n" +
                string.Join("\n", commands.Select(command => Regex.Replace(command, @"(^|[\s=<>])/(?!dev/null)(?=[a-zA-Z]|\s|;|$)", "$1" + Root + "/")));
            // "-s" makes bash read the script from standard input, and the working directory makes
            // relative paths resolve under Root.
            var process = Process.Start(new ProcessStartInfo("bash", "-s") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root });
            process.StandardInput.Write(script);
            // Closing standard input gives bash end of file, so it exits after the last command
            // instead of waiting for more.
            process.StandardInput.Close();
            // Standard error is drained in the background so a full error pipe cannot block bash
            // while standard output is read to the end.
            process.StandardError.ReadToEndAsync();
            response = process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Replace(Root, "")).ToList();
            // Output ending in a newline splits into a trailing empty element, which this removes,
            // so empty output gives an empty list.
            response.RemoveAt(response.Count - 1);
            process.WaitForExit();
            // The result is 0 whatever the script's exit status was.
            return 0;
        }
    }
}

// Stand-in for the cabinet library (not served by NuGet): only the members the updater calls,
// unpacking with Debian's cabextract.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression.Cab
{
    /// <summary>
    /// A cabinet file on disk.
    /// </summary>
    public class CabInfo
    {
        private readonly string path;

        public CabInfo(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Extracts every file of the cabinet into the folder; throws when cabextract fails.
        /// </summary>
        public void Unpack(string destDirectory)
        {
            var startInfo = new ProcessStartInfo("cabextract")
            {
                Arguments = "-q -d \"" + destDirectory + "\" \"" + path + "\"",
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException("cabextract failed on " + path + ": " + error);
                }
            }
        }
    }
}

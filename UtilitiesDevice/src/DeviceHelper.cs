/*
 * Runs external programs and finds, checks and kills operating-system processes. Both
 * ExecuteProcess overloads start a program either fire-and-forget (Launch) or blocking (Wait). In
 * Wait mode, stdout and optionally stderr are collected through async line events, and wait
 * handles keep the method from returning before the streams close. GetProcessIdFromName runs ps
 * and filters its lines by substring. It drops child processes of matches, then parses the
 * remaining line with GetPidFromGrepResult. The other process helpers scan Process.GetProcesses by
 * exact name or id and dispose every Process they touch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace Utilities.Device
{
    public static class DeviceHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (DeviceHelper));

        /// <summary>
        /// Read by GetExistingApacheUserName, which only looks at the first line of this file.
        /// </summary>
        public const string ApacheCredentialsFilePath = "/rw/web/.htpasswd";

        /// <summary>
        /// The ps options list every process with the columns PID, parent PID and full command
        /// line, in that order; the parent/child filtering and GetPidFromGrepResult index fields by
        /// that order.
        /// </summary>
        private const string ProcessSearcherPath = "/bin/ps";
        private const string ProcessSearcherArguments = "-A -o pid,ppid,cmd";

        /// <summary>
        /// Convenience overload with no error redirection; whatever the process prints is captured
        /// (in Wait mode) and discarded. In Launch mode it returns 0 as soon as the process has
        /// started.
        /// </summary>
        public static int ExecuteProcess(string processPath, string args, ProcessStartType startType = ProcessStartType.Launch)
        {
            var stdError = string.Empty;
            var stdOut = string.Empty;

            return ExecuteProcess(processPath, args, startType, out stdOut, false, out stdError);
        }

        /// <summary>
        /// In Wait mode this blocks until the process exits and returns its exit code, with stdout
        /// (and stderr when redirectError is true) returned as text, one line per received line. In
        /// Launch mode it returns 0 once started and both outputs stay empty. A caught start
        /// failure returns 1.
        /// </summary>
        public static int ExecuteProcess(string processPath, string args, ProcessStartType startType, out string standardOutput, bool redirectError, out string standardError)
        {
            Log.DebugFormat("[DeviceHelper/ExecuteProcess] Executing process \"{0} {1}\" in mode={2}, redirect error={3}", processPath, args, startType, redirectError);

            // Starts at 1 so that a caught exception reports failure and, through the check in
            // finally, skips waiting on handles that no reader will ever set.
            var exitCode = 1;

            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            standardOutput = string.Empty;
            standardError = string.Empty;

            using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
            {
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    using (Process process = new Process())
                    {
                        // config process
                        try
                        {
                            process.StartInfo.FileName = processPath;
                            process.StartInfo.Arguments = args;
                            // Streams are redirected only when the method waits; a launched
                            // process keeps the parent's console streams. Stderr is redirected
                            // only when the caller asked for it.
                            process.StartInfo.RedirectStandardOutput = startType == ProcessStartType.Wait;
                            process.StartInfo.RedirectStandardError = redirectError && startType == ProcessStartType.Wait;

                            // Redirection requires UseShellExecute to be false. The program is
                            // started directly, so no shell expands the argument string.
                            process.StartInfo.UseShellExecute = false;

                            if (startType == ProcessStartType.Wait)
                            {
                                // Each non-null line is appended with AppendLine, so the returned
                                // text ends every line with Environment.NewLine, including the
                                // last.
                                process.OutputDataReceived += (sender, e) =>
                                {
                                    // Wait for end of stream; an empty line is output too
                                    if (e.Data == null)
                                    {
                                        outputWaitHandle.Set();
                                    }
                                    else
                                    {
                                        outputBuilder.AppendLine(e.Data);
                                    }
                                };
                                if (redirectError)
                                {
                                    process.ErrorDataReceived += (sender, e) =>
                                    {
                                        // Wait for end of stream; an empty line is output too
                                        if (e.Data == null)
                                        {
                                            errorWaitHandle.Set();
                                        }
                                        else
                                        {
                                            errorBuilder.AppendLine(e.Data);
                                        }
                                    };
                                }
                                else
                                {
                                    // Stderr is not read in this case, so its handle is set up
                                    // front; otherwise the WaitOne in finally would block forever.
                                    errorWaitHandle.Set();
                                }
                            }

                            // run process
                            Log.DebugFormat("[DeviceHelper/ExecuteProcess] Starting process \"{0} {1}\"", processPath, args);
                            process.Start();

                            if (startType == ProcessStartType.Wait)
                            {
                                // The async readers can only begin after Start. Reading
                                // asynchronously while WaitForExit blocks keeps a chatty child
                                // from stalling on a full pipe.
                                process.BeginOutputReadLine();
                                if (redirectError)
                                {
                                    process.BeginErrorReadLine();
                                }

                                Log.DebugFormat("[DeviceHelper/ExecuteProcess] Awaiting end of process \"{0} {1}\"", processPath, args);
                                process.WaitForExit();

                                exitCode = process.ExitCode;
                                Log.DebugFormat("[DeviceHelper/ExecuteProcess]{3} End of process \"{0} {1}\" Result = {2}.", processPath, args, exitCode, (exitCode == 0 ? string.Empty : "(FAIL)"));
                            }
                            else
                            {
                                // Launch mode has no readers, so both handles are set here for the
                                // finally block. An exit code of 0 here only means the process
                                // started, not that it succeeded.
                                outputWaitHandle.Set();
                                errorWaitHandle.Set();
                                exitCode = 0;
                            }
                        }
                        catch (Exception ex)
                            when (ex is Win32Exception || ex is ObjectDisposedException || ex is FileNotFoundException || ex is InvalidOperationException)
                        {
                            Log.DebugFormat("[DeviceHelper/ExecuteProcess](EXCEPTION) Process \"{0} {1}\" failed. {2}{3}", processPath, args, Environment.NewLine, ex.ToString());
                            Log.ErrorFormat("Failed to execute \"{0} {1}\": {2} ", processPath, args, ex);
                        }
                        finally
                        {
                            // Only a zero exit code waits for the readers to signal end of stream.
                            // A nonzero code, or the 1 left by a caught exception, returns without
                            // waiting, so the builders hold whatever lines had arrived.
                            if (exitCode == 0)
                            {
                                // Wait for readers closed
                                outputWaitHandle.WaitOne();
                                errorWaitHandle.WaitOne();
                            }
                        }

                    }
                }
            }

            // The outputs are filled only in Wait mode, and standardError stays empty unless
            // redirectError was set.
            if (startType == ProcessStartType.Wait)
            {
                standardOutput = outputBuilder.ToString();

                if (redirectError)
                {
                    standardError = errorBuilder.ToString();
                }
                
                if(!string.IsNullOrWhiteSpace(standardError))
                {
                    Log.DebugFormat("[DeviceHelper/ExecuteProcess] Process \"{0} {1}\" Error = {2}{3}", processPath, args, Environment.NewLine, standardError);
                }
            }

            return exitCode;
        }    

        /// <summary>
        /// Gets the name of the apache User (file is created by Apache).  If file is not found or invalid, the method will return null.
        /// </summary>
        /// <returns>Username in Apache User file</returns>
        public static string GetExistingApacheUserName()
        {
            //Note about this method: 
            //This method could be augmented to  return a List of Username/Password since 
            //Apache allows more than one Username/Password per file.  For now, the application will have only 
            //one admin user and the file will always contain one user.
            if (File.Exists(ApacheCredentialsFilePath))
            {
                // Only the first line is read. Its text before the first ':' is taken as the user
                // name.
                using (var sr = new StreamReader(ApacheCredentialsFilePath))
                {
                    var muliLine = sr.ReadLine();
                    if (muliLine != null)
                    {
                        var apacheUsernamePassword = muliLine.Split(':');
                        // An empty first line, or one that starts with ':', gives an empty first
                        // field and falls through to the null return, as does a missing or empty
                        // file.
                        if (apacheUsernamePassword.Length > 0)
                        {
                            var username = apacheUsernamePassword[0];
                            if (username != null && username.Length > 0)
                            {
                                return username;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Find the process Id with the given name if possible (Only name matching).
        /// </summary>
        /// <param name="processName">name of the process to find</param>
        /// <returns></returns>
        public static int? GetProcessIdFromName(string processName)
        {
            // Stays null when ps cannot start, no line matches, or more than one candidate
            // survives the child-process filtering.
            int? toReturn = null;

            var matchingProcessLine = string.Empty;
            var matchingProcessInfo = new List<string>();

            using (var ps = new Process())
            {
                ps.StartInfo.FileName = ProcessSearcherPath;
                ps.StartInfo.Arguments = ProcessSearcherArguments;
                ps.StartInfo.RedirectStandardOutput = true;
                ps.StartInfo.UseShellExecute = false;

                StreamReader outputReader = null;
                try
                {
                    // A Win32Exception or ObjectDisposedException at start is logged and yields
                    // null; other exceptions propagate.
                    ps.Start();
                    outputReader = ps.StandardOutput;
                }
                catch (Win32Exception e)
                {
                    Log.ErrorFormat("Failed to execute ProcessSearcher script: {0} ", e);
                    return toReturn;
                }
                catch (ObjectDisposedException e)
                {
                    Log.ErrorFormat("Failed to execute ProcessSearcher script: {0} ", e);
                    return toReturn;
                }


                // Stdout is read synchronously to the end; only stdout is redirected, so there is
                // no second pipe to drain.
                while (!outputReader.EndOfStream)
                {
                    var processLine = outputReader.ReadLine();
                    // This is a case-sensitive substring test against the whole line, so it can
                    // also hit PID digits, paths or arguments that contain the name.
                    if (processLine != null && processLine.Contains(processName))
                    {
                        // Collapsing whitespace lets the later splits use single spaces; for
                        // example, "  412     1 /usr/bin/app -d" becomes "412 1 /usr/bin/app -d".
                        matchingProcessLine = Regex.Replace(processLine, @"\s+", " ").Trim(  ); // Remove multi spaces
                        matchingProcessInfo.Add(matchingProcessLine);
                    }
                }
            }

            // Handle results
            if (matchingProcessInfo.Count == 1)
            {
                toReturn = GetPidFromGrepResult(matchingProcessInfo[0]);
            }
            else if (matchingProcessInfo.Count > 1)
            {
                Log.DebugFormat("[DeviceHelper/GetProcessIdFromName] Found more than one process with the name \"{0}\". List of process info found :{1}{2}", processName, Environment.NewLine, string.Join(Environment.NewLine, matchingProcessInfo.ToArray()));

                //continue to match:
                Log.DebugFormat("[DeviceHelper/GetProcessIdFromName] Removing child processes...");
                var subMatchingInfo = new List<string>();
                // Field indexes into a split "PID PPID CMD" line: 0 is the process id and 1 is its
                // parent id.
                var currentPidOffset = 0;
                var parentPidOffset = 1;

                for (int currentProcessInfo = 0; currentProcessInfo < matchingProcessInfo.Count; currentProcessInfo++)
                {
                    for (int parentProcessInfo = 0; parentProcessInfo < matchingProcessInfo.Count; parentProcessInfo++)
                    {
                        if (currentProcessInfo != parentProcessInfo)
                        {
                            // Split line (PID PPID CMD)
                            string[] currentPrcessInfoSplit = matchingProcessInfo[currentProcessInfo].Split(new char[] { ' ' }, 3);
                            string[] parentProcessInfoSplit = matchingProcessInfo[parentProcessInfo].Split(new char[] { ' ' }, 3);

                            // Identical lines are collected once. Because List.Remove below
                            // deletes only the first occurrence, two copies of "200 1 app" leave
                            // one copy behind.
                            if (matchingProcessInfo[currentProcessInfo] == matchingProcessInfo[parentProcessInfo])
                            {
                                // Same main process - set the process shown first (or last) as main process andremove others from list
                                if (!subMatchingInfo.Contains(matchingProcessInfo[parentProcessInfo]))
                                {
                                    subMatchingInfo.Add(matchingProcessInfo[parentProcessInfo]);
                                }
                            }
                            else if (currentPrcessInfoSplit.Length == 3 && parentProcessInfoSplit.Length == 3)
                            {   
                                // The current line's PID is the other line's parent id, so the
                                // other line is a child and is collected.
                                if (currentPrcessInfoSplit[currentPidOffset] == parentProcessInfoSplit[parentPidOffset])
                                {
                                    // Same main process - set the process shown first as main process and remove others from list
                                    if (!subMatchingInfo.Contains(matchingProcessInfo[parentProcessInfo]))
                                    {
                                        subMatchingInfo.Add(matchingProcessInfo[parentProcessInfo]);
                                    }
                                }
                                else if (currentPrcessInfoSplit[parentPidOffset] == parentProcessInfoSplit[currentPidOffset])
                                {
                                    //Same main process - remove current process
                                    if (!subMatchingInfo.Contains(matchingProcessInfo[currentProcessInfo]))
                                    {
                                        subMatchingInfo.Add(matchingProcessInfo[currentProcessInfo]);
                                    }
                                }
                            }
                        }
                    }
                }

                // Remove sub-process from list
                foreach (var subProcessInfo in subMatchingInfo)
                {
                    // Remove deletes only the first equal string, which is what leaves one of
                    // several identical lines in place.
                    matchingProcessInfo.Remove(subProcessInfo);
                }

                // Check results again
                if (matchingProcessInfo.Count == 1)
                {
                    toReturn = GetPidFromGrepResult(matchingProcessInfo[0]);
                }
                else
                {
                    Log.DebugFormat("[DeviceHelper/GetProcessIdFromName](FAIL) Still found more than one process with the name \"{0}\". List of process info found :{1}{2}", processName, Environment.NewLine, string.Join(Environment.NewLine, matchingProcessInfo.ToArray()));
                    Log.ErrorFormat("Found more than one process with the name \"{0}\".", processName);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Determines whether process with give name is running
        /// </summary>
        /// <param name="processNameToVerify">Name of the process.</param>
        /// <returns>
        ///   <c>true</c> if it is running otherwise; <c>false</c>.
        /// </returns>
        public static bool IsProcessRunning(string processNameToVerify)
        {
            // The loop does not stop at the first match, so every Process object from GetProcesses
            // is disposed.
            var processRunning = false;

            var processes = Process.GetProcesses();
            if (processes.Length > 0)
            {
                foreach (var process in processes)
                {
                    try
                    {
                        // This is an exact, case-sensitive comparison with ProcessName, unlike the
                        // substring search in GetProcessIdFromName.
                        if (string.Equals(process.ProcessName, processNameToVerify))
                        {
                            processRunning = true;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Can happen if the processes id has exited when checking ProcessName.
                        continue;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }

            return processRunning;
        }

        /// <summary>
        /// Determines whether process with give process id is running
        /// </summary>
        /// <param name="pid">The process id of the process to check.</param>
        /// <returns>
        ///   <c>true</c> if process running otherwise; <c>false</c>.
        /// </returns>
        public static bool IsProcessRunning(int pid)
        {
            bool result = false;

            try
            {
                // GetProcessById throws ArgumentException when no process has that id. Reaching
                // the next line means the process existed, and the Process object is disposed at
                // once.
                Process proc = Process.GetProcessById(pid);
                proc.Dispose();
                result = true;
            }
            catch (ArgumentException)
            {
                // There is no process with this Id
            }
            catch (InvalidOperationException) 
            {
                // the process doesn't have a valid identifier
            }

            return result;
        }

        /// <summary>
        /// Determines the process id for a given process name.
        /// </summary>
        /// <param name="processNameToVerify">The name of the process to check.</param>
        /// <returns>
        ///  >0 if process running otherwise; 0.
        /// </returns>
        public static int GetProcessId(string processNameToVerify)
        {
            var processRunningId = 0;
  
            var processes = Process.GetProcesses();
            if (processes.Length > 0)
            {
                foreach (var process in processes)
                {
                    try
                    {
                        if (string.Equals(process.ProcessName, processNameToVerify))
                        {
                            // When several processes share the name, the id of the last one
                            // enumerated wins; 0 means no match.
                            processRunningId = process.Id;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Can happen if the processes id has exited when checking ProcessName.
                        continue;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }

            return processRunningId;
        }

        /// <summary>
        /// Kills a process with a specific process id.
        /// </summary>
        /// <param name="processId">The process id.</param>
        public static void KillProcessById(int processId)
        {
            var processes = Process.GetProcesses();
            if (processes.Length > 0)
            {
                foreach (var process in processes)
                {
                    try
                    {
                        // The whole process list is scanned so that every entry gets disposed. A
                        // process that exits before Kill throws InvalidOperationException, which
                        // is swallowed.
                        if (process.Id == processId)
                        {
                            process.Kill();
                            // Waits at most 2000 ms for the kill to take effect; the result of the
                            // wait is ignored and the method returns either way.
                            process.WaitForExit(2000);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Can happen if the processes id has exited when checking ProcessName.
                        continue;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Kills a process with a specific process name.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        public static void KillProcessByName(string processName)
        {
            var processes = Process.GetProcesses();
            if (processes.Length > 0)
            {
                foreach (var process in processes)
                {
                    try
                    {
                        // Every process whose name matches exactly is killed, each with its own
                        // 2000 ms wait.
                        if (string.Equals(process.ProcessName, processName))
                        {
                            process.Kill();
                            process.WaitForExit(2000);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Can happen if the processes id has exited when checking ProcessName.
                        continue;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the PID from process status entry.
        /// </summary>
        /// <param name="line">Entry to parse.</param>
        /// <returns></returns>
        static int? GetPidFromGrepResult(string line)
        {
            int processPid = 0;

            int pidOffset = 0; // By default given ps options it is the line first field
            // The line was already trimmed and space-collapsed, so field 0 is the PID column. For
            // example, "412 1 /usr/bin/app" yields 412.
            string[] processLineChunks = line.Split(new char[] { ' ', '\t' });

            // A non-numeric first field, such as a header line, is logged and returns null instead
            // of throwing.
            if (!int.TryParse(processLineChunks[pidOffset], out processPid))
            {
                Log.ErrorFormat("Unable to parse Grep result! Read {0} as PID!", processLineChunks[pidOffset]);
                return null;
            }

            return processPid;
        }
    }
}

namespace Utilities.Device
{
    using System;
    using System.IO;
    using System.Security;
    using Utilities.Internal.Shared;

    /// <summary>
    /// CPU usage information about a device.
    /// </summary>
    public class CPUUsage
    {
        #region "Member Variables"
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CPUUsage));

        /// <summary>
        /// Holds the all-core busy ticker after the last time calculation.
        /// </summary>
        /// <remarks>
        /// This is used in order to calculate how much, in percent, the CPU was busy doing according to <see cref="ReadCPUStatsFile"/>.
        /// </remarks>
        private ulong lastBusyTicker;

        /// <summary>
        /// Holds the all-core total ticker after the last time calculation.
        /// </summary>
        /// <remarks>
        /// This is used in order to calculate how much, in percent, the CPU was busy doing according to <see cref="ReadCPUStatsFile"/>.
        /// </remarks>
        private ulong lastTotalTicker;

        /// <summary>
        /// Holds a possible process ID.
        /// </summary>
        private int? processID = null;

        /// <summary>
        /// Holds the process ID ticker total after the last time calculation.
        /// </summary>
        /// <remarks>
        /// This is used in order to calculate how much, in percent, the specified process is using according to <see cref="ReadCPUStatsFile"/>.
        /// </remarks>
        private ulong lastProcessTickerTotal;
        #endregion

        #region "Constructors"
        /// <summary>
        /// Initializes a new instance of the <see cref="CPUUsage"/> class.
        /// </summary>
        public CPUUsage()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CPUUsage"/> class.
        /// </summary>
        /// <param name="processID">
        /// The process ID to track.
        /// </param>
        public CPUUsage(int processID)
        {
            this.processID = processID;
        }
        #endregion

        #region "Properties"
        /// <summary>
        /// Gets how much, in percent, the combined CPUs were busy doing stuff since the last update.
        /// </summary>
        /// <remarks>
        /// The value is between 0 - 100, where 100 means that all CPUs cores were 100% busy.
        /// </remarks>
        public float TotalCPUUsage { get; private set; }

        /// <summary>
        /// Gets how much, in percent, the combined CPUs was busy doing stuff since the last update for the specified process ID.
        /// </summary>
        /// <remarks>
        /// The value is between 0 - 100, where 100 means that all CPUs cores were 100% busy.
        /// </remarks>
        public float ProcessCPUUsage { get; private set; }
        #endregion

        /// <summary>
        /// Updates the CPU usage from the read information in /proc/stat.
        /// </summary>
        public void Update()
        {
            // Both percentages stay 0 unless there is an earlier good reading, so the first Update
            // after construction always reports 0.
            float busyPercent = 0;
            float processPercent = 0;
            ulong currentBusyTicker = 0;
            ulong currentTotalTicker = 0;
            ulong currentProcessTickerTotal = 0;

            // The system and process files are read one after another, so the two samples are not
            // taken at exactly the same moment.
            bool readStatFileSuccess = ReadCPUStatsFile(out currentBusyTicker, out currentTotalTicker);
            bool readProcessStatFileSuccess = false;
            if (this.processID.HasValue)
            {
                readProcessStatFileSuccess = ReadProcessStatsFile(this.processID.Value, out currentProcessTickerTotal);
            }

            // A zero last ticker means no earlier good reading yet; the deltas need two samples to
            // mean anything.
            if (readStatFileSuccess && lastBusyTicker != 0 && lastTotalTicker != 0)
            {
                // Ulong subtraction is unchecked here, so a counter reset would wrap to a huge
                // number. A zero total delta (two reads in the same tick) divides to NaN in float,
                // not an exception. Example: busy 1200 to 1250 with total 5000 to 5100 gives 50 *
                // 100 / 100 = 50%.
                busyPercent = (currentBusyTicker - lastBusyTicker) * 100f / (currentTotalTicker - lastTotalTicker);

                // Process ticks are divided by the all-core total delta, so the result is a share
                // of the whole machine and stays at or below the total figure.
                if (readProcessStatFileSuccess && lastProcessTickerTotal != 0)
                {
                    // Divide by the total ticker count so we can see how much machine time the process 
                    // while having multiple CPU:s, two CPUs that each process uses 50% would result in
                    // process cpu usage being 100 and total cpu usage being 200
                    processPercent = (currentProcessTickerTotal - lastProcessTickerTotal) * 100f / (currentTotalTicker - lastTotalTicker);
                }
            }

            // The baselines only move on a good read, so after a failed read the next delta spans
            // the longer interval.
            if (readStatFileSuccess)
            {
                lastBusyTicker = currentBusyTicker;
                lastTotalTicker = currentTotalTicker;
            }

            if (readProcessStatFileSuccess)
            {
                lastProcessTickerTotal = currentProcessTickerTotal;
            }

            TotalCPUUsage = busyPercent;
            ProcessCPUUsage = processPercent;
        }

        /// <summary>
        /// Reads the content of /proc/stats to get the busy and total tickers.
        /// </summary>
        /// <param name="busyTicker">
        /// Returns the /proc/stat busy ticker.
        /// </param>
        /// <param name="totalTicker">
        /// Returns the /proc/stat total ticker.
        /// </param>
        private bool ReadCPUStatsFile(out ulong busyTicker, out ulong totalTicker)
        {
            busyTicker = 0;
            totalTicker = 0;

            try
            {
                // Only the first line, which sums all cores, is used; the per-core lines after it
                // are ignored.
                string[] procStatLines = File.ReadAllLines("/proc/stat");
                if (procStatLines.Length > 0)
                {
                    // First line contains the CPU info
                    string[] cpuLine = procStatLines[0].Split(' ');

                    // Line 0: "cpu"
                    // Line 1: Character resulting from split "" - we don't care
                    // Line 2: user ticker count
                    // Line 3: nice ticker count
                    // Line 4: system ticker count
                    // Line 5: idle ticker count
                    // Line 6: iowait ticker count
                    // Line 7: irq ticker count
                    // Line 8: softirq ticker count
                    // Line 9: steal ticker count
                    // Line 10 and later: further ticker counts - we don't care
                    if (cpuLine.Length >= 10 && cpuLine[0] == "cpu")
                    {
                        ulong user;
                        ulong nice;
                        ulong system;
                        ulong idle;
                        ulong iowait;
                        ulong irq;
                        ulong softirq;
                        ulong steal;
                        if (ulong.TryParse(cpuLine[2], out user) &&
                            ulong.TryParse(cpuLine[3], out nice) &&
                            ulong.TryParse(cpuLine[4], out system) &&
                            ulong.TryParse(cpuLine[5], out idle) &&
                            ulong.TryParse(cpuLine[6], out iowait) &&
                            ulong.TryParse(cpuLine[7], out irq) &&
                            ulong.TryParse(cpuLine[8], out softirq) &&
                            ulong.TryParse(cpuLine[9], out steal))
                        {
                            // Idle is the only counter left out of busy, so iowait counts as busy
                            // time here.
                            busyTicker = user + nice + system + iowait + irq + softirq + steal;
                            totalTicker = busyTicker + idle;
                            return true;
                        }
                        else
                        {
                            Log.Warn("Unable to parse cpu line in /proc/stat - at least one element after 'cpu' isn't a ulong:" + Environment.NewLine + procStatLines[0]);
                        }
                    }
                    else
                    {
                       Log.Warn("Unable to parse cpu line in /proc/stat - not enough elements to split:" + Environment.NewLine + procStatLines[0]);
                    }
                }
                else
                {
                    Log.Warn("/proc/stats is empty!");
                }
            }
            catch (IOException e)
            {
                Log.Warn("Unable to access /proc/stats to get CPU usage", e);
            }
            catch (SecurityException e)
            {
                Log.Warn("Unable to access /proc/stats to get CPU usage", e);
            }
            catch (OverflowException e)
            {
                // ulong addition is unchecked by default, so this handler only fires if the
                // project is built with overflow checking.
                Log.Warn("CPU usage calculation overflowed", e);
            }

            return false;
        }

        /// <summary>
        /// Reads the content of /proc/[PID]/stat to get the total tickers for the specified process.
        /// </summary>
        /// <param name="processID">
        /// The process ID.
        /// </param>
        /// <param name="processTickerTotal">
        /// Returns the combined tickers for the specified process.
        /// </param>
        private bool ReadProcessStatsFile(int processID, out ulong processTickerTotal)
        {
            processTickerTotal = 0;

            try
            {
                // Single-space Split only lines up with the field list when the comm field has no
                // spaces in it.
                string[] procStatLines = File.ReadAllLines(string.Format("/proc/{0}/stat", processID));
                if (procStatLines.Length > 0)
                {
                    // First line contains the CPU info
                    string[] processInfo = procStatLines[0].Split(' ');

                    //  1 - pid			%d - The process ID.
                    //  2 - comm		%s - The filename of the executable, in parentheses.This is visible whether or not the executable is swapped out.
                    //  3 - state		%c - One character from the string "RSDZTW" where R is running, S is sleeping in an interruptible wait, D is waiting in uninterruptible disk sleep, Z is zombie, T is traced or stopped(on a signal), and W is paging.
                    //  4 - ppid		%d - The PID of the parent.
                    //  5 - pgrp		%d - The process group ID of the process.
                    //  6 - session		%d - The session ID of the process.
                    //  7 - tty_nr		%d - The controlling terminal of the process. (The minor device number is contained in the combination of bits 31 to 20 and 7 to 0; the major device number is in bits 15 to 8).
                    //  8 - tpgid		%d - The ID of the foreground process group of the controlling terminal of the process.
                    //  9 - flags		%u - The kernel flags word of the process. For bit meanings, see the PF_* defines in the Linux kernel source file include/linux/sched.h.
                    // 10 - minflt		%lu - The number of minor faults the process has made which have not required loading a memory page from disk.
                    // 11 - cminflt		%lu - The number of minor faults that the process"s waited-for children have made.
                    // 12 - majflt		%lu - The number of major faults the process has made which have required loading a memory page from disk.
                    // 13 - cmajflt		%lu - The number of major faults that the process"s waited-for children have made.
                    // 14 - utime		%lu - Amount of time that this process has been scheduled in user mode, measured in clock ticks jiffy(divide by sysconf(_SC_CLK_TCK)). This includes guest time, guest_time(time spent running a virtual CPU, see below), so that applications that are not aware of the guest time field do not lose that time from their calculations.
                    // 15 - stime		%lu - Amount of time that this process has been scheduled in kernel mode, measured in clock ticks, jiffy(divide by sysconf(_SC_CLK_TCK)).
                    // 16 - cutime		%ld - Amount of time that this process"s waited-for children have been scheduled in user mode, measured in clock ticks jiffy(divide by sysconf(_SC_CLK_TCK)). (See also times(2).) This includes guest time, cguest_time(time spent running a virtual CPU, see below).
                    // 17 - cstime		%ld - Amount of time that this process"s waited-for children have been scheduled in kernel mode, measured in clock ticks, jiffy(divide by sysconf(_SC_CLK_TCK)).
                    // 18 - priority	%ld - For processes running a real-time scheduling policy(policy below; see sched_setscheduler(2)), this is the negated scheduling priority, minus one; that is, a number in the range - 2 to - 100, corresponding to real-time priorities 1 to 99.For processes running under a non-real-time scheduling policy, this is the raw nice value (setpriority(2)) as represented in the kernel. The kernel stores nice values as numbers in the range 0 (high) to 39 (low), corresponding to the user-visible nice range of - 20 to 19.
                    // 19 - nice	    %ld - The nice value(see setpriority(2)), a value in the range 19 (low priority) to - 20 (high priority).
                    // 20 - thcount		%ld - Number of threads in this process(since Linux 2.6).Before kernel 2.6, this field was hard coded to 0 as a placeholder for an earlier removed field.
                    // 21 - itrealvalue	%ld - The time in jiffies before the next SIGALRM is sent to the process due to an interval timer.Since kernel 2.6.17, this field is no longer maintained, and is hard coded as 0.
                    // 22 - starttime	%llu - The time the process started after system boot. In kernels before Linux 2.6, this value was expressed in jiffies.Since Linux 2.6, the value is expressed in clock ticks (divide by sysconf(_SC_CLK_TCK)).
                    // 23 - vsize		%lu - Virtual memory size in bytes.
                    // 24 - rss			%ld - Resident Set Size: number of pages the process has in real memory, minus 3 for administrative purposes.This is just the pages which count toward text, data, or stack space.This does not include pages which have not been demand - loaded in, or which are swapped out.
                    if (processInfo.Length >= 15 && processInfo[1].EndsWith(")"))
                    {
                        ulong userModeTicker;
                        ulong systemModeTicker;

                        // Index 13 and 14 are utime and stime, fields 14 and 15 in the one-based
                        // list above; children's times are not included.
                        if (ulong.TryParse(processInfo[13], out userModeTicker) &&
                            ulong.TryParse(processInfo[14], out systemModeTicker))
                        {
                            processTickerTotal = userModeTicker + systemModeTicker;
                            return true;
                        }
                        else
                        {
                            Log.WarnFormat("Unable to parse /proc/{0}/stat - either element 13 or 14 (0-based) isn't a ulong:" + Environment.NewLine + procStatLines[0], processID);
                        }
                    }
                    else
                    {
                        Log.WarnFormat("Unable to parse /proc/{0}/stat - not enough elements to split:" + Environment.NewLine + procStatLines[0], processID);
                    }
                }
                else
                {
                    Log.WarnFormat("/proc/{0}/stats is empty!", processID);
                }
            }
            catch (IOException e)
            {
                Log.Warn(string.Format("Unable to access /proc/{0}/stats to get CPU usage", processID), e);
            }
            catch (SecurityException e)
            {
                Log.Warn(string.Format("Unable to access /proc/{0}/stats to get CPU usage", processID), e);
            }
            catch (OverflowException e)
            {
                Log.Warn(string.Format("Process {0} CPU usage calculation overflowed", processID), e);
            }

            return false;
        }
    }
}

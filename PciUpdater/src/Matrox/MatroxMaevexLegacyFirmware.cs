#region Namespaces

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using log4net;

using Sv2Updater;

#endregion

namespace Matrox
{
    /// <summary>
    /// Class for the Matrox Maevex Legacy firmware.
    /// </summary>
    public class MatroxMaevexLegacyFirmware : MatroxSv2Firmware
    {
        #region Private Constants
        private const string PassThroughBackupEdidFile = "/rw/Saved-EDID-EEPROM.bin";
        private const string StandardFileSystemLabel = "maevexfs";
        private const string MaintenanceFileSystemLabel = "updatefs";
        private const string ReadWriteFileSystemLabel = "rwfs";
        #endregion Private Constants

        #region Public Constructors
        /// <summary>
        /// Constructor for the <see cref="MatroxMaevexLegacyFirmware"/> class.
        /// </summary>
        public MatroxMaevexLegacyFirmware(RunCommands commandDelegate, UpdateDelegate updateDelegate,
                                          string sourceFolder, System.Resources.ResourceManager resources,
                                          CopyFilesDelegate copyFilesDelegate = null)
            : base(commandDelegate, updateDelegate, sourceFolder, resources, copyFilesDelegate)
        {
        }

        /// <summary>
        /// The local folder where the firmware package has been copied to.
        /// </summary>
        public string LocalSourceFolder { get; set; }

        /// <summary>
        /// Verify whether or not the web service is running.
        /// </summary>
        /// <returns>true if the web service is running false if it isn't</returns>
        public bool IsWebServiceRunning()
        {
            bool running = false;
            List<string> lines = null;

            RunCommand("ps | grep 'Maevex.' | grep '.WebServiceHost'", out lines);
            foreach (string line in lines)
            {
                if (line.Contains("/usr/bin/mono /usr/local/Maevex/Maevex."))
                {
                    running = true;
                    break;
                }
            }

            return (running);
        }

        /// <summary>
        /// Mounts the given partition to a folder.
        /// </summary>
        /// <param name="devicePath">Path to the device to mount.</param>
        /// <param name="requireWriteAccess">true if write access is required, false otherwise.</param>
        /// <param name="numberOfAttempts">Number of attempts to try, default is 3.</param>
        /// <param name="preferredMountFolder">Folder where the partition should be mounted to, leave empty to let it be decided by the system.</param>
        /// <returns>The path to the partition that was mounted.</returns>
        public override string MountPartition(string devicePath, bool requireWriteAccess, int numberOfAttempts = 3, string preferredMountFolder = null)
        {
            string partitionMount = String.Empty;
            bool forceMount = false;
            int mtdNumber = this.GetMtdFromPartitionName(devicePath);

            if (null == preferredMountFolder)
            {
                preferredMountFolder = "/tmp/mount/" + devicePath;
            }

            while (String.Empty == (partitionMount = this.GetPartitionMountPath(devicePath)) && (0 < numberOfAttempts))
            {
                forceMount = true;
                numberOfAttempts--;
                List<string> verificationOutput;
                List<string> commandsToUse = new List<string>();

                commandsToUse.Add("mkdir -p /tmp/mount >& /dev/null");
                commandsToUse.Add("umount -f " + preferredMountFolder + " >& /dev/null");
                commandsToUse.Add("mkdir -p " + preferredMountFolder + " >& /dev/null");

                // Detach any potential mounts on that device first
                commandsToUse.Add("/usr/sbin/ubidetach -m " + mtdNumber.ToString(CultureInfo.InvariantCulture.NumberFormat) + " >& /dev/null");

                commandsToUse.Add("/usr/sbin/ubiattach /dev/ubi_ctrl -m " + mtdNumber.ToString(CultureInfo.InvariantCulture.NumberFormat));
                commandsToUse.Add("echo $?");

                this.RunCommands(commandsToUse, out verificationOutput);

                int ubiNumber = -1;
                for (int index = verificationOutput.Count - 2; 0 <= index; index--)
                {
                    if (verificationOutput[index].StartsWith("UBI device number", StringComparison.OrdinalIgnoreCase))
                    {
                        ubiNumber = Convert.ToInt32(verificationOutput[index].Substring(18, 1), CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    }
                }

                if (0 <= ubiNumber)
                {
                    string ro = string.Empty;
                    if (!requireWriteAccess)
                    {
                        ro = " -o ro";
                    }
                    if (4 == mtdNumber)
                    {
                        if (String.IsNullOrWhiteSpace(ro))
                        {
                            ro = " -o compr=zlib";
                        }
                        else
                        {
                            ro += ",compr=zlib";
                        }
                    }
                    this.RunCommand("/bin/mount " + ro + " -t ubifs ubi" + ubiNumber.ToString(CultureInfo.InvariantCulture.NumberFormat) + ":" + devicePath + " " + preferredMountFolder);
                }

                System.Threading.Thread.Sleep(100);
            }

            if (false == forceMount)
            {
                if (requireWriteAccess && false == GetPartitionMountWriteAccess(devicePath))
                {
                   this.RunCommand("mount -o remount,rw " + partitionMount);
                   forceMount = true;
                }
            }

            if (forceMount)
            {
                UpdaterMountsLocker.EnterUpgradeableReadLock();
                if (false == UpdaterMounts.Contains(devicePath))
                {
                    UpdaterMountsLocker.EnterWriteLock();
                    UpdaterMounts.Add(devicePath);
                    UpdaterMountsLocker.ExitWriteLock();
                }
                UpdaterMountsLocker.ExitUpgradeableReadLock();
            }

            return (partitionMount);
        }

        /// <summary>
        /// Makes sure the flash will boot from the requested side
        /// </summary>
        /// <param name="maintenance">true for maintenance</param>
        /// <param name="restartUpdater">true to restart the updater</param>
        /// <param name="fileContents">An updater package associated with the device, or <c>null</c> if unavailable.</param>
        public override void SetNextBoot(bool maintenance, bool restartUpdater, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents)
        {
            this.RunCommand("/usr/local/bin/SetPartitionOnNextBoot.exe " + (maintenance ? "1" : "0"));

            if (ResetConfiguration)
            {
                string partitionFileSystem = GetRootMountDevice();
                if (MaintenanceFileSystemLabel == partitionFileSystem)
                {
                    string mtd7Partition = this.MountPartition(StandardFileSystemLabel, false);

                    List<string> copyCommands = new List<string>();
                    copyCommands.Add("cp /rw/lock /tmp/lock");
                    copyCommands.Add("cp /rw/config/BootMark.txt /tmp/BootMark.txt");
                    copyCommands.Add("echo $?");
                    List<string> results;
                    this.RunCommands(copyCommands, out results);

                    this.DismountPartition(ReadWriteFileSystemLabel);

                    System.Collections.Generic.List<string> verifyMountCommands = new System.Collections.Generic.List<string>();
                    verifyMountCommands.Add("/usr/sbin/ubidetach -m 6 >& /dev/null");
                    verifyMountCommands.Add("/usr/sbin/flash_erase /dev/mtd6 0 256");
                    verifyMountCommands.Add("/usr/sbin/ubiformat -y /dev/mtd6");
                    verifyMountCommands.Add("/usr/sbin/ubiattach /dev/ubi_ctrl -m 6");
                    verifyMountCommands.Add("echo $?");
                    this.RunCommands(verifyMountCommands, out results);

                    int ubiNumber = -1;

                    for (int index = results.Count - 1; 0 <= index; index--)
                    {
                        if (results[index].StartsWith("UBI device number", StringComparison.OrdinalIgnoreCase))
                        {
                            ubiNumber = Convert.ToInt32(results[index].Substring(18, 1), CultureInfo.InvariantCulture.NumberFormat);
                            break;
                        }
                    }

                    verifyMountCommands.Clear();
                    verifyMountCommands.Add("/usr/sbin/ubimkvol /dev/ubi" + ubiNumber.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + " -N rwfs -m");
                    verifyMountCommands.Add("/bin/mount -t ubifs ubi" + ubiNumber.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + ":rwfs /rw");

                    verifyMountCommands.Add("/bin/gzip -dc " + mtd7Partition + "/usr/mtd6rw.tar.gz | tar xf - -C /rw/");
                    verifyMountCommands.Add("printf \"\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\\x0\" | dd bs=1 count=16 seek=8176 of=/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0050/eeprom");
                    verifyMountCommands.Add("echo $?");
                    this.RunCommands(verifyMountCommands, out results);

                    // Restore some persistent files
                    verifyMountCommands.Clear();
                    verifyMountCommands.Add("cp /tmp/lock /rw/lock");
                    verifyMountCommands.Add("cp /tmp/BootMark.txt /rw/config/BootMark.txt");
                    verifyMountCommands.Add("echo $?");
                    this.RunCommands(verifyMountCommands, out results);

                    // Flash default EDID to EEPROM
                    verifyMountCommands.Clear();
                    verifyMountCommands.Add("echo 16 > /sys/class/gpio/export");
                    verifyMountCommands.Add("echo out > /sys/class/gpio/gpio16/direction");
                    verifyMountCommands.Add("echo 1 > /sys/class/gpio/gpio16/value");

                    verifyMountCommands.Add("dd bs=1 count=256 if=" + mtd7Partition + "/usr/local/Maevex/edid.bin of=/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0051/eeprom");

                    verifyMountCommands.Add("echo 0 > /sys/class/gpio/gpio16/value");
                    verifyMountCommands.Add("echo 16 > /sys/class/gpio/unexport");
                    verifyMountCommands.Add("echo $?");
                    this.RunCommands(verifyMountCommands, out results);

                    this.DismountPartition(StandardFileSystemLabel);

                    ResetConfiguration = false;
                }
            }
        }

        /// <summary>
        /// Sends a command to reboot the target.
        /// </summary>
        public override void SendRestartCommand()
        {
            // Prior to sending the restart command, we need to stop
            // the Maevex encoder/decoder services otherwise we will
            // end up with a corruption of the rwfs on the next boot
            this.KillMaevexService(true);
            this.KillMaevexService(false);

            // touch /tmp/rebooting triggers the DataHandler.cs in Maevex to write the
            // Runtime.txt file to rwfs partition. We also need to sync to flush
            // any caching to the flash. The 1 second sleep is there to give time
            // for these commands to execute before the reboot command is completed in the thread
            List<string> results = null;
            List<string> commandsToUse = new List<string>();
            commandsToUse.Add("touch /tmp/rebooting");
            commandsToUse.Add("sync");
            commandsToUse.Add("echo $?");
            this.RunCommands(commandsToUse, out results);

            System.Threading.Thread restartThread = new System.Threading.Thread(delegate()
            {
                this.RunCommand("/sbin/reboot -f");
            });
            restartThread.Start();
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Ensures that the given maevex service is stopped before we start
        /// flashing anything.
        /// </summary>
        /// <param name="encoder">encoder is that service otherwise it is the decoder</param>
        private void KillMaevexService(bool encoder)
        {
            string serviceExecutablePattern = null;
            string serviceStartupName = null;
            if (encoder)
            {
                serviceExecutablePattern = "Maevex.Encoder";
                serviceStartupName = "maevex_encoder";
            }
            else
            {
                serviceExecutablePattern = "Maevex.Decoder";
                serviceStartupName = "maevex_decoder";
            }

            bool attemptStopService = false;
            bool serviceRunning = true;
            int remainingAttempts = 6;
            while (serviceRunning && (remainingAttempts > 0))
            {
                List<string> executables = null;
                RunCommand("ps | grep " + serviceExecutablePattern, out executables);
                serviceRunning = false;
                foreach (string executable in executables)
                {
                    if (executable.Contains(serviceExecutablePattern + ".exe"))
                    {
                        serviceRunning = true;
                        break;
                    }
                }

                if (serviceRunning)
                {
                    if (!attemptStopService)
                    {
                        RunCommand("/etc/init.d/" + serviceStartupName + " stop");
                        attemptStopService = true;
                    }
                    System.Threading.Thread.Sleep(500);
                    --remainingAttempts;
                }
            }
        }

        /// <summary>
        /// Gets the corresponding MTD number from the partition name
        /// </summary>
        /// <param name="partitionName">partition name according to /proc/mtd</param>
        /// <returns>the proper mtd device</returns>
        public int GetMtdFromPartitionName(string partitionName)
        {
            int mtdIndex = 0;
            switch (partitionName)
            {
                case MaintenanceFileSystemLabel:
                    mtdIndex = 4;
                    break;
                case StandardFileSystemLabel:
                    mtdIndex = 7;
                    break;
                case ReadWriteFileSystemLabel:
                    mtdIndex = 6;
                    break;
            }
            return mtdIndex;
        }

        /// <summary>
        /// Flashes the device's EDID from a given file.
        /// </summary>
        /// <param name="edidFile">The file that contains the device's EDID.</param>
        public void FlashEdid(string edidFile)
        {
            try
            {
                List<string> verificationOutput;
                List<string> commandsToUse = new List<string>();

                Edid edid = new Edid(edidFile, 2, true, true);
                edid.UpdateEdidSerialNumber(ProductInformation.SerialNumber);

                bool isPassThroughEnabled = IsPassThroughEnabled();
                string edidFileToLoad = string.Empty;

                if (isPassThroughEnabled)
                {
                    edidFileToLoad = PassThroughBackupEdidFile;
                }
                else
                {
                    edidFileToLoad = "/tmp/edid.bin";
                }

                string[] linuxConsoleCommands = edid.CreateLinuxConsoleCommands(edidFileToLoad);
                foreach (string command in linuxConsoleCommands)
                {
                    commandsToUse.Add(command);
                }
                commandsToUse.Add("echo $?");
                this.RunCommands(commandsToUse, out verificationOutput);

                if (!isPassThroughEnabled)
                {
                    AccessEdidEeprom(true);

                    commandsToUse.Add("dd bs=1 count=256 if=/tmp/edid.bin of=/sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0051/eeprom");
                    commandsToUse.Add("echo $?");
                    this.RunCommands(commandsToUse, out verificationOutput);

                    AccessEdidEeprom(false);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("FlashEdid threw an exception", ex);
            }
        }

        /// <summary>
        /// Retrieves the device's EDID.
        /// </summary>
        /// <returns>The device's EDID or <c>null</c> in case of error.</returns>
        public byte[] GetEdid()
        {
            byte[] edid = new byte[256];

            List<string> verificationOutput = null;
            List<string> commandsToUse = new List<string>();

            bool isPassThroughEnabled = IsPassThroughEnabled();

            if (isPassThroughEnabled)
            {
                commandsToUse.Add("hexdump -v -n 256 " + PassThroughBackupEdidFile);
                commandsToUse.Add("echo $?");
            }
            else
            {
                AccessEdidEeprom(true);

                commandsToUse.Add("hexdump -v -n 256 /sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0051/eeprom");
                commandsToUse.Add("echo $?");
            }
            this.RunCommands(commandsToUse, out verificationOutput);
            if (verificationOutput[verificationOutput.Count - 1] == "0")
            {
                int offset = 0;
                for (int i = 0; i < verificationOutput.Count - 1; i++)
                {
                    string[] bytesHex = verificationOutput[i].Split(' ');
                    for (int j = 1; j < bytesHex.Length; j++)
                    {
                        if (bytesHex[j].Length > 0)
                        {
                            int value = 0;
                            if (!int.TryParse(bytesHex[j], NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out value))
                            {
                                break;
                            }
                            edid[offset++] = (byte)(value & 0x00FF);
                            edid[offset++] = (byte)((value & 0xFF00) >> 8);
                        }
                    }
                }
            }

            if (!isPassThroughEnabled)
            {
                AccessEdidEeprom(false);
            }

            return edid;
        }

        /// <summary>
        /// Set the LEDs to the on state.
        /// </summary>
        public void SetLedFlashing()
        {
            string mountFolder = this.MountPartition(MaintenanceFileSystemLabel, false);
            if (false == String.IsNullOrWhiteSpace(mountFolder))
            {
                this.RunCommand(mountFolder + "/usr/local/bin/FlashLeds.sh a 1000");
            }
        }
        #endregion Public Constructors

        #region Protected Methods
        /// <summary>
        /// Handles adding the component version to the cache file when the user
        /// performs a firmware update.
        /// </summary>
        /// <param name="component">The component that was updated.</param>
        /// <param name="version">The version stored in the package.</param>
        /// <param name="skipLock">true if we should skip locking, false otherwise</param>
        protected override void UpdateComponentVersionCacheFile(MatroxSv2FirmwareComponents.FirmwareComponent component, string version, bool skipLock = false)
        {
        }

        /// <summary>
        /// Verifies the current pass-through state of the device.
        /// </summary>
        /// <returns><c>true</c> if pass-through is enabled, <c>false</c> otherwise.</returns>
        protected bool IsPassThroughEnabled()
        {
            List<string> verificationOutput = null;
            this.RunCommand("hexdump -s 8176 /sys/devices/platform/omap/omap_i2c.1/i2c-1/1-0050/eeprom", out verificationOutput);
            string[] splitResult = verificationOutput[0].Split(' ');
            int result = int.Parse(splitResult[1], System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat) & 0xFF;

            return ((result & 0x8) == 0x8);
        }

        /// <summary>
        /// Turns on or off the access to the EDID eeprom.
        /// </summary>
        /// <param name="enable"><c>true</c> to enable access, <c>false</c> otherwise.</param>
        protected void AccessEdidEeprom(bool enable)
        {
            List<string> verificationOutput;
            List<string> commandsToUse = new List<string>();

            if (enable)
            {
                commandsToUse.Add("echo 16 > /sys/class/gpio/export");
                commandsToUse.Add("echo out > /sys/class/gpio/gpio16/direction");
                commandsToUse.Add("echo 1 > /sys/class/gpio/gpio16/value");
                commandsToUse.Add("echo $?");
            }
            else
            {
                commandsToUse.Add("echo 0 > /sys/class/gpio/gpio16/value");
                commandsToUse.Add("echo 16 > /sys/class/gpio/unexport");
                commandsToUse.Add("echo $?");
            }
            this.RunCommands(commandsToUse, out verificationOutput);
        }
        #endregion
    }
}

/*
 * Drives a PCIe-attached device through the native Sv2Updater client. It connects by device index
 * with a callback, sends the package files and starts the update. It then waits while the callback
 * turns progress messages into the volatile flags updateInProgress, pastCheck and updateSuccess.
 * After the client reports success, the outcome is read from the CRTC3_ECO register by running
 * Sv2Cmd through a local shell with the command GetVersionInformation builds, so that method must
 * run before any register read. GetVersionInformation also reads tag strings into product and
 * version data; if the device does not answer, it reboots it into maintenance mode and, when the
 * helper tools are present, may reflash its FPGA.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Matrox
{
    public class MatroxSv2PciDevice : MatroxSv2Device
    {
        #region Private variables

        private const char ForwardSlash = '/';
        private const char BackSlash = '\\';
        private const string RemoteSourceFolder = "/tmp/firmwareupdate/";
        private const string HostAddress = "PCIe";

        /// <summary>
        /// Holds the host's path separator; it both splits file names and selects the Windows or
        /// non-Windows commands and tool names.
        /// </summary>
        private char folderCharacter;
        private System.Resources.ResourceManager localizationResources;
        /// <summary>
        /// These texts are static and filled by the first constructor only, so every later instance
        /// matches callback messages against the first instance's resources.
        /// </summary>
        private static string mustRebootToUpdateComponentText;
        private static string finalRebootText;
        private static string updateRequiredText;
        private static string invalidPackageText;
        private static string unsupportedProductText;
        private static string md5sumDoesNotMatchText;

        /// <summary>
        /// Marked volatile because they are written in the callback and read in PerformUpdate's
        /// polling loops.
        /// </summary>
        private volatile bool updateInProgress = false;
        private volatile bool pastCheck = false;
        private volatile bool updateSuccess = false;

        /// <summary>
        /// Storing the delegate in a field keeps it reachable for the object's lifetime, which the
        /// native side needs while it holds the callback passed to Connect.
        /// </summary>
        private Sv2Updater.NativeMethods.UpdateClient_Callback updateClientCallback;

        #endregion

        private uint deviceIndex;
        private string busLocation;

        /// <summary>
        /// Both stay null until GetVersionInformation builds them; GetLocalUpdaterState runs them
        /// as the shell and its argument line.
        /// </summary>
        private string shellName;
        private string sv2CmdExecution;

        #region Constructor

        public MatroxSv2PciDevice(string address, UpdateDelegate updateDelegate, string localSourceFolder, string uniqueIdentifier, System.Resources.ResourceManager resources)
        {
            // Set the callback handling method
            updateClientCallback = UpdateClientCallback;

            SourceFolder=localSourceFolder;
            Identifier = address;

            // The address must be a decimal number, since Convert.ToUInt32 throws on anything
            // else; it becomes the native device index.
            deviceIndex = Convert.ToUInt32(Identifier);

            UpdateHandler = updateDelegate;

            this.UniqueIdentifier = uniqueIdentifier;

            localizationResources = resources;
            if (mustRebootToUpdateComponentText == null)
            {
                mustRebootToUpdateComponentText = localizationResources.GetString("MustRebootToUpdateComponent");
                // Keeps only the part before the first double quote, so the callback can match the
                // fixed start of a message whose tail varies; the resource text must contain a
                // quote, or Substring throws.
                mustRebootToUpdateComponentText = mustRebootToUpdateComponentText.Substring(0, mustRebootToUpdateComponentText.IndexOf('"'));
                finalRebootText = localizationResources.GetString("FinalReboot");
                updateRequiredText = localizationResources.GetString("UpdateRequired");
                invalidPackageText = localizationResources.GetString("ErrorInvalidPackage");
                unsupportedProductText = localizationResources.GetString("ErrorUnsupported");
                md5sumDoesNotMatchText = localizationResources.GetString("MD5SumDoesNotMatch");
            }

            if (Path.DirectorySeparatorChar == BackSlash)
            {
                folderCharacter = BackSlash;
            }
            else
            {
                folderCharacter = ForwardSlash;
            }
            // The firmware object receives CommandDelegate and ReportUpdate as its callbacks.
            Firmware = new MatroxSv2Firmware(CommandDelegate, ReportUpdate, localSourceFolder, resources, null, null);
        }

		private MatroxSv2PciDevice()
		{
		}

        #endregion

        #region Public properties

        public bool Connected { get; set; }

        public void CopyFile(string sourceFile, string destinationFolder, string fileMd5Sum = null)
        {
            // Takes the text after the last separator, so "C:\pkg\a.bin" gives "a.bin"; a path
            // with no separator is used whole, because IndexOf's -1 plus one is 0.
            string destinationFileName = sourceFile.Substring(sourceFile.LastIndexOf(this.folderCharacter) + 1);

            if (string.IsNullOrWhiteSpace(fileMd5Sum))
            {
                // Get the local MD5 info
                long dummy = 0;
                // Without a supplied checksum, the local file's MD5 is computed; the size output
                // is not used.
                MatroxSv2FirmwareComponents.GetFileInfo(sourceFile, out dummy, out fileMd5Sum);
            }

            // Verify the file got copied over correctly
            bool foundMd5Sum = false;
            // destinationFolder is joined without a separator, so it must already end with one.
            // The method then queries the device's MD5 again and again, with no delay, until it
            // equals the expected one.
            string fileOnDevice = destinationFolder + destinationFileName;
            while (!foundMd5Sum)
            {
                string currentMD5Sum = this.Firmware.GetFileMD5(fileOnDevice);
                foundMd5Sum = (currentMD5Sum == fileMd5Sum);
            }
        }

        #endregion

        #region Inherited methods

        public override bool Lock()
        {
            // Always succeeds and holds no lock; Unlock likewise does nothing.
            return true;
        }

        public override void Unlock()
        {
        }

        /// <summary>
        /// Upload an update functions to a device and initiate the update functions.
        /// </summary>
        /// <param name="returnState">The resultant state</param>
        /// <param name="fileContents">The update package contents</param>
        /// <param name="updateParameters">The update functions parameters</param>
        public override void PerformUpdate(out UpdateReturnState returnState, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents = null, UpdateParameters updateParameters = UpdateParameters.Default)
        {
            // Unlike the base version, this goes straight to the update without calling CanUpdate
            // first.
            returnState = PerformUpdate(fileContents, updateParameters);
        }

        public override UpdateReturnState PerformUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents = null, UpdateParameters updateParameters = UpdateParameters.Default)
        {
            // The update runs in phases. It connects, rebooting into maintenance once if that
            // fails, sets the device clock and sends each required file. It then starts the
            // update, waits for the callback to end it, disconnects and polls the status register;
            // only a register reading of UpdateComplete returns Success.
            Sv2Updater.NativeMethods.UpdateStatus status = Sv2Updater.NativeMethods.Connect(deviceIndex, updateClientCallback, IntPtr.Zero);
            if (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
            {
                // Device may be in a crash state... reboot and try again
                RebootIntoMaintenance();

                // After the reboot, which already waits 10 s when it succeeds, up to 45 connection
                // tries follow at one-second intervals; the post-decrement makes count-- > 0 true
                // exactly 45 times.
                int count = 45;

                status = Sv2Updater.NativeMethods.UpdateStatus.Status_SERVER_NOT_ANSWERING;
                while ((count-- > 0) && (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK))
                {
                    // It may take some time for the device to come back!
                    Thread.Sleep(1000);
                    status = Sv2Updater.NativeMethods.Connect(deviceIndex, updateClientCallback, IntPtr.Zero);
                }
            }
            if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
            {
                Connected = true;
                try
                {
                    // The native call receives the local time as a NUL-terminated char array.
                    string date_string = DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + '\0';
                    status = Sv2Updater.NativeMethods.UpdateClient_SetSystemDate(deviceIndex, date_string.ToCharArray(), 0);
                }
                catch
                {
                    // If this fails, not a problem, the base firmware clock will be used.
                }
                List<string> fileNames = MatroxSv2Firmware.GetRequiredFilesList(fileContents, this.SourceFolder, true);
                int bus = 0;
                foreach (string file in fileNames)
                {
                    // Copy progress spans 0 to 9 percent by integer division of bus * 10 by the
                    // count; with 4 files the reports are 0, 2, 5 and 7.
                    int percentCompleted = 0 + (bus * 10 / fileNames.Count);
                    ReportUpdate(percentCompleted, localizationResources.GetString("CopyingFiles").Replace("%name%", file));

                    // Each file is sent by its local path, SourceFolder plus name, NUL-terminated;
                    // bus is only the file counter used above.
                    status = Sv2Updater.NativeMethods.UpdateClient_SendUpdateFile(deviceIndex, (SourceFolder + file + '\0').ToCharArray());
                    bus += 1;
                }

                {
                    ReportUpdate(12, localizationResources.GetString("StartingUpdateProcess"));

                    // Set before the start, so a message that comes at once is not lost.
                    updateSuccess = false;
                    updateInProgress = true;
                    status = Sv2Updater.NativeMethods.UpdateClient_DoUpdate(deviceIndex, (uint)updateParameters);
                    // A start that fails sends no messages, so there is nothing to wait for.
                    if (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
                    {
                        updateInProgress = false;
                    }

                    // The callback clears updateInProgress when it sees a success or failure
                    // message; until then this thread sleeps in 100 ms steps.
                    while (updateInProgress == true)
                    {
                        Thread.Sleep(100);
                    }

                    // A one-second pause comes before Disconnect, and Connected is then cleared
                    // whatever the outcome.
                    Thread.Sleep(1000);
                    Sv2Updater.NativeMethods.Disconnect(deviceIndex);
                    Connected = false;
                    if (updateSuccess)
                    {
                        ReportUpdate(80, localizationResources.GetString("FinalizingUpdate"));
                        bool complete = false;
                        int unknownReads = 0;
                        UpdateRegisterState updaterState;
                        // After the client reports success, the device's status register decides
                        // the real outcome. This polls every 2 s while the card is updating; five
                        // minutes of unreadable register count as a failure.
                        while (!complete)
                        {
                            // Continue to check the status register once more
                            Thread.Sleep(2000);
                            updaterState = GetLocalUpdaterState();
                            if (updaterState == UpdateRegisterState.UpdateComplete)
                            {
                                complete = true;
                                updateSuccess = true;
                            }
                            else if (updaterState == UpdateRegisterState.UpdateFailed)
                            {
                                complete = true;
                                updateSuccess = false;
                            }
                            else if (updaterState == UpdateRegisterState.Updating)
                            {
                                // A readable Updating value resets the count, so only 150
                                // consecutive unreadable reads end the wait.
                                unknownReads = 0;
                            }
                            else if (++unknownReads == 150)
                            {
                                complete = true;
                                updateSuccess = false;
                            }
                        }
                        if (updateSuccess)
                        {
                            ReportUpdate(100, localizationResources.GetString("UpdatedStatus"));
                            return UpdateReturnState.Success;
                        }
                    }
                }
            }
            // Every path that does not return Success ends here: no connection, a failure message
            // from the callback, or a failed or unreadable register.
            ReportUpdate(-100, localizationResources.GetString("UpdateFailedStatus"));
            return UpdateReturnState.ErrorUpdateCannotComplete;
        }

        #endregion

        public int CommandDelegate(IEnumerable<string> commands, out List<string> response)
        {
            // Runs nothing: every command list is answered with the single line "1" and a return
            // of 0.
            response = new List<string>();
            response.Add("1");
            return 0;
        }

        public bool GetVersionInformation(ref List<NameValuePair> versionList, int waitForConnection = 0)
        {
            MatroxSv2Device.ProductInformation productInformation = new ProductInformation();
            // Overload that collects versions into a throwaway ProductInformation.
            return GetVersionInformation(ref productInformation, ref versionList, waitForConnection);
        }

        public bool GetVersionInformation(ref ProductInformation productInformation, ref List<NameValuePair> versionList, int waitForConnection = 0)
        {
            UInt32 busLocation = 0;
            UInt32 vendorDeviceId = 0;
            Sv2Updater.NativeMethods.UpdateClient_GetBoardInformation(deviceIndex, ref busLocation, ref vendorDeviceId);
            // The bus location becomes hex without leading zeros, so 0x00003A00 gives "3A00". This
            // text names the command file and is passed to the helper tools.
            this.busLocation = busLocation.ToString("X8").TrimStart(new char[] { '0' });

            List<string> fileNames;
            if (this.folderCharacter == BackSlash)
            {
                this.shellName = "cmd.exe";
                // On Windows, cmd writes two command lines into <bus>.txt in SourceFolder and
                // feeds that file to Sv2Cmd.exe as standard input; the '&' separators run the
                // three steps in order.
                this.sv2CmdExecution = "/C echo zl 0x" + this.busLocation + " > \"" + this.SourceFolder + this.busLocation + ".txt\" & " +
                                       "echo r CRTC3_ECO >> \"" + this.SourceFolder + this.busLocation + ".txt\" & " +
                                       "\"" + this.SourceFolder + "Sv2Cmd.exe\" < \"" + this.SourceFolder + this.busLocation + ".txt\"";
            }
            else
            {
                this.shellName = "/bin/bash";
                // Elsewhere, bash does the same with the command file in /tmp and runs Sv2Cmd from
                // SourceFolder.
                this.sv2CmdExecution = "-c \"/bin/echo zl 0x" + this.busLocation + " > /tmp/" + this.busLocation + ".txt ; " +
                                       "/bin/echo r CRTC3_ECO >> /tmp/" + this.busLocation + ".txt ; " +
                                       this.SourceFolder + "Sv2Cmd < /tmp/" + this.busLocation + ".txt ; exit\"";

                fileNames = null;
                // Marks the helper tools executable. The names are relative, so they resolve
                // against the process's working directory, and the output is discarded.
                LocalExecute(this.shellName, "-c \"chmod +x Sv2Cmd ; chmod +x InitMemContext ; chmod +x MtxFpgaFlasher ; chmod +x MtxGetFpgaInfo-NoDrv\"", out fileNames);
            }

            // A device already updating is left alone and false is returned; this read needs the
            // shell command built just above.
            UpdateRegisterState updaterState = GetLocalUpdaterState();
            if (updaterState == UpdateRegisterState.Updating)
            {
                return false;
            }

            // Recovery by reboot and reflash is tried only when the caller asked for no waiting.
            bool reportErrorMessageOnConnectionFailure = (waitForConnection == 0);

            Sv2Updater.NativeMethods.UpdateStatus status = Sv2Updater.NativeMethods.UpdateStatus.Status_OK;
            ushort pTag = 0;
            uint uiSize = 256;
            bool dataInPTag = false;
            IntPtr hData = IntPtr.Zero;
            do
            {
                // With waitForConnection N, each try first sleeps 3 s while N is positive, and
                // tries repeat only while the server is not answering. So N = 2 allows two tries
                // over 6 s, and N = 0 a single immediate try.
                if (waitForConnection > 0)
                {
                    Thread.Sleep(3000);
                    waitForConnection--;
                }
                status = Sv2Updater.NativeMethods.Connect(deviceIndex, updateClientCallback, IntPtr.Zero);
                if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_SERVER_NOT_ANSWERING)
                {
                    // A connection that is not answering is closed before the next try.
                    Sv2Updater.NativeMethods.Disconnect(deviceIndex);
                }
            } while ((waitForConnection > 0) && (status == Sv2Updater.NativeMethods.UpdateStatus.Status_SERVER_NOT_ANSWERING));

            if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
            {
                Connected = true;
                status = Sv2Updater.NativeMethods.UpdateClient_GetFirstTag(deviceIndex, ref pTag, ref uiSize, ref hData);
                dataInPTag = status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK;
            }
            else if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_FAIL)
            {
                // On Status_FAIL the tag read is retried directly, one second apart, using
                // whatever is left of waitForConnection.
                do
                {
                    if (waitForConnection > 0)
                    {
                        Thread.Sleep(1000);
                        waitForConnection--;
                    }
                    status = Sv2Updater.NativeMethods.UpdateClient_GetFirstTag(deviceIndex, ref pTag, ref uiSize, ref hData);
                    dataInPTag = status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK;
                } while ((waitForConnection > 0) && (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK));
            }
            if (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
            {
                if (reportErrorMessageOnConnectionFailure)
                {
                    // Device may be in a crash state... reboot and try again
                    ReportUpdate(-1, localizationResources.GetString("ErrorMaintenanceReboot"));
                    // First recovery step: reboot into maintenance and try to connect up to 45
                    // times, one second apart.
                    RebootIntoMaintenance();

                    int count = 45;

                    status = Sv2Updater.NativeMethods.UpdateStatus.Status_SERVER_NOT_ANSWERING;
                    while ((count-- > 0) && (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK))
                    {
                        // It may take some time for the device to come back!
                        Thread.Sleep(1000);
                        status = Sv2Updater.NativeMethods.Connect(deviceIndex, updateClientCallback, IntPtr.Zero);
                    }

                    if (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
                    {
                        // Try to fix the board using the Sv2Cmd and associated executables.
                        string mtxFpgaFlasher = null;
                        string mtxGetFpgaInfo = null;
                        string initMemContext = null;
                        if (this.folderCharacter == BackSlash)
                        {
                            mtxFpgaFlasher = "MtxFpgaFlasher.exe";
                            mtxGetFpgaInfo = "MtxGetFpgaInfo-NoDrv.exe";
                            initMemContext = "InitMemContext.exe";
                        }
                        else
                        {
                            mtxFpgaFlasher = "MtxFpgaFlasher";
                            mtxGetFpgaInfo = "MtxGetFpgaInfo-NoDrv";
                            initMemContext = "InitMemContext";
                        }

                        // Reflashing needs all three helper tools in SourceFolder and a non-zero
                        // vendor/device ID from the board query.
                        if (File.Exists(this.SourceFolder + mtxFpgaFlasher)
                            && File.Exists(this.SourceFolder + mtxGetFpgaInfo)
                            && File.Exists(this.SourceFolder + initMemContext)
                            && (vendorDeviceId != 0))
                        {
                            string fpgaBinFile = null;
                            // The ID is formatted as eight upper-case hex digits and matched
                            // against the end of each package's product identifiers; the first
                            // FPGA-named component of the first matching package supplies the
                            // image file.
                            string vendorDeviceIdString = vendorDeviceId.ToString("X8").ToUpper();
                            foreach (var updatePackageContents in Sv2Updater.FirmwareUpdaterUI.FileContentsList)
                            {
                                foreach (var productIdentifier in updatePackageContents.ProductIdentifierList)
                                {
                                    if (productIdentifier.ToUpper().EndsWith(vendorDeviceIdString))
                                    {
                                        foreach (var firmwareComponent in updatePackageContents.FirmwareComponentList)
                                        {
                                            if (firmwareComponent.Name.Contains("FPGA"))
                                            {
                                                fpgaBinFile = firmwareComponent.UpdateFileName;
                                                break;
                                            }
                                        }
                                        if (!string.IsNullOrWhiteSpace(fpgaBinFile))
                                        {
                                            break;
                                        }
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(fpgaBinFile))
                                {
                                    break;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(fpgaBinFile))
                            {
                                ReportUpdate(-1, localizationResources.GetString("ErrorMaintenanceUnresponsive"));

                                // Check the status of the FPGA
                                List<string> responseList = null;
                                // InitMemContext runs for this bus first; only the FPGA info
                                // tool's output is kept, because the second call replaces
                                // responseList.
                                LocalExecute(initMemContext, "-dev " + this.busLocation + " -c", out responseList);
                                LocalExecute(mtxGetFpgaInfo, " -q", out responseList);
                                bool deviceFound = false;
                                string versionNumber = null;
                                // A "Device: " line turns deviceFound on only when it names this
                                // bus, so build lines are read only for this device. The version
                                // is the text after the second colon, up to the next ']'.
                                foreach (var response in responseList)
                                {
                                    string responseTrimmed = response.Trim();
                                    if (responseTrimmed.StartsWith("Device: "))
                                    {
                                        deviceFound = responseTrimmed.Contains("BusNumber: " + this.busLocation);
                                    }
                                    else if (deviceFound)
                                    {
                                        if (responseTrimmed.Contains("[FPGA Build:"))
                                        {
                                            string[] stringArray = responseTrimmed.Split(':');
                                            stringArray = stringArray[2].Split(']');
                                            versionNumber = stringArray[0].Trim();
                                        }
                                    }
                                }
                                // No readable FPGA build for this bus is taken as a corrupted
                                // FPGA, and the image is written with the flasher tool.
                                if (string.IsNullOrWhiteSpace(versionNumber))
                                {
                                    ReportUpdate(-1, localizationResources.GetString("ErrorFpgaCorrupted"));
                                    LocalExecute(mtxFpgaFlasher, " -q -forcemagni -dev " + this.busLocation + " -f \"" + fpgaBinFile + "\"", out responseList);
                                }
                            }

                            // Reboot once more
                            RebootIntoMaintenance();

                            // This second reboot and up to 45 reconnect tries run whenever the
                            // tools were present, whether or not a flash happened.
                            count = 45;

                            status = Sv2Updater.NativeMethods.UpdateStatus.Status_SERVER_NOT_ANSWERING;
                            while ((count-- > 0) && (status != Sv2Updater.NativeMethods.UpdateStatus.Status_OK))
                            {
                                // It may take some time for the device to come back!
                                Thread.Sleep(1000);
                                status = Sv2Updater.NativeMethods.Connect(deviceIndex, updateClientCallback, IntPtr.Zero);
                            }
                        }
                    }
                    // GetFirstTag is attempted even if every reconnect failed; its status then
                    // decides whether tags are read.
                    if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
                    {
                        Connected = true;
                    }
                    status = Sv2Updater.NativeMethods.UpdateClient_GetFirstTag(deviceIndex, ref pTag, ref uiSize, ref hData);
                    dataInPTag = status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK;
                }
                else
                {
                    // When waiting was requested, the failure is only reported, naming the native
                    // status.
                    ReportUpdate(-1, "Connect returned " + status.ToString());
                }
            }
            if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
            {
                productInformation.OriginalProductInformation = new MatroxSv2FirmwareComponents.CustomizableInformation();
                do
                {
                    // The first tag was already fetched by GetFirstTag, so the first pass uses it
                    // instead of calling GetNextTag; the loop ends at the first non-OK status.
                    if (dataInPTag)
                    {
                        dataInPTag = false;
                    }
                    else
                    {
                        status = Sv2Updater.NativeMethods.UpdateClient_GetNextTag(deviceIndex, ref pTag, ref uiSize, ref hData);
                    }
                    if (status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
                    {
                        // hData points to a NUL-terminated ANSI string from the native client.
                        string response = Marshal.PtrToStringAnsi(hData);
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            // Tags are "key:value" or "key=value"; the value keeps any later
                            // separator. A tag with neither separator would throw at [1].
                            string[] stringArray = response.Split(new string[] { ":", "=" }, 2, StringSplitOptions.None);
                            string key = stringArray[0];
                            string value = stringArray[1];

                            // Known keys fill product fields and skip the version list; continue
                            // in this do-while jumps to the loop condition, which still sees the
                            // OK status. Every other key becomes a version entry, so versionList
                            // must not be null.
                            switch (key)
                            {
                                case "ProductName":
                                    productInformation.ProductIdentifier = value;
                                    continue;

                                case "SubsysID":
                                    productInformation.SubsysID = value;
                                    continue;

                                case "SerialNumber":
                                    productInformation.SerialNumber = value;
                                    continue;

                                case "PcbNumber":
                                    productInformation.PcbNumber = value;
                                    continue;

                                case "Manufacturer":
                                    productInformation.OriginalProductInformation.Manufacturer = value;
                                    continue;
                            }

                            versionList.Add(new NameValuePair(key, value));
                        }
                    }
                } while (status == Sv2Updater.NativeMethods.UpdateStatus.Status_OK);
            }

            // True is returned whenever the early Updating check passed, even if no connection or
            // tag was obtained.
            return true;
        }

        public bool RebootIntoMaintenance()
        {
            Sv2Updater.NativeMethods.AVSL_Error retVal;
            bool success = false;

            // Entries are expected as "identifier:index". The first whose identifier equals
            // UniqueIdentifier gives the index for the reboot call, and exceptions from that call
            // are swallowed.
            List<string> deviceList = Sv2Updater.NativeMethods.avslDeviceList;
            foreach (string device in deviceList)
            {
                string[] splitList = device.Split(':');
                // [0] = Identifier
                if (splitList[0] == UniqueIdentifier)
                {
                    uint avslDeviceIndex = Convert.ToUInt32(splitList[1]);
                    try
                    {
                        retVal = Sv2Updater.NativeMethods.avslRebootInMaintenanceMode(avslDeviceIndex);

                        if (retVal == Sv2Updater.NativeMethods.AVSL_Error.ERR_NONE)
                        {
                            success = true;
                        }
                    }
                    catch
                    {
                    }
                    break;
                }
            }

            if (!success)
            {
                // If that path found no match or failed, the update client's own maintenance reset
                // is tried.
                Sv2Updater.NativeMethods.UpdateStatus updateRetVal;
                updateRetVal = Sv2Updater.NativeMethods.UpdateClient_ResetMaintenanceMode(deviceIndex);

                if (updateRetVal == Sv2Updater.NativeMethods.UpdateStatus.Status_OK)
                {
                    success = true;
                }
            }

            if (success)
            {
                // A successful request waits 10 s before returning, so callers' reconnect loops
                // start after that delay.
                Thread.Sleep(10000);
            }

            return success;
        }

        # region Private methods

        /// <summary>
        /// Decoded from the first hex digit of the CRTC3_ECO register value; Unknown covers
        /// unreadable or unrecognized values.
        /// </summary>
        private enum UpdateRegisterState
        {
            Unknown,
            Updating,
            UpdateComplete,
            UpdateFailed
        }

        private UpdateRegisterState GetLocalUpdaterState()
        {
            UpdateRegisterState returnValue = UpdateRegisterState.Unknown;

            List<string> response = null;
            // Runs the Sv2Cmd script built by GetVersionInformation and scans its output for the
            // register line.
            LocalExecute(this.shellName, this.sv2CmdExecution, out response);

            foreach (var line in response)
            {
                if (line.Contains("CRTC3_ECO") && line.Contains("0x"))
                {
                    // Only the first line with both CRTC3_ECO and 0x is judged. The first
                    // space-separated token after the register name must start with 0xC, 0xE or
                    // 0x8 for Complete, Failed or Updating; anything else gives Unknown.
                    string[] stringArray = line.Split(new string[] { "CRTC3_ECO" }, StringSplitOptions.None);
                    stringArray = stringArray[1].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    if (stringArray[0].StartsWith("0xC"))
                    {
                        returnValue = UpdateRegisterState.UpdateComplete;
                        break;
                    }
                    else if (stringArray[0].StartsWith("0xE"))
                    {
                        returnValue = UpdateRegisterState.UpdateFailed;
                        break;
                    }
                    else if (stringArray[0].StartsWith("0x8"))
                    {
                        returnValue = UpdateRegisterState.Updating;
                        break;
                    }
                    break;
                }
            }

            return returnValue;
        }

        private void LocalExecute(string executable, string commandLine, out List<string> response)
        {
            response = new List<string>();

            // Shell execution is off so that the output streams can be redirected and read here.
            var processInfo = new System.Diagnostics.ProcessStartInfo(executable)
            {
                CreateNoWindow = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = commandLine
            };
            var process = System.Diagnostics.Process.Start(processInfo);
            // Polls every 10 ms until the process exits, then reads all standard output followed
            // by all standard error into one list, output lines first.
            while (!process.HasExited)
            {
                //pause and wait for a while
                System.Threading.Thread.Sleep(10);
            }
            string line = string.Empty;
            while (line != null)
            {
                line = process.StandardOutput.ReadLine();
                if (line != null)
                {
                    response.Add(line);
                }
            }
            line = string.Empty;
            while (line != null)
            {
                line = process.StandardError.ReadLine();
                if (line != null)
                {
                    response.Add(line);
                }
            }
            // Dispose releases the process object; the exit code is not checked.
            process.Dispose();
        }

        private Sv2Updater.NativeMethods.UpdateStatus UpdateClientCallback(uint uiDeviceIndex, uint uiEvent, uint uiData, IntPtr pvContext)
        {
            // Messages are handled only while an update is running. The native client gets
            // Status_OK every time, and any exception while parsing is swallowed.
            if (updateInProgress)
            {
                try
                {
                    // The message text arrives through pvContext as an ANSI string.
                    string text = Marshal.PtrToStringAnsi(pvContext);
                    int percentComplete = -1;
                    if (text.EndsWith(")"))
                    {
                        // A trailing bracket is read as a progress figure, taken from the last '('
                        // part up to '%': "Writing (45%)" gives text "Writing " and 45.
                        string[] stringArray = text.Split(new char[] { '(' });
                        text = stringArray[0];
                        stringArray = stringArray[stringArray.Length - 1].Split(new char[] { '%' });
                        // A bracketed note without a number keeps -1.
                        if (!int.TryParse(stringArray[0], out percentComplete))
                        {
                            percentComplete = -1;
                        }
                    }
                    // Until a message with the update-required text has been seen, progress is
                    // reported as -1. pastCheck is never cleared, so it stays set for later
                    // updates on this instance.
                    if (pastCheck)
                    {
                        ReportUpdate(percentComplete, text);
                    }
                    else
                    {
                        ReportUpdate(-1, text);
                    }
                    // Checks run in order: the update-required text only sets pastCheck, and
                    // success texts are tested before failure texts. Either outcome clears
                    // updateInProgress, releasing PerformUpdate's wait.
                    if (text.Contains(updateRequiredText))
                    {
                        pastCheck = true;
                    }
                    else if (text.Contains(mustRebootToUpdateComponentText) || text.Contains(finalRebootText) || text.ToUpper().Contains("UPDATE_COMPLETE"))
                    {
                        updateSuccess = true;
                        updateInProgress = false;
                    }
                    else if (text.Contains(invalidPackageText) || text.Contains(unsupportedProductText) || text.Contains(md5sumDoesNotMatchText) || text.ToUpper().Contains("FAILED"))
                    {
                        updateInProgress = false;
                    }
                }
                catch
                {
                }
            }
            return Sv2Updater.NativeMethods.UpdateStatus.Status_OK;
        }

        #endregion
    }
}

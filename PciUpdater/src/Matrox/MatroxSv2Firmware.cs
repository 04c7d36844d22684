namespace Matrox
{
    using Utilities.Device;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using static Matrox.MatroxSv2Device;

    /// <summary>
    /// This class performs the functionality associated with updating SV2 devices.
    /// </summary>
    public class MatroxSv2Firmware
    {
        /// <summary>
        /// Key under which the hardware revision is looked up in the combined persistent info;
        /// CanUpdate also accepts it, besides the spaced form, as an entry name in a
        /// caller-supplied version list.
        /// </summary>
        public const string HardwareVersion = "HardwareVersion";

        /// <summary>
        /// Substituted for the %tools% placeholder in version, index-list and script commands, and
        /// the folder from which SetUpdateRegister runs its register tool.
        /// </summary>
        public const string ToolsFolder = "/tmp/tools/";

        private const string DefaultVersion = "1.00.00.001";

        private const string HardwareVersionFile = "/rw/firmware/hardwareversion";

        /// <summary>
        /// Path of the network script that SetNetworkAddressSystemd appends to and runs;
        /// RunCommands sends any command starting with this path only once instead of resending it.
        /// </summary>
        private const string ConnmanStaticScript = "/tmp/connman_static.sh";

        /// <summary>
        /// Together with InfoFolder, names the file whose presence makes UpdateComponentsThread
        /// copy every info?.gg file into a freshly extracted file-system image.
        /// </summary>
        private const string Info1File = "info1.gg";

        private const string InfoFolder = "/etc/device/";

        /// <summary>
        /// Called by UpdateComponentsThread with false as the second argument when a component's
        /// update file is missing from SourceFolder or its MD5 or size disagrees with the package
        /// values.
        /// </summary>
        public delegate bool CopyFilesDelegate(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, bool copyForCanUpdateMethod);

        /// <summary>
        /// The logger for the class.
        /// </summary>
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static object commandsLogLocker = new object();

        /// <summary>
        /// Runs a batch of shell commands on the device and returns an int result; RunCommands
        /// resends a batch until this returns 0 with a non-empty response.
        /// </summary>
        private RunCommands commandDelegate;
        /// <summary>
        /// Receives every progress value and message; ProgressReport is its only caller and passes
        /// negative values through unchanged.
        /// </summary>
        private UpdateDelegate updateDelegate;
        /// <summary>
        /// Device-side lock used by Lock, Unlock and GetLockAddress, kept under /rw/lock on the
        /// device.
        /// </summary>
        private IDeviceLock deviceLocker;
        private string lockAddress;

        /// <summary>
        /// Guards mount checks and changes: MountPartition and DismountPartition hold its
        /// upgradeable read lock while checking the mount table and its write lock while running
        /// mount commands, and CreatePartition holds the write lock around fdisk.
        /// </summary>
        private ReaderWriterLockSlim mountLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// Result of the last full CanUpdate run, returned again while CanUpdateResultCached is
        /// true.
        /// </summary>
        private UpdateReturnState cachedCanUpdateResult;

        /// <summary>
        /// This is used to keep track of the total number of components installed so if the device fails to reboot, this process can manually force a device reboot.
        /// </summary>
        private int totalComponentCount;

        // Used to lock objects by name such as FPGA_PROGRAM in order to prevent overlapping updates.
        private List<ItemLock> itemLockList;

        /// <summary>
        /// Used to indicate the percentage complete of the detection or update process.
        /// </summary>
        private volatile int percentage;

        /// <summary>
        /// An instance of the resource manager for the class, used in localization.
        /// </summary>
        private ResourceManager localizationResources;

        /// <summary>
        /// The thread lock for logging.
        /// </summary>
        private ReaderWriterLockSlim logLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// The thread lock for updating the component version cache.
        /// </summary>
        private ReaderWriterLockSlim componentVersionCacheFileLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// Set from the UpdateAllSelectedComponents flag in CanUpdate; makes every non-partition
        /// component count as needing an update and makes CheckForComponentChildren keep children
        /// whatever their version.
        /// </summary>
        private bool updateAllSelectedComponents;

        /// <summary>
        /// The network addresses of the device, used to match components targeted at a specific address.
        /// </summary>
        private List<string> addressList;

        /// <summary>
        /// When null, UpdateComponentsThread skips its file existence, MD5 and size checks
        /// altogether.
        /// </summary>
        private CopyFilesDelegate copyFilesDelegate;

        /// <summary>
        /// Whether or not the updater performs rebooting.
        /// </summary>
        private bool handleReboots;

        /// <summary>
        /// Raised by UpdateComponentsThread for a network component whose name lacks eth; it skips
        /// version validation and caching for that component and makes PerformUpdate return early
        /// when it does not handle reboots.
        /// </summary>
        private bool immediateAddressChange;

        /// <summary>
        /// Written by update threads when a required component fails or a mount fails;
        /// PerformUpdate reads it after all threads have ended, and volatile lets the waiting
        /// thread see those writes.
        /// </summary>
        private volatile bool componentInstallFailed;

        /// <summary>
        /// Set once SetNextBoot has copied SourceFolder into firmware/new, so that copy happens at
        /// most once per instance.
        /// </summary>
        private bool filesCopiedLocally;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commandDelegate"></param>
        /// <param name="updateDelegate"></param>
        /// <param name="sourceFolder"></param>
        /// <param name="resources"></param>
        public MatroxSv2Firmware(RunCommands commandDelegate, UpdateDelegate updateDelegate, string sourceFolder, ResourceManager resources, CopyFilesDelegate copyFilesDelegate = null, DevicePersistentInfoUpdater devicePersistentInfoUpdater = null)
        {
            this.localizationResources = resources;
            this.commandDelegate = commandDelegate;
            this.updateDelegate = updateDelegate;
            this.SourceFolder = sourceFolder;
            // The device lock sends its commands through the same command delegate as the rest of
            // this class.
            this.deviceLocker = new DeviceLock(commandDelegate, "/rw/lock", 60);
            this.copyFilesDelegate = copyFilesDelegate;
            this.UpdaterMounts = new List<string>();
            this.UpdaterMountsLocker = new ReaderWriterLockSlim();


            // A supplied persistent-info updater is pointed back at this instance through its
            // firmware field; otherwise a new one is built around this instance.
            if (devicePersistentInfoUpdater != null)
            {
                this.DevicePersistentInfo = devicePersistentInfoUpdater;
                devicePersistentInfoUpdater.firmware = this;
            }
            else
            {
                this.DevicePersistentInfo = new DevicePersistentInfoUpdater(this);
            }
        }

        /// <summary>
        /// Protected Constructor
        /// </summary>
        protected MatroxSv2Firmware()
        {
        }

        /// <summary>
        /// Gets or sets the rebrand.
        /// </summary>
        /// <value>
        /// The rebrand.
        /// </value>
        public static bool Rebrand { get; set; }

        /// <summary>
        /// Gets or sets the default hardware revision.
        /// </summary>
        /// <value>
        /// The default hardware revision.
        /// </value>
        public static int DefaultHardwareRevision { get; set; } = -1;

        /// <summary>
        /// Gets or sets whether or not the tools should ignore the lock system that prevents the same device with different IP addresses from being updated at once.
        /// </summary>
        public static bool IgnoreLock { get; set; }

        /// <summary>
        /// Gets or sets whether or not the tools should ignore any lock and take over control of updating/locking the device with the specified IP.
        /// </summary>
        public static bool TakeOverLock { get; set; }

        /// <summary>
        /// Gets or sets whether or not to log the serial number in the files copied to the local folder.
        /// </summary>
        public static bool LogFileSerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the folder holding the update files.
        /// </summary>
        public string SourceFolder { get; set; }

        /// <summary>
        /// Gets or sets the version of the primary component.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the value used for handling an already running update and current hardware detection.
        /// </summary>
        public bool CanUpdateResultCached { get; set; }

        /// <summary>
        /// Gets or sets the product information.
        /// </summary>
        /// <value>
        /// The product information.
        /// </value>
        public ProductInformation ProductInformation { get; set; }

        /// <summary>
        /// Gets or sets whether or not to modify a par file.
        /// </summary>
        /// <value>
        /// <c>true</c> if [modify par file]; otherwise, <c>false</c>.
        /// </value>
        public bool ModifyParFile { get; set; }

        /// <summary>
        /// Gets or sets whether to do backups during hardware detection.
        /// </summary>
        /// <value>
        /// <c>true</c> if [do backups during detection]; otherwise, <c>false</c>.
        /// </value>
        public bool BackupDuringDetection { get; set; }

        /// <summary>
        /// Gets the updater of the device's persistent information.
        /// </summary>
        public DevicePersistentInfoUpdater DevicePersistentInfo { get; private set; }

        /// <summary>
        /// Device paths of partitions this instance mounted or remounted; CanUpdate and
        /// PerformUpdate dismount each one and clear the list when they finish.
        /// </summary>
        protected List<string> UpdaterMounts { get; private set; }

        /// <summary>
        /// Guards additions to UpdaterMounts, which can come from the parallel version-reading and
        /// update threads.
        /// </summary>
        protected ReaderWriterLockSlim UpdaterMountsLocker { get; private set; }

        /// <summary>
        /// Gets or sets the reset configuration.
        /// </summary>
        /// <value>
        /// The reset configuration.
        /// </value>
        protected bool ResetConfiguration { get; set; }

        /// <summary>
        /// Returns a list of required files based on the components after a successful <see cref="MatroxSv2Firmware.CanUpdate"/> and the source folder of the update files.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <param name="sourceFolder"></param>
        /// <returns></returns>
        public static List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, string sourceFolder, bool includeAllComponentFiles = false)
        {
            // Discards the total size; the out overload below shows how the list is built.
            long totalFileSize = 0;
            return GetRequiredFilesList(fileContents, sourceFolder, includeAllComponentFiles, out totalFileSize);
        }

        /// <summary>
        /// Returns a list of required files based on the components after a successful <see cref="MatroxSv2Firmware.CanUpdate"/> and the source folder of the update files.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <param name="sourceFolder"></param>
        /// <returns></returns>
        public static List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, string sourceFolder, bool includeAllComponentFiles, out long totalFileSize)
        {
            // Builds the names to transfer in order: the package file, its .sig (forced when
            // includeAllComponentFiles is true, otherwise only if present in sourceFolder), its
            // .oem if present, the support files, then each component's update file plus
            // child-prototype files. totalFileSize sums only support-file and component sizes,
            // taken from the package description or from disk; the package file and its side files
            // add nothing. Names are relative, and sourceFolder is used only for existence checks
            // and globbing.
            totalFileSize = 0;
            List<string> updateFileList = new List<string>();
            updateFileList.Add(fileContents.FileName);
            if (includeAllComponentFiles || File.Exists(sourceFolder + fileContents.FileName + ".sig"))
            {
                updateFileList.Add(fileContents.FileName + ".sig");
            }

            if (File.Exists(sourceFolder + fileContents.FileName + ".oem"))
            {
                updateFileList.Add(fileContents.FileName + ".oem");
            }

            if (fileContents.SupportFileList.Count > 0)
            {
                foreach (MatroxSv2FirmwareComponents.SupportFile supportFile in fileContents.SupportFileList)
                {
                    updateFileList.Add(supportFile.Name);
                    totalFileSize += supportFile.Size;
                }
            }
            else
            {
                // If the file list count is 0, then the update package is an old one and didn't include support tools.
                // Since it was true then, add in the old existing support tools.
                updateFileList.Add("Tools.tar.gz");
                updateFileList.Add("log4net.dll");
                updateFileList.Add("LocalUpdater.exe");
            }

            // With includeAllComponentFiles the complete package list is walked; otherwise only
            // FirmwareComponentList, which CanUpdate narrows to the components being installed.
            if (includeAllComponentFiles)
            {
                foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.CompleteFirmwareComponentList)
                {
                    if (!string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileName))
                    {
                        updateFileList.Add(firmwareComponent.UpdateFileName);
                        totalFileSize += firmwareComponent.Size;
                        // For names without %index%, the parent's own file is already listed, so
                        // AddChildComponentFiles skips it and adds only child-prototype files,
                        // which keeps the parent's size from being counted twice.
                        AddChildComponentFiles(updateFileList, firmwareComponent, sourceFolder, ref totalFileSize);
                    }
                }
            }
            else
            {
                foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                {
                    if (!string.IsNullOrWhiteSpace(firmwareComponent.UpdateFileName))
                    {
                        updateFileList.Add(firmwareComponent.UpdateFileName);
                        totalFileSize += firmwareComponent.Size;
                        AddChildComponentFiles(updateFileList, firmwareComponent, sourceFolder, ref totalFileSize);
                    }
                }
            }

            return updateFileList;
        }

        /// <summary>
        /// Determines whether the current version satisfies the component's version list and update condition.
        /// </summary>
        /// <param name="firmwareComponent"></param>
        /// <param name="currentVersion"></param>
        /// <returns></returns>
        public static bool VersionMatch(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, string currentVersion)
        {
            // A null or blank reading never matches, so a version that could not be read always
            // counts as needing an update.
            if (string.IsNullOrWhiteSpace(currentVersion))
            {
                return false;
            }

            // The component matches if any entry of VersionList satisfies its condition; entries
            // are tried in order and the first success returns true.
            foreach (string version in firmwareComponent.VersionList)
            {
                switch (firmwareComponent.RequiresUpdateCondition)
                {
                    // DoesNotEqual matches when the reading differs from the entry, so with a
                    // single entry anything except that exact string satisfies it.
                    case MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual:
                        if (currentVersion != version)
                        {
                            return true;
                        }

                        break;
                    // Compares dot-separated parts numerically from the left; a missing part, or
                    // one that does not parse as an int, counts as 0. Example: current 1.2.10
                    // against 1.2.9 stops at 10 > 9 and matches; current 1.2 against 1.2.1
                    // compares 0 with 1 in the third part and does not match.
                    case MatroxSv2FirmwareComponents.UpdateToCondition.EqualOrGreaterVersion:
                        bool equalOrNewer = true;
                        string[] currentSplit = currentVersion.Split(new char[] { '.' });
                        string[] referenceSplit = version.Split(new char[] { '.' });
                        int maxLength = currentSplit.Length > referenceSplit.Length ? currentSplit.Length : referenceSplit.Length;
                        for (int i = 0; i < maxLength; i++)
                        {
                            int currentValue = 0;
                            int referenceValue = 0;
                            if (i < currentSplit.Length)
                            {
                                int.TryParse(currentSplit[i], out currentValue);
                            }

                            if (i < referenceSplit.Length)
                            {
                                int.TryParse(referenceSplit[i], out referenceValue);
                            }

                            if (referenceValue > currentValue)
                            {
                                equalOrNewer = false;
                                break;
                            }

                            if (referenceValue < currentValue)
                            {
                                break;
                            }
                        }

                        if (equalOrNewer)
                        {
                            return true;
                        }

                        break;
                    // Every other condition needs an exact, case-sensitive string match.
                    default:
                        if (currentVersion == version)
                        {
                            return true;
                        }

                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a list of required files based on the components after a successful <see cref="MatroxSv2Firmware.CanUpdate"/> and the source folder of the update files.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        public List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, bool includeAllComponentFiles = false)
        {
            long totalFileSize = 0;
            return GetRequiredFilesList(fileContents, SourceFolder, includeAllComponentFiles, out totalFileSize);
        }

        /// <summary>
        /// Returns a list of required files based on the components after a successful <see cref="MatroxSv2Firmware.CanUpdate"/> and the source folder of the update files.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        public List<string> GetRequiredFilesList(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, bool includeAllComponentFiles, out long totalFileSize)
        {
            // Uses this instance's SourceFolder for the .sig and .oem checks and for globbing
            // child file names.
            return GetRequiredFilesList(fileContents, SourceFolder, includeAllComponentFiles, out totalFileSize);
        }

        /// <summary>
        /// Determines whether or not the device can update.
        /// </summary>
        /// <param name="fileContents">The file contents.</param>
        /// <param name="updateParameters">The update parameters.</param>
        /// <returns></returns>
        public UpdateReturnState CanUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, UpdateParameters updateParameters, List<MatroxSv2Device.NameValuePair> versionList = null)
        {
            // The result starts as Success and is lowered to DeviceCannotBeUpdated,
            // UpdateNotRequired or RequiresRestartToContinue by the checks below; as a side effect
            // FirmwareComponentList is replaced by the components to install, in install order.
            UpdateReturnState canUpdateResult = UpdateReturnState.Success;
            // These flags live on the instance because GetComponentVersion,
            // CheckForComponentChildren and PerformUpdate read them later.
            updateAllSelectedComponents = (updateParameters & UpdateParameters.UpdateAllSelectedComponents) == UpdateParameters.UpdateAllSelectedComponents;
            ModifyParFile = (updateParameters & UpdateParameters.ForceParFileUpdate) == UpdateParameters.ForceParFileUpdate;
            BackupDuringDetection = (updateParameters & UpdateParameters.BackupDuringDetection) == UpdateParameters.BackupDuringDetection;

            // Create lock object list.
            itemLockList = new List<ItemLock>();
            // One lock per distinct non-blank Group is created before any version is read, because
            // GetComponentVersion takes its group's lock; PerformUpdate also walks this list, so
            // CanUpdate must run first on the instance. The list is rebuilt on every call, even
            // when the result is cached.
            foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
            {
                AddItemLockToList(firmwareComponent.Group);
            }

            // While the cached flag is set, detection is skipped and the stored result returned,
            // but the lock list above is still rebuilt and the mounts below are still released.
            if (CanUpdateResultCached)
            {
                canUpdateResult = cachedCanUpdateResult;
            }
            else
            {
                // Progress restarts at 0, and Version shows the Unknown text until the primary
                // component's version is read.
                percentage = 0;
                Version = GetResource("Unknown");

                // With no caller-supplied versions, the revision comes from the device: first the
                // combined persistent info, then DefaultHardwareRevision unless it is -1, then the
                // hardware version file, and finally the package's maximum supported revision.
                if (versionList == null)
                {
                    string hardwareRevision = DevicePersistentInfo.GetValueFromCombinedPersistentInfo(HardwareVersion, null);
                    if (string.IsNullOrWhiteSpace(hardwareRevision))
                    {
                        if (DefaultHardwareRevision == -1)
                        {
                            // In old firmware, there wasn't a combined persistent info file and there wasn't a hardware revision file,
                            // look it up and then add it to the combined persistent info file.
                            List<string> response;
                            // The appended echo makes the last response line cat's exit status;
                            // the revision is taken only when that status is 0 and the first line
                            // parses as an int.
                            RunCommand("cat /rw/firmware/hardwareversion ; echo $?", out response);
                            int checkedRevision = -1;
                            if (response[response.Count - 1] == "0" && int.TryParse(response[0], out checkedRevision))
                            {
                                ProductInformation.HardwareRevision = checkedRevision;
                            }
                            // A failed read leaves checkedRevision at -1, so the package maximum
                            // is assumed, which passes the range check below whenever the package
                            // minimum is not above it.
                            if (checkedRevision == -1)
                            {
                                ProductInformation.HardwareRevision = fileContents.MaximumHardwareVersion;
                            }
                        }
                        else
                        {
                            ProductInformation.HardwareRevision = DefaultHardwareRevision;
                        }

                        DevicePersistentInfo.ComponentListChanged = true;
                        DevicePersistentInfo.CommitChangesToFile();
                    }
                    else
                    {
                        // Convert.ToInt32 throws FormatException if the stored value is not
                        // numeric.
                        ProductInformation.HardwareRevision = System.Convert.ToInt32(hardwareRevision);
                    }
                }
                else
                {
                    // The supplied list is searched for either spelling of the hardware version
                    // name; the first match wins, and with no match HardwareRevision keeps
                    // whatever ProductInformation already held.
                    foreach (NameValuePair nvPair in versionList)
                    {
                        if (nvPair.Name == "Hardware Version" || nvPair.Name == HardwareVersion)
                        {
                            ProductInformation.HardwareRevision = System.Convert.ToInt32(nvPair.Value);
                            break;
                        }
                    }
                }

                // Revisions outside the package's inclusive range stop detection; the -200 value
                // reaches the progress delegate unchanged because ProgressReport passes negative
                // values through.
                if (ProductInformation.HardwareRevision > fileContents.MaximumHardwareVersion || ProductInformation.HardwareRevision < fileContents.MinimumHardwareVersion)
                {
                    ProgressReport(-200, GetResource("ErrorUnsupported") + GetResource("ErrorUpdateCannotProceed"));
                    canUpdateResult = UpdateReturnState.DeviceCannotBeUpdated;
                }
                else if (versionList == null)
                {
                    // The booted root device from the kernel command line tells later steps
                    // whether a component's partition is the one currently running.
                    string rootMountDevice = GetRootMountDevice();
                    List<string> lockedComponentHierarchyList;
                    // If the cl file exists, which SetNextBoot writes when restartUpdater is true,
                    // its names define the list directly and no versions are compared.
                    RunCommand("ls /rw/firmware/cl >& /dev/null ; echo $?", out lockedComponentHierarchyList);
                    if (lockedComponentHierarchyList[lockedComponentHierarchyList.Count - 1] == "0")
                    {
                        List<MatroxSv2FirmwareComponents.FirmwareComponent> sequentialComponents = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
                        RunCommand("cat /rw/firmware/cl", out lockedComponentHierarchyList);
                        foreach (string component in lockedComponentHierarchyList)
                        {
                            // The last line of the cat output is the echoed exit status, normally
                            // 0, so lines equal to 0 are skipped rather than looked up as
                            // component names.
                            if (component != "0")
                            {
                                bool foundComponentExactMatch = false;
                                // A name matching a top-level component is appended in file order,
                                // and its children are discovered at once, keeping only those
                                // whose versions do not match.
                                foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                                {
                                    if (component == firmwareComponent.Name)
                                    {
                                        foundComponentExactMatch = true;
                                        sequentialComponents.Add(firmwareComponent);
                                        CheckForComponentChildren(sequentialComponents, fileContents.DevicePath, sequentialComponents.Count - 1, rootMountDevice, true);
                                        break;
                                    }
                                }

                                // A name that is neither top-level nor already added is a child;
                                // every top-level component whose child tree contains it has its
                                // children discovered again, restricted to that one name.
                                if (!foundComponentExactMatch)
                                {
                                    bool previouslyFoundComponentMatch = false;
                                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in sequentialComponents)
                                    {
                                        if (firmwareComponent.Name == component)
                                        {
                                            previouslyFoundComponentMatch = true;
                                            break;
                                        }
                                    }

                                    if (!previouslyFoundComponentMatch)
                                    {
                                        foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                                        {
                                            if (MatroxSv2FirmwareComponents.ComponentContainsChildRecursive(firmwareComponent, component))
                                            {
                                                // ChildrenFound is cleared so
                                                // CheckForComponentChildren does not skip this
                                                // parent as already expanded.
                                                firmwareComponent.ChildrenFound = false;
                                                int componentIndex = -1;
                                                if (sequentialComponents.Contains(firmwareComponent))
                                                {
                                                    componentIndex = sequentialComponents.IndexOf(firmwareComponent);
                                                }

                                                // A parent not yet in the resumed list is appended
                                                // only so the call has a valid index; children are
                                                // inserted after it, and removing the parent
                                                // afterwards leaves just the required child in
                                                // place.
                                                if (componentIndex == -1)
                                                {
                                                    sequentialComponents.Add(firmwareComponent);
                                                    CheckForComponentChildren(sequentialComponents, fileContents.DevicePath, sequentialComponents.Count - 1, rootMountDevice, true, component);
                                                    sequentialComponents.Remove(firmwareComponent);
                                                }
                                                else
                                                {
                                                    CheckForComponentChildren(sequentialComponents, fileContents.DevicePath, componentIndex, rootMountDevice, true, component);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The resumed order replaces the package list and counts as Success; the
                        // restart check further down still applies.
                        fileContents.FirmwareComponentList = sequentialComponents;
                        canUpdateResult = UpdateReturnState.Success;
                    }
                    else if (CanCreateTempFolders())
                    {
                        // A blank DevicePath skips the flash-device check; otherwise ls on that
                        // path must exit with 0. This branch is only reached when /tmp on the
                        // device accepted a new test folder.
                        bool foundFlashDevice = false;
                        if (string.IsNullOrWhiteSpace(fileContents.DevicePath))
                        {
                            foundFlashDevice = true;
                        }
                        else
                        {
                            RunCommand("ls " + fileContents.DevicePath + " ; echo $?", out lockedComponentHierarchyList);
                            foundFlashDevice = lockedComponentHierarchyList[lockedComponentHierarchyList.Count - 1] == "0";
                        }

                        if (foundFlashDevice)
                        {
                            // Check each component for up to date revisions or determine what should be updated.
                            if (fileContents.FirmwareComponentList.Count == 0)
                            {
                                canUpdateResult = UpdateReturnState.UpdateNotRequired;
                            }
                            else
                            {
                                // In backup mode the output of ifconfig, lspci and minfo.sh is
                                // forwarded line by line to the progress delegate with -1, which
                                // leaves the running percentage unchanged.
                                if (BackupDuringDetection)
                                {
                                    ProgressReport(-1, "ifconfig:");
                                    List<string> response;
                                    RunCommand("ifconfig", out response);
                                    foreach (string line in response)
                                    {
                                        ProgressReport(-1, line);
                                    }

                                    ProgressReport(-1, "lspci:");
                                    RunCommand("lspci", out response);
                                    foreach (string line in response)
                                    {
                                        ProgressReport(-1, line);
                                    }

                                    ProgressReport(-1, "minfo.sh:");
                                    RunCommand("/usr/local/bin/minfo.sh", out response);
                                    foreach (string line in response)
                                    {
                                        ProgressReport(-1, line);
                                    }
                                }

                                // The device's addresses are collected once per instance from
                                // broadcast-capable interfaces; the last response line is the
                                // echoed status, so only the lines before it are kept.
                                // IsComponentTargetedMatch compares dotted targets against this
                                // list.
                                if (addressList == null)
                                {
                                    addressList = new List<string>();
                                    List<string> response;
                                    RunCommand("ifconfig | grep 'inet addr:' | grep 'Bcast:' | cut -f2 -d':' | cut -f1 -d' ' ; echo $?", out response);
                                    if (response.Count > 1)
                                    {
                                        for (int i = 0; i < response.Count - 1; i++)
                                        {
                                            addressList.Add(response[i].Trim());
                                        }
                                    }
                                }

                                // Versions are read in parallel, one thread per component, each
                                // writing only its own slot of currentVersions; the one-second
                                // device sleep between starts staggers the commands, and
                                // components of the same Group still read one at a time because
                                // GetComponentVersion holds the group lock.
                                List<MatroxSv2FirmwareComponents.FirmwareComponent> targetedUpdateComponents = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
                                int originalComponentCount = fileContents.FirmwareComponentList.Count;
                                // CheckForComponentChildren writes child versions at index
                                // list.Count, so components plus discovered children must stay
                                // under these 100 slots.
                                string[] currentVersions = new string[100];
                                List<Thread> threadList = new List<Thread>();
                                for (int i = 0; i < fileContents.FirmwareComponentList.Count; i++)
                                {
                                    int indexCopy = i;
                                    Thread thread = new Thread(() =>
                                    {
                                        GetComponentVersion(
                                            fileContents.FirmwareComponentList[indexCopy],
                                            fileContents.DevicePath,
                                            rootMountDevice,
                                            out currentVersions[indexCopy]);
                                    });
                                    thread.Start();
                                    threadList.Add(thread);
                                    RunCommand("sleep 1");
                                }

                                // The flag is set at the start of each pass and cleared as soon as
                                // any thread is still alive, so the loop ends once every thread
                                // has finished or after 30000 passes, each of which also sleeps
                                // one second on the device.
                                bool foundThreadsAlive = false;
                                int waitSeconds = 30000;

                                while (!foundThreadsAlive && waitSeconds-- > 0)
                                {
                                    foundThreadsAlive = true;
                                    foreach (Thread thread in threadList)
                                    {
                                        if (thread.IsAlive)
                                        {
                                            foundThreadsAlive = false;
                                            break;
                                        }
                                    }

                                    RunCommand("sleep 1");
                                }

                                // Each top-level component gets an equal integer share of 100, for
                                // example 14 each for 7 components; the count is nonzero here
                                // because the empty list was handled by the branch above, and
                                // children inserted later reuse the same share.
                                int percentageForEachComponent = 100/originalComponentCount;
                                // The bound is reread each pass because CheckForComponentChildren
                                // may insert children right after index i; those children are then
                                // judged by later passes with their versions already in
                                // currentVersions.
                                for (int i = 0; i < fileContents.FirmwareComponentList.Count; i++)
                                {
                                    // Include components that need updates with all their parent components.
                                    MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent =
                                        fileContents.FirmwareComponentList[i];

                                    // Components aimed at another serial number or address are
                                    // skipped entirely: not reported, not selected and not
                                    // expanded.
                                    if (IsComponentTargetedMatch(firmwareComponent.TargetDeviceIdentifier))
                                    {
                                        string currentVersion = currentVersions[i];
                                        // The match uses the raw reading, before
                                        // ValidateVersionString may replace an implausible value
                                        // with the Unknown text used in messages and in the cache.
                                        bool currentVersionMatches = VersionMatch(firmwareComponent, currentVersion);

                                        if (ValidateVersionString(ref currentVersion, firmwareComponent))
                                        {
                                            // Only a plausible reading that matches clears
                                            // UnknownVersionDetected; otherwise the flag keeps its
                                            // value, and UpdateComponentsThread rereads flagged
                                            // components before installing them.
                                            firmwareComponent.UnknownVersionDetected &= !currentVersionMatches;
                                        }

                                        // skipLock is true because this loop runs on one thread
                                        // after the reader threads have finished.
                                        UpdateComponentVersionCacheFile(firmwareComponent, currentVersion, true);

                                        // The primary component's reading, after validation,
                                        // becomes Version.
                                        if (firmwareComponent.ComponentImportance ==
                                            MatroxSv2FirmwareComponents.Importance.Primary)
                                        {
                                            Version = currentVersion;
                                        }

                                        // A component already pulled in as another component's
                                        // requirement is not judged again.
                                        if (!targetedUpdateComponents.Contains(firmwareComponent))
                                        {
                                            bool removeExtraComponents = true;
                                            // For production updates, components named HMC or
                                            // containing PINS or FPGA are neither reported nor
                                            // selected here, so they are installed only if another
                                            // selected component requires them.
                                            if ((updateParameters & UpdateParameters.ProductionUpdate) ==
                                                UpdateParameters.ProductionUpdate)
                                            {
                                                removeExtraComponents =
                                                    (firmwareComponent.Name != "HMC") &&
                                                    !firmwareComponent.Name.ToUpper().Contains("PINS") &&
                                                    !firmwareComponent.Name.Contains("FPGA");
                                            }

                                            if (removeExtraComponents)
                                            {
                                                // Messages include the version only when it is
                                                // meaningful: the condition is not DoesNotEqual, the
                                                // first listed version is longer than two
                                                // characters, and the component is not a partition.
                                                bool componentHasVersion =
                                                    firmwareComponent.RequiresUpdateCondition !=
                                                    MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual &&
                                                    firmwareComponent.VersionList[0].Length > 2 &&
                                                    !(firmwareComponent is
                                                        MatroxSv2FirmwareComponents.PartitionInformation);

                                                // A component is selected when all-selected mode
                                                // applies to it (partitions excluded), when its
                                                // version does not match, or when it is a PINS or
                                                // HOSTNAME component and a par-file update is
                                                // forced.
                                                if ((updateAllSelectedComponents &&
                                                     !(
                                                         firmwareComponent is
                                                             MatroxSv2FirmwareComponents.PartitionInformation)) ||
                                                    (!currentVersionMatches ||
                                                     ((firmwareComponent.Name.ToUpper().Contains("PINS") ||
                                                       firmwareComponent.Name.ToUpper().Contains("HOSTNAME")) &&
                                                      ModifyParFile)))
                                                {
                                                    if (componentHasVersion)
                                                    {
                                                        ProgressReport(
                                                            percentageForEachComponent,
                                                            GetResource("ComponentRequiresUpdateVersion")
                                                                .Replace("%name%", firmwareComponent.FriendlyName)
                                                                .Replace("%version%", currentVersion));
                                                    }
                                                    else
                                                    {
                                                        ProgressReport(
                                                            percentageForEachComponent,
                                                            GetResource("ComponentRequiresUpdate")
                                                                .Replace("%name%", firmwareComponent.FriendlyName));
                                                    }

                                                    targetedUpdateComponents.Add(firmwareComponent);

                                                    // Add in the components required before and after this component.
                                                    IncludeRequiredComponents(firmwareComponent,
                                                        ref targetedUpdateComponents, fileContents.FirmwareComponentList,
                                                        fileContents.DevicePath, rootMountDevice);
                                                }
                                                else
                                                {
                                                    if (componentHasVersion)
                                                    {
                                                        ProgressReport(
                                                            percentageForEachComponent,
                                                            GetResource("ComponentDoesNotRequireUpdateVersion")
                                                                .Replace("%name%", firmwareComponent.FriendlyName)
                                                                .Replace("%version%", currentVersion));
                                                    }
                                                    else
                                                    {
                                                        ProgressReport(
                                                            percentageForEachComponent,
                                                            GetResource("ComponentDoesNotRequireUpdate")
                                                                .Replace("%name%", firmwareComponent.FriendlyName));
                                                    }

                                                    // Records where this up-to-date component would sit
                                                    // in install order; if a later selected component
                                                    // lists it in RequiredBeforeList,
                                                    // IncludeRequiredComponents inserts it at this
                                                    // index. Example: with two components already
                                                    // selected, the index is 2.
                                                    firmwareComponent.RequiredBeforeIndex =
                                                        targetedUpdateComponents.Count;
                                                }
                                            }
                                        }

                                        // Children are enumerated only when the parent is current
                                        // or can report children while outdated; otherwise each
                                        // child prototype is reported as delayed, and
                                        // UpdateComponentsThread discovers children after
                                        // installing the parent.
                                        if (currentVersionMatches || firmwareComponent.CanDetectChildrenWhenOutdated)
                                        {
                                            CheckForComponentChildren(fileContents.FirmwareComponentList,
                                                fileContents.DevicePath, i, rootMountDevice, ref currentVersions);
                                        }
                                        else
                                        {
                                            // Report all the children that won't be detected.
                                            foreach (MatroxSv2FirmwareComponents.FirmwareComponent childPrototype in
                                                firmwareComponent.ChildPrototypeList)
                                            {
                                                ProgressReport(
                                                    percentageForEachComponent,
                                                    GetResource("DelayedDetection")
                                                        .Replace("%name%", firmwareComponent.FriendlyName)
                                                        .Replace("%child%", childPrototype.FriendlyName));
                                            }
                                        }
                                    }
                                }

                                // Commits the version cache entries written during the loop above.
                                DevicePersistentInfo.CommitChangesToFile();

                                // From here on the package's list holds only the selected
                                // components, in the order selection and IncludeRequiredComponents
                                // produced.
                                fileContents.FirmwareComponentList = targetedUpdateComponents;
                            }
                        }
                        else
                        {
                            // A DevicePath that ls cannot reach stops detection.
                            ProgressReport(-200,
                                GetResource("ErrorCannotAccessFlashDevice") + GetResource("ErrorUpdateCannotProceed"));
                            canUpdateResult = UpdateReturnState.DeviceCannotBeUpdated;
                        }

                        // A successful check that selected nothing is reported as
                        // UpdateNotRequired, like the empty package handled above.
                        if (canUpdateResult == UpdateReturnState.Success &&
                            fileContents.FirmwareComponentList.Count == 0)
                        {
                            canUpdateResult = UpdateReturnState.UpdateNotRequired;
                        }
                    }
                    else
                    {
                        ProgressReport(-200,
                            GetResource("ErrorCannotAccessTmpFolder") + GetResource("ErrorUpdateCannotProceed"));
                        canUpdateResult = UpdateReturnState.DeviceCannotBeUpdated;
                    }

                    // handleReboots is set only by PerformUpdate, so this applies to later
                    // CanUpdate calls on an instance that handles reboots; a root device whose
                    // name does not end in 3 then asks for a restart before anything is installed.
                    if (canUpdateResult == UpdateReturnState.Success && handleReboots && !rootMountDevice.EndsWith("3"))
                    {
                        canUpdateResult = UpdateReturnState.RequiresRestartToContinue;
                    }
                }
                else
                {
                    // With caller-supplied versions, no device commands are used for detection;
                    // optional components may still be listed but do not by themselves make an
                    // update required.
                    bool updateRequired = updateAllSelectedComponents;
                    string unknownVersion = GetResource("Unknown");
                    List<MatroxSv2FirmwareComponents.FirmwareComponent> requiredComponents = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                    {
                        bool componentHasVersion =
                            firmwareComponent.RequiresUpdateCondition != MatroxSv2FirmwareComponents.UpdateToCondition.DoesNotEqual &&
                            firmwareComponent.VersionList[0].Length > 2 &&
                            !(firmwareComponent is MatroxSv2FirmwareComponents.PartitionInformation);
                        // Names are compared case-insensitively; entries holding the Unknown text
                        // are ignored and, among the rest, the last match wins.
                        string currentVersion = unknownVersion;
                        foreach (NameValuePair nvPair in versionList)
                        {
                            if (nvPair.Name.ToUpper() == firmwareComponent.Name.ToUpper() && nvPair.Value != unknownVersion)
                            {
                                currentVersion = nvPair.Value;
                            }
                        }

                        if (firmwareComponent.ComponentImportance == MatroxSv2FirmwareComponents.Importance.Primary)
                        {
                            Version = currentVersion;
                        }

                        if (!requiredComponents.Contains(firmwareComponent))
                        {
                            // A component is skipped when its version matches and neither
                            // all-selected mode (partitions excluded) nor a forced par-file update
                            // of a PINS or HOSTNAME component applies, mirroring the selection
                            // rule of the device-side branch.
                            if ((!updateAllSelectedComponents || firmwareComponent is MatroxSv2FirmwareComponents.PartitionInformation) &&
                                VersionMatch(firmwareComponent, currentVersion) &&
                                ((!firmwareComponent.Name.ToUpper().Contains("PINS") && !firmwareComponent.Name.ToUpper().Contains("HOSTNAME")) || !ModifyParFile))
                            {
                                if (componentHasVersion)
                                {
                                    ProgressReport(-1, GetResource("ComponentDoesNotRequireUpdateVersion").Replace("%name%", firmwareComponent.FriendlyName).Replace("%version%", currentVersion));
                                }
                                else
                                {
                                    ProgressReport(-1, GetResource("ComponentDoesNotRequireUpdate").Replace("%name%", firmwareComponent.FriendlyName));
                                }

                                continue;
                            }

                            // Only non-optional components set updateRequired, so a list of only
                            // optional components ends as UpdateNotRequired while
                            // FirmwareComponentList still holds them.
                            if (firmwareComponent.ComponentImportance != MatroxSv2FirmwareComponents.Importance.Optional)
                            {
                                updateRequired = true;
                            }

                            if (componentHasVersion)
                            {
                                ProgressReport(-1, GetResource("ComponentRequiresUpdateVersion").Replace("%name%", firmwareComponent.FriendlyName).Replace("%version%", currentVersion));
                            }
                            else
                            {
                                ProgressReport(-1, GetResource("ComponentRequiresUpdate").Replace("%name%", firmwareComponent.FriendlyName));
                            }

                            requiredComponents.Add(firmwareComponent);
                            // rootMountDevice is passed as null, so IncludeRequiredComponents
                            // reports required-after components without reading their versions.
                            IncludeRequiredComponents(firmwareComponent, ref requiredComponents, fileContents.FirmwareComponentList, fileContents.DevicePath, null);
                        }
                    }

                    fileContents.FirmwareComponentList = requiredComponents;
                    if (!updateRequired)
                    {
                        canUpdateResult = UpdateReturnState.UpdateNotRequired;
                    }
                }

                // Every detection path ends here, so failures such as DeviceCannotBeUpdated are
                // cached too and returned by later calls until a caller clears
                // CanUpdateResultCached.
                CanUpdateResultCached = true;
                cachedCanUpdateResult = canUpdateResult;
                if (canUpdateResult == UpdateReturnState.Success)
                {
                    ProgressReport(100, GetResource("UpdateRequired"));
                }
            }

            // Partitions mounted while reading versions are released on every call, cached or not;
            // DismountPartition leaves the root mount alone.
            if (UpdaterMounts.Count > 0)
            {
                foreach (string updaterMount in UpdaterMounts)
                {
                    DismountPartition(updaterMount);
                }
            }

            UpdaterMounts.Clear();

            return canUpdateResult;
        }

        /// <summary>
        /// Checks for any component children and adds them into the firmware component list if they are found.
        /// </summary>
        /// <param name="firmwareComponentList"></param>
        /// <param name="componentIndex"></param>
        public void CheckForComponentChildren(List<MatroxSv2FirmwareComponents.FirmwareComponent> firmwareComponentList, string devicePath, int componentIndex, string rootMountDevice, bool onlyAddIfUpdateRequired, string requiredComponent = null)
        {
            // Uses a throwaway 100-slot array, so versions read during discovery are not kept by
            // the caller.
            string[] currentVersions = new string[100];
            CheckForComponentChildren(firmwareComponentList, devicePath, componentIndex, rootMountDevice, ref currentVersions, onlyAddIfUpdateRequired, requiredComponent);
        }

        public void CheckForComponentChildren(List<MatroxSv2FirmwareComponents.FirmwareComponent> firmwareComponentList, string devicePath, int componentIndex, string rootMountDevice, ref string[] currentVersions, bool onlyAddIfUpdateRequired = false, string requiredComponent = null)
        {
            // Children are enumerated once per parent: ChildrenFound is set after a successful
            // index query or when the parent is not targeted at this device, and a failed query
            // leaves it false so a later call tries again.
            MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent = firmwareComponentList[componentIndex];
            if (firmwareComponent.ChildPrototypeList.Count > 0 && !firmwareComponent.ChildrenFound)
            {
                // Now find the list of children.
                List<string> response;
                List<MatroxSv2FirmwareComponents.FirmwareComponent> foundList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
                foreach (MatroxSv2FirmwareComponents.FirmwareComponent childPrototype in firmwareComponent.ChildPrototypeList)
                {
                    // The parent's target is checked for each prototype; a parent not aimed at
                    // this device is marked as expanded without running any command.
                    if (IsComponentTargetedMatch(firmwareComponent.TargetDeviceIdentifier))
                    {
                        // The prototype's index-list command, with tools folder and parent index
                        // substituted, must print at least one line before an echoed status of 0;
                        // each non-blank line before the status is one child index.
                        RunCommand(childPrototype.PrototypeIndexListCommand.Replace("%tools%", ToolsFolder).Replace("%parentindex%", firmwareComponent.ChildIndex), out response);
                        if (response.Count > 1 && response[response.Count - 1] == "0")
                        {
                            // Got the valid component list
                            firmwareComponent.ChildrenFound = true;

                            for (int i = 0; i < response.Count - 1; i++)
                            {
                                string indexValue = response[i].Trim();
                                if (!string.IsNullOrWhiteSpace(indexValue))
                                {
                                    // Each index yields a copy of the prototype. With AppendIndex,
                                    // name PORT and index 2 become PORT-2 and friendly name PORT
                                    // 2; with AppendParentName, the parent's ChildIndex is added
                                    // the same way, in parentheses for the friendly name.
                                    MatroxSv2FirmwareComponents.FirmwareComponent newComponent = MatroxSv2FirmwareComponents.FirmwareComponent.Copy(childPrototype);
                                    if (newComponent.AppendIndex)
                                    {
                                        newComponent.FriendlyName = newComponent.FriendlyName + " " + indexValue;
                                        newComponent.Name = newComponent.Name + "-" + indexValue;
                                    }

                                    if (newComponent.AppendParentName)
                                    {
                                        newComponent.FriendlyName = newComponent.FriendlyName + " (" + firmwareComponent.ChildIndex + ")";
                                        newComponent.Name = newComponent.Name + "-" + firmwareComponent.ChildIndex;
                                    }

                                    // Instances of %index% need to be replaced in the 
                                    // Update file name, Version commands, etc.
                                    newComponent.ChildIndex = indexValue;
                                    newComponent.UpdateFileName = newComponent.UpdateFileName.Replace("%index%", indexValue);
                                    // The copy's index command is cleared so it is never expanded
                                    // as a prototype, and %index% and %parentindex% are resolved
                                    // in its update file name, version command and, for scripts,
                                    // run command.
                                    newComponent.PrototypeIndexListCommand = string.Empty;

                                    if (newComponent is MatroxSv2FirmwareComponents.FileSystemComponent)
                                    {
                                        MatroxSv2FirmwareComponents.FileSystemComponent component = ((MatroxSv2FirmwareComponents.FileSystemComponent)newComponent);
                                        component.VersionCommand = component.VersionCommand.Replace("%index%", indexValue).Replace("%parentindex%", firmwareComponent.ChildIndex).Replace("%source%", SourceFolder);

                                        if (newComponent is MatroxSv2FirmwareComponents.ScriptComponent)
                                        {
                                            MatroxSv2FirmwareComponents.ScriptComponent scriptComponent = ((MatroxSv2FirmwareComponents.ScriptComponent)newComponent);
                                            scriptComponent.Command = scriptComponent.Command.Replace("%index%", indexValue).Replace("%parentindex%", firmwareComponent.ChildIndex);
                                        }
                                    }

                                    // The child's version is read into the slot just past the
                                    // current end of the list, which is where the list's next
                                    // entry would go.
                                    GetComponentVersion(newComponent, devicePath, rootMountDevice,
                                        out currentVersions[firmwareComponentList.Count]);

                                    bool addComponentToList = true;
                                    // In update-only mode a child is kept if its version does not
                                    // match or all-selected mode is on; when requiredComponent is
                                    // given, only the child with exactly that name is kept.
                                    if (onlyAddIfUpdateRequired)
                                    {
                                        if (string.IsNullOrEmpty(requiredComponent))
                                        {
                                            addComponentToList = !VersionMatch(newComponent, currentVersions[firmwareComponentList.Count]) || updateAllSelectedComponents;
                                        }
                                        else
                                        {
                                            addComponentToList = newComponent.Name == requiredComponent;
                                        }
                                    }

                                    if (addComponentToList)
                                    {
                                        // Kept children go directly after the parent in discovery
                                        // order, and currentVersions is shifted to stay aligned.
                                        // Example: with 3 entries and the parent at 0, the first
                                        // child's version is read into slot 3; slots 2 and 1 move
                                        // up one, the saved value goes into slot 1, and the child
                                        // is inserted at index 1.
                                        foundList.Add(newComponent);

                                        // Temporarily increase the firmwareComponentList size for version checking.
                                        string previousVersionSwap = currentVersions[firmwareComponentList.Count];
                                        for (int j = firmwareComponentList.Count; j > componentIndex + foundList.Count; j--)
                                        {
                                            currentVersions[j] = currentVersions[j - 1];
                                        }

                                        currentVersions[componentIndex + foundList.Count] = previousVersionSwap;
                                        firmwareComponentList.Insert(componentIndex + foundList.Count, newComponent);
                                    }
                                    else if (!string.IsNullOrWhiteSpace(requiredComponent) &&
                                             MatroxSv2FirmwareComponents.ComponentContainsChildRecursive(newComponent,
                                                 requiredComponent))
                                    {
                                        // If the component is already added to the firmware component list, skip it
                                        addComponentToList = true;
                                        // A child that is not itself required but has the required
                                        // name somewhere below it is expanded recursively, unless
                                        // some listed component's name is a substring of
                                        // requiredComponent.
                                        foreach (MatroxSv2FirmwareComponents.FirmwareComponent addedComponent in
                                            firmwareComponentList)
                                        {
                                            if (requiredComponent.Contains(addedComponent.Name))
                                            {
                                                addComponentToList = false;
                                                break;
                                            }
                                        }

                                        if (addComponentToList && !newComponent.ChildrenFound &&
                                            newComponent.ChildPrototypeList.Count > 0)
                                        {
                                            // The child is appended only for the recursive call so
                                            // it has an index; matching grandchildren inserted
                                            // after it remain in the list once it is removed.
                                            firmwareComponentList.Add(newComponent);

                                            CheckForComponentChildren(firmwareComponentList, devicePath,
                                                firmwareComponentList.Count - 1, rootMountDevice, onlyAddIfUpdateRequired,
                                                requiredComponent);
                                            firmwareComponentList.Remove(newComponent);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        firmwareComponent.ChildrenFound = true;
                    }
                }

                if (foundList.Count > 0)
                {
                    // The parent's progress share is split evenly with its kept children by
                    // integer division; a parent at 30 with two children leaves 10 for each of the
                    // three.
                    int newWeight = firmwareComponent.Percentage/(foundList.Count + 1);
                    firmwareComponent.Percentage = newWeight;
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent child in foundList)
                    {
                        child.Percentage = newWeight;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current version for the component
        /// </summary>
        /// <param name="firmwareComponent"></param>
        /// <param name="devicePath"></param>
        /// <param name="rootMountDevice"></param>
        /// <param name="currentVersion"></param>
        public void GetComponentVersion(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, string devicePath, string rootMountDevice, out string currentVersion)
        {
            // currentVersion stays null whenever no reading succeeds, and VersionMatch treats null
            // as a mismatch. The group lock is held for the whole reading, so components of the
            // same group never query the device at once.
            currentVersion = null;

            LockItem(firmwareComponent.Group, true);
            // For the EDID component of the legacy derived firmware class, the version is 1 when
            // the device's EDID equals the package EDID with this unit's serial number inserted,
            // and 0 when it differs or cannot be read.
            if (firmwareComponent.Name == "EDID" && this is MatroxMaevexLegacyFirmware)
            {
                MatroxMaevexLegacyFirmware maevexFirmware = (MatroxMaevexLegacyFirmware)this;
                Edid newEdid = new Edid(maevexFirmware.LocalSourceFolder + firmwareComponent.UpdateFileName, 2, true, true);
                newEdid.UpdateEdidSerialNumber(ProductInformation.SerialNumber);

                try
                {
                    Edid edid = new Edid(maevexFirmware.GetEdid(), 2, true, true);
                    if (newEdid.Equals(edid))
                    {
                        currentVersion = "1";
                    }
                    else
                    {
                        currentVersion = "0";
                    }
                }
                catch
                {
                    currentVersion = "0";
                }
            }
            else if (firmwareComponent is MatroxSv2FirmwareComponents.FileSystemComponent ||
                     firmwareComponent is MatroxSv2FirmwareComponents.FileSystemImageComponent ||
                     firmwareComponent is MatroxSv2FirmwareComponents.ScriptComponent)
            {
                // The cast to FileSystemComponent is applied to image and script components as
                // well, so both types must derive from it.
                MatroxSv2FirmwareComponents.FileSystemComponent fileSystemComponent = ((MatroxSv2FirmwareComponents.FileSystemComponent)firmwareComponent);
                string command = fileSystemComponent.VersionCommand.Replace("%tools%", ToolsFolder);
                List<string> response;

                string mountPathCheck = null;
                // A component with a partition path reads from its mount: / when that partition is
                // the booted root, otherwise a read-only mount made with one attempt in the
                // component's mount folder; %mount% stays unreplaced if no mount path results.
                if (!string.IsNullOrWhiteSpace(firmwareComponent.Path))
                {
                    if (rootMountDevice == devicePath + firmwareComponent.Path)
                    {
                        mountPathCheck = "/";
                    }
                    else
                    {
                        mountPathCheck = MountPartition(devicePath + fileSystemComponent.Path, false, 1, fileSystemComponent.MountFolder);
                    }

                    if (!string.IsNullOrWhiteSpace(mountPathCheck))
                    {
                        command = command.Replace("%mount%", mountPathCheck);
                    }
                }

                // rpm queries the package database of the running system, so for a partition other
                // than the booted root the version comes from persistent info instead, and stays
                // null if none is stored.
                if (command.StartsWith("rpm") && mountPathCheck != "/")
                {
                    string version = DevicePersistentInfo.GetValueFromCombinedPersistentInfo(fileSystemComponent.Name, null);
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        currentVersion = version;
                    }
                }
                else
                {
                    bool pathInfoValidation = true;

                    // In backup mode, image components and the read-write file system are archived
                    // once per serial number and component into /tmp/firmwareupdate; an existing
                    // archive is kept. The ls output is discarded, so the first response line is
                    // its status.
                    if (BackupDuringDetection && !string.IsNullOrWhiteSpace(mountPathCheck))
                    {
                        if (firmwareComponent is MatroxSv2FirmwareComponents.FileSystemImageComponent ||
                            firmwareComponent.Name.ToUpper() == "READ_WRITE_FILE_SYSTEM")
                        {
                            string destinationTarBackupFile = "/tmp/firmwareupdate/" + ProductInformation.SerialNumber + "-" + firmwareComponent.Name + ".tar.gz";

                            // Check if the tar.gz file already exists in /tmp/firmwareupdate/.  If not, then create the file.
                            RunCommand("ls " + destinationTarBackupFile + " >& /dev/null; echo $?", out response);
                            if (response[0] != "0")
                            {
                                string excludeOption = string.Empty;

                                // The root file system excludes its special directories.
                                if (mountPathCheck == "/")
                                {
                                    RunCommand("rm -f /tmp/exclude.txt");

                                    List<string> firmwareDirectoryNames = new List<string>()
                                    {
                                        "dev",
                                        "media",
                                        "mnt",
                                        "proc",
                                        "run",
                                        "rw",
                                        "sys",
                                        "tmp",
                                    };

                                    foreach (string firmwareDirectoryName in firmwareDirectoryNames)
                                    {
                                        RunCommand("ls " + mountPathCheck + "/" + firmwareDirectoryName + " >& /dev/null; echo $?", out response);
                                        if (response[0] == "0")
                                        {
                                            RunCommand("echo \"" + firmwareDirectoryName + "/*\" >> /tmp/exclude.txt");
                                            excludeOption = "-X /tmp/exclude.txt ";
                                        }
                                    }
                                }

                                // When the mount is /, tar's -X option reads the exclude patterns
                                // written above, keeping those system directories out of the
                                // archive.
                                RunCommand("cd " + mountPathCheck + " ; tar " + excludeOption + "-zcvf " + destinationTarBackupFile + " ./ ; echo $?", out response);
                            }
                        }
                    }

                    if (firmwareComponent is MatroxSv2FirmwareComponents.FileSystemImageComponent)
                    {
                        MatroxSv2FirmwareComponents.FileSystemImageComponent component = (MatroxSv2FirmwareComponents.FileSystemImageComponent)firmwareComponent;

                        // An image whose mounted tree is below 90% of its expected extracted size
                        // in MB counts as incomplete and gets no version, which selects it for
                        // update; ExtractedSize 500 requires at least 450 MB.
                        if (component.ExtractedSize > 0)
                        {
                            // The size of the file system must be at least 90% of the extracted image size.
                            RunCommand("du -sm " + mountPathCheck + "/ 2> /dev/null | cut -f1 -d'/'", out response);
                            long sizeInMb = System.Convert.ToInt64(response[0].Trim());

                            if (sizeInMb < component.ExtractedSize*0.9)
                            {
                                pathInfoValidation = false;
                            }
                        }

                        // A forced par-file update also leaves the standard file system without a
                        // version, so VersionMatch fails and it is selected.
                        if (ModifyParFile && component.Name == "STANDARD_FILE_SYSTEM")
                        {
                            pathInfoValidation = false;
                        }
                    }

                    if (pathInfoValidation)
                    {
                        // The first output line is the version when the echoed status is 0;
                        // otherwise the legacy command is tried with the same substitutions.
                        RunCommand(command, out response);
                        if (response[response.Count - 1] == "0")
                        {
                            currentVersion = response[0];
                        }
                        else if (!string.IsNullOrWhiteSpace(fileSystemComponent.LegacyVersionCommand))
                        {
                            string newCommand = fileSystemComponent.LegacyVersionCommand.Replace("%tools%", ToolsFolder);

                            if (!string.IsNullOrWhiteSpace(mountPathCheck))
                            {
                                newCommand = newCommand.Replace("%mount%", mountPathCheck);
                            }

                            RunCommand(newCommand, out response);
                            if (response[response.Count - 1] == "0")
                            {
                                currentVersion = response[0];
                            }
                        }
                    }
                }
            }
            else if (firmwareComponent is MatroxSv2FirmwareComponents.PartitionInformation)
            {
                // A partition's version is the size from GetPartitionSize. A first version of +N
                // means at least N: a larger partition reports +N itself so the exact-match check
                // passes, anything else reports the size. Example: with +100000, 204799 reports
                // +100000 and 50000 reports 50000.
                int partitionSize = GetPartitionSize(devicePath, firmwareComponent.Path);

                if (firmwareComponent.VersionList[0].StartsWith("+"))
                {
                    int minimumRequiredSize = System.Convert.ToInt32(firmwareComponent.VersionList[0].Substring(1));

                    if (partitionSize > minimumRequiredSize)
                    {
                        currentVersion = firmwareComponent.VersionList[0];
                    }
                    else
                    {
                        currentVersion = partitionSize.ToString();
                    }
                }
                else
                {
                    currentVersion = partitionSize.ToString();
                }
            }
            else if (firmwareComponent is MatroxSv2FirmwareComponents.NetworkAddress)
            {
                MatroxSv2FirmwareComponents.NetworkAddress component = (MatroxSv2FirmwareComponents.NetworkAddress)firmwareComponent;
                // A network component's version is its current IPv4 address, parsed from ifconfig
                // by GetNetworkAddress.
                GetNetworkAddress(component);

                currentVersion = component.CurrentAddress;
            }
            else if (firmwareComponent is MatroxSv2FirmwareComponents.ServiceComponent)
            {
                MatroxSv2FirmwareComponents.ServiceComponent component = (MatroxSv2FirmwareComponents.ServiceComponent)firmwareComponent;
                List<string> response;
                // The systemctl Loaded line maps to mask, disable or enable, the same words
                // UpdateComponentsThread passes back to systemctl as the action; no Loaded line
                // leaves the version null.
                RunCommand("systemctl status " + component.ServiceName, out response);
                foreach (string line in response)
                {
                    if (line.Contains("Loaded:"))
                    {
                        if (line.Contains("masked (/dev/null)"))
                        {
                            currentVersion = "mask";
                            break;
                        }
                        else if (line.Contains("disabled; "))
                        {
                            currentVersion = "disable";
                            break;
                        }
                        else
                        {
                            currentVersion = "enable";
                            break;
                        }
                    }
                }
            }

            LockItem(firmwareComponent.Group, false);
        }

        /// <summary>
        /// Returns the number of components that can be updated before a restart is required, and reorders components that can be performed later.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <param name="handleReboots"></param>
        /// <returns></returns>
        public int ComponentRequiresRestart(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, bool handleReboots)
        {
            // Returns how many components at the head of the list can be installed from the
            // current boot; an empty list returns 1, and a return of 0 makes PerformUpdate
            // restart.
            if (fileContents.FirmwareComponentList.Count == 0)
            {
                return 1;
            }

            bool restartRequired = false;
            string rootMountDevice = GetRootMountDevice();
            int componentIndex = 0;
            for (; !restartRequired && componentIndex < fileContents.FirmwareComponentList.Count; componentIndex++)
            {
                MatroxSv2FirmwareComponents.FirmwareComponent component = fileContents.FirmwareComponentList[componentIndex];
                // A component flagged to reboot after its update marks the next one
                // RebootRequired, which stops a batch before it.
                if (component.RebootAfterUpdate && componentIndex < fileContents.FirmwareComponentList.Count - 1)
                {
                    fileContents.FirmwareComponentList[componentIndex + 1].RebootRequired = true;
                }

                bool mustBootElsewhere = false;
                bool maintenance = false;
                // A component that must not update while booted from its own partition, or any
                // image, needs another boot when its partition is the root; one that must update
                // while booted from its own partition needs another boot when it is not. The
                // maintenance argument for SetNextBoot depends on whether the path ends in 1.
                if ((component.MustUpdateWhileNotCurrentBoot || component is MatroxSv2FirmwareComponents.FileSystemImageComponent) &&
                    rootMountDevice == fileContents.DevicePath + component.Path)
                {
                    mustBootElsewhere = true;
                    maintenance = !component.Path.EndsWith("1");
                }
                else if (component.MustUpdateWhileCurrentBoot && rootMountDevice != fileContents.DevicePath + component.Path)
                {
                    mustBootElsewhere = true;
                    maintenance = component.Path.EndsWith("1");
                }

                if (mustBootElsewhere)
                {
                    bool moveToEnd = false;
                    // A deferrable component moves to the end only when some later component is
                    // not deferrable; its required-after components move behind it, and
                    // componentIndex steps back so the component that slid into this position is
                    // examined next.
                    if (component.CanBePerformedLater)
                    {
                        for (int j = componentIndex + 1; j < fileContents.FirmwareComponentList.Count; j++)
                        {
                            if (!fileContents.FirmwareComponentList[j].CanBePerformedLater)
                            {
                                moveToEnd = true;
                                break;
                            }
                        }
                    }

                    if (moveToEnd)
                    {
                        ProgressReport(-1, GetResource("UpdateComponentLast").Replace("%name%", component.FriendlyName));
                        fileContents.FirmwareComponentList.RemoveAt(componentIndex);
                        fileContents.FirmwareComponentList.Add(component);
                        componentIndex--;
                        foreach (string requiredAfterComponent in component.RequiredAfterList)
                        {
                            for (int j = 0; j < fileContents.FirmwareComponentList.Count; j++)
                            {
                                if (fileContents.FirmwareComponentList[j].Name == requiredAfterComponent)
                                {
                                    MatroxSv2FirmwareComponents.FirmwareComponent requiredComponent = fileContents.FirmwareComponentList[j];
                                    fileContents.FirmwareComponentList.RemoveAt(j);
                                    fileContents.FirmwareComponentList.Add(requiredComponent);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A blocked head component sets up the next boot and reports the reboot;
                        // either way the loop ends with componentIndex at the blocked component,
                        // so only those before it are installed.
                        if (componentIndex == 0)
                        {
                            ProgressReport(-1, GetResource("MustRebootToUpdateComponent").Replace("%name%", component.FriendlyName));
                            SetNextBoot(maintenance, handleReboots, fileContents);
                        }

                        restartRequired = true;
                        break;
                    }
                }

                // A component needing a reboot first ends the batch before it; at the head it is
                // reported and 0 is returned.
                if (component.RebootRequired)
                {
                    if (componentIndex != 0)
                    {
                        break;
                    }

                    ProgressReport(-1, GetResource("MustRebootToUpdateComponent").Replace("%name%", component.FriendlyName));
                    break;
                }
            }

            return componentIndex;
        }

        /// <summary>
        /// Performs the sequential update for the provided component list, and updates the incoming provided component list to be ready for any subsequent update.
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        public UpdateReturnState PerformUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, UpdateParameters updateParameters, bool handleReboots = true)
        {
            // PerformUpdate is called repeatedly, after reboots or by a caller that handles
            // restarts, until the list is empty; the device register is set to Updating here and
            // to UpdateFailed or UpdateComplete on the exits below.
            SetUpdateRegister(UpdateRegisterState.Updating);

            this.handleReboots = handleReboots;
            string rootMountDevice = GetRootMountDevice();

            bool rebootToContinue = false;
            bool rebootAtEnd = false;
            ModifyParFile = (updateParameters & UpdateParameters.ForceParFileUpdate) == UpdateParameters.ForceParFileUpdate;
            ResetConfiguration = (updateParameters & UpdateParameters.ResetConfigurationSettings) == UpdateParameters.ResetConfigurationSettings;
            bool testTools = (updateParameters & UpdateParameters.TestTools) == UpdateParameters.TestTools;

            // A configuration reset sets rebootAtEnd, which routes the final pass through the
            // reboot section after the loop.
            if (ResetConfiguration)
            {
                rebootAtEnd = true;
            }

            // totalComponentCount is zero only on the first call for this instance, and progress
            // then starts at 20. When reboots are handled, the count SetNextBoot saved in ct is
            // preferred, falling back to the current list length if ct is missing or not numeric.
            if (totalComponentCount == 0)
            {
                percentage = 0;
                ProgressReport(20, GetResource("StartingUpdateProcess"));

                if (handleReboots)
                {
                    List<string> lastComponentCount;
                    RunCommand("cat /rw/firmware/ct", out lastComponentCount);
                    int fullComponentCount = 0;
                    if (int.TryParse(lastComponentCount[0], out fullComponentCount))
                    {
                        this.totalComponentCount = fullComponentCount;
                    }
                    else
                    {
                        this.totalComponentCount = fileContents.FirmwareComponentList.Count;
                    }
                }
                else
                {
                    totalComponentCount = fileContents.FirmwareComponentList.Count;
                }
            }

            // Later passes never show less than 20, the share reserved before any component
            // installs.
            if (this.percentage < 20)
            {
                this.percentage = 20;
            }

            // On the first pass, convert the weights into progress percentages.
            if (fileContents.FirmwareComponentList.Count > 0 && fileContents.FirmwareComponentList[0].Percentage == 0)
            {
                // A first component at 0 percent marks the first pass. Example: weights 1, 3 and 6
                // give 7, 21 and 42 points; any share that rounds down to 0 is raised to 1.
                int totalWeight = 0;
                for (int i = 0; i < fileContents.FirmwareComponentList.Count; i++)
                {
                    totalWeight += fileContents.FirmwareComponentList[i].Weight;
                }

                for (int i = 0; i < fileContents.FirmwareComponentList.Count; i++)
                {
                    // Allowing 70% of the progress to update the firmware.
                    fileContents.FirmwareComponentList[i].Percentage = fileContents.FirmwareComponentList[i].Weight * 70 / totalWeight;
                    if (fileContents.FirmwareComponentList[i].Percentage == 0)
                    {
                        fileContents.FirmwareComponentList[i].Percentage = 1;
                    }
                }
            }

            // With a forced par-file update, no PINS component selected and a root device ending
            // in 1, the par tool is run once here with the subsystem ID and the flag is cleared so
            // later steps skip par handling.
            if (ModifyParFile)
            {
                bool pinsUpdate = false;
                foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                {
                    if (firmwareComponent.Name.ToUpper().Contains("PINS"))
                    {
                        pinsUpdate = true;
                        break;
                    }
                }

                if (!pinsUpdate && rootMountDevice.EndsWith("1"))
                {
                    RunCommand("/tmp/tools/MtxParFileInternal -rebrand " + ProductInformation.SubsysID);
                    ModifyParFile = false;
                }
            }

            MatroxSv2FirmwareComponents.FirmwareComponent component;

            while (fileContents.FirmwareComponentList.Count > 0)
            {
                component = fileContents.FirmwareComponentList[0];

                // A rebootToContinue left by the previous pass, set when a partition table could
                // not be written, forces a restart before anything but another partition
                // component.
                if (rebootToContinue && !(component is MatroxSv2FirmwareComponents.PartitionInformation))
                {
                    ProgressReport(-1, GetResource("UpdateRequiresReboot"));
                    SetNextBoot(true, handleReboots, fileContents);
                    if (handleReboots)
                    {
                        SendRestartCommand();
                    }
                    return UpdateReturnState.RequiresRestartToContinue;
                }

                // This pass is limited to the components installable from the current boot; 0
                // means the head needs another boot, which ComponentRequiresRestart has already
                // prepared.
                int componentsToUpdate = ComponentRequiresRestart(fileContents, handleReboots);
                if (componentsToUpdate == 0)
                {
                    if (handleReboots)
                    {
                        SendRestartCommand();
                    }
                    return UpdateReturnState.RequiresRestartToContinue;
                }

                for (int i = 0; i < componentsToUpdate; i++)
                {
                    component = fileContents.FirmwareComponentList[i];

                    // Verify all files to push to the system exist before the update.
                    if (!string.IsNullOrWhiteSpace(component.UpdateFileName))
                    {
                        List<string> response;
                        // With ls output discarded, the first response line is the echoed status;
                        // a missing update file aborts the whole update before anything is
                        // installed.
                        RunCommand("ls " + SourceFolder + component.UpdateFileName + " >& /dev/null", out response);
                        if (response[0] != "0")
                        {
                            SetLedFlashState(LedColor.Red, LedBlink.Solid);
                            SetUpdateRegister(UpdateRegisterState.UpdateFailed);
                            return UpdateReturnState.MissingSourceFiles;
                        }
                    }
                }

                SetLedFlashState(LedColor.Amber, LedBlink.Fast);

                if (handleReboots)
                {
                    // The next boot is set to resume the update before installing, so the
                    // remaining list, count and copied files are in place if the device restarts
                    // mid-pass.
                    SetNextBoot(true, true, fileContents);
                }

                // Each group's list is emptied and refilled with this pass's components; each
                // group becomes one update thread, so groups install in parallel and components of
                // one group install in list order.
                foreach (ItemLock itemLock in itemLockList)
                {
                    itemLock.FirmwareComponentList.Clear();
                }

                // This list tracks the lock items that have firmware components in them.
                List<ItemLock> threadUpdateList = new List<ItemLock>();
                for (int i = 0; i < componentsToUpdate; i++)
                {
                    component = fileContents.FirmwareComponentList[i];

                    if (component is MatroxSv2FirmwareComponents.NetworkAddress)
                    {
                        rebootAtEnd = true;
                    }

                    // For a forced par-file update, the PINS script's par file is copied to a file
                    // named after the serial number, the copy's serial-number and
                    // SubSystemVendorID lines are rewritten, and the script is pointed at the
                    // copy. MD5 and size are cleared so UpdateComponentsThread does not compare
                    // the copy with the package values.
                    if (ModifyParFile && component.Name.ToUpper().Contains("PINS"))
                    {
                        MatroxSv2FirmwareComponents.ScriptComponent scriptComponent = (MatroxSv2FirmwareComponents.ScriptComponent)component;

                        // Copy the file to a new filename with the serial number in it.
                        string serialNumberFile = ProductInformation.SerialNumber + ".par";
                        RunCommand("cp " + SourceFolder + component.UpdateFileName + " " + SourceFolder + serialNumberFile);

                        // Modify the serial number and subsystem lines.
                        RunCommand("SNLINE=$(cat " + SourceFolder + component.UpdateFileName + " | grep ';szSerialNumber') ; sed -i -e \"s/$SNLINE/12   16  '" + ProductInformation.SerialNumber + "'         ;szSerialNumber/\" " + SourceFolder + serialNumberFile);
                        RunCommand("SIDLINE=$(cat " + SourceFolder + component.UpdateFileName + " | grep ':SubSystemVendorID') ; sed -i -e \"s/$SIDLINE/:SubSystemVendorID  " + ProductInformation.SubsysID + "/\" " + SourceFolder + serialNumberFile);

                        scriptComponent.Command = scriptComponent.Command.Replace(component.UpdateFileName, serialNumberFile);
                        component.UpdateFileName = serialNumberFile;
                        component.UpdateFileMD5 = string.Empty;
                        component.Size = 0;
                        // The internal par tool and the -sn, -force and -sid options are each
                        // added only if the command lacks them, so repeated passes do not
                        // duplicate them.
                        if (!scriptComponent.Command.Contains("MtxParFileInternal"))
                        {
                            scriptComponent.Command = scriptComponent.Command.Replace("MtxParFile", "MtxParFileInternal");
                        }

                        if (!scriptComponent.Command.Contains(" -sn"))
                        {
                            scriptComponent.Command += " -sn";
                        }

                        if (!scriptComponent.Command.Contains(" -force"))
                        {
                            scriptComponent.Command += " -force";
                        }

                        if (!scriptComponent.Command.Contains(" -sid"))
                        {
                            scriptComponent.Command = scriptComponent.Command + " -sid " + ProductInformation.SubsysID.ToLower();
                        }
                    }

                    // In test-tools mode the listed force options are removed from FPGA script
                    // commands.
                    if (testTools && component.Name.ToUpper().Contains("FPGA"))
                    {
                        MatroxSv2FirmwareComponents.ScriptComponent scriptComponent = (MatroxSv2FirmwareComponents.ScriptComponent)component;

                        scriptComponent.Command = scriptComponent.Command.Replace("-forcemagni", string.Empty);
                        scriptComponent.Command = scriptComponent.Command.Replace("-forcexto3", string.Empty);
                        scriptComponent.Command = scriptComponent.Command.Replace("-forcedevkit", string.Empty);
                        scriptComponent.Command = scriptComponent.Command.Replace("-forcemaevex2", string.Empty);
                    }

                    // Assign the component to the lock item of its group.
                    foreach (ItemLock firmwareComponentLock in itemLockList)
                    {
                        if (firmwareComponentLock.Name == component.Group)
                        {
                            if (!threadUpdateList.Contains(firmwareComponentLock))
                            {
                                threadUpdateList.Add(firmwareComponentLock);
                            }

                            firmwareComponentLock.FirmwareComponentList.Add(component);
                            break;
                        }
                    }
                }

                // Each thread reports its two reboot flags through its own slot; the slots are
                // combined after every thread has ended.
                bool[] rebootToContinueArray = new bool[threadUpdateList.Count];
                bool[] rebootAtEndArray = new bool[threadUpdateList.Count];

                // A single group runs on the calling thread.
                if (threadUpdateList.Count == 1)
                {
                    UpdateComponentsThread(threadUpdateList[0].FirmwareComponentList, fileContents.DevicePath, rootMountDevice, out rebootToContinueArray[0], out rebootAtEndArray[0]);
                }
                else
                {
                    // Start an update thread for each lock item.
                    List<Thread> threadList = new List<Thread>();
                    // The failure flag is reset before the threads start and read only after all
                    // of them have ended; the wait has no timeout.
                    componentInstallFailed = false;

                    for (int i = 0; i < threadUpdateList.Count; i++)
                    {
                        int indexCopy = i;
                        Thread thread = new Thread(() =>
                        {
                            UpdateComponentsThread(
                                threadUpdateList[indexCopy].FirmwareComponentList,
                                fileContents.DevicePath, rootMountDevice, out rebootToContinueArray[indexCopy],
                                out rebootAtEndArray[indexCopy]);
                        });
                        thread.Start();
                        threadList.Add(thread);
                        RunCommand("sleep 1");
                    }

                    bool foundPendingUpdates = false;

                    // Wait for the threads to finish before continuing.
                    while (!foundPendingUpdates)
                    {
                        foundPendingUpdates = true;
                        foreach (Thread thread in threadList)
                        {
                            if (thread.IsAlive)
                            {
                                foundPendingUpdates = false;
                                break;
                            }
                        }

                        RunCommand("sleep 1");
                    }
                }

                // Version cache writes and deleted entries from this pass are committed with the
                // component-list flag raised.
                DevicePersistentInfo.ComponentListChanged = true;
                DevicePersistentInfo.CommitChangesToFile();

                // A failed required component clears the resume state through a normal next boot
                // without the updater, then reports failure through the LED and register.
                if (componentInstallFailed)
                {
                    SetNextBoot(false, false, fileContents);
                    SetLedFlashState(LedColor.Red, LedBlink.Solid);
                    SetUpdateRegister(UpdateRegisterState.UpdateFailed);
                    return UpdateReturnState.AbortedComponentUpdateFailed;
                }

                if (ModifyParFile)
                {
                    // Remove serial number par file
                    RunCommand("rm " + SourceFolder + ProductInformation.SerialNumber + ".par");
                }

                rebootToContinue = false;
                for (int i = 0; i < threadUpdateList.Count; i++)
                {
                    rebootToContinue |= rebootToContinueArray[i];
                    rebootAtEnd |= rebootAtEndArray[i];
                }

                // Remove all the updated components
                foreach (ItemLock itemLock in itemLockList)
                {
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in itemLock.FirmwareComponentList)
                    {
                        // Only components marked Completed leave the list; an rpm that could not
                        // be removed keeps its place with RebootRequired set.
                        if (firmwareComponent.Completed)
                        {
                            fileContents.FirmwareComponentList.Remove(firmwareComponent);
                        }
                    }
                }

                // A head component needing a reboot leaves the loop for the reboot section below.
                if (fileContents.FirmwareComponentList.Count > 0 && fileContents.FirmwareComponentList[0].RebootRequired)
                {
                    break;
                }

                // When the caller handles reboots, each pass returns after an address change or
                // while components remain, so the caller decides when to continue;
                // RequiresRestartToContinue is returned if a partition step asked for a reboot.
                if (!handleReboots && (immediateAddressChange || fileContents.FirmwareComponentList.Count > 0))
                {
                    immediateAddressChange = false;

                    if (rebootToContinue)
                    {
                        ProgressReport(-1, GetResource("MustRebootToUpdateComponent").Replace("%name%", fileContents.FirmwareComponentList[0].FriendlyName));
                        return UpdateReturnState.RequiresRestartToContinue;
                    }

                    return UpdateReturnState.CanContinueUpdate;
                }
            }

            // Components left here mean the head needs a reboot; otherwise a reboot still happens
            // when the root device name does not end in 3 or a pass asked for rebootAtEnd.
            if ((fileContents.FirmwareComponentList.Count > 0 && fileContents.FirmwareComponentList[0].RebootRequired) ||
                !rootMountDevice.EndsWith("3") || rebootAtEnd)
            {
                // With nothing left, a resetlater marker becomes resetrw, and the next boot is
                // normal, with updater restart state written only when this instance handles
                // reboots.
                if (fileContents.FirmwareComponentList.Count == 0)
                {
                    List<string> response = null;
                    RunCommand("ls /rw/boot/resetlater ; echo $?", out response);
                    if (response[response.Count - 1] == "0")
                    {
                        RunCommand("touch  /rw/boot/resetrw");
                        ResetConfiguration = false;
                    }

                    // Reboot to ensure all updated components are loaded in.
                    SetNextBoot(false, handleReboots, fileContents);
                    ProgressReport(-1, GetResource("FinalReboot"));
                }
                else
                {
                    ProgressReport(-1, GetResource("MustRebootToUpdateComponent").Replace("%name%", fileContents.FirmwareComponentList[0].FriendlyName));
                    // The head's RebootRequired is cleared so the pass after the restart does not
                    // stop on it again.
                    fileContents.FirmwareComponentList[0].RebootRequired = false;
                }

                if (handleReboots)
                {
                    SendRestartCommand();
                }

                return UpdateReturnState.RequiresRestartToContinue;
            }

            // Completion: green LED, complete register, a normal next boot with the resume files
            // removed, and release of every partition this instance mounted.
            SetLedFlashState(LedColor.Green, LedBlink.Solid);
            SetUpdateRegister(UpdateRegisterState.UpdateComplete);

            SetNextBoot(false, false, fileContents);

            if (UpdaterMounts.Count > 0)
            {
                foreach (string updaterMount in UpdaterMounts)
                {
                    DismountPartition(updaterMount);
                }
            }

            UpdaterMounts.Clear();

            return UpdateReturnState.Success;
        }

        /// <summary>
        /// Determines whether or not the device can create folders required for updating.
        /// </summary>
        /// <returns></returns>
        public bool CanCreateTempFolders()
        {
            // Deletes and recreates /tmp/testaccess; the result is mkdir's exit status, the last
            // line of the combined response.
            List<string> commands = new List<string>();
            commands.Add("rm -rf /tmp/testaccess");
            commands.Add("mkdir /tmp/testaccess ; echo $?");

            List<string> response = null;
            this.RunCommands(commands, out response);

            return response[response.Count - 1] == "0";
        }

        /// <summary>
        /// Gets the partition's size in blocks on the SV2.
        /// </summary>
        /// <param name="devicePath"></param>
        /// <param name="partitionIdentifier"></param>
        /// <returns></returns>
        public int GetPartitionSize(string devicePath, string partitionIdentifier)
        {
            // Reads fdisk's sector listing and takes the first line starting with the device plus
            // partition name; its second and third fields are start and end, so a partition from
            // 2048 to 206847 gives 204799. An unlisted partition gives 0, which CreatePartition
            // treats as absent.
            int size = 0;

            List<string> response = null;
            RunCommand("/sbin/fdisk -u -l " + devicePath, out response);
            foreach (string line in response)
            {
                if (line.StartsWith(devicePath + partitionIdentifier))
                {
                    string[] values = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    size = System.Convert.ToInt32(values[2]) - System.Convert.ToInt32(values[1]);
                    break;
                }
            }

            return size;
        }

        /// <summary>
        /// Gets the last block location for a write of partition data on the SV2.
        /// </summary>
        /// <returns></returns>
        public int GetLastPartitionBlock(string devicePath)
        {
            // Returns the largest end value among fdisk lines naming a partition of the device, or
            // 0 when there are none; CreatePartition starts a new partition one past it.
            int lastBlockLocation = 0;

            List<string> response = null;
            RunCommand("/sbin/fdisk -u -l " + devicePath, out response);
            foreach (string line in response)
            {
                if (line.StartsWith(devicePath))
                {
                    string[] values = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    int newBlock = System.Convert.ToInt32(values[2]);
                    if (newBlock > lastBlockLocation)
                    {
                        lastBlockLocation = newBlock;
                    }

                }
            }

            return lastBlockLocation;
        }

        public virtual void SetNextBoot(bool maintenance, bool restartUpdater, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents)
        {
            // Works on the device's second partition: devices under /dev/sd get the suffix 2,
            // others p2, so /dev/mmcblk0 becomes /dev/mmcblk0p2. It is mounted read-write with up
            // to three attempts, and if no mount path results nothing is written.
            string mountPath = MountPartition(fileContents.DevicePath + (fileContents.DevicePath.StartsWith("/dev/sd") ? "2" : "p2"), true, 3);

            if (!string.IsNullOrWhiteSpace(mountPath))
            {
                if (!mountPath.EndsWith("/"))
                {
                    mountPath += "/";
                }

                RunCommand("mkdir -p " + mountPath + "config/ >& /dev/null");
                RunCommand("mkdir -p " + mountPath + "logs/ >& /dev/null");
                string bootFolder = mountPath + "boot/";
                RunCommand("mkdir -p " + bootFolder + " >& /dev/null");
                string firmwareFolder = mountPath + "firmware/";
                RunCommand("mkdir -p " + firmwareFolder + " >& /dev/null");
                RunCommand("mkdir -p " + firmwareFolder + "new/ >& /dev/null");

                bool removeVersionCache = true;

                if (fileContents != null)
                {
                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList)
                    {
                        if (firmwareComponent.Name == "MAINTENANCE_FILE_SYSTEM")
                        {
                            // If the maintenance image is being updated, then don't
                            // remove the version cache.
                            removeVersionCache = false;
                            break;
                        }
                    }
                }

                if (removeVersionCache)
                {
                    RunCommand("rm " + mountPath + "/firmware/versioncache");
                }

                // The mm marker in boot is created for a maintenance boot and removed otherwise;
                // cl and rt are removed first so the resume list is rewritten from scratch.
                if (maintenance)
                {
                    RunCommand("touch " + bootFolder + "mm");
                }
                else
                {
                    RunCommand("rm " + bootFolder + "mm >& /dev/null");
                }

                RunCommand("rm " + firmwareFolder + "cl >& /dev/null");
                RunCommand("rm " + bootFolder + "rt >& /dev/null");

                // With restartUpdater, the update files are copied once into firmware/new unless
                // they already live there, go receives the device path of that folder, ct the
                // total count, and cl the remaining names in order, one per line; fileContents
                // must not be null on this path.
                if (restartUpdater)
                {
                    if (ResetConfiguration)
                    {
                        RunCommand("touch " + bootFolder + "resetlater");
                    }

                    if (this.filesCopiedLocally == false && this.SourceFolder != firmwareFolder + "new/")
                    {
                        ProgressReport(-1, GetResource("CopyingUpdateFiles").Replace("%source%", this.SourceFolder).Replace("%destination%", firmwareFolder + "new/"));
                        RunCommand("rm -rf " + firmwareFolder + "new/*");
                        RunCommand("cp " + this.SourceFolder + "* " + firmwareFolder + "new/");
                        this.filesCopiedLocally = true;
                    }

                    RunCommand("echo \"/rw/firmware/new/\" > " + firmwareFolder + "go");

                    RunCommand("echo \"" + this.totalComponentCount.ToString() + "\" > " + firmwareFolder + "ct");

                    foreach (MatroxSv2FirmwareComponents.FirmwareComponent component in fileContents.FirmwareComponentList)
                    {
                        RunCommand("echo \"" + component.Name + "\" >> " + firmwareFolder + "cl");
                    }
                }
                else
                {
                    // Without restartUpdater, go and ct are removed so no update resumes, and a
                    // pending configuration reset becomes the resetrw marker.
                    RunCommand("rm " + firmwareFolder + "go >& /dev/null");
                    RunCommand("rm " + firmwareFolder + "ct >& /dev/null");

                    if (this.ResetConfiguration)
                    {
                        RunCommand("touch " + bootFolder + "resetrw");
                        this.ResetConfiguration = false;
                    }
                }

                // Flushes the written markers to storage before any reboot.
                RunCommand("sync");
            }
        }

        /// <summary>
        /// Determines whether or not the SV2 is currently locked by another system.
        /// </summary>
        /// <returns></returns>
        public bool IsLocked(string systemIdentifier)
        {
            bool result = false;

            // With IgnoreLock or TakeOverLock set the device never counts as locked; otherwise it
            // is locked when the stored lock address is non-empty and differs from
            // systemIdentifier.
            if (!IgnoreLock && !TakeOverLock)
            {
                string lockAddress = GetLockAddress();

                if (lockAddress != string.Empty)
                {
                    result = (lockAddress != systemIdentifier);
                }

            }

            return result;
        }

        /// <summary>
        /// Gets the address of the device that has the current lock.
        /// </summary>
        /// <returns></returns>
        public string GetLockAddress()
        {
            Log.Debug("Entering MatroxSv2Firmware.GetLockAddress");

            string lockAddress = deviceLocker.LockAddress;

            Log.Debug("Exiting MatroxSv2Firmware.GetLockAddress with address=" + lockAddress);

            return lockAddress;
        }

        /// <summary>
        /// Locks the SV2 for the current system so that it cannot be updated by another client.
        /// </summary>
        /// <returns></returns>
        public bool Lock(string systemAddress)
        {
            // Returns true without touching the device when IgnoreLock is set; otherwise the
            // device lock decides, taking over an existing lock when TakeOverLock is set.
            bool returnValue = true;
            if (!IgnoreLock)
            {
                Log.Debug("Entering MatroxSv2Firmware.Lock with systemAddress=" + systemAddress);

                this.lockAddress = systemAddress;

                returnValue = this.deviceLocker.Lock(systemAddress, TakeOverLock);

                Log.Debug("Exiting MatroxSv2Firmware.Lock with returnValue=" + returnValue);
            }

            return returnValue;
        }

        /// <summary>
        /// Unlocks the SV2 for the current system so that it can be updated by another client.
        /// </summary>
        public void Unlock()
        {
            if (!IgnoreLock)
            {
                Log.Debug("Entering MatroxSv2Firmware.Unlock");

                this.deviceLocker.Unlock();

                Log.Debug("Exiting MatroxSv2Firmware.Unlock");
            }
        }

        /// <summary>
        /// Checks to see if the specified service is running and returns true if it is.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public bool IsWebServiceRunning(string serviceName)
        {
            Log.Debug("Entering MatroxSv2Firmware.IsWebServiceRunning checking for " + serviceName);
            {
                bool returnValue = false;

                    List<string> response = null;

                    // A matching line must contain the service name but not grep, so the grep
                    // process itself does not count.
                    RunCommand("ps | grep " + serviceName + ".WebServiceHost", out response);

                    foreach (string line in response)
                    {
                        if (line.Contains(serviceName) && !line.Contains("grep"))
                        {
                            returnValue = true;
                            break;
                        }
                    }

                Log.Debug("Entering MatroxSv2Firmware.IsWebServiceRunning returning " + returnValue);
                return returnValue;
            }
        }

        public virtual void SendRestartCommand()
        {
            Log.Debug("Entering MatroxSv2Firmware.SendRestartCommand");

            List<string> tempResponse = null;

            List<string> commandList = new List<string>();
            // The /tmp/rebooting marker is written and flushed first. The reboot runs on a
            // background thread and this method returns after one second whether or not that call
            // has come back; RunCommands sends a reboot command only once.
            commandList.Add("touch /tmp/rebooting");
            commandList.Add("sync");
            commandList.Add("echo $?");
            this.RunCommands(commandList, out tempResponse);

            Thread thread = new Thread(() =>
            {
                RunCommand("/sbin/reboot");
            });
            thread.Start();

            Thread.Sleep(1000);

            Log.Debug("Exiting MatroxSv2Firmware.SendRestartCommand");
        }

        public UpdateReturnState RunCommands(List<string> commands, out List<string> response)
        {
            UpdateReturnState updateState = UpdateReturnState.Success;
            int count = 0;
            response = null;
            bool removeCount = false;

            foreach (string command in commands)
            {
                // Batches containing a reboot, starting the network script or mentioning
                // LocalUpdater.exe are sent exactly once; every other batch is resent, without an
                // attempt limit, until the delegate returns 0 with a non-empty response. The
                // returned state is always Success.
                if (command.Contains("/sbin/reboot") || command.StartsWith(ConnmanStaticScript) || command.Contains("LocalUpdater.exe"))
                {
                    removeCount = true;
                    break;
                }
            }

            while (count == 0)
            {
                int result = this.commandDelegate(commands, out response);
                if (removeCount)
                {
                    break;
                }

                if (result == 0)
                {
                    count = response.Count;
                }
            }

            return updateState;
        }

        public UpdateReturnState RunCommand(string command)
        {
            List<string> tempResponse = null;
            return RunCommand(command, out tempResponse);
        }

        public UpdateReturnState RunCommand(string command, out List<string> response)
        {
            // Appends an echo of the exit status unless the command already ends with one, so
            // callers read the status of the last shell command from the last response line; a
            // command whose output is fully redirected leaves the status as the only line.
            if (!command.EndsWith("echo $?"))
            {
                command += " ; echo $?";
            }

            {
                List<string> commandList = new List<string>();
                commandList.Add(command);
                return this.RunCommands(commandList, out response);
            }
        }

        /// <summary>
        /// Sets the current date and time of the SV2 to the current date and time on this host.
        /// </summary>
        public void SetDateTime()
        {
            // The device clock is set from this host's local time, then written to the hardware
            // clock with -u.
            Log.Debug("Entering SetDateTime");

            // this command updates the date of the system so other stuff can happen before its updated on next boot.
            RunCommand("date -s \"" + DateTime.Now.ToString("yyyy-MM-dd H:mm:ss") + "\"");

            // this command updates the date of the system on reboot.
            RunCommand("/sbin/hwclock -u -w");

            Log.Debug("Exiting SetDateTime");
        }

        /// <summary>
        /// Gets the hardware MAC address of the specified network component using the ifconfig command, and populates the value in the component.
        /// </summary>
        /// <param name="networkComponent"></param>
        public void GetNetworkAddress(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            // Use ifconfig to get this data.  The line with the device name has the HWaddr,
            // and the line after has the inet addr.
            string[] splitName = networkComponent.Name.Split(new char[] { ' ' });
            // The interface is the first space-separated word of the component name, matched at
            // the start of an ifconfig line.
            string interfaceToLookFor = splitName[0];
            string networkAddress = string.Empty;

            List<string> response = null;
            RunCommand("ifconfig", out response);
            for (int i = 0; i < response.Count; i++)
            {
                if (response[i].StartsWith(interfaceToLookFor))
                {
                    // Check current line for mac address
                    splitName = response[i].Split(new string[] { "HWaddr " }, StringSplitOptions.RemoveEmptyEntries);
                    splitName = splitName[1].Split(new char[] { ':' });
                    networkComponent.MacAddress = string.Empty;
                    // Colons are dropped from the hardware address, so AA:BB:CC:DD:EE:FF becomes
                    // AABBCCDDEEFF.
                    foreach (string hexValue in splitName)
                    {
                        networkComponent.MacAddress += hexValue;
                    }

                    networkComponent.MacAddress = networkComponent.MacAddress.Trim();

                    // CurrentAddress is set only when the next line carries inet addr; otherwise
                    // it keeps its previous value.
                    if (response.Count > i + 1 && response[i + 1].Contains("inet addr:"))
                    {
                        // Check next line for inet addr
                        splitName = response[i + 1].Split(new char[] { ':' });
                        splitName = splitName[1].Split(new char[] { ' ' });
                        networkAddress = splitName[0];
                        networkComponent.CurrentAddress = networkAddress;
                        break;
                    }

                    break;
                }
            }
        }

        public string GetFileMD5(string filePath)
        {
            string md5FromFile = string.Empty;

            List<string> response = null;
            // Returns the first field of md5sum's output when the status is 0, otherwise an empty
            // string.
            RunCommand("/usr/bin/md5sum " + filePath + " | cut -f1 -d ' ' ; echo $?", out response);
            if (response[response.Count - 1] == "0")
            {
                md5FromFile = response[0];
            }

            return md5FromFile;
        }

        public void SetUpdateRegister(UpdateRegisterState newState)
        {
            // The state's numeric value is written as eight uppercase hex digits, so 10 becomes
            // 0000000A, and piped to the register tool in the tools folder.
            RunCommand("echo r " + "CRTC3_ECO" + " " + ((uint)newState).ToString("X8") + " | " + ToolsFolder + "Sv2Cmd ");
        }

        public void SetLedFlashState(LedColor ledColor, LedBlink ledBlink)
        {
            // Passes the colour and blink enum values as integers to the LED script.
            RunCommand("cd /tmp/tools ; ./setled.sh " + ((int)ledColor).ToString() + " " + ((int)ledBlink).ToString());
        }

        /// <summary>
        /// Gets the mount path of the partition with the specified label.
        /// </summary>
        /// <param name="partitionLabel"></param>
        /// <returns></returns>
        public string GetPartitionMountPath(string partitionLabel)
        {
            Log.Debug("Entering MatroxSv2Firmware.GetPartitionMountPath with label=" + partitionLabel);
            string mountPath = string.Empty;
            List<string> response = null;
            // Uses a grep substring match on the mount table; on success the first matching line's
            // third whitespace-separated field is the mount point, so /dev/sda2 on /media/sda2
            // type ext4 gives /media/sda2. Empty means not mounted.
            RunCommand("mount | grep \"" + partitionLabel + "\" ; echo $?", out response);
            if (response[response.Count - 1] == "0")
            {
                // First line is always the valid mount.
                string[] splitMount = response[0].Split(new char[0]);

                // Line should have the mounted device, then on, then the path
                mountPath = splitMount[2];
            }

            Log.Debug("Exiting MatroxSv2Firmware.GetPartitionMountPath with mountPath=" + mountPath);

            return mountPath;
        }

        public virtual string MountPartition(string devicePath, bool requireWriteAccess, int numberOfAttempts = 3,
            string preferredMountFolder = null)
        {
            // The label is the last path segment, so /dev/sda2 gives sda2 and a default folder of
            // /media/sda2.
            string[] deviceSplit = devicePath.Split(new char[] { '/' });
            string label = deviceSplit[deviceSplit.Length - 1];
            string mountPath = string.Empty;

            bool remounted = false;
            if (preferredMountFolder == null)
            {
                preferredMountFolder = "/media/" + label;
            }

            mountLocker.EnterUpgradeableReadLock();

            // Each attempt force-unmounts the folder, creates it and mounts the device read-only
            // or read-write; the table is checked before every attempt, so a device already
            // mounted anywhere is used where it is. Empty is returned if no attempt succeeds.
            while ((mountPath = GetPartitionMountPath(label)) == string.Empty && numberOfAttempts > 0)
            {
                remounted = true;
                numberOfAttempts--;
                List<string> commandList = new List<string>();

                commandList.Add("umount -f " + preferredMountFolder + " >& /dev/null");
                commandList.Add("mkdir -p " + preferredMountFolder + " >& /dev/null");
                commandList.Add("mount -o " + (requireWriteAccess ? "rw" : "ro") + " " + devicePath + " " + preferredMountFolder + " >& /dev/null ; echo $?");

                mountLocker.EnterWriteLock();
                List<string> attemptReturn;
                this.RunCommands(commandList, out attemptReturn);
                mountLocker.ExitWriteLock();
            }

            // An existing read-only mount is remounted read-write when write access is needed; for
            // the root mount, /var/lib is unmounted as well.
            if (!remounted)
            {
                if (requireWriteAccess && !GetPartitionMountWriteAccess(label))
                {
                    RunCommand("mount -o remount,rw " + mountPath);
                    remounted = true;

                    if (mountPath == "/")
                    {
                        RunCommand("umount /var/lib");
                    }
                }
            }

            mountLocker.ExitUpgradeableReadLock();

            // A device this call mounted or remounted is recorded once in UpdaterMounts so
            // CanUpdate or PerformUpdate releases it later.
            if (remounted)
            {
                UpdaterMountsLocker.EnterUpgradeableReadLock();

                if (!UpdaterMounts.Contains(devicePath))
                {
                    UpdaterMountsLocker.EnterWriteLock();

                    UpdaterMounts.Add(devicePath);

                    UpdaterMountsLocker.ExitWriteLock();
                }

                UpdaterMountsLocker.ExitUpgradeableReadLock();
            }

            return mountPath;
        }

        protected string GetRootMountDevice()
        {
            string rootMountDevice = string.Empty;
            List<string> response;
            // Takes the text after the last root= on the kernel command line, up to the next
            // space; if it holds a colon, the part after the first colon is used. Example:
            // console=ttyS0 root=/dev/mmcblk0p3 rw gives /dev/mmcblk0p3.
            RunCommand("cat /proc/cmdline", out response);
            string[] splitResponse = response[0].Split(new string[] { "root=" }, StringSplitOptions.RemoveEmptyEntries);
            splitResponse = splitResponse[splitResponse.Length - 1].Split(new char[] { ' ' });

            if (splitResponse[0].Contains(":"))
            {
                splitResponse = splitResponse[0].Split(new char[] { ':' });
                rootMountDevice = splitResponse[1];
            }
            else
            {
                rootMountDevice = splitResponse[0];
            }

            return rootMountDevice;
        }

        protected bool GetPartitionMountWriteAccess(string partitionLabel)
        {
            Log.Debug("Entering MatroxSv2Firmware.GetPartitionMountWriteAccess with label=" + partitionLabel);
            bool writeAccess = false;
            List<string> response = null;
            // True when a mount line for the label shows rw as the first option in its
            // parenthesised list.
            RunCommand("mount | grep \"" + partitionLabel + "\" | grep \"(rw,\" ; echo $?", out response);
            writeAccess = response[response.Count - 1] == "0";
            Log.Debug("Exiting MatroxSv2Firmware.GetPartitionMountWriteAccess with writeAccess=" + writeAccess);

            return writeAccess;
        }

        /// <summary>
        /// Unmounts the partition by file name.
        /// </summary>
        /// <param name="partitionLabel"></param>
        protected void DismountPartition(string partitionLabel, int retry = 99999999)
        {
            Log.Debug("Entering MatroxSv2Firmware.DismountPartition with partition label=" + partitionLabel);

            string mount = string.Empty;

            mountLocker.EnterUpgradeableReadLock();

            // Unmounts while the table still lists the label, stopping at the root mount, which is
            // never unmounted, or once retry attempts are used; the default allows 99999999
            // attempts.
            while ((mount = GetPartitionMountPath(partitionLabel)) != string.Empty)
            {
                if (mount == "/")
                {
                    break;
                }

                mountLocker.EnterWriteLock();
                RunCommand("/bin/umount " + mount + " >& /dev/null");
                mountLocker.ExitWriteLock();

                retry--;
                if (retry < 1)
                {
                    break;
                }
            }

            mountLocker.ExitUpgradeableReadLock();

            Log.Debug("Exiting MatroxSv2Firmware.DismountPartition");
        }

        /// <summary>
        /// Stores the specified component version in the device persistent information.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="version"></param>
        protected virtual void UpdateComponentVersionCacheFile(MatroxSv2FirmwareComponents.FirmwareComponent component, string version, bool skipLock = false)
        {
            // Callers that already run single-threaded pass skipLock true; update threads pass
            // false so their cache writes do not interleave.
            if (!skipLock)
            {
                componentVersionCacheFileLocker.EnterWriteLock();
            }

            DevicePersistentInfo.SetComponentVersion(component.Name, version);

            if (!skipLock)
            {
                componentVersionCacheFileLocker.ExitWriteLock();
            }
        }

        private static void AddChildComponentFiles(List<string> fileList, MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, string sourceFolder, ref long totalFileSize)
        {
            string updateFileName = firmwareComponent.UpdateFileName;
            if (!string.IsNullOrWhiteSpace(updateFileName))
            {
                // A name with %index% becomes a glob, so fw_%index%.bin matches fw_*.bin in the
                // source folder; if that lookup throws, the executable's folder is searched. Each
                // match not yet listed is added with its size on disk.
                if (updateFileName.Contains("%index%"))
                {
                    updateFileName = updateFileName.Replace("%index%", "*");
                    string[] foundFiles = null;
                    try
                    {
                        foundFiles = Directory.GetFiles(sourceFolder, updateFileName);
                    }
                    catch { }

                    if (foundFiles == null)
                    {
                        try
                        {
                            string executable = Application.ExecutablePath;
                            executable = executable.Substring(0, executable.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                            foundFiles = Directory.GetFiles(executable, updateFileName);
                        }
                        catch { }
                    }

                    foreach (string foundFile in foundFiles)
                    {
                        string shortFileName = foundFile.Substring(foundFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        if (!fileList.Contains(shortFileName))
                        {
                            fileList.Add(shortFileName);
                            FileInfo info = new FileInfo(foundFile);
                            totalFileSize += info.Length;
                        }
                    }
                }
                else if (!fileList.Contains(firmwareComponent.UpdateFileName))
                {
                    // A fixed name is added with its declared size only if it is not already
                    // listed.
                    fileList.Add(firmwareComponent.UpdateFileName);
                    totalFileSize += firmwareComponent.Size;
                }
            }


            // Recurses through child prototypes so files at every level are included.
            foreach (MatroxSv2FirmwareComponents.FirmwareComponent childPrototype in firmwareComponent.ChildPrototypeList)
            {
                AddChildComponentFiles(fileList, childPrototype, sourceFolder, ref totalFileSize);
            }
        }

        private bool ValidateVersionString(ref string version, MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent)
        {
            bool returnValue = false;
            if (version != null && version.Length <= firmwareComponent.VersionList[0].Length + 5)
            {
                Regex regex = new Regex("[^a-zA-Z0-9/+.$ ]$");
                if (!regex.IsMatch(version))
                {
                    returnValue = true;
                }
            }

            if (!returnValue)
            {
                version = GetResource("Unknown");
            }

            return returnValue;
        }

        private bool IsComponentTargetedMatch(string target)
        {
            // A blank target matches every device; a target containing a dot is compared with the
            // collected device addresses, and any other target with the serial number.
            bool result = true;

            if (!string.IsNullOrWhiteSpace(target))
            {
                if (target.Contains("."))
                {
                    result = false;
                    foreach (string address in addressList)
                    {
                        if (address == target)
                        {
                            result = true;
                            break;
                        }
                    }
                }
                else
                {
                    result = target == ProductInformation.SerialNumber;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the resource specified, or an empty string if it doesn't exist in the resource list.
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        private string GetResource(string resourceName)
        {
            string resource = null;

            // Missing names and lookup exceptions both yield an empty string, so message building
            // with Replace never sees null.
            try
            {
                resource = this.localizationResources.GetString(resourceName);
            }
            catch { }

            if (resource == null)
            {
                resource = string.Empty;
            }

            return resource;
        }

        /// <summary>
        /// Used to pass update information back to the delegate doing something with progress report, and keeps track of the internal percentage calculation.
        /// </summary>
        /// <param name="percentToAdd"></param>
        /// <param name="message"></param>
        private void ProgressReport(int percentToAdd, string message)
        {
            // The lock makes parallel threads report one at a time. Positive values add to the
            // running percentage, capped at 100; 0 reports the current value; negative values go
            // to the delegate as they are and leave the percentage alone. Example: at 90, adding
            // 14 reports 100.
            logLocker.EnterWriteLock();

            if (percentToAdd > 0)
            {
                this.percentage += percentToAdd;

                if (this.percentage > 100)
                {
                    this.percentage = 100;
                }
            }

            int displayProgress = percentToAdd >= 0 ? this.percentage : percentToAdd;

            updateDelegate(displayProgress, message);

            logLocker.ExitWriteLock();
        }

        private void UpdateComponentsThread(List<MatroxSv2FirmwareComponents.FirmwareComponent> componentList, string devicePath, string rootMountDevice, out bool rebootToContinue, out bool rebootAtEnd)
        {
            // Installs one group's components in order; each early return leaves later components
            // of the list not Completed. A component gets up to three attempts and succeeds when
            // its version then matches or validation is skipped.
            rebootToContinue = false;
            rebootAtEnd = false;

            for (int i = 0; i < componentList.Count; i++)
            {
                MatroxSv2FirmwareComponents.FirmwareComponent component = componentList[i];
                DateTime startTime = DateTime.Now;
                string version = null;
                int attemptCount = 0;
                string mountPathCheck = null;
                List<string> response = null;
                bool baseResult = false;

                do
                {
                    // A component whose version was unreadable during detection is read again
                    // first; if it now matches, installing is skipped, and it is still reported
                    // and marked Completed below.
                    if (component.UnknownVersionDetected)
                    {
                        // Look for unknown versions and take off the "Unknown" flag.
                        GetComponentVersion(component, devicePath, rootMountDevice, out version);
                        component.UnknownVersionDetected = false;

                        if (VersionMatch(component, version))
                        {
                            break;
                        }
                    }

                    // With a copy delegate, the device copy is checked for existence, then MD5 and
                    // size when the package gives them; size is the fifth field of ls -l. Any
                    // disagreement copies the file again.
                    if (copyFilesDelegate != null && !string.IsNullOrWhiteSpace(component.UpdateFileName))
                    {
                        // Check for the file's existence and that it matches the size specified.
                        bool fileMatch = false;

                        RunCommand("ls -l " + SourceFolder + component.UpdateFileName, out response);
                        if (response[response.Count - 1] == "0")
                        {
                            fileMatch = true;

                            // If the file exists and the MD5/size matches, don't copy the file again.
                            if (!string.IsNullOrWhiteSpace(component.UpdateFileMD5) || component.Size > 0)
                            {
                                if (!string.IsNullOrWhiteSpace(component.UpdateFileMD5))
                                {
                                    RunCommand("/usr/bin/md5sum " + SourceFolder + component.UpdateFileName + " | cut -f1 -d' '", out response);

                                    if (component.UpdateFileMD5 != response[0])
                                    {
                                        fileMatch = false;
                                    }
                                }

                                if (component.Size > 0)
                                {
                                    RunCommand("ls -l " + SourceFolder + component.UpdateFileName, out response);
                                    string[] splitResult = response[0].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                    if (component.Size.ToString() != splitResult[4])
                                    {
                                        fileMatch = false;
                                    }
                                }
                            }
                        }

                        if (!fileMatch)
                        {
                            copyFilesDelegate(component, false);
                        }
                    }

                    if (component is MatroxSv2FirmwareComponents.FileSystemImageComponent ||
                        component is MatroxSv2FirmwareComponents.FileSystemComponent ||
                        component is MatroxSv2FirmwareComponents.ScriptComponent ||
                        component is MatroxSv2FirmwareComponents.ServiceComponent)
                    {
                        ProgressReport(-1, GetResource("UpdatingComponent").Replace("%name%", component.FriendlyName));

                        if (component is MatroxSv2FirmwareComponents.FileSystemComponent ||
                            component is MatroxSv2FirmwareComponents.FileSystemImageComponent)
                        {
                            MatroxSv2FirmwareComponents.FileSystemComponent fileSystemComponent =
                                ((MatroxSv2FirmwareComponents.FileSystemComponent)component);

                            // Listed files are copied out of the read-write mount to
                            // /tmp/preservedFile0, 1 and so on before the partition is rewritten,
                            // and copied back after extraction on the non-legacy path.
                            if (fileSystemComponent.FilesToPreserveList.Count > 0)
                            {
                                mountPathCheck = MountPartition(devicePath + component.Path, true, 3, fileSystemComponent.MountFolder);
                                if (!string.IsNullOrWhiteSpace(mountPathCheck))
                                {
                                    int count = 0;
                                    foreach (string path in fileSystemComponent.FilesToPreserveList)
                                    {
                                        RunCommand("cp -d " + path.Replace("%mount%", mountPathCheck) + " /tmp/preservedFile"
                                            + count.ToString());
                                        count++;
                                    }
                                }
                            }
                        }

                        // An image's partition is unmounted and reformatted; for the legacy
                        // derived class the flash volume is detached, formatted and reattached,
                        // and a volume named after the path is created on the UBI device parsed
                        // from the attach output.
                        if (component is MatroxSv2FirmwareComponents.FileSystemImageComponent)
                        {
                            DismountPartition(devicePath + component.Path);

                            if (this is MatroxMaevexLegacyFirmware)
                            {
                                int mtdNumber = ((MatroxMaevexLegacyFirmware)this).GetMtdFromPartitionName(component.Path);
                                RunCommand("/usr/sbin/ubidetach -m " + mtdNumber.ToString());
                                RunCommand("/usr/sbin/ubiformat /dev/mtd" + mtdNumber.ToString());
                                RunCommand("/usr/sbin/ubiattach /dev/ubi_ctrl -m " + mtdNumber.ToString(), out response);

                                int deviceNumber = 0;
                                for (int responseIndex = response.Count - 1; responseIndex >= 0; responseIndex--)
                                {
                                    // UBI device number followed by a space is 18 characters, so
                                    // the single character at index 18 is read: UBI device number
                                    // 3, total ... gives 3.
                                    if (response[responseIndex].StartsWith("UBI device number", StringComparison.OrdinalIgnoreCase))
                                    {
                                        deviceNumber = System.Convert.ToInt32(
                                            response[responseIndex].Substring(18, 1),
                                            CultureInfo.InvariantCulture.NumberFormat);
                                        break;
                                    }
                                }

                                RunCommand("/usr/sbin/ubimkvol /dev/ubi" + deviceNumber + " -N " + component.Path + " -m");
                            }
                            else
                            {
                                // Other devices get mkfs.ext4; if that fails on a partition that
                                // is not the booted root, its contents are deleted through a
                                // read-write mount instead.
                                RunCommand("yes | mkfs.ext4 " + devicePath + component.Path + " ; echo $?", out response);
                                if (response[response.Count - 1] != "0" && (rootMountDevice != devicePath + component.Path))
                                {
                                    mountPathCheck = MountPartition(
                                        devicePath + component.Path,
                                        true,
                                        3,
                                        ((MatroxSv2FirmwareComponents.FileSystemComponent)component).MountFolder);

                                    if (!string.IsNullOrWhiteSpace(mountPathCheck))
                                    {
                                        RunCommand("rm -rf " + mountPathCheck + "/");
                                    }
                                }
                            }
                        }
                        else if (rootMountDevice == devicePath + component.Path)
                        {
                            // Updating the booted root in place needs a reboot once all components
                            // are done.
                            rebootAtEnd = true;
                        }

                        if (!string.IsNullOrWhiteSpace(component.Path))
                        {
                            // The partition is mounted read-write unless the component must not
                            // update while booted from it and is not signed; a failed mount fails
                            // the whole thread.
                            if (!component.MustUpdateWhileNotCurrentBoot || component.Sign)
                            {
                                string mountFolder = (component is MatroxSv2FirmwareComponents.ServiceComponent)
                                    ? string.Empty
                                    : ((MatroxSv2FirmwareComponents.FileSystemComponent)component).MountFolder;

                                mountPathCheck = MountPartition(devicePath + component.Path, true, 3, mountFolder);

                                if (string.IsNullOrWhiteSpace(mountPathCheck))
                                {
                                    ProgressReport(
                                        -1,
                                        GetResource("ErrorMountFailed").Replace("%path%", devicePath + component.Path) + GetResource("ErrorUpdateCannotProceed"));
                                    componentInstallFailed = true;
                                    return;
                                }
                            }
                        }

                        if (component is MatroxSv2FirmwareComponents.ScriptComponent)
                        {
                            // The legacy derived class flashes EDID from its local source folder;
                            // any other script is made executable and run with %mount%, %source%,
                            // %tools% and %serialnumber% substituted.
                            if (component.Name == "EDID" && this is MatroxMaevexLegacyFirmware)
                            {
                                MatroxMaevexLegacyFirmware maevexFirmware = (MatroxMaevexLegacyFirmware)this;
                                maevexFirmware.FlashEdid(maevexFirmware.LocalSourceFolder + component.UpdateFileName);
                            }
                            else
                            {
                                // Make sure any script components are executable in case they weren't zipped as executable.
                                if (!string.IsNullOrWhiteSpace(component.UpdateFileName))
                                {
                                    RunCommand("/bin/chmod +x " + SourceFolder + component.UpdateFileName);
                                }

                                string command = ((MatroxSv2FirmwareComponents.ScriptComponent)component).Command
                                    .Replace("%mount%", mountPathCheck)
                                    .Replace("%source%", SourceFolder)
                                    .Replace("%tools%", ToolsFolder)
                                    .Replace("%serialnumber%", ProductInformation.SerialNumber);

                                RunCommand(command, out response);
                            }
                        }
                        else if (component is MatroxSv2FirmwareComponents.ServiceComponent)
                        {
                            MatroxSv2FirmwareComponents.ServiceComponent serviceComponent = (MatroxSv2FirmwareComponents.ServiceComponent)component;

                            // Enable and disable first unmask the service, since systemd refuses
                            // to enable a masked unit; the first listed version is then passed to
                            // systemctl as the action.
                            if (serviceComponent.VersionList[0].ToLower() == "enable" || serviceComponent.VersionList[0].ToLower() == "disable")
                            {
                                RunCommand("systemctl unmask " + serviceComponent.ServiceName);
                            }

                            // Perform the enable, disable, mask or other specified operation.
                            RunCommand("systemctl " + serviceComponent.VersionList[0].ToLower() + " " + serviceComponent.ServiceName);

                            rebootAtEnd = true;
                        }
                        else if (component.UpdateFileName.EndsWith(".tar.gz"))
                        {
                            if (this is MatroxMaevexLegacyFirmware)
                            {
                                RunCommand("/bin/gzip -dc " + SourceFolder + component.UpdateFileName + " | tar xf - -C " + mountPathCheck + "/", out response);
                            }
                            else
                            {
                                RunCommand("tar -v -zxf " + SourceFolder + component.UpdateFileName + " -C " + mountPathCheck + "/", out response);

                                if (component is MatroxSv2FirmwareComponents.FileSystemComponent || component is MatroxSv2FirmwareComponents.FileSystemImageComponent)
                                {
                                    MatroxSv2FirmwareComponents.FileSystemComponent fileSystemComponent =
                                        ((MatroxSv2FirmwareComponents.FileSystemComponent)component);

                                    int count = 0;
                                    foreach (string path in fileSystemComponent.FilesToPreserveList)
                                    {
                                        RunCommand("cp -d -f /tmp/preservedFile" + count.ToString() + " " + path.Replace("%mount%", mountPathCheck));
                                        RunCommand("rm -f /tmp/preservedFile" + count.ToString());

                                        count++;
                                    }
                                }
                            }

                            // The extraction status becomes a marker: an empty string on success,
                            // so the version is read afresh below, and error on failure, which
                            // skips that reading so the attempt fails.
                            if (response[response.Count - 1] == "0")
                            {
                                version = string.Empty;
                            }
                            else
                            {
                                version = "error";
                            }

                            // For non-legacy image components whose path does not end in 2, the
                            // device info files are copied into the new image when info1.gg exists
                            // in /etc/device.
                            if (component is MatroxSv2FirmwareComponents.FileSystemImageComponent && !(this is MatroxMaevexLegacyFirmware) && !component.Path.EndsWith("2"))
                            {
                                // Copy the device info files into the new image.
                                RunCommand("ls " + InfoFolder + Info1File + " >& /dev/null 2> /dev/null ; echo $?", out response);
                                if (response[0] == "0")
                                {
                                    RunCommand("mkdir -p " + mountPathCheck + InfoFolder + " ; cp" + " " + InfoFolder + "info?.gg" + " " + mountPathCheck + InfoFolder + " ; echo $?", out response);
                                }
                            }
                        }
                        else if (component.UpdateFileName.EndsWith(".rpm"))
                        {
                            string tempName = null;
                            bool install = false;

                            // Without RpmInstalledFile, the package name comes from the file name:
                            // dash-separated parts are kept up to the first with three integer dot
                            // fields, which is dropped along with the part after it, and pub.rpm
                            // parts and a trailing .rpm are removed. Example:
                            // Tool-Extra-1.2.3-4.pub.rpm gives Tool-Extra.
                            if (string.IsNullOrWhiteSpace(((MatroxSv2FirmwareComponents.FileSystemComponent)component).RpmInstalledFile))
                            {
                                // Use the file name without the version as the package name.
                                string[] splitRpm = component.UpdateFileName.Split(new char[] { '-' });
                                tempName = splitRpm[0];
                                int versionEndIndex = -1;
                                for (int splitIndex = 1; splitIndex < splitRpm.Length; splitIndex++)
                                {
                                    string[] possibleVersion = splitRpm[splitIndex].Split(new char[] { '.' });
                                    if (possibleVersion.Length == 3)
                                    {
                                        bool isIntegerVersion = true;
                                        foreach (string versionPart in possibleVersion)
                                        {
                                            int number = 0;
                                            if (!int.TryParse(versionPart, out number))
                                            {
                                                isIntegerVersion = false;
                                                break;
                                            }
                                        }

                                        if (isIntegerVersion)
                                        {
                                            versionEndIndex = splitIndex;
                                            break;
                                        }
                                    }
                                }

                                for (int splitIndex = 1; splitIndex < splitRpm.Length; splitIndex++)
                                {
                                    if (splitIndex == versionEndIndex)
                                    {
                                        splitIndex++;
                                    }
                                    else if (splitRpm[splitIndex] != "pub.rpm")
                                    {
                                        tempName = tempName + "-" + splitRpm[splitIndex];

                                        if (tempName.EndsWith(".rpm"))
                                        {
                                            tempName = tempName.Substring(0, tempName.Length - 4);
                                        }
                                    }
                                }

                                if (tempName == "SoftwarePack")
                                {
                                    tempName = "Maevex2Pack";
                                }

                                // A failing smart info means the package is not installed, so it
                                // is installed without a prior removal.
                                RunCommand("smart info " + tempName + " >& /dev/null ; echo $?", out response);

                                if (response[response.Count - 1] != "0")
                                {
                                    install = true;
                                }
                            }
                            else
                            {
                                // With RpmInstalledFile, rpm -qf names the owning package and its
                                // last two dash-separated fields are dropped, so
                                // my-tool-1.2-3.x86_64 gives my-tool; if no package owns the file,
                                // it is simply installed.
                                RunCommand("rpm -qf " + ((MatroxSv2FirmwareComponents.FileSystemComponent)component).RpmInstalledFile + " ; echo $?", out response);
                                if (response[response.Count - 1] == "0")
                                {
                                    // Remove the version and release from the installed package name.
                                    string[] splitRpm = response[0].Split(new char[] { '-' });
                                    tempName = splitRpm[0];
                                    for (int j = 1; j < splitRpm.Length - 2; j++)
                                    {
                                        tempName = tempName + "-" + splitRpm[j];
                                    }
                                }
                                else
                                {
                                    install = true;
                                }
                            }

                            // An installed package is removed first; if removal fails, the
                            // component is marked RebootRequired and the thread ends without
                            // installing.
                            if (!install)
                            {
                                RunCommand("smart remove " + tempName + " --quiet ; echo $?", out response);

                                if (response[response.Count - 1] == "0")
                                {
                                    install = true;
                                }
                            }

                            if (install)
                            {
                                // Retries first make sure an rpm-sys channel exists, delete the
                                // rpm database environment files and write /etc/smart before
                                // installing.
                                if (attemptCount > 0)
                                {
                                    RunCommand("if [ -z `smart channel --list` ]; then smart channel --add mydb type=rpm-sys name=\"RPM Database\" -y ; fi ; rm /var/lib/rpm/__db.* ; echo \"1.0\" > /etc/smart");
                                }

                                RunCommand("rpm --nosignature -i " + SourceFolder + component.UpdateFileName, out response);
                            }
                            else
                            {
                                // Didn't install it, so mark the reboot required flag.
                                component.RebootRequired = true;
                                return;
                            }
                        }

                        RunCommand("sync");
                    }
                    else if (component is MatroxSv2FirmwareComponents.PartitionInformation)
                    {
                        CreatePartition(devicePath, rootMountDevice, ref rebootToContinue,
                            (MatroxSv2FirmwareComponents.PartitionInformation)component);
                    }
                    else if (component is MatroxSv2FirmwareComponents.NetworkAddress)
                    {
                        // Names without eth count as immediate address changes; eth names rewrite
                        // the SysVinit interfaces file, others go through connman, using a MAC
                        // address read from ifconfig when none is known.
                        immediateAddressChange = !component.Name.Contains("eth");

                        ProgressReport(-1, GetResource("UpdatingComponent").Replace("%name%", component.FriendlyName));

                        MatroxSv2FirmwareComponents.NetworkAddress networkComponent =
                            (MatroxSv2FirmwareComponents.NetworkAddress)component;
                        if (string.IsNullOrWhiteSpace(networkComponent.MacAddress))
                        {
                            GetNetworkAddress(networkComponent);
                        }

                        if (networkComponent.Name.StartsWith("eth"))
                        {
                            SetNetworkAddressSysVinit(networkComponent);
                        }
                        else
                        {
                            SetNetworkAddressSystemd(networkComponent);
                        }
                    }

                    // Skipped validation and immediate address changes take the first listed
                    // version as the result. Otherwise the version is read again unless extraction
                    // failed, and a third mismatch ends the attempts: optional components are
                    // abandoned but still marked Completed, required ones fail the update.
                    if (component.SkipValidation || immediateAddressChange)
                    {
                        version = component.VersionList[0];
                        baseResult = true;
                    }
                    else
                    {
                        if (version != "error")
                        {
                            GetComponentVersion(component, devicePath, rootMountDevice, out version);
                        }

                        baseResult = VersionMatch(component, version);

                        if (!baseResult)
                        {
                            attemptCount++;
                            if (attemptCount > 2)
                            {
                                ProgressReport(
                                    component.Percentage,
                                    GetResource("ComponentUpdateFailed").Replace("%name%", component.FriendlyName));

                                if (component.ComponentImportance ==
                                    MatroxSv2FirmwareComponents.Importance.Optional)
                                {
                                    break;
                                }
                                else
                                {
                                    componentInstallFailed = true;
                                    return;
                                }
                            }
                        }
                    }
                } while (!baseResult);

                // Persistent-info entries named by the component are deleted once its install
                // finishes or is abandoned.
                foreach (string entry in component.DeleteEntry)
                {
                    DevicePersistentInfo.DeleteComponentEntry(entry);
                }

                TimeSpan totalTime = DateTime.Now - startTime;

                // The reported duration adds two seconds to the elapsed time and falls back to 2
                // when above an hour or below one second.
                int seconds = (int)totalTime.TotalSeconds + 2;
                if (seconds > 3600 || seconds < 1)
                {
                    seconds = 2;
                }

                // Immediate address changes skip the cache write; otherwise the write takes the
                // cache lock because several update threads may run.
                if (!immediateAddressChange)
                {
                    UpdateComponentVersionCacheFile(component, version, false);
                }

                // Check for any child components that might now exist after updating the parent.
                CheckForComponentChildren(componentList, devicePath, i, rootMountDevice, true);

                // baseResult is tested first, so a null version from an abandoned optional
                // component is never dereferenced; short versions and partitions get the message
                // without a version.
                if (baseResult && version.Length > 2 && !(component is MatroxSv2FirmwareComponents.PartitionInformation))
                {
                    ProgressReport(
                        component.Percentage,
                        GetResource("ComponentUpdateCompleteVersion")
                            .Replace("%name%", component.FriendlyName)
                            .Replace("%version%", version)
                            .Replace("%seconds%", seconds.ToString()));
                }
                else
                {
                    ProgressReport(
                        component.Percentage,
                        GetResource("ComponentUpdateComplete")
                            .Replace("%name%", component.FriendlyName)
                            .Replace("%seconds%", seconds.ToString()));
                }

                // Update files under /tmp are deleted once installed.
                if (SourceFolder.StartsWith("/tmp/") && !string.IsNullOrWhiteSpace(component.UpdateFileName))
                {
                    RunCommand("rm -f " + SourceFolder + component.UpdateFileName);
                }

                // Set this component as having completed.
                component.Completed = true;

                // A partition step that asked for a reboot stops this thread after the current
                // component.
                if (rebootToContinue)
                {
                    return;
                }
            }
        }

        private void SetNetworkAddressSysVinit(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            string[] splitString = networkComponent.Name.Split(new char[] { ' ' });
            string interfaceToLookFor = splitString[0];

            List<string> response = null;
            RunCommand("cat /rw/shared/etc/network/interfaces", out response);

            List<string> commandList = new List<string>();
            commandList.Add("rm /rw/shared/etc/network/interfaces.new");

            for (int i = 0; i < response.Count - 1; i++)
            {
                if (response[i].Contains("iface " + interfaceToLookFor + " inet"))
                {
                    // Found the interface definition.  Swap it to static, and write the ip address on the subsequent lines.
                    commandList.Add("echo 'iface " + interfaceToLookFor + " inet static' >> /rw/shared/etc/network/interfaces.new");
                    commandList.Add("echo '    address " + networkComponent.VersionList[0] + "' >> /rw/shared/etc/network/interfaces.new");
                    commandList.Add("echo '    netmask 255.255.255.0' >> /rw/shared/etc/network/interfaces.new");
                    commandList.Add("echo '    gateway " + GetGateway(networkComponent.VersionList[0]) + "' >> /rw/shared/etc/network/interfaces.new");

                    // Skip the old address lines of the interface.
                    while (response[i + 1].Contains("address ") ||
                           response[i + 1].Contains("netmask ") ||
                           response[i + 1].Contains("network ") ||
                           response[i + 1].Contains("gateway "))
                    {
                        i++;
                    }
                }
                else
                {
                    commandList.Add("echo '" + response[i] + "' >> /rw/shared/etc/network/interfaces.new");

                }
            }

            commandList.Add("rm /rw/shared/etc/network/interfaces");
            commandList.Add("mv /rw/shared/etc/network/interfaces.new /rw/shared/etc/network/interfaces");
            commandList.Add("echo $?");
            this.RunCommands(commandList, out response);
        }

        private void SetNetworkAddressSystemd(MatroxSv2FirmwareComponents.NetworkAddress networkComponent)
        {
            string macAddress = networkComponent.MacAddress.ToLower();

            List<string> response = null;

            List<string> commandList = new List<string>();
            // Four connmanctl commands keyed on the lowercase MAC address are appended to the
            // script, which is then run; RunCommands sends it only once because the command starts
            // with the script path.
            commandList.Add("echo '/usr/bin/connmanctl disconnect ethernet_" + macAddress + "_cable' >> /tmp/connman_static.sh");
            commandList.Add("echo 'rm /rw/shared/var/lib/connman/network.config' >> /tmp/connman_static.sh");
            commandList.Add("echo '/usr/bin/connmanctl config ethernet_" + macAddress + "_cable --ipv4 manual " + networkComponent.VersionList[0] + " 255.255.255.0 " + GetGateway(networkComponent.VersionList[0]) + "' >> /tmp/connman_static.sh");
            commandList.Add("echo '/usr/bin/connmanctl connect ethernet_" + macAddress + "_cable' >> /tmp/connman_static.sh");
            commandList.Add("/bin/chmod +x /tmp/connman_static.sh");
            commandList.Add("echo $?");
            this.RunCommands(commandList, out response);
            RunCommand(ConnmanStaticScript);
        }

        /// <summary>
        /// Based on the provided network address, returns the gateway, assuming the gateway is subnet .1
        /// </summary>
        /// <param name="networkAddress"></param>
        /// <returns></returns>
        private string GetGateway(string networkAddress)
        {
            // Keeps the first three dotted parts and sets the last to 1, so A.B.C.D gives A.B.C.1.
            string[] splitString = networkAddress.Split(new char[] { '.' });
            return splitString[0] + "." + splitString[1] + "." + splitString[2] + ".1";
        }

        private void CreatePartition(string devicePath, string rootMountDevice, ref bool rebootToContinue, MatroxSv2FirmwareComponents.PartitionInformation partitionComponent)
        {
            // A first version of +N accepts any larger partition, and its size then replaces the
            // version so the next comparison is equal; one no larger than N is recreated to fill
            // the remaining space. Otherwise the partition is recreated when missing or of another
            // size.
            int partitionSize = GetPartitionSize(devicePath, partitionComponent.Path);

            bool exact = false;
            if (partitionComponent.VersionList[0].StartsWith("+"))
            {
                int minimumRequiredSize = System.Convert.ToInt32(partitionComponent.VersionList[0].Substring(1));

                if (partitionSize > minimumRequiredSize)
                {
                    partitionComponent.VersionList[0] = partitionSize.ToString();
                }
                else
                {
                    exact = true;
                }
            }

            if (partitionSize == 0 || exact || partitionSize.ToString() != partitionComponent.VersionList[0])
            {
                List<string> response;
                List<string> commandList = new List<string>();
                bool updatingPartition = false;

                // The number comes from a one-character path or from the path minus its first
                // character, so 3 and p3 both give 3; partitionDeviceLocation is the device path
                // plus the path minus its last character, so /dev/mmcblk0 with p3 gives
                // /dev/mmcblk0p.
                int partitionNumberOfUpdate = partitionComponent.Path.Length == 1 ? System.Convert.ToInt32(partitionComponent.Path) : System.Convert.ToInt32(partitionComponent.Path.Substring(1));

                mountLocker.EnterUpgradeableReadLock();

                string persistentMountPath = GetPartitionMountPath(devicePath + partitionComponent.Path);

                mountLocker.ExitUpgradeableReadLock();

                string partitionDeviceLocation = devicePath + (partitionComponent.Path.Length > 1 ? partitionComponent.Path.Substring(0, partitionComponent.Path.Length - 1) : string.Empty);

                // Before partition 2 is rebuilt while mounted, its connman settings are archived
                // onto partition 1.
                if (partitionNumberOfUpdate == 2 && !string.IsNullOrWhiteSpace(persistentMountPath))
                {
                    // Backup connman config
                    string backupMountPath = MountPartition(partitionDeviceLocation + "1", true, 3);
                    if (!string.IsNullOrWhiteSpace(backupMountPath))
                    {
                        RunCommand("cd " + persistentMountPath + "/shared/var/lib/connman/ ; tar -zcf " + backupMountPath + "/connman.tar.gz ./ ; echo $?");
                    }
                }

                if (partitionSize > 0)
                {
                    // The first partition can't be deleted while the device is booted from another partition on the same device.
                    if (rootMountDevice.Contains(devicePath) == true && rootMountDevice.EndsWith("1") == false && partitionComponent.Path.EndsWith("1") == true)
                    {
                        string message = GetResource("ErrorCannotDeletePartition") + GetResource("ErrorUpdateCannotProceed");
                        ProgressReport(-1, message);
                        throw new Exception(message);
                    }

                    // An existing partition is deleted before it is recreated.
                    updatingPartition = true;
                }

                ProgressReport(-1, GetResource("UpdatingComponent").Replace("%name%", partitionComponent.FriendlyName));

                // On the booted device only the target partition is unmounted; on another device
                // partitions 4 down to 0 are unmounted.
                if (rootMountDevice.Contains(devicePath) == true)
                {
                    if (!string.IsNullOrWhiteSpace(persistentMountPath))
                    {
                        DismountPartition(devicePath + partitionComponent.Path, 3);
                    }
                }
                else
                {
                    for (int i = 4; i >= 0; i--)
                    {
                        DismountPartition(partitionDeviceLocation + i.ToString(), 3);
                    }
                }

                mountLocker.EnterWriteLock();

                if (updatingPartition)
                {
                    // Remove the partition to be updated and all partitions after it.
                    commandList.Clear();
                    // fdisk is driven by a generated here-document script: one d plus a partition
                    // number per deletion, from 4 down to the target, then w to write.
                    commandList.Add("echo '#!/bin/sh' > /tmp/part.sh");
                    commandList.Add("echo 'cat <<EOF | /sbin/fdisk -u " + devicePath + "' >> /tmp/part.sh");

                    for (int i = 4; i >= partitionNumberOfUpdate; i--)
                    {
                        commandList.Add("echo 'd' >> /tmp/part.sh");

                        commandList.Add("echo '" + i.ToString() + "' >> /tmp/part.sh");
                    }

                    commandList.Add("echo 'w' >> /tmp/part.sh");
                    commandList.Add("echo 'EOF' >> /tmp/part.sh");
                    commandList.Add("/bin/chmod +x /tmp/part.sh");
                    commandList.Add("/tmp/part.sh ; echo $?");

                    this.RunCommands(commandList, out response);
                }

                // The new primary partition starts one past the highest end left, or at fdisk's
                // default when none remain; its size is +N from the version, or fdisk's default
                // end when exact is set.
                int lastPartitionBlock = GetLastPartitionBlock(devicePath);

                commandList.Clear();
                commandList.Add("echo '#!/bin/sh' > /tmp/part.sh");
                commandList.Add("echo 'cat <<EOF | /sbin/fdisk -u " + devicePath + "' >> /tmp/part.sh");
                commandList.Add("echo 'n' >> /tmp/part.sh");
                commandList.Add("echo 'p' >> /tmp/part.sh");
                commandList.Add("echo '" + partitionNumberOfUpdate.ToString() + "' >> /tmp/part.sh");

                // Start after the last block if there are any partitions on the device.
                if (lastPartitionBlock == 0)
                {
                    commandList.Add("echo ' ' >> /tmp/part.sh");
                }
                else
                {
                    commandList.Add("echo '" + (lastPartitionBlock + 1).ToString() + "' >> /tmp/part.sh");
                }

                commandList.Add("echo '" + (exact ? " " : "+" + partitionComponent.VersionList[0]) + "' >> /tmp/part.sh");
                commandList.Add("echo 'w' >> /tmp/part.sh");
                commandList.Add("echo 'EOF' >> /tmp/part.sh");
                commandList.Add("/bin/chmod +x /tmp/part.sh");
                commandList.Add("/tmp/part.sh ; echo $?");
                this.RunCommands(commandList, out response);

                // If fdisk fails, a non-booted device's partitions are unmounted and the table is
                // written again; no file system is created on this path.
                if (response[response.Count - 1] != "0")
                {
                    if (!rootMountDevice.Contains(devicePath))
                    {
                        // DismountPartition takes mountLocker itself.
                        mountLocker.ExitWriteLock();
                        for (int i = 4; i >= 0; i--)
                        {
                            DismountPartition(partitionDeviceLocation + i.ToString(), 3);
                        }
                        mountLocker.EnterWriteLock();
                    }

                    // Rewrite the partition table.
                    commandList.Clear();
                    commandList.Add("echo '#!/bin/sh' > /tmp/part.sh");
                    commandList.Add("echo 'cat <<EOF | /sbin/fdisk -u " + devicePath + "' >> /tmp/part.sh");
                    commandList.Add("echo 'w' >> /tmp/part.sh");
                    commandList.Add("echo 'EOF' >> /tmp/part.sh");
                    commandList.Add("/bin/chmod +x /tmp/part.sh");
                    commandList.Add("/tmp/part.sh ; echo $?");
                    this.RunCommands(commandList, out response);

                    if (response[response.Count - 1] != "0")
                    {
                        // Couldn't write the partition table, so require a reboot to continue.
                        rebootToContinue = true;
                    }
                }
                else
                {
                    // A successful table write is followed by a new ext4 file system on the
                    // partition.
                    RunCommand("yes | mkfs.ext4 " + devicePath + partitionComponent.Path);
                }

                mountLocker.ExitWriteLock();

                RunCommand("sleep 1");
            }
        }

        private void AddItemLockToList(string name)
        {
            // Blank names are ignored and each name is added once.
            if (!string.IsNullOrWhiteSpace(name))
            {
                bool found = false;
                foreach (ItemLock itemLock in itemLockList)
                {
                    if (itemLock.Name == name)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    itemLockList.Add(new ItemLock(name));
                }
            }
        }

        private void LockItem(string name, bool lockItem)
        {
            // Enters or exits the write lock of the named group; names without a lock do nothing,
            // and exceptions from the lock, such as exiting one not held, are logged and not
            // rethrown.
            if (!string.IsNullOrWhiteSpace(name))
            {
                foreach (ItemLock itemLock in itemLockList)
                {
                    if (itemLock.Name == name)
                    {
                        try
                        {
                            if (lockItem)
                            {
                                itemLock.Locker.EnterWriteLock();
                            }
                            else
                            {
                                itemLock.Locker.ExitWriteLock();
                            }

                            break;
                        }
                        catch (Exception e)
                        {
                            Log.Error("LockItem(\"" + name + "\", " + lockItem + ") threw an exception: ", e);
                            break;
                        }
                    }
                }
            }
        }

        private void IncludeRequiredComponents(
            MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent,
            ref List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListBeingAddedInto,
            List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListProvided,
            string devicePath,
            string rootMountDevice)
        {
            // A required-after name already in the list is moved to its end; otherwise it is taken
            // from the provided list, reported, appended, and its own required-after components
            // are added recursively.
            foreach (string requiredAfterComponent in firmwareComponent.RequiredAfterList)
            {
                bool componentFound = false;
                for (int i = 0; i < componentListBeingAddedInto.Count; i++)
                {
                    MatroxSv2FirmwareComponents.FirmwareComponent listedComponent = componentListBeingAddedInto[i];

                    if (listedComponent.Name == requiredAfterComponent)
                    {
                        componentListBeingAddedInto.RemoveAt(i);
                        componentListBeingAddedInto.Add(listedComponent);
                        componentFound = true;
                        break;
                    }
                }

                if (!componentFound)
                {
                    for (int i = 0; i < componentListProvided.Count; i++)
                    {
                        if (componentListProvided[i].Name == requiredAfterComponent)
                        {
                            // The version is read for the message only when the component's first
                            // version is longer than two characters and a root device is known.
                            if (componentListProvided[i].VersionList[0].Length < 3 || string.IsNullOrWhiteSpace(rootMountDevice))
                            {
                                ProgressReport(-1, GetResource("AddingRequiredComponent").Replace("%name%", componentListProvided[i].FriendlyName));
                            }
                            else
                            {
                                string version = null;
                                GetComponentVersion(componentListProvided[i], devicePath, rootMountDevice, out version);
                                ValidateVersionString(ref version, componentListProvided[i]);
                                ProgressReport(-1, GetResource("AddingRequiredComponentVersion").Replace("%name%", componentListProvided[i].FriendlyName).Replace("%version%", version));
                            }

                            componentListBeingAddedInto.Add(componentListProvided[i]);

                            // Load in subsequent required components if they should be added.
                            if (componentListProvided[i].RequiredAfterList.Count > 0)
                            {
                                IncludeRequiredComponents(
                                    componentListProvided[i],
                                    ref componentListBeingAddedInto,
                                    componentListProvided,
                                    devicePath,
                                    rootMountDevice);
                            }

                            break;
                        }
                    }
                }
            }

            // Required-before names already present stay where they are; a missing one is inserted
            // at its RequiredBeforeIndex, recorded during detection, and its required-after
            // components follow recursively.
            foreach (string requiredBeforeComponent in firmwareComponent.RequiredBeforeList)
            {
                bool componentFoundAndMoved = false;
                for (int i = 0; i < componentListBeingAddedInto.Count; i++)
                {
                    MatroxSv2FirmwareComponents.FirmwareComponent listedComponent = componentListBeingAddedInto[i];

                    if (listedComponent.Name == requiredBeforeComponent)
                    {
                        componentFoundAndMoved = true;
                        break;
                    }
                }

                if (!componentFoundAndMoved)
                {
                    for (int i = 0; i < componentListProvided.Count; i++)
                    {
                        if (componentListProvided[i].Name == requiredBeforeComponent)
                        {
                            if (componentListProvided[i].VersionList[0].Length < 3)
                            {
                                ProgressReport(-1, GetResource("AddingRequiredComponentBefore")
                                    .Replace("%name%", componentListProvided[i].FriendlyName)
                                    .Replace("%parent%", firmwareComponent.FriendlyName));
                            }
                            else
                            {
                                string version = null;
                                GetComponentVersion(componentListProvided[i], devicePath, rootMountDevice, out version);
                                ValidateVersionString(ref version, componentListProvided[i]);
                                ProgressReport(-1, GetResource("AddingRequiredComponentBeforeVersion").Replace("%name%", componentListProvided[i].FriendlyName).Replace("%parent%", firmwareComponent.FriendlyName).Replace("%version%", version));
                            }

                            componentListBeingAddedInto.Insert(componentListProvided[i].RequiredBeforeIndex, componentListProvided[i]);

                            // Load in subsequent required components if they should be added.
                            if (componentListProvided[i].RequiredAfterList.Count > 0)
                            {
                                IncludeRequiredComponents(
                                    componentListProvided[i],
                                    ref componentListBeingAddedInto,
                                    componentListProvided,
                                    devicePath,
                                    rootMountDevice);
                            }

                            break;
                        }
                    }
                }
            }
        }

        private bool RootMountHasWriteAccess()
        {
            bool returnValue = false;
            List<string> response;
            RunCommand("mount", out response);
            returnValue = response[0].Contains("(rw");
            return returnValue;
        }

        private string GetMountPathPartition(string mountPath)
        {
            Log.Debug("Entering MatroxSv2Firmware.GetMountPathPartition with mountPath=" + mountPath);
            string partitionLabel = string.Empty;
            List<string> response = null;
            RunCommand("mount | grep \"" + mountPath + "\" ; echo $?", out response);
            if (response[response.Count - 1] == "0")
            {
                // First line is always the valid mount.
                string[] splitMount = response[0].Split(new char[0]);

                // Line should have the mounted device, then on, then the path
                partitionLabel = splitMount[0];
            }

            Log.Debug("Exiting MatroxSv2Firmware.GetMountPathPartition with partitionLabel=" + partitionLabel);

            return partitionLabel;
        }

        private int GetBlockSize(int fileSize)
        {
            int blockSize = 1024;
            while (fileSize % blockSize != 0)
            {
                blockSize /= 2;
            }

            return blockSize;
        }

        // Returns true if the current version is equal to or newer than the reference version.
        private bool VersionEqualOrNewer(string currentVersion, string referenceVersion)
        {
            Log.Debug("Entering MatroxSv2Firmware.VersionEqualOrNewer with currentVersion: " + currentVersion + " and referenceVersion: " + referenceVersion);

            if (referenceVersion.Length == 0)
            {
                return true;
            }

            if (currentVersion.Length == 0)
            {
                return false;
            }

            bool result = true;

            // Go through each section and compare them.
            string[] currentSplit = currentVersion.Split(new char[] { '.' });
            string[] referenceSplit = referenceVersion.Split(new char[] { '.' });

            int maxLength = referenceSplit.Length > currentSplit.Length ? referenceSplit.Length : currentSplit.Length;

            for (int i = 0; i < maxLength; i++)
            {
                int currentValue = currentSplit.Length > i ? System.Convert.ToInt32(
                    currentSplit[i],
                    System.Globalization.CultureInfo.InvariantCulture.NumberFormat) : 0;
                int referenceValue = referenceSplit.Length > i ? System.Convert.ToInt32(
                    referenceSplit[i],
                    System.Globalization.CultureInfo.InvariantCulture.NumberFormat) : 0;

                if (currentValue > referenceValue)
                {
                    break;
                }
                else if (currentValue < referenceValue)
                {
                    result = false;
                    break;
                }
            }

            Log.Debug("Exiting MatroxSv2Firmware.VersionEqualOrNewer");

            return result;
        }

        private void ValidateVersion(ref string version)
        {
            Log.Debug("Entering MatroxSv2Firmware.ValidateVersion with version: " + version);

            bool result = false;
            if (version.Length > 0)
            {
                string[] splitString = version.Split(new char[] { '.' });
                result = (splitString.Length == 4);
                if (result)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        try
                        {
                            System.Convert.ToInt32(splitString[i]);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Exception occurred in MatroxSv2Firmware.ValidateVersion", e);
                            result = false;
                            break;
                        }
                    }
                }
            }

            if (!result)
            {
                version = DefaultVersion;
            }

            Log.Debug("Exiting MatroxSv2Firmware.ValidateVersion");
        }

        /// <summary>
        /// Pairs a group name with its lock and with the components assigned to that group for the
        /// current update pass.
        /// </summary>
        private class ItemLock
        {
            public ItemLock(string name)
            {
                this.Name = name;
                this.Locker = new ReaderWriterLockSlim();
                this.FirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
            }

            private ItemLock()
            {

            }

            public ReaderWriterLockSlim Locker { get; private set; }

            public string Name { get; private set; }

            public List<MatroxSv2FirmwareComponents.FirmwareComponent> FirmwareComponentList { get; private set; }
        }
    }
}

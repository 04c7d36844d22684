/*
 * Drives a Windows Forms firmware updater for PCI devices. On load it parses command-line
 * switches, reads the update package contents from the executable's folder, and starts two
 * background workers. The first worker enumerates boards and starts one DeviceLocated thread per
 * device; each thread identifies its device, matches it to a package entry and registers it with
 * the ProgressTracker that fills the flow panel with device rows. The second worker polls those
 * rows every 100 ms to keep the status label and the update button current. The update button
 * starts a third worker that runs PerformUpdate on one thread per selected row and turns the
 * results into the process exit code, while ProgressReport routes all progress text to the list
 * box, the console, a per-device log file and the tracker.
 */
using Matrox;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Resources;
using System.Globalization;
using Microsoft.Deployment.Compression.Cab;
using Ionic.Zip;
using System.Threading;
using System.Text;
using static Sv2Updater.DeviceLocater;

namespace Sv2Updater
{
    /// <summary>
    /// This is the main user interface for the firmware updater
    /// </summary>
    public partial class FirmwareUpdaterUI : Form
    {
        /// <summary>
        /// Log4net object.
        /// </summary>
        protected static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets and sets the FileContentsList. This is the list of updateable components that we will loop through and
        /// compare against the devices.
        /// </summary>
        public static List<MatroxSv2FirmwareComponents.UpdatePackageContents> FileContentsList { get; set; }

        /// <summary>
        /// The resource manager, needed for internationalization
        /// </summary>
        public ResourceManager Resources { get; private set; }
        /// <summary>
        /// Separator between a row identifier and its text in every progress message;
        /// ProgressReport relies on it, splitting at the first colon and skipping two characters.
        /// </summary>
        private const string ColonSpace = ": ";
        /// <summary>
        /// Path separator used when the runtime separator is not a backslash; it also selects /tmp/
        /// as the default log folder.
        /// </summary>
        private const char ForwardSlash = '/';
        private const char BackSlash = '\\';
     
        /// <summary>
        /// Asks for a lock every time the thread count changes
        /// </summary>
        private ReaderWriterLockSlim detectionThreadCountLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Form heights with the log hidden and shown; their ratio is 500 / 320 = 1.5625, and the
        /// show/hide button multiplies or divides the current height by it.
        /// </summary>
        private const int ExpandedHeight = 500;
        private const int CollapsedHeight = 320;
        private const float HeightResizeRatio = (float)ExpandedHeight / CollapsedHeight;

        private IContainer components;
        private ProgressBar progressBar;
        private ListBox listBoxLog;
        private FlowLayoutPanel flowLayoutPanelDeviceList;
        private Button buttonUpdate;
        private BackgroundWorker backgroundWorkerUpdateFirmware;
        private BackgroundWorker backgroundWorkerAddDevices;
        private BackgroundWorker backgroundWorkerCheckSelection;
        private Label labelStatus;
        /// <summary>
        /// Reads the package contents file from the executable's folder during Load, which fills
        /// FileContentsList before any detection thread reads it.
        /// </summary>
        private MatroxSv2FirmwareComponents componentReader = new MatroxSv2FirmwareComponents();
        public Button buttonShowHideLog;
        private Button buttonAbort;
        private GroupBox groupBoxLine;

        /// <summary>
        /// Indicates whether or not progress log is being shown.
        /// </summary>
        private bool showingLog;
        private BackgroundWorker backgroundWorkerAutomaticallyStart;
        /// <summary>
        /// Created in Load; DeviceLocated and ProgressReport both use it, so neither may run before
        /// Load, which starts detection only after creating it.
        /// </summary>
        private ProgressTracker progressTracker;

        /// <summary>
        /// String to the updater's current executable directory.
        /// </summary>
        private string sourceFolder;
        private Button buttonBack;
        private Label labelStatusColumn;
        private Label labelVersionColumn;
        private Label labelSerialNumberColumn;

        /// <summary>
        /// True while an update process is runnning.
        /// </summary>
        private volatile bool updateInProgress;
        /// <summary>
        /// Number of DeviceLocated threads still running; it changes only inside
        /// IncrementDetectionThreadCount under the write lock, and the update button stays disabled
        /// while it is above zero.
        /// </summary>
        private int detectionThreadCount;
        /// <summary>
        /// Backslash on Windows, forward slash elsewhere; it is used to trim the executable path to
        /// its folder and to terminate a log folder given with /l.
        /// </summary>
        private char folderCharacter;
        /// <summary>
        /// Cleared in OnFormClosing; the selection-polling worker loops only while it is true.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// The parameters of the update
        /// </summary>
        private UpdateParameters updateParameters;
        /// <summary>
        /// Set by /g or /s; after detection the update starts without user input, and once the
        /// update finishes the process exits.
        /// </summary>
        private bool automaticallyStartUpdate;
        /// <summary>
        /// Upper-cased value of /id; a value with a colon is read as PCB number and subsystem ID,
        /// otherwise as a PCB number alone.
        /// </summary>
        private string forceIdentifier;
        /// <summary>
        /// True while the board enumeration worker runs; together with the thread count it keeps
        /// the progress bar visible.
        /// </summary>
        private volatile bool detectionRunning;

        /// <summary>
        /// Used to ignore button events caused by setting focus. Focus setting can trigger these events.
        /// </summary>
        private volatile bool settingFocus;
        /// <summary>
        /// Process exit code: starts at 0 and becomes 1 when any selected device reports an update
        /// error.
        /// </summary>
        private int returnErrorLevel;
        private NativeMethods.UpdateClient_Callback updateClientCallback;
        private bool silent;
        /// <summary>
        /// Path from /cab or /zip; buttonUpdate_Click unpacks it into the executable's folder
        /// before starting the update.
        /// </summary>
        private string compressedFile;

        /// <summary>
        /// Set by the Cancel button so that OnFormClosing exits with code 1 even when no device is
        /// selected.
        /// </summary>
        private bool cancelButtonClicked;

        /// <summary>
        /// A String to the folder where persistent log files are kept.
        /// </summary>
        private string persistentLogFolder;

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FirmwareUpdaterUI));
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.listBoxLog = new System.Windows.Forms.ListBox();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.flowLayoutPanelDeviceList = new System.Windows.Forms.FlowLayoutPanel();
            this.labelStatus = new System.Windows.Forms.Label();
            this.backgroundWorkerUpdateFirmware = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerAddDevices = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorkerCheckSelection = new System.ComponentModel.BackgroundWorker();
            this.buttonShowHideLog = new System.Windows.Forms.Button();
            this.backgroundWorkerAutomaticallyStart = new System.ComponentModel.BackgroundWorker();
            this.buttonAbort = new System.Windows.Forms.Button();
            this.groupBoxLine = new System.Windows.Forms.GroupBox();
            this.buttonBack = new System.Windows.Forms.Button();
            this.labelStatusColumn = new System.Windows.Forms.Label();
            this.labelVersionColumn = new System.Windows.Forms.Label();
            this.labelSerialNumberColumn = new System.Windows.Forms.Label();
            this.groupBoxLine.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(135, 400);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(278, 20);
            this.progressBar.TabIndex = 6;
            // 
            // listBoxLog
            // 
            this.listBoxLog.FormattingEnabled = true;
            this.listBoxLog.Location = new System.Drawing.Point(15, 869);
            this.listBoxLog.Name = "listBoxLog";
            this.listBoxLog.ScrollAlwaysVisible = true;
            this.listBoxLog.Size = new System.Drawing.Size(521, 160);
            this.listBoxLog.TabIndex = 8;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonUpdate.Location = new System.Drawing.Point(1304, 18);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(74, 22);
            this.buttonUpdate.TabIndex = 12;
            this.buttonUpdate.Text = "ButtonUpdate";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // flowLayoutPanelDeviceList
            // 
            this.flowLayoutPanelDeviceList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanelDeviceList.AutoScroll = true;
            this.flowLayoutPanelDeviceList.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.flowLayoutPanelDeviceList.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanelDeviceList.Location = new System.Drawing.Point(13, 26);
            this.flowLayoutPanelDeviceList.Name = "flowLayoutPanelDeviceList";
            this.flowLayoutPanelDeviceList.Size = new System.Drawing.Size(466, 210);
            this.flowLayoutPanelDeviceList.TabIndex = 0;
            this.flowLayoutPanelDeviceList.WrapContents = false;
            // 
            // labelStatus
            // 
            this.labelStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelStatus.Location = new System.Drawing.Point(107, 390);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(278, 22);
            this.labelStatus.TabIndex = 10;
            this.labelStatus.Text = "labelStatus";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // backgroundWorkerUpdateFirmware
            // 
            this.backgroundWorkerUpdateFirmware.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUpdateFirmware_DoWork);
            // 
            // backgroundWorkerAddDevices
            // 
            this.backgroundWorkerAddDevices.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerAddDevices_DoWork);
            // 
            // backgroundWorkerCheckSelection
            // 
            this.backgroundWorkerCheckSelection.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerCheckSelection_DoWork);
            // 
            // buttonShowHideLog
            // 
            this.buttonShowHideLog.Location = new System.Drawing.Point(424, 856);
            this.buttonShowHideLog.Name = "buttonShowHideLog";
            this.buttonShowHideLog.Size = new System.Drawing.Size(129, 22);
            this.buttonShowHideLog.TabIndex = 13;
            this.buttonShowHideLog.Text = "buttonShowHideLog";
            this.buttonShowHideLog.UseVisualStyleBackColor = true;
            this.buttonShowHideLog.Click += new System.EventHandler(this.buttonShowHideLog_Click);
            this.buttonShowHideLog.Visible = false;
            // 
            // backgroundWorkerAutomaticallyStart
            // 
            this.backgroundWorkerAutomaticallyStart.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerAutomaticallyStart_DoWork);
            // 
            // buttonAbort
            // 
            this.buttonAbort.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonAbort.Location = new System.Drawing.Point(1395, 18);
            this.buttonAbort.Name = "buttonAbort";
            this.buttonAbort.Size = new System.Drawing.Size(74, 22);
            this.buttonAbort.TabIndex = 14;
            this.buttonAbort.Text = "ButtonAbort";
            this.buttonAbort.UseVisualStyleBackColor = true;
            this.buttonAbort.Click += new System.EventHandler(this.buttonAbort_Click);
            // 
            // groupBoxLine
            // 
            this.groupBoxLine.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxLine.Controls.Add(this.buttonBack);
            this.groupBoxLine.Controls.Add(this.buttonUpdate);
            this.groupBoxLine.Controls.Add(this.buttonAbort);
            this.groupBoxLine.Location = new System.Drawing.Point(-990, 246);
            this.groupBoxLine.Name = "groupBoxLine";
            this.groupBoxLine.Size = new System.Drawing.Size(1505, 60);
            this.groupBoxLine.TabIndex = 15;
            this.groupBoxLine.TabStop = false;
            // 
            // buttonBack
            // 
            this.buttonBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBack.Enabled = false;
            this.buttonBack.Location = new System.Drawing.Point(1230, 18);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(74, 22);
            this.buttonBack.TabIndex = 15;
            this.buttonBack.Text = "ButtonBack";
            this.buttonBack.UseVisualStyleBackColor = true;
            // 
            // labelStatusColumn
            // 
            this.labelStatusColumn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatusColumn.AutoSize = true;
            this.labelStatusColumn.Location = new System.Drawing.Point(333, 13);
            this.labelStatusColumn.Name = "labelStatusColumn";
            this.labelStatusColumn.Size = new System.Drawing.Size(59, 13);
            this.labelStatusColumn.TabIndex = 16;
            this.labelStatusColumn.Text = "labelStatus";
            // 
            // labelVersionColumn
            // 
            this.labelVersionColumn.AutoSize = true;
            this.labelVersionColumn.Location = new System.Drawing.Point(149, 13);
            this.labelVersionColumn.Name = "labelVersionColumn";
            this.labelVersionColumn.Size = new System.Drawing.Size(64, 13);
            this.labelVersionColumn.TabIndex = 17;
            this.labelVersionColumn.Text = "labelVersion";
            // 
            // labelSerialNumberColumn
            // 
            this.labelSerialNumberColumn.AutoSize = true;
            this.labelSerialNumberColumn.Location = new System.Drawing.Point(24, 13);
            this.labelSerialNumberColumn.Name = "labelSerialNumberColumn";
            this.labelSerialNumberColumn.Size = new System.Drawing.Size(92, 13);
            this.labelSerialNumberColumn.TabIndex = 18;
            this.labelSerialNumberColumn.Text = "labelSerialNumber";
            // 
            // FirmwareUpdaterUI
            // 
            this.AcceptButton = this.buttonUpdate;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(493, 302);
            this.Controls.Add(this.labelSerialNumberColumn);
            this.Controls.Add(this.labelVersionColumn);
            this.Controls.Add(this.labelStatusColumn);
            this.Controls.Add(this.groupBoxLine);
            this.Controls.Add(this.flowLayoutPanelDeviceList);
            this.Controls.Add(this.buttonShowHideLog);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.listBoxLog);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FirmwareUpdaterUI";
            this.Text = "PciUpdaterTitle";
            this.Load += new System.EventHandler(this.FirmwareUpdaterUI_Load);
            this.groupBoxLine.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Initiates a FirmwareUpdaterUI object.
        /// </summary>
        public FirmwareUpdaterUI()
        {
            // Resources and the static row labels are assigned before InitializeComponent so that
            // any device row created afterwards picks up translated captions.
            this.Resources = UpdaterResources.GetResources();
            DeviceProgressIndicatorControl.LabelSerialNumber = Resources.GetString("LabelSerialNumber");
            DeviceProgressIndicatorControl.LabelVersion = Resources.GetString("LabelVersion");
            InitializeComponent();
            buttonUpdate.Text = Resources.GetString("Next");
            buttonAbort.Text = Resources.GetString("Cancel");
            buttonBack.Text = Resources.GetString("Back");
            labelStatus.Text = Resources.GetString("LabelSelected");
            labelSerialNumberColumn.Text = Resources.GetString("SerialNumber");
            labelVersionColumn.Text = Resources.GetString("Version");
            labelStatusColumn.Text = Resources.GetString("Status");
            this.Text = Resources.GetString("PciUpdaterTitle");
            buttonShowHideLog.Text = Resources.GetString("ShowLog");
            // Keeps a delegate for the client callback in a field for the lifetime of the form.
            updateClientCallback = UpdateClientCallback;
            Icon = (Icon)Resources.GetObject("MainIcon", CultureInfo.CurrentUICulture);
            // Cleared here and filled by the enumeration worker with one "rack serial:index" entry
            // per board.
            NativeMethods.avslDeviceList = new List<string>();

            // Still the full executable path at this point; Load trims it to the containing
            // folder, including the trailing separator.
            sourceFolder = Application.ExecutablePath;
            if (Path.DirectorySeparatorChar == BackSlash)
            {
                // A path starting with two backslashes is a UNC network path; the warning is shown
                // and the application asked to exit.
                if (sourceFolder.StartsWith("\\\\"))
                {
                    MessageBox.Show(Resources.GetString("ErrorNetworkExecution"), Resources.GetString("PciUpdaterTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Application.Exit();
                }

                folderCharacter = BackSlash;
                // On Windows, log files go to a subfolder of the ProgramData environment folder
                // whose name comes from resources; /l can override it in Load.
                persistentLogFolder = Environment.GetEnvironmentVariable("ProgramData") + BackSlash + Resources.GetString("PersistentLogLocation") + BackSlash;
            }
            else
            {
                folderCharacter = ForwardSlash;
                persistentLogFolder = ForwardSlash + "tmp" + ForwardSlash;
            }
        }

        /// <summary>
        /// This method increments and decrements the detection thread count.
        /// </summary>
        /// <param name="add"></param>
        private void IncrementDetectionThreadCount(bool add)
        {
            // The write lock makes the increment and the following control update one step, so two
            // threads finishing together cannot show a stale count.
            detectionThreadCountLocker.EnterWriteLock();
            if (add)
            {
                detectionThreadCount++;
            }
            else
            {
                detectionThreadCount--;
            }
            // The count is passed in because UpdateControls would otherwise take the read lock,
            // and ReaderWriterLockSlim with its default no-recursion policy throws if a read lock
            // is requested while the same thread holds the write lock.
            UpdateControls(detectionThreadCount);
            detectionThreadCountLocker.ExitWriteLock();
        }

        /// <summary>
        /// Updates progress bar and update button.
        /// While detection is running or device detection threads are active, the progress
        /// bar will be visible, and the update button will be disabled.
        /// </summary>
        private void UpdateControls(int detectionCount = -100)
        {
            // -100 marks "no count supplied": the current count is then read under the read lock;
            // callers already holding the write lock pass the count instead.
            if (detectionCount == -100)
            {
                detectionThreadCountLocker.EnterReadLock();
                detectionCount = detectionThreadCount;
                detectionThreadCountLocker.ExitReadLock();
            }

            // Example: with enumeration finished and two DeviceLocated threads left, the bar stays
            // visible and the update button stays disabled until the count reaches 0.
            bool progressBarVisible = detectionRunning || detectionCount > 0;

            try
            {
                // Invoke marshals to the UI thread, since this runs on detection threads; a
                // failure such as a form already disposed is logged and ignored.
                buttonUpdate.Invoke((MethodInvoker)delegate { SetControlEnabled(buttonUpdate, detectionCount == 0); });
                progressBar.Invoke((MethodInvoker)delegate { SetControlVisible(progressBar, progressBarVisible); });
            }
            catch (Exception exc)
            {
                Log.Debug("Exception occurred in UpdateControls: ", exc);
            }
        }

        /// <summary>
        /// This method handles progress updates and logging
        /// </summary>
        /// <param name="percentComplete"></param>
        /// <param name="message"></param>
        private void ProgressReport(int percentComplete, string message)
        {
            // Messages must have the form "identifier: text". For "DEVICE 1: Detecting", i is 8,
            // the identifier is "DEVICE 1" and the text after the colon and space is "Detecting".
            // A message without a colon makes Substring(0, -1) throw ArgumentOutOfRangeException.
            int i = message.IndexOf(':');
            string identifier = message.Substring(0, i);
            // Blank text is kept out of the list box, console and log file, yet the tracker below
            // still receives the percentage.
            if (!string.IsNullOrWhiteSpace(message.Substring(i + 2)))
            {
                // Only non-negative percentages are appended, so 40 yields "... (40%)" while
                // markers such as -1, -100 and -300 add nothing.
                string logText = message + (percentComplete >= 0 ? "  (" + percentComplete.ToString() + "%)" : "");
                try
                {
                    // BeginInvoke queues the list box update without blocking the reporting thread
                    // on the UI thread.
                    listBoxLog.BeginInvoke((MethodInvoker)delegate { AddItemToListBox(this.listBoxLog, logText); });
                    Console.WriteLine(logText);
                    // Each identifier gets its own append-only log file in the persistent log
                    // folder, one time-stamped line per message; write errors are logged and the
                    // tracker update still happens.
                    StreamWriter sw = File.AppendText(persistentLogFolder + identifier + ".log");
                    sw.WriteLine(DateTime.Now + ColonSpace + message.Substring(i + 2));
                    sw.Close();
                }
                catch (Exception exc)
                {
                    Log.Debug("Exception occurred in ProgressReport: ", exc);
                }
            }
            progressTracker.UpdateItem(identifier, percentComplete, message.Substring(i + 2));
        }

        /// <summary>
        /// This method is needed to support multi-threaded operation of a listbox
        /// </summary>
        /// <param name="listBox"></param>
        /// <param name="logMessage"></param>
        private void AddItemToListBox(ListBox listBox, string logMessage)
        {
            listBox.Items.Add(logMessage);
            // Scrolls so the newest item stays visible: with a 156-pixel client height and
            // 13-pixel items, 12 items fit, so 20 items give a top index of 20 - 12 + 1 = 9, and
            // fewer than 12 items give 0.
            int itemsFit = listBox.ClientSize.Height / listBox.ItemHeight;
            listBox.TopIndex = Math.Max(listBox.Items.Count - itemsFit + 1, 0);
        }

        /// <summary>
        /// Does nothing
        /// </summary>
        /// <returns></returns>
        private NativeMethods.UpdateStatus UpdateClientCallback(UInt32 uiDeviceIndex, UInt32 uiEvent, UInt32 uiData, IntPtr pvContext)
        {            
            return NativeMethods.UpdateStatus.Status_OK;
        }

        /// <summary>
        /// This method handles each device that is found one at a time as the device identification thread is being run.
        /// This is where the product identification, and version and status reporting is done. These devices are then added
        /// to a list which will be later updated.
        /// </summary>
        /// <param name="device"></param>
        public void DeviceLocated(Device device)
        {
            // Runs on its own thread per device. The matching decrement sits after the catch
            // block, so the count drops even when identification throws.
            IncrementDetectionThreadCount(true);
            UInt32 uiDevice = System.Convert.ToUInt32(device.Address);
            // Temporary row name until the serial number is known; address "0" becomes "DEVICE 1".
            string progressCell = "DEVICE " + (uiDevice + 1);
            progressTracker.AddItem(progressCell);
            ProgressReport(1, progressCell + ColonSpace + Resources.GetString("DetectingStatus"));
            MatroxSv2Device.ProductInformation productInformation = new MatroxSv2Device.ProductInformation();
            List<MatroxSv2Device.NameValuePair> nameValueCollection = new List<MatroxSv2Device.NameValuePair>();
            try
            {
                MatroxSv2PciDevice thisDevice = new MatroxSv2PciDevice(device.Address, ProgressReport, sourceFolder, device.SerialNumber, Resources);
                // A false result is reported as an update already in progress on that device; no
                // package matching is attempted.
                if (thisDevice.GetVersionInformation(ref productInformation, ref nameValueCollection, 0))
                {
                    thisDevice.Firmware.ProductInformation = productInformation;
                    if (string.IsNullOrWhiteSpace(productInformation.SerialNumber))
                    {
                        // Without a serial number the device cannot be keyed in the tracker, so it
                        // stays under its temporary row name marked as failed.
                        ProgressReport(-100, progressCell + ColonSpace + Resources.GetString("DetectionFailedStatus"));
                    }
                    else
                    {
                        MatroxSv2FirmwareComponents.UpdatePackageContents fileContents = null;
                        // The /id= identity, or an unbranded match below, applies to this device alone.
                        string forceIdentifier = this.forceIdentifier;
                        // An unbranded identifier has the form "PCB prefix:subsystem ID"; the
                        // first package whose prefix starts the device's PCB number and whose
                        // subsystem ID matches exactly overrides any /id value for this device.
                        foreach (MatroxSv2FirmwareComponents.UpdatePackageContents contentsTemp in FileContentsList)
                        {
                            if (!string.IsNullOrWhiteSpace(contentsTemp.UnbrandedProductIdentifier))
                            {
                                string[] subsysPcbTemp = contentsTemp.UnbrandedProductIdentifier.Split(':');
                                if (productInformation.PcbNumber.StartsWith(subsysPcbTemp[0]) && productInformation.SubsysID == subsysPcbTemp[1])
                                {
                                    // updateParameters is a form field shared by all detection
                                    // threads, so the forced PAR file update applies to every
                                    // device handled after it.
                                    forceIdentifier = contentsTemp.UnbrandedProductIdentifier;
                                    updateParameters |= UpdateParameters.ForceParFileUpdate;
                                    break;
                                }
                            }
                        }

                        // The forced identity replaces what the device reported, so the package
                        // search below matches against it instead of the hardware values.
                        if (!string.IsNullOrWhiteSpace(forceIdentifier))
                        {
                            if (forceIdentifier.Contains(':'))
                            {
                                string[] subsysPcb = forceIdentifier.Split(':');
                                productInformation.PcbNumber = subsysPcb[0];
                                productInformation.SubsysID = subsysPcb[1];
                            }
                            else
                            {
                                productInformation.PcbNumber = forceIdentifier;
                            }
                        }

                        device.SerialNumber = productInformation.SerialNumber;
                        thisDevice.UniqueIdentifier = productInformation.SerialNumber;
                        // From here on the device's row, log file and progress messages are keyed
                        // by serial number instead of the temporary name.
                        progressTracker.ChangeIdentifier(progressCell, device.SerialNumber);

                        // Picks the first package, in file order, that lists an identifier
                        // matching this device; later matching packages are ignored.
                        foreach (MatroxSv2FirmwareComponents.UpdatePackageContents fileContentsTemp in FileContentsList)
                        {
                            bool searchSucceeded = false;
                            foreach (string productIdentifierTemp in fileContentsTemp.ProductIdentifierList)
                            {
                                // Identifiers with a colon need both a PCB-number prefix match and
                                // an exact subsystem match; identifiers without one need only the
                                // prefix. Example: "ABC" matches PCB "ABC123" whatever its
                                // subsystem.
                                if (productIdentifierTemp.Contains(':'))
                                {
                                    string[] subsysPcb = productIdentifierTemp.Split(':');
                                    if (productInformation.PcbNumber.StartsWith(subsysPcb[0]) && productInformation.SubsysID == subsysPcb[1])
                                    {
                                        searchSucceeded = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (productInformation.PcbNumber.StartsWith(productIdentifierTemp))
                                    {
                                        searchSucceeded = true;
                                        break;
                                    }
                                }
                            }
                            if (searchSucceeded)
                            {
                                string productManufacturerName = productInformation.OriginalProductInformation.Manufacturer;
                                // A manufacturer mismatch rejects the package only when both the
                                // device and the package name a manufacturer; a blank on either
                                // side lets the match stand.
                                if (!string.IsNullOrWhiteSpace(productManufacturerName) && !string.IsNullOrWhiteSpace(fileContentsTemp.Manufacturer) && productManufacturerName != fileContentsTemp.Manufacturer)
                                {
                                    searchSucceeded = false;
                                }
                            }
                            if (searchSucceeded)
                            {
                                // Each device gets its own contents object and new component
                                // lists, so selecting or dropping components for one device leaves
                                // FileContentsList and other devices' lists untouched.
                                MatroxSv2FirmwareComponents.UpdatePackageContents fileContentsCopy = new MatroxSv2FirmwareComponents.UpdatePackageContents();
                                fileContentsCopy.FileName = fileContentsTemp.FileName;
                                fileContentsCopy.UnbrandedProductIdentifier = fileContentsTemp.UnbrandedProductIdentifier;
                                fileContentsCopy.DevicePath = fileContentsTemp.DevicePath;
                                fileContentsCopy.MaximumHardwareVersion = fileContentsTemp.MaximumHardwareVersion;
                                fileContentsCopy.MinimumHardwareVersion = fileContentsTemp.MinimumHardwareVersion;
                                fileContentsCopy.ProductIdentifierList = fileContentsTemp.ProductIdentifierList;
                                fileContentsCopy.Version = fileContentsTemp.Version;
                                fileContentsCopy.FirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
                                fileContentsCopy.CompleteFirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();

                                foreach (var firmwareComponent in fileContentsTemp.FirmwareComponentList)
                                {
                                    // The same copied component is added to both lists, so both
                                    // lists refer to identical component objects for this device.
                                    MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponentCopy = MatroxSv2FirmwareComponents.FirmwareComponent.Copy(firmwareComponent);
                                    fileContentsCopy.FirmwareComponentList.Add(firmwareComponentCopy);
                                    fileContentsCopy.CompleteFirmwareComponentList.Add(firmwareComponentCopy);
                                }

                                foreach (var supportFile in fileContentsTemp.SupportFileList)
                                {
                                    fileContentsCopy.SupportFileList.Add(supportFile);
                                }

                                fileContents = fileContentsCopy;
                                break;
                            }
                        }
                        if (fileContents == null)
                        {
                            ProgressReport(-100, device.SerialNumber + ColonSpace + Resources.GetString("UnsupportedDeviceStatus"));
                            if (thisDevice.Connected)
                            {
                                // Devices with no matching package are rebooted before being
                                // released.
                                NativeMethods.UpdateClient_Reboot(System.Convert.ToUInt32(device.Address), 0);
                            }
                        }
                        else
                        {
                            progressTracker.AddItem(device.SerialNumber, thisDevice, fileContents);

                            //If we detect a device with the same serial number as a log, remove the log file
                            if (File.Exists(persistentLogFolder + device.SerialNumber + ".log"))
                            {
                                File.Delete(persistentLogFolder + device.SerialNumber + ".log");
                            }

                            //Log identification and temperature sensor information
                            ProgressReport(-1, device.SerialNumber + ColonSpace + Resources.GetString("DeviceIdentifiedAs") + productInformation.ProductIdentifier);
                            ProgressReport(-1, device.SerialNumber + ColonSpace + Resources.GetString("SerialNumber") + ColonSpace + productInformation.SerialNumber);
                           
                            if (!string.IsNullOrWhiteSpace(productInformation.Sv2Temperature))
                            {
                                ProgressReport(-1, device.SerialNumber + ColonSpace + Resources.GetString("SV2")+ Resources.GetString("Temperature") + ColonSpace + productInformation.Sv2Temperature);
                            }
                            if (productInformation.FpgaTemperatureList != null) 
                            {
                                foreach (MatroxSv2Device.NameValuePair nameValuePair in productInformation.FpgaTemperatureList) 
                                {
                                    ProgressReport(-1, device.SerialNumber + ColonSpace + nameValuePair.Name + Resources.GetString("Temperature") + ColonSpace + nameValuePair.Value);
                                }
                            }
                                       
                            // Success preselects the device for update, UpdateNotRequired
                            // reboots it and shows it as updated, and any other state marks it
                            // unsupported.
                            UpdateReturnState initialUpdateReturnState = thisDevice.CanUpdate(fileContents, updateParameters, nameValueCollection);
                            
                            // The version is recorded on the row before the result is applied.
                            progressTracker.SetVersion(device.SerialNumber, thisDevice.Firmware.Version);
                            if (initialUpdateReturnState == UpdateReturnState.Success)
                            {
                                //No check for update required is performed because update has been checked for. In addition to this
                                //it is done in DeviceProgressIndicatorControl.SelectedChangedEvent() and in CanUpdate().
                                progressTracker.SelectItem(device.SerialNumber, true);
                                progressTracker.UpdateItem(device.SerialNumber, -300, Resources.GetString("UpdateRequiredStatus"));
                            }
                            else if (initialUpdateReturnState == UpdateReturnState.UpdateNotRequired)
                            {
                                if (thisDevice.Connected)
                                {
                                    NativeMethods.UpdateClient_Reboot(System.Convert.ToUInt32(device.Address), 0);
                                }
                                ProgressReport(-1, device.SerialNumber + ColonSpace + Resources.GetString("UpdateNotRequired"));
                                progressTracker.UpdateItem(device.SerialNumber, 100, Resources.GetString("UpdatedStatus"));
                            }
                            else
                            {
                                progressTracker.UpdateItem(device.SerialNumber, -100, Resources.GetString("Unsupported"));
                            }
                        }
                        // Releases the native connection regardless of the outcome above, so the
                        // update step later reconnects as it needs.
                        if (thisDevice.Connected)
                        {
                            NativeMethods.Disconnect(uiDevice);
                            thisDevice.Connected = false;
                        }
                    }
                }
                else
                {
                    ProgressReport(-100, progressCell + ColonSpace + Resources.GetString("UpdateInProgressStatus"));
                }
            }
            catch (Exception exc)
            {
                Log.Debug("Exception occurred in DeviceLocated: ", exc);
            }
            IncrementDetectionThreadCount(false);
        }

        /// <summary>
        /// This method takes a string returned by avslGetBoardInfo() and converts it to a .NET String type.
        /// Only the bytes before the first 0 (null terminator) are decoded.
        /// </summary>
        /// <param name="stringBytes"></param>
        /// <returns></returns>
        private string GetStringFromByteArray(byte[] stringBytes)
        {
            int i;
            // Scans for the first zero byte; a 32-byte buffer whose first zero is at index 5
            // decodes bytes 0 to 4, and a buffer with no zero decodes all 32.
            for (i = 0; i < stringBytes.Length; i++)
            {
                if (stringBytes[i] == 0)
                {
                    break;
                }
            }
            // UTF8Encoding.Default resolves to the static Encoding.Default, so decoding follows
            // the platform default encoding.
            return UTF8Encoding.Default.GetString(stringBytes, 0, i);
        }

        private void backgroundWorkerAddDevices_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread; the form stays disabled until every DeviceLocated thread
            // has finished.
            detectionRunning = true;
            List<System.Threading.Thread> updateThreadList = new List<System.Threading.Thread>();
            this.Invoke((MethodInvoker)delegate { SetControlEnabled(this, false); });
            UInt32 uiDeviceCount = 0;

            try
            {
                // The board API is queried first; if it fails or finds no boards, uiDeviceCount
                // stays 0 and the device count from the update client is used instead.
                NativeMethods.AVSL_Error err = NativeMethods.avslGetBoardCount(out uiDeviceCount);
                if ((err == NativeMethods.AVSL_Error.ERR_NONE) && (uiDeviceCount > 0))
                {
                    // The same buffers are reused for each board, holding up to 32 bytes per
                    // string.
                    byte[] SerialStr = new byte[32];
                    byte[] SdiStr = new byte[32];
                    byte[] BoardStr = new byte[32];
                    byte[] DeviceStr = new byte[32];
                    byte[] MacStr = new byte[32];
                    UInt32 AvslBoardId = 0;
                    UInt32 AvslNumBoard = 0;

                    for (int uiIdx = 0; uiIdx < uiDeviceCount; uiIdx++)
                    {
                        err = NativeMethods.avslGetBoardInfo((uint)uiIdx, SerialStr, SdiStr, BoardStr, DeviceStr, MacStr, out AvslBoardId, out AvslNumBoard);
                        string rackSerialNumber = GetStringFromByteArray(SdiStr);
                        // Records each board's rack serial number with its index in the shared
                        // native device list.
                        NativeMethods.avslDeviceList.Add(rackSerialNumber + ":" + uiIdx);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Debug("Exception occurred in backgroundWorkerAddDevices_DoWork: ", exc);
            }
            if (uiDeviceCount == 0)
            {
                uiDeviceCount = NativeMethods.GetDeviceCount();
            }
            if (uiDeviceCount > 0)
            {
                for (int uiCount = 0; uiCount < uiDeviceCount; uiCount++)
                {
                    // Create Device, note that only the address is logged at this time
                    var device = new Device();
                    device.Location = DeviceLocater.Location.PCI_UpdateClientServer;
                    device.Address = uiCount.ToString();
                    System.Threading.Thread updateThread = new System.Threading.Thread(() => DeviceLocated(device));
                    updateThread.Start();
                    updateThreadList.Add(updateThread);
                }
            }
            if (uiDeviceCount > 0)
            {
                // Polls once a second until no DeviceLocated thread is alive.
                bool complete = false;
                while (!complete)
                {
                    System.Threading.Thread.Sleep(1000);
                    complete = true;
                    foreach (System.Threading.Thread updateThread in updateThreadList)
                    {
                        if (updateThread.IsAlive)
                        {
                            complete = false;
                            break;
                        }
                    }
                }
            }
            else if (this.TopLevel)
            {
                // With no devices found, the update button becomes Close; clicking it with nothing
                // selected exits with the current error level.
                buttonUpdate.Invoke((MethodInvoker)delegate { SetControlText(this.buttonUpdate, this.Resources.GetString("Close")); });
            }
            progressBar.Invoke((MethodInvoker)delegate { SetControlVisible(this.progressBar, false); });
            this.Invoke((MethodInvoker)delegate { SetControlEnabled(this, true); });

            // Cleared only after the threads finish, so UpdateControls keeps the progress bar
            // shown throughout enumeration.
            detectionRunning = false;

            if (automaticallyStartUpdate)
            {
                if (silent)
                {
                    this.Invoke((MethodInvoker)delegate { this.Hide(); });
                }
                // Called directly from this worker thread; buttonUpdate_Click touches its controls
                // through Invoke.
                buttonUpdate_Click(this, new EventArgs());
            }
            else if (this.FormBorderStyle == FormBorderStyle.None && folderCharacter == BackSlash)
            {
                // Borderless Windows runs get a simulated click on the update button; settingFocus
                // makes buttonUpdate_Click swallow that click, so the window is activated without
                // starting the update.
                this.Invoke((MethodInvoker)delegate { MouseClickThisControl(buttonUpdate); });
            }
        }

        private void MouseClickThisControl(Control control)
        {
            // Must be set before the click is injected, because the click is handled on the UI
            // thread once the synthesized input arrives.
            settingFocus = true;

            NativeMethods.RECT position = new NativeMethods.RECT();

            NativeMethods.GetWindowRect(control.Handle, ref position);

            // Places the cursor 10 pixels right and 8 pixels below the control's top-left corner
            // in screen coordinates, then presses and releases the left button there.
            NativeMethods.SetCursorPos(position.Left + 10, position.Top + 8);

            NativeMethods.mouse_event((uint)NativeMethods.MouseEvent.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
            NativeMethods.mouse_event((uint)NativeMethods.MouseEvent.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
        }

        /// <summary>
        /// This method handles initialization for the FirmwareUpdaterUI form. It begins any threads needed at startup,
        /// but they might not finish before the OnClosing() event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FirmwareUpdaterUI_Load(object sender, EventArgs e)
        {
            running = true;
            // The tracker must exist before detection starts because every progress message is
            // forwarded to it.
            progressTracker = new ProgressTracker(progressBar, flowLayoutPanelDeviceList);
            progressTracker.Initialize();

            updateParameters = UpdateParameters.Default;

            string[] arguments = Environment.GetCommandLineArgs();
            for (int i = 1; i < arguments.Length; i++)
            {
                string argument = arguments[i];
                // Switches are matched by prefix, case-insensitively, so "/update=all" counts as
                // /u with value "all"; arguments without "=" are handled in the else branch.
                string[] parameter = argument.Split('=');
                string parameterCheck = parameter[0].ToLower();
                if (parameter.Length > 1)
                {
                    if (parameterCheck.StartsWith("/u"))
                    {
                        if (parameter[1].ToLower().StartsWith("a"))
                        {
                            // Any value starting with "a" turns on updating of all selected
                            // components; other values leave the defaults.
                            updateParameters |= UpdateParameters.UpdateAllSelectedComponents;
                        }
                    }
                    else if (parameterCheck.StartsWith("/id"))
                    {
                        forceIdentifier = parameter[1].ToUpper();
                        // A forced identity also forces the PAR file update for every device.
                        updateParameters |= UpdateParameters.ForceParFileUpdate;
                    }
                    else if (parameterCheck.StartsWith("/cab") || parameterCheck.StartsWith("/zip"))
                    {
                        compressedFile = parameter[1];
                    }
                    else if (parameterCheck.StartsWith("/l"))
                    {
                        persistentLogFolder = parameter[1];
                        if (persistentLogFolder.StartsWith("\""))
                        {
                            // Strips surrounding quotes and ensures a trailing separator:
                            // /l="C:\logs" becomes C:\logs\ on Windows.
                            persistentLogFolder = persistentLogFolder.Trim('"');
                        }
                        if (!persistentLogFolder.EndsWith(folderCharacter.ToString()))
                        {
                            persistentLogFolder = persistentLogFolder + folderCharacter;
                        }
                    }
                    else if (parameterCheck.StartsWith("/parent") && !silent)
                    {
                        int parentWindowIntPtr = 0;
                        if (Int32.TryParse(parameter[1], out parentWindowIntPtr))
                        {
                            // The value is a window handle in decimal; this window is moved to
                            // that window's top-left corner and brought to the front.
                            IntPtr parentWindow = (IntPtr)parentWindowIntPtr;
                            NativeMethods.RECT rctParent = new NativeMethods.RECT();

                            NativeMethods.GetWindowRect(parentWindow, ref rctParent);

                            Left = rctParent.Left;
                            Top = rctParent.Top;

                            NativeMethods.SetForegroundWindow(this.Handle);
                            NativeMethods.BringWindowToTop(this.Handle);
                        }
                    }
                }
                else
                {
                    // /g starts the update automatically; /s does the same silently and moves the
                    // window far off-screen, then the enumeration worker hides it.
                    if (parameterCheck.StartsWith("/g") || parameterCheck.StartsWith("/s")){
                        automaticallyStartUpdate = true;

                        if (parameterCheck.StartsWith("/s")){
                            silent = true;
                            Left = -99999;
                        }
                    }
                }
            }

            try
            {
                // Creation failures are ignored; ProgressReport then catches the failing file
                // writes and only logs them.
                Directory.CreateDirectory(persistentLogFolder);
            }
            catch
            {
                //Insufficient permissions to create the folder.
            }

            // Trims the executable path after its last separator, so a path ending in \Updater.exe
            // keeps only its folder and trailing backslash.
            sourceFolder = sourceFolder.Substring(0, sourceFolder.LastIndexOf(folderCharacter) + 1);

            // Must complete before the workers start, since DeviceLocated iterates
            // FileContentsList.
            FileContentsList = componentReader.ReadContentsFile(sourceFolder);
            backgroundWorkerAddDevices.RunWorkerAsync();
            backgroundWorkerCheckSelection.RunWorkerAsync();
        }
    
        /// <summary>
        /// This method finds all of the devices in the deviceList and calls the backgroundWorkerUpdateFirmware to perform the update. It
        /// exits the application if there are no devices to update. If the compressed file parameter is set, then the compressed file is
        /// extracted to the source folder with the relevant files.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            // Swallows the one click injected by MouseClickThisControl, then resets the flag so
            // the next real click works.
            if (settingFocus)
            {
                settingFocus = false;
                return;
            }

            int deviceCount = 0;
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    deviceCount++;
                }
            }
            // With no selected rows the process exits; this also serves the button once it reads
            // Close.
            if (deviceCount > 0)
            {
                // Invoke lets this method run from the enumeration worker in automatic mode as
                // well as from the UI thread.
                this.progressBar.Invoke((MethodInvoker)delegate { SetProgressBarValue(0); });
                this.progressBar.Invoke((MethodInvoker)delegate { SetControlVisible(this.progressBar, true); });
                this.buttonUpdate.Invoke((MethodInvoker)delegate { SetControlEnabled(this.buttonUpdate, false); });

                // Set before unpacking so that closing the form during extraction already shows
                // the warning.
                updateInProgress = true;

                if (!string.IsNullOrWhiteSpace(compressedFile))
                {
                    if (compressedFile.EndsWith(".cab"))
                    {

                        // Extraction runs on the calling thread and writes into the executable's
                        // folder, so files in the archive replace same-named files there before
                        // the update worker starts.
                        CabInfo info = new CabInfo(compressedFile);
                        info.Unpack(sourceFolder);
                    }
                    else if (compressedFile.EndsWith(".zip"))
                    {
                        try
                        {
                            ZipFile zip = new ZipFile(compressedFile);
                            zip.ExtractAll(sourceFolder);
                            zip.Dispose();
                        }
                        catch (Exception)
                        {
                            // A failed ZIP extraction ends the process with exit code 1 after the
                            // message.
                            MessageBox.Show(Resources.GetString("ErrorExtractingZip"));
                            Environment.Exit(1);
                        }
                    }
                }

                backgroundWorkerUpdateFirmware.RunWorkerAsync();
            }
            else
            {
                Environment.Exit(returnErrorLevel);
            }
        }

        /// <summary>
        /// Helper method to set the text value component since its type is not thread safe
        /// </summary>
        /// <param name="control"></param>
        /// <param name="text"></param>
        private void SetControlText(Control control, string text)
        {
            control.Text = text;
        }

        /// <summary>
        /// Helper method to set the enabled component since its type is not thread safe
        /// </summary>
        /// <param name="control"></param>
        /// <param name="enabled"></param>
        private void SetControlEnabled(Control control, bool enabled)
        {
            control.Enabled = enabled;
        }

        /// <summary>
        /// Helper method to set the visible component since its type is not thread safe
        /// </summary>
        private void SetControlVisible(Control control, bool visible)
        {
            control.Visible = visible;
        }

        /// <summary>
        /// Helper method to set the value of the progress bar since its type is not thread safe
        /// </summary>
        /// <param name="value"></param>
        private void SetProgressBarValue(int value)
        {
            progressBar.Value = value;
        }

        /// <summary>
        /// Helper method to set the label text of the label since its type is not thread safe
        /// </summary>
        /// <param name="label"></param>
        /// <param name="text"></param>
        private void SetLabelText(Label label, string text)
        {
            label.Text = text;
        }

        /// <summary>
        /// This method is the override for OnFormClosing. It checks if the device is in the middle of an update and gives a warning.
        /// It then exits the application with the appropriate error level.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            bool cancelUpdateClose = true;
            // During an update the user must confirm; choosing Cancel keeps the form open and
            // skips the exit.
            if (updateInProgress)
            {
                const string message = "WarnCloseDuringUpdate";
                if (MessageBox.Show(Resources.GetString(message), string.Empty, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    cancelUpdateClose = false;
                }
            }
            if (cancelUpdateClose)
            {
                // Stops the selection-polling loop before the process exits.
                running = false;
                base.OnFormClosing(e);
                // Exit code 1 when rows are still selected, meaning they were not updated, or when
                // Cancel was clicked; otherwise the error level left by the update.
                if (progressTracker.SelectedCount > 0 || cancelButtonClicked)
                {
                    Environment.Exit(1);
                }
                else
                {
                    Environment.Exit(returnErrorLevel);
                }
            }
        }

        private void backgroundWorkerUpdateFirmware_DoWork(object sender, DoWorkEventArgs e)
        {
            List<System.Threading.Thread> updateThreadList = new List<System.Threading.Thread>();

            //Get selected device count
            int selectedCount = 0;
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    selectedCount++;
                }
            }
            // One result slot per selected row, filled by the update threads.
            UpdateReturnState[] updateReturnStateList = new UpdateReturnState[selectedCount];

            //Begin update on every selected device
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    System.Threading.Thread updateThread = null;
                    control.ProgressIndicator.PercentComplete = 0;
                    // Captured per iteration so each thread writes its own slot; the slot order
                    // equals the order of selected rows in the panel, which the result pass below
                    // walks again.
                    int indexCopy = updateThreadList.Count;
                    MatroxSv2FirmwareComponents.UpdatePackageContents fileContents = control.FileContents;
                    updateThread = new System.Threading.Thread(() => control.Device.PerformUpdate(out updateReturnStateList[indexCopy], fileContents, updateParameters));
                    updateThread.Start();
                    updateThreadList.Add(updateThread);
                    // Starts update threads 100 ms apart instead of all at once.
                    System.Threading.Thread.Sleep(100);
                }
            }

            //Wait for all updates to complete
            bool complete = false;
            // Polls once a second until every update thread has exited.
            while (!complete)
            {
                System.Threading.Thread.Sleep(1000);
                complete = true;
                foreach (System.Threading.Thread updateThread in updateThreadList)
                {
                    if (updateThread.IsAlive)
                    {
                        complete = false;
                        break;
                    }
                }
            }

            //Check update statuses and update GUI
            bool atLeastOneUpdateSucceeded = true;
            int updateReturnStateCounter = 0;
            foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
            {
                if (control.IsSelected)
                {
                    // These three states mark a row as failed; any other state, including aborted
                    // states not listed, leaves UpdateError as it was.
                    if (updateReturnStateList[updateReturnStateCounter] == UpdateReturnState.AbortedComponentUpdateFailed ||
                        updateReturnStateList[updateReturnStateCounter] == UpdateReturnState.ErrorCommunicationFailed ||
                        updateReturnStateList[updateReturnStateCounter] == UpdateReturnState.ErrorUpdateCannotComplete)
                    {
                        control.UpdateError = true;
                    }

                    // Advances only for selected rows, keeping the counter aligned with the slots
                    // filled above.
                    updateReturnStateCounter++;

                    if (control.UpdateError)
                    {
                        // Cleared by any failed row, so a single failure among several successes
                        // still gives exit code 1.
                        atLeastOneUpdateSucceeded = false;
                        control.ProgressIndicator.SetProgressBarColor(Color.Red);
                    }
                    else
                    {
                        // Successful rows now show the package version as their installed version.
                        control.Version = control.FileContents.Version;
                    }
                    // Clears the cached update check so the next selection re-evaluates the
                    // device, and deselects the row so it does not count as pending.
                    control.Device.Firmware.CanUpdateResultCached = false;
                    control.IsSelected = false;
                }
            }

            if (!atLeastOneUpdateSucceeded)
            {
                returnErrorLevel = 1;
            }
            updateInProgress = false;
            this.progressBar.Invoke((MethodInvoker)delegate { SetControlVisible(this.progressBar, false); });
            buttonUpdate.Invoke((MethodInvoker)delegate { SetControlEnabled(buttonUpdate, true); });

            if (automaticallyStartUpdate)
            {
                // In automatic mode the process ends here with the computed exit code.
                Environment.Exit(returnErrorLevel);
            }
            else if (this.TopLevel)
            {
                // The button turns into Close; the selection worker keeps it enabled because its
                // text now matches the Close string.
                buttonUpdate.Invoke((MethodInvoker)delegate { SetControlText(this.buttonUpdate, this.Resources.GetString("Close")); SetControlEnabled(buttonUpdate, true); });
            }
        }

        private void ShowMessageBox(string message)
        {
            MessageBox.Show(this, message, this.Text);
        }

        /// <summary>
        /// This method handles the event for a device being selected and unselected for updating. It updates the label and update button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backgroundWorkerCheckSelection_DoWork(object sender, DoWorkEventArgs e)
        {
            int oldSelectedCount = -1;
            bool statusLabelUpdated = false;
            // Template with %number% and %plural% placeholders, reloaded when an update ends
            // because the updating text replaced it.
            string statusText = Resources.GetString("StatusSelectedDevices");

            while (running)
            {
                // Polls every 100 ms on a worker thread while the form runs.
                System.Threading.Thread.Sleep(100);
                if (!updateInProgress)
                {
                    if (statusLabelUpdated)
                    {
                        statusText = Resources.GetString("StatusSelectedDevices");
                    }
                    int newSelectedCount = 0;
                    foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
                    {
                        if (control.IsSelected)
                        {
                            newSelectedCount++;
                        }
                    }
                    // Refreshes only on a change of count or right after an update ended. Example:
                    // 3 selected rows give %number% = "3" and %plural% = "s"; 1 row gives "1" and
                    // "".
                    if (statusLabelUpdated || newSelectedCount != oldSelectedCount)
                    {
                        oldSelectedCount = newSelectedCount;
                        this.labelStatus.Invoke((MethodInvoker)delegate { SetLabelText(this.labelStatus, statusText.Replace("%number%", newSelectedCount.ToString()).Replace("%plural%", newSelectedCount == 1 ? "" : "s")); });
                        // Update stays enabled with nothing selected only after the button has
                        // become Close.
                        buttonUpdate.Invoke((MethodInvoker)delegate { SetControlEnabled(buttonUpdate, newSelectedCount > 0 || buttonUpdate.Text == Resources.GetString("Close")); });
                    }
                    statusLabelUpdated = false;
                }
                else
                {
                    // During an update the label is set to the updating text once, counting the
                    // rows selected when the update began.
                    if (!statusLabelUpdated)
                    {
                        int newSelectedCount = 0;
                        foreach (DeviceProgressIndicatorControl control in flowLayoutPanelDeviceList.Controls)
                        {
                            if (control.IsSelected)
                            {
                                newSelectedCount++;
                            }
                        }
                        statusText = Resources.GetString("StatusUpdatingDevices");
                        this.labelStatus.Invoke((MethodInvoker)delegate { SetLabelText(this.labelStatus, statusText.Replace("%number%", newSelectedCount.ToString()).Replace("%plural%", newSelectedCount == 1 ? "" : "s")); });
                        statusLabelUpdated = true;
                    }
                }
            }
        }

        private void buttonShowHideLog_Click(object sender, EventArgs e)
        {
            int newHeight = 0;
            if (showingLog)
            {
                buttonShowHideLog.Text = Resources.GetString("ShowLog");
                // Dividing by 1.5625 reverses the expansion: 500 becomes 320, and 320 times the
                // ratio gives 500 when showing the log.
                newHeight = Convert.ToInt32(this.Height / HeightResizeRatio);
            }
            else
            {
                buttonShowHideLog.Text = Resources.GetString("HideLog");
                newHeight = Convert.ToInt32(this.Height * HeightResizeRatio);
            }
            this.Height = newHeight;
            showingLog = !showingLog;
        }

        private void backgroundWorkerAutomaticallyStart_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            cancelButtonClicked = true;
            // Runs the closing logic directly; because cancelButtonClicked is set first, the
            // process exits with code 1 unless the user cancels the warning during an update.
            this.OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, true));
        }
    }
}

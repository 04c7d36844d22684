#region Namespaces

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using log4net;

using Matrox;

#endregion

namespace Sv2Updater
{
    /// <summary>
    /// Tracks the progress of multiple other progress bars.
    /// </summary>
    public class ProgressTracker
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static private ReaderWriterLockSlim deviceProgressIndicatorControlListLocker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private ProgressIndicator mainProgressIndicator;
        private FlowLayoutPanel progressListContainer;
        private List<DeviceProgressIndicatorControl> deviceProgressIndicatorControlList = new List<DeviceProgressIndicatorControl>();
        private int percentComplete = 0;

        #region Public Constructors
        /// <summary>
        /// Constructor for the <see cref="ProgressTracker"/> class.
        /// </summary>
        public ProgressTracker(ProgressBar mainProgressBar, FlowLayoutPanel container)
        {
            mainProgressIndicator = new ProgressIndicator(mainProgressBar);
            progressListContainer = container;
            Initialize();
        }
        #endregion Public Constructors

        #region Private Constructors
        /// <summary>
        /// Constructor for the <see cref="ProgressTracker"/> class.
        /// </summary>
        private ProgressTracker()
        {
        }
        #endregion Private Constructors

        #region Public Methods
        /// <summary>
        /// Initializes the tracker to show all progress bars at 0%.
        /// </summary>
        public void Initialize()
        {
            this.percentComplete = 0;
            this.mainProgressIndicator.PercentComplete = 0;
            progressListContainer.Controls.Clear();
            deviceProgressIndicatorControlListLocker.EnterWriteLock();
            deviceProgressIndicatorControlList.Clear();
            deviceProgressIndicatorControlListLocker.ExitWriteLock();
        }

        /// <summary>
        /// Selects or deselects the given item.
        /// </summary>
        /// <param name="identifier">string that identifies this item in the list.</param>
        /// <param name="selected">true if the item should be selected, false if it should be deselected.</param>
        public void SelectItem(string identifier, bool selected)
        {
            deviceProgressIndicatorControlListLocker.EnterReadLock();
            foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
            {
                if (deviceProgressIndicatorControl.Identifier == identifier)
                {
                    deviceProgressIndicatorControl.IsSelected = selected;
                    break;
                }
            }
            deviceProgressIndicatorControlListLocker.ExitReadLock();
        }

        /// <summary>
        /// Changes the identifier of the object.
        /// </summary>
        /// <param name="identifier">The identifier of the object we want to change.</param>
        /// <param name="newIdentifier">The new identifier of the object.</param>
        public void ChangeIdentifier(string identifier, string newIdentifier)
        {
            deviceProgressIndicatorControlListLocker.EnterReadLock();
            foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
            {
                if (deviceProgressIndicatorControl.Identifier == identifier)
                {
                    deviceProgressIndicatorControl.Identifier = newIdentifier;
                    break;
                }
            }
            deviceProgressIndicatorControlListLocker.ExitReadLock();
        }

        /// <summary>
        /// The number of selected progress bars.
        /// </summary>
        public int SelectedCount
        {
            get
            {
                int selectedCount = 0;
                deviceProgressIndicatorControlListLocker.EnterReadLock();
                foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
                {
                    if (deviceProgressIndicatorControl.IsSelected)
                    {
                        selectedCount++;
                    }
                }
                deviceProgressIndicatorControlListLocker.ExitReadLock();
                return selectedCount;
            }
        }

        /// <summary>
        /// Sets the version of the of the requested item.
        /// </summary>
        /// <param name="identifier">The identifier of the item to change.</param>
        /// <param name="version">The version to assign.</param>
        public void SetVersion(string identifier, string version)
        {
            deviceProgressIndicatorControlListLocker.EnterReadLock();
            foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
            {
                if (deviceProgressIndicatorControl.Identifier == identifier)
                {
                    deviceProgressIndicatorControl.Version = version;
                    break;
                }
            }
            deviceProgressIndicatorControlListLocker.ExitReadLock();
        }

        /// <summary>
        /// Adds a new progress bar to the list.
        /// </summary>
        /// <param name="identifier">string that identifies this progress bar in the list.</param>
        /// <param name="device">Device this progress bar is tracking.  Can be <c>null</c>.</param>
        /// <param name="fileContents">An updater package associated with the device, or <c>null</c> if unavailable.</param>
        /// <returns>true if the item was successfully added to the list, false otherwise.</returns>
        public bool AddItem(string identifier, MatroxSv2Device device = null, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents = null)
        {
            bool result = true;
            deviceProgressIndicatorControlListLocker.EnterReadLock();
            foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in deviceProgressIndicatorControlList)
            {
                if (deviceProgressIndicatorControl.Identifier == identifier)
                {
                    deviceProgressIndicatorControl.Device = device;
                    deviceProgressIndicatorControl.FileContents = fileContents;
                    result = false;
                    break;
                }
            }
            deviceProgressIndicatorControlListLocker.ExitReadLock();
            if (result)
            {
                progressListContainer.Invoke((MethodInvoker)delegate
                {
                    AddControlToContainer(identifier, device, fileContents);
                });
            }
            return (result);
        }

        /// <summary>
        /// Updates all of the progress bars using the current state.
        /// </summary>
        public void Update()
        {
            UpdateItem(string.Empty, 0, string.Empty);
        }

        /// <summary>
        /// Updates the progress bar corresponding with the identifier using the
        /// given percentage complete and status text.
        /// </summary>
        /// <param name="identifier">string that identifies the progress bar in the list.</param>
        /// <param name="percentComplete">new percentage complete of the progress bar</param>
        /// <param name="statusText">the new status text of the progress bar</param>
        public void UpdateItem(string identifier, int percentComplete, string statusText)
        {
            if (0 < this.deviceProgressIndicatorControlList.Count)
            {
                int percentageCompleted = 0;

                deviceProgressIndicatorControlListLocker.EnterReadLock();
                foreach (DeviceProgressIndicatorControl deviceProgressIndicatorControl in this.deviceProgressIndicatorControlList)
                {
                    if (deviceProgressIndicatorControl.Identifier == identifier)
                    {
                        while (deviceProgressIndicatorControl.ProgressIndicator == null)
                        {
                            Thread.Sleep(100);
                        }
                        Color color = Color.FromArgb(193, 163, 0);
                        // when percentage is -1 we don't change the color or percentage complete,
                        // this is meant to be used when changing the statusText only.
                        if (-1 != percentComplete)
                        {
                            // Below -100% is gray,
                            // From 0% to 99% is yellow,
                            // From -100% to -2% is red,
                            // 100% is green.
                            if (-100 > percentComplete)
                            {
                                color = Color.FromArgb(141, 143, 141);
                                percentComplete = Math.Abs(percentComplete + 100);
                            }
                            else if (0 > percentComplete)
                            {
                                color = Color.FromArgb(255, 0, 0);
                                percentComplete = Math.Abs(percentComplete);
                            }
                            else if (100 == percentComplete)
                            {
                                color = Color.Green;
                            }

                            // If we are showing the status label no update will be shown on the progress bar
                            // until we are finished with the status label
                            // if we are not showing the label then we will not display the progress bar at 100%
                            // until we are completely done
                            // There will be a few false negatives but this is done to make sure the bargraph
                            // is fluent and does not jump back and forth when a status label is shown
                            if (100 <= percentComplete)
                            {
                                deviceProgressIndicatorControl.ShowStatusLabel(color, statusText);
                                percentComplete = 100;
                            }
                            else
                            {
                                deviceProgressIndicatorControl.HideStatusLabel();
                            }

                            deviceProgressIndicatorControl.ProgressIndicator.PercentComplete = percentComplete;
                            deviceProgressIndicatorControl.ProgressIndicator.SetProgressBarColor(color);
                        }

                        // Update status text.
                        if (false == string.IsNullOrWhiteSpace(statusText))
                        {
                            deviceProgressIndicatorControl.StatusText = statusText;
                        }
                    }

                    if (null != deviceProgressIndicatorControl.ProgressIndicator)
                    {
                        percentageCompleted += deviceProgressIndicatorControl.ProgressIndicator.PercentComplete;
                    }
                }
                deviceProgressIndicatorControlListLocker.ExitReadLock();
                percentageCompleted /= deviceProgressIndicatorControlList.Count;

                // Calculate progress bar overall, limit it to 99% because the UI
                // will move to the next page when it hits 100%.
                if (99 < percentageCompleted)
                {
                    percentageCompleted = 99;
                }
                this.percentComplete = percentageCompleted;
                mainProgressIndicator.PercentComplete = percentageCompleted;
            }
        }
        #endregion Public Methods

        #region Helper Methods
        /// <summary>
        /// Adds a control to the container.  This method is to be used to execute via BeginInvoke.
        /// </summary>
        /// <param name="identifier">string that identifies this progress bar in the list.</param>
        /// <param name="device">Device this progress bar is tracking.  Can be <c>null</c>.</param>
        /// <param name="packageFileContents">An updater package associated with the device, or <c>null</c> if unavailable.</param>
        private void AddControlToContainer(string identifier, MatroxSv2Device device, MatroxSv2FirmwareComponents.UpdatePackageContents packageFileContents)
        {
            deviceProgressIndicatorControlListLocker.EnterWriteLock();
            DeviceProgressIndicatorControl control = new DeviceProgressIndicatorControl(identifier, false);
            control.Device = device;
            control.FileContents = packageFileContents;
            deviceProgressIndicatorControlList.Add(control);
            try
            {
                progressListContainer.Controls.Add(control);
            }
            catch (Exception ex)
            {
                Log.Debug("Invoking AddControlToContainer threw an exception:", ex);
            }
            deviceProgressIndicatorControlListLocker.ExitWriteLock();
        }
        #endregion Helper Methods
    }
}

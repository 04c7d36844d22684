using System;
using System.Drawing;
using System.Windows.Forms;

using Matrox;

namespace Sv2Updater
{
    /// <summary>
    /// One card's row in the device list: its serial number, version and a progress bar with a
    /// coloured status text over it. Clicking a row that has a device and a package toggles its
    /// selection for the update.
    /// </summary>
    public class DeviceProgressIndicatorControl : UserControl
    {
        /// <summary>
        /// The accessible names of the serial number and version labels of every row.
        /// </summary>
        public static string LabelSerialNumber { get; set; }
        public static string LabelVersion { get; set; }

        private readonly Label labelSerialNumber = new Label();
        private readonly Label labelVersion = new Label();
        private readonly Label labelStatus = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private volatile bool isSelected;
        private string identifier;
        private string version;

        public DeviceProgressIndicatorControl(string identifier, bool isSelected)
        {
            Size = new Size(440, 28);
            Margin = new Padding(0);
            BackgroundImageLayout = ImageLayout.Stretch;
            labelSerialNumber.SetBounds(8, 6, 120, 16);
            labelSerialNumber.AccessibleName = LabelSerialNumber;
            labelVersion.SetBounds(134, 6, 180, 16);
            labelVersion.AccessibleName = LabelVersion;
            progressBar.SetBounds(318, 4, 114, 20);
            labelStatus.SetBounds(318, 4, 114, 20);
            labelStatus.TextAlign = ContentAlignment.MiddleCenter;
            labelStatus.ForeColor = Color.White;
            labelStatus.Visible = false;
            foreach (Label label in new[] { labelSerialNumber, labelVersion, labelStatus })
            {
                label.BackColor = Color.Transparent;
                label.Click += (sender, e) => OnClick(e);
            }
            Controls.AddRange(new Control[] { labelStatus, progressBar, labelSerialNumber, labelVersion });
            ProgressIndicator = new ProgressIndicator(progressBar);
            Identifier = identifier;
            IsSelected = isSelected;
        }

        public ProgressIndicator ProgressIndicator { get; private set; }

        public MatroxSv2Device Device { get; set; }

        public MatroxSv2FirmwareComponents.UpdatePackageContents FileContents { get; set; }

        public bool UpdateError { get; set; }

        /// <summary>
        /// The card's key in the tracker, shown as its serial number.
        /// </summary>
        public string Identifier
        {
            get { return identifier; }
            set { identifier = value; OnUiThread(() => labelSerialNumber.Text = value); }
        }

        public string Version
        {
            get { return version; }
            set { version = value; OnUiThread(() => labelVersion.Text = value); }
        }

        public string StatusText
        {
            get { return labelStatus.Text; }
            set { OnUiThread(() => labelStatus.Text = value); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnUiThread(() => BackgroundImage = value ? Properties.Resources.ItemSelected : Properties.Resources.Item);
            }
        }

        public void ShowStatusLabel(Color color, string text)
        {
            OnUiThread(() =>
            {
                labelStatus.BackColor = color;
                labelStatus.Text = text;
                labelStatus.Visible = true;
                labelStatus.BringToFront();
            });
        }

        public void HideStatusLabel()
        {
            OnUiThread(() => labelStatus.Visible = false);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Device != null && FileContents != null)
            {
                IsSelected = !IsSelected;
            }
        }

        /// <summary>
        /// Runs the change on the UI thread without waiting for it, so worker threads that hold the
        /// tracker's lock never wait for the UI thread.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}

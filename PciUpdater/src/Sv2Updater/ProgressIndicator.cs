#region Namespaces

using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using log4net;

#endregion

namespace Sv2Updater
{
    /// <summary>
    /// Class that simplifies and encapsulates interaction with visual progress bars.
    /// This class is also responsible for invoking all methods onto the UI thread as
    /// required.
    /// </summary>
    public class ProgressIndicator
    {
        public enum ProgressBarState
        {
            Normal = NativeMethods.PBST_NORMAL,
            Error = NativeMethods.PBST_ERROR,
            Paused = NativeMethods.PBST_PAUSED,
        }

        private const uint CLR_DEFAULT = 0xff000000;

        private const int PBM_SETBARCOLOR = 0x0409;
        private const int PBM_SETSTATE = 0x0410;

        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ProgressBar progressBar;

        #region Public Methods
        /// <summary>
        /// Constructor for the <see cref="ProgressIndicator"/> class.
        /// </summary>
        public ProgressIndicator(ProgressBar bar)
        {
            this.progressBar = bar;
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Constructor for the <see cref="ProgressIndicator"/> class.
        /// </summary>
        private ProgressIndicator()
        {
        }
        #endregion Private Methods

        #region Public Properties
        /// <summary>
        /// The percentage completed of this progress bar.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                int value = 0;

                try
                {
                    value = this.progressBar.Value;
                }
                catch (Exception ex)
                {
                    Log.Debug("Get PercentComplete threw an exception:", ex);
                }

                return (value);
            }
            set
            {
                if (value != this.progressBar.Value)
                {
                    try
                    {
                        this.progressBar.BeginInvoke((MethodInvoker)delegate
                        {
                            this.SetProgressBarValue(value);
                        });
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Invoking SetProgressBarValue threw an exception:", ex);
                    }
                }
            }
        }
        #endregion Public Properties
        #region Public Methods
        /// <summary>
        /// Sets the state of this progress bar.
        /// </summary>
        /// <param name="state">State to use to set the progress bar with.</param>
        public void SetProgressBarState(ProgressBarState state)
        {
            try
            {
                this.progressBar.BeginInvoke((MethodInvoker)delegate
                {
                    this.SetState(state);
                });
            }
            catch (Exception ex)
            {
                Log.Debug("Invoking SetState threw an exception:", ex);
            }
        }

        /// <summary>
        /// Sets the color of this progress bar.
        /// </summary>
        /// <param name="newColor">New color to use for the progress bar.</param>
        public void SetProgressBarColor(Color newColor)
        {
            try
            {
                this.progressBar.BeginInvoke((MethodInvoker)delegate
                {
                    this.SetColor(newColor);
                });
            }
            catch (Exception ex)
            {
                Log.Debug("Invoking SetColor threw an exception:", ex);
            }
        }
        #endregion Public Methods

        #region Private Methods: Inside of the main UI thread
        /// <summary>
        /// Sets the value of the progress bar.
        /// </summary>
        /// <param name="value">The new value of the progress bar.</param>
        private void SetProgressBarValue(int value)
        {
            this.progressBar.Value = value;
            this.progressBar.Refresh();
            this.progressBar.Update();
        }

        /// <summary>
        /// Sets the color of the progress bar.
        /// </summary>
        /// <param name="newColor">New color to use for the progress bar.</param>
        private void SetColor(Color newColor)
        {
            this.progressBar.ForeColor = newColor;
            NativeMethods.SendMessage(this.progressBar.Handle, ProgressIndicator.PBM_SETBARCOLOR, IntPtr.Zero, new IntPtr(DotNetColorToProgressBarColor(newColor)));
        }

        /// <summary>
        /// Converts a .Net color into the appropriate value for the color list
        /// of the progress bar and deals with tranparency.
        /// </summary>
        /// <param name="color">The color to convert</param>
        /// <returns>The converted color</returns>
        private uint DotNetColorToProgressBarColor(Color color)
        {
            if (color == Color.Transparent)
            {
                return ProgressIndicator.CLR_DEFAULT;
            }
            return unchecked((uint)ColorTranslator.ToWin32(color));
        }

        /// <summary>
        /// Sets the progress bar state to something
        /// other then normal.
        /// </summary>
        /// <param name="state"></param>
        private void SetState(ProgressBarState state)
        {
            NativeMethods.SendMessage(this.progressBar.Handle, ProgressIndicator.PBM_SETSTATE, new IntPtr((int)state), IntPtr.Zero);
        }
        #endregion Private Methods
    }
}

using System.Timers;
using log4net;

namespace Utilities.Device
{
    /// <summary>
    /// Base for timed background services; subclasses override the start, stop, verify and timer
    /// callback members.
    /// </summary>
    public class DaemonBase
    {
        public DaemonBase(string name, int interval)
        {
            Name = name;

            // Create a Timer object with the given interval.
            VerifyDaemonStateTimer = new System.Timers.Timer();
            // The interval is in milliseconds; zero or a negative value makes the Timer throw.
            VerifyDaemonStateTimer.Interval = interval;
            // Each tick calls ElapsedTimerCallback, which subclasses override.
            VerifyDaemonStateTimer.Elapsed += ElapsedTimerCallback;
            VerifyDaemonStateTimer.Enabled = true;
            VerifyDaemonStateTimer.AutoReset = true;
        }

        public string Name { get; protected set; }

        protected System.Timers.Timer VerifyDaemonStateTimer { get; private set; }

        #region Virtual Methods
        /// <summary>
        /// Starts the daemon.
        /// </summary>
        /// <returns></returns>
        public virtual bool StartDaemon()
        {
            return true;
        }

        /// <summary>
        /// Stops the daemon.
        /// </summary>
        /// <returns></returns>
        public virtual bool StopDaemon()
        {
            return true;
        }

        /// <summary>
        /// Verifies the daemon status.
        /// </summary>
        /// <returns></returns>
        public virtual bool VerifyDaemonState()
        {
            return true;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Handles the Elapsed event of the timer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        protected virtual void ElapsedTimerCallback(object sender, ElapsedEventArgs args)
        {
            
        }

        #endregion
    }
}

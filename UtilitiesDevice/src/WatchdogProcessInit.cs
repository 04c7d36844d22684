using log4net;
using System;
using System.Timers;

namespace Utilities.Device
{
    public class WatchdogProcessInit : IDisposable
    {
        private bool disposedValue = false;
        /// <summary>
        /// The timer's Elapsed event runs on a thread-pool thread.
        /// </summary>
        Timer stepTimer = new Timer();

        /// <summary>
        /// Default Constructor
        /// </summary>
        public WatchdogProcessInit()
        {
            // When a step times out, IsAlive is cleared and nothing ever sets it back to true.
            this.stepTimer.Elapsed += (sender, e) =>
            {
                this.IsAlive = false;
            };

            this.InitCompleted = false;
            this.IsAlive = true;
        }

        /// <summary>
        /// Indicates if the watchdog process init is completed
        /// </summary>
        public bool InitCompleted { get; private set; }

        /// <summary>
        /// Indicate if the watchdog process is still alive, and still within the timeout delay
        /// </summary>
        public bool IsAlive { get; private set; }

        /// <summary>
        /// Called every time we init a new step
        /// </summary>
        /// <param name="timeout">Timeout default value</param>
        public void StartStep(TimeSpan timeout)
        {
            // Restarting the timer gives each step its own full timeout instead of what was left
            // of the last one.
            if (this.stepTimer.Enabled)
            {
                this.stepTimer.Stop();
            }

            this.stepTimer.Interval = timeout.TotalMilliseconds;
            this.stepTimer.Start();
        }

        /// <summary>
        /// Called when all the initialization steps have been completed successfuly
        /// </summary>
        public void Complete()
        {
            this.stepTimer.Stop();
            this.InitCompleted = true;

            // After Complete the timer is gone, so a later StartStep throws
            // NullReferenceException.
            this.Dispose();
        }

        /// <summary>
        /// Dispose the current instance of the class
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose the current instance of the class (if needed) and report the clean up onto the recursive stack
        /// </summary>
        /// <param name="disposing">Indicates if this was called from another instance of a derived class</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The field is set to null, so the timer can't be used again after disposal.
                    this.stepTimer.Dispose();
                    this.stepTimer = null;
                }

                disposedValue = true;
            }
        }
    }
}

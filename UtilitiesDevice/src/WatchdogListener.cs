/*
 * Keeps a systemd watchdog fed while a caller-supplied check passes, and blocks until the process
 * receives SIGTERM. The constructor starts a notify thread at once. That thread calls sd_notify
 * with WATCHDOG=1 every half of the WATCHDOG_USEC interval, but only when the check returns true
 * and the variable parsed. Run starts a second thread that waits for SIGTERM and sets the shared
 * exit event. Run then cancels the token that ends the notify loop.
 */
using Mono.Unix;
using Mono.Unix.Native;
using System;
using System.Threading;

namespace Utilities.Device
{
    /// <summary>
    /// Returns true when the watchdog should be notified on this tick; it is called from the notify
    /// thread.
    /// </summary>
    public delegate bool WatchdogListenerHandler();

    public class WatchdogListener : IDisposable
    {
        private bool disposed;
        private WatchdogListenerHandler routineCheckHandler;
        /// <summary>
        /// The SIGTERM thread sets this event. Dispose nulls it, and the thread's ?. call then
        /// skips Set.
        /// </summary>
        private EventWaitHandle exitWaitHandle = new ManualResetEvent(false);
        /// <summary>
        /// Cancelling ends the notify loop and also wakes its pending wait early through the
        /// token's wait handle.
        /// </summary>
        private CancellationTokenSource cancelNotifyTokenSource = new CancellationTokenSource();

        public WatchdogListener(WatchdogListenerHandler routineCheckHandler)
        {
            this.routineCheckHandler = routineCheckHandler;
            this.NotifySystemdWatchdog();
        }

        public void Run()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("WatchdogListener");
            }

            RegisterSignal();
            // Blocks the calling thread until SIGTERM arrives.
            exitWaitHandle.WaitOne();
            cancelNotifyTokenSource.Cancel();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The notify thread ends here too when Run was never called.
                cancelNotifyTokenSource.Cancel();
                exitWaitHandle?.Dispose();
                exitWaitHandle = null;
            }

            disposed = true;
        }

        private void RegisterSignal()
        {
            var waiter = new Thread(() =>
            {
                var signals = new UnixSignal[] { new UnixSignal(Signum.SIGTERM) };
                UnixSignal.WaitAny(signals, -1);
                exitWaitHandle?.Set();
            });

            waiter.Name = "WDogLst/Waiter";
            waiter.Start();
        }

        private void NotifySystemdWatchdog()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("WatchdogListener");
            }

            var waiter = new Thread(() =>
            {
                int usec = 0;
                bool routineCheckEnabled = true;
                // Without a parseable WATCHDOG_USEC, the loop still runs every second and still
                // calls the check, but never notifies.
                if (!int.TryParse(Environment.GetEnvironmentVariable("WATCHDOG_USEC"), out usec))
                {
                    usec = 2000000; // 2s
                    routineCheckEnabled = false;
                }

                // This is half the interval in milliseconds: 10000000 µs (10 s) / 2000 gives a
                // 5000 ms period.
                int msec = usec / 2000;
                while (!cancelNotifyTokenSource.IsCancellationRequested)
                {
                    // The handler runs on every tick even when notifying is disabled, because it
                    // is evaluated first; a null handler counts as false.
                    if ((routineCheckHandler?.Invoke() ?? false) && routineCheckEnabled)
                    {
                        NativeMethods.sd_notify(0, "WATCHDOG=1");
                    }

                    // Waits up to msec, but returns as soon as cancellation is signalled.
                    cancelNotifyTokenSource.Token.WaitHandle.WaitOne(msec);
                }
            });

            waiter.Name = "WDogLst/Notify";
            waiter.Start();
        }
    }
}

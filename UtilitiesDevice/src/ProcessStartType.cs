namespace Utilities.Device
{
    /// <summary>
    /// Indicates how the process is to be launched
    /// </summary>
    public enum ProcessStartType
    {
        /// <summary>
        /// Indicates that the launched process will 'live' after the parent (main) one has ended
        /// provided the process is not killed after ~3seconds (this is the timeout imposed by Linux)
        /// </summary>
        Launch = 0,

        /// <summary>
        /// Indicate that the we want to wait until the spawn process has ended before resuming 
        /// normal execution of the parent (main) process
        /// </summary>
        Wait = 1
    }
}

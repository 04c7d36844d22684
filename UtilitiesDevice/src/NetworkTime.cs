using log4net;

namespace Utilities.Device
{
    /// <summary>
    /// Holds the file paths used to work with NTP
    /// </summary>
    public static class NetworkTime
    {
        /// <summary>
        /// Paths of the NTP daemon init script, the server name file and the local time file.
        /// </summary>
        const string NetworkTimeProtocolDaemonInitFilePath = "/rw/etc/S65ntp.sh";
        const string NetworkTimeProtocolServerFilePath = "/rw/etc/ntpservername";
        const string NetworkTimeProtocolLocalTimeFilePath = "/rw/etc/localtime";
    }
}

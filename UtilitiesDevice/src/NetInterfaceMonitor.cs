using log4net;
using System.Net.NetworkInformation;

namespace Utilities.Device
{
    /// <summary>
    /// Monitors the IP Assignment on NetInterfaces
    /// </summary>
    public class NetInterfaceMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(NetInterfaceMonitor));

        public event System.EventHandler<IPChangedEventArgs> IPChanged;

        /// <summary>
        /// Helper function to check if at least one address was already assigned
        /// </summary>
        /// <returns>true/false depending on if at least one address was cached within the network interface</returns>
        public static bool IsAtLeastOneAddressAssigned()
        {
            bool returnValue = false;
            // Only ready ethernet interfaces with a non-loopback IPv4 address count.
            foreach (DeviceNetworkInterface item in DeviceNetworkSettings.GetNetworkInterfaces())
            {
                Log.DebugFormat("NetInterface ID: {0}, Interface={1}, Service={2}, Type={3}, State={4}, Connection method = {5}, IPv4={6}",
                    item.Ethernet != null ? item.Ethernet.Interface : "None", item.InterfaceName, item.ServiceName, item.InterfaceType, item.InterfaceState, item.Ethernet != null ? item.Ethernet.Method : "None", item.IPV4 == null ? "None" : item.IPV4.Address);

                if (item.InterfaceType == "ethernet" && item.InterfaceState == "ready")
                {
                    if (item.IPV4 != null &&
                        !string.IsNullOrWhiteSpace(item.IPV4.Address) &&
                        item.IPV4.Address.Trim() != "127.0.0.1")
                    {
                        returnValue = true;
                        break;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Instantiate the class (set the callback function
        /// </summary>
        public NetInterfaceMonitor()
        {
            // The delegate is kept in a field so the garbage collector can't collect it while
            // native code still holds the callback.
            this.netInterfaceHandler = this.OnIPChange;
        }

        /// <summary>
        /// Start monitoring
        /// </summary>
        public void Start()
        {
            // Starting with no subscribers throws, so subscribe to IPChanged first.
            if (IPChanged != null)
            {
                NativeMethods.StartMonitoringIPChanges(this.netInterfaceHandler);
            }
            else
            {
                throw new System.Exception("Must instanciate at least one callback before Starting");
            }
        }

        /// <summary>
        /// Stop monitorig
        /// </summary>
        public void Stop()
        {
            NativeMethods.StopMonitoringIPChanges();
        }

        /// <summary>
        /// This is the actual callback on changes
        /// </summary>
        /// <param name="returnData">Our callback past up some informatiojn about wich interface the event occured
        /// and what's the current address</param>
        internal void OnIPChange(ref NativeMethods.InterfaceChangeEventData returnData)
        {
            var handler = IPChanged;
            // Any operation other than ADD is reported as "DELETE".
            string op = returnData.operation == NativeMethods.ChangeType.ADD ? "ADD" : "DELETE";
            if (handler != null)
            {
                handler(this, new IPChangedEventArgs(op, returnData.InterfaceName, returnData.IPAdress));
            }
        }

        NativeMethods.OnIPChange netInterfaceHandler = null;
    }

    /// <summary>
    /// IPChanged event arguments
    /// </summary>
    public class IPChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Instanciate the event arguments container
        /// </summary>
        /// <param name="operation">On what operation the event occured</param>
        /// <param name="interfaceName">Which interface managed the event</param>
        /// <param name="ipAddress">Which address is assigned to said interface</param>
        public IPChangedEventArgs(string operation, string interfaceName, string ipAddress)
        {
            this.Operation = operation;
            this.InterfaceName = interfaceName;
            this.IPAddress = ipAddress;
        }

        /// <summary>
        /// Gets the operation
        /// </summary>
        public string Operation { get; private set; }

        /// <summary>
        /// Gets the Interface name
        /// </summary>
        public string InterfaceName { get; private set; }

        /// <summary>
        /// Gets the IP Address
        /// </summary>
        public string IPAddress { get; private set; }
    }
}//End of namespace

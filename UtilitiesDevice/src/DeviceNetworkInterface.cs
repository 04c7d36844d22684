namespace Utilities.Device
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds the network settings of a device network interface.
    /// </summary>
    public class DeviceNetworkInterface
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DeviceNetworkInterface));

        public DeviceNetworkInterface(Dictionary<string, object> parsedSettings, string serviceName)
        {
            this.ServiceName = serviceName;
            this.InterfaceType = GetOrDefault<string>("Type", parsedSettings, string.Empty);
            this.InterfaceState = GetOrDefault<string>("State", parsedSettings, string.Empty);
            // Only the exact, case-sensitive text "True" turns on auto-connect; "true" is false.
            this.InterfaceAutoConnect = GetOrDefault<string>("AutoConnect", parsedSettings, string.Empty)?.Equals("True") ?? false;
            this.InterfaceName = GetOrDefault<string>("Name", parsedSettings, string.Empty);

            this.Ethernet = new EthernetSettings(GetOrDefault("Ethernet", parsedSettings, new Dictionary<string, string>()));
            // IPv4 takes both the current settings and the configured ones as separate
            // dictionaries.
            this.IPV4 = new IPV4Settings(GetOrDefault("IPv4", parsedSettings, new Dictionary<string, string>()), GetOrDefault("IPv4.Configuration", parsedSettings, new Dictionary<string, string>()));
            this.Proxy = new ProxySettings(GetOrDefault("Proxy", parsedSettings, new Dictionary<string, string>()));
            this.IPV6 = new IPV6Settings(GetOrDefault("IPv6", parsedSettings, new Dictionary<string, string>()));

            // Depending on DHCP or manual IP assignment. May or may not have a value.
            List<string> nameServers = this.GetOrDefault("Nameservers", parsedSettings, new List<string>());
            // GetOrDefault returns the stored value when the key exists, which may be null, so
            // this null check is still needed despite the default.
            if (nameServers != null)
            {
                this.Nameserversettings = new NameServerSettings(nameServers);
            }
            else
            {
                this.Nameserversettings = new NameServerSettings(new List<string>());
            }

            // Depending on DHCP or manual IP assignment. May or may not have a value.
            List<string> timeServers = this.GetOrDefault("Timeservers", parsedSettings, new List<string>());
            if (timeServers != null)
            {
                this.Timeserversettings = new TimeServerSettings(timeServers);
            }
            else
            {
                this.Timeserversettings = new TimeServerSettings(new List<string>());
            }

            // Depending on DHCP or manual IP assignment. May or may not have a value.
            List<string> domains = this.GetOrDefault("Domains", parsedSettings, new List<string>());
            if (domains != null)
            {
                this.Domainsettings = new DomainSettings(domains);
            }
            else
            {
                this.Domainsettings = new DomainSettings(new List<string>());
            }
        }

        /// <summary>
        /// Gets the name of the service where the network interface resides. This is typically "wired_ethernet_xxxx", where xxxx is semi-guid.
        /// </summary>
        public string ServiceName { get; private set; }

        /// <summary>
        /// Gets the type of the service.
        /// </summary>
        /// <remarks>
        /// Typical values includes:
        /// "ethernet" - for a wired connection
        /// "wifi" - for a wifi connection
        /// "cellular" - for a cellular through USB connection
        /// </remarks>
        public string InterfaceType { get; private set; }

        public string InterfaceState { get; private set; }

        public bool InterfaceAutoConnect { get; private set; }

        public string InterfaceName { get; private set; }

        public EthernetSettings Ethernet { get; private set; }

        public IPV4Settings IPV4 { get; private set; }

        public ProxySettings Proxy { get; private set; }

        public IPV6Settings IPV6 { get; private set; }

        public NameServerSettings Nameserversettings { get; private set; }

        public TimeServerSettings Timeserversettings { get; private set; }

        public DomainSettings Domainsettings { get; private set; }

        /// <summary>
        /// The cast throws InvalidCastException when a stored value is not a T; a missing key logs
        /// an error and returns the default.
        /// </summary>
        private T GetOrDefault<T>(string keyName, Dictionary<string, object> dictionary, T deflt)
        {
            object obj = deflt;
            if (!dictionary.TryGetValue(keyName, out obj))
            {
                Log.ErrorFormat("Key '{0}' not found in the dictionary", keyName);
                obj = deflt;
            }

            return (T)obj;
        }
    }
}

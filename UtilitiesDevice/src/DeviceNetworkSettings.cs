/*
 * Reads and changes network configuration by running connmanctl through
 * DeviceHelper.ExecuteProcess in Wait mode with stderr redirected. GetNetworkInterfaces lists
 * services, then fetches and parses the properties of each ethernet or wifi service. Each setter
 * first maps an interface name to a service name by rebuilding that full list, then runs a config
 * subcommand for the service. Free-text values are screened by IsSafeArgument because they are
 * joined into a single argument string. Success is judged only by a zero exit code.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;

namespace Utilities.Device
{
    /// <summary>
    /// Device Network Settings Class provides access to all device network settings (connections, etc.)
    /// This class remains generic no specific information (like constant) is reachable by it
    /// </summary>
    public class DeviceNetworkSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (DeviceNetworkSettings));

        #region Private Constants
        private const string ConnectionManagerCommand = "connmanctl";
        private const string ServiceCommand = "services";
        /// <summary>
        /// The trailing space matters, because the service name is concatenated directly after it.
        /// </summary>
        private const string ServicePropertiesCommand = "services --properties "; // Needs network service name after - name obtain from function GetNetworkInterfaces()
        #endregion

        public static List<DeviceNetworkInterface> GetNetworkInterfaces()
        {
            string stdOut;
            string stdError;
            // A nonzero exit returns an empty list, which callers cannot tell apart from having no
            // services.
            var result = DeviceHelper.ExecuteProcess(ConnectionManagerCommand, ServiceCommand, ProcessStartType.Wait, out stdOut, true, out stdError);

            // If there is an error
            if (result != 0)
            {
                return new List<DeviceNetworkInterface>();
            }

            // Filter on the network service names
            var interfacesArray = Regex.Split(stdOut, @"\s+");     // split the line on any whitespace
            var networkServiceNames = new List<string>();

            foreach (var interfaceName in interfacesArray)
            {
                if (interfaceName.Contains("ethernet") || interfaceName.Contains("wifi"))
                {
                    networkServiceNames.Add(interfaceName);
                }
            }
            
            var networkInterfaces = new List<DeviceNetworkInterface>();

            foreach (var networkServiceName in networkServiceNames)
            {
                string responseContent;
                string responseError;
                // One connmanctl process is started per service, so the cost grows with the number
                // of services.
                result = DeviceHelper.ExecuteProcess(ConnectionManagerCommand, ServicePropertiesCommand + networkServiceName, ProcessStartType.Wait, out responseContent, true, out responseError);

                DeviceNetworkInterface networkInterface;
                if (result != 0)
                {
                    // If there is an error while fetching the properties of this service, keep it with empty properties
                    networkInterface = new DeviceNetworkInterface(new Dictionary<string, object>(), networkServiceName);
                }
                else
                {
                    // The parsed properties plus the service name make up the interface object; a
                    // failed query still adds an entry, with an empty dictionary.
                    var parsedResult = UniversalUnixParser.ParseProcessContent(responseContent);
                    networkInterface = new DeviceNetworkInterface(parsedResult, networkServiceName);
                }

                networkInterfaces.Add(networkInterface);
            }

            return networkInterfaces;
        }

        /// <summary>
        /// The service lookup runs before the values are validated, so an unknown interface fails
        /// first. Null or empty values pass validation and reach the command as empty fields.
        /// </summary>
        public static bool SetStaticIP(string interfaceName, string staticIP, string netmask, string gateway)
        {
            var servicename = GetServiceNameFromInterfaceName(interfaceName);
            if (servicename == null)
            {
                Log.ErrorFormat("Unable to find the name of the service in charge of the '{0}' interface", interfaceName);
                return false;
            }

            // Whitespace is rejected because each value must stay a single token once it is joined
            // into the argument string.
            if (!IsSafeArgument(staticIP, false) || !IsSafeArgument(netmask, false) || !IsSafeArgument(gateway, false))
            {
                Log.Error("Could not set the provided static IP address. Make sure to input a proper IP address.");
                return false;
            }

            // For example, this produces "config <service> --ipv4 manual <address> <netmask>
            // <gateway>", with the values in that positional order.
            var arguments = string.Format("config {0} --ipv4 manual {1} {2} {3}", servicename, staticIP, netmask, gateway);

            string stdOut;
            string stdError;
            var result = DeviceHelper.ExecuteProcess(ConnectionManagerCommand, arguments, ProcessStartType.Wait, out stdOut, true, out stdError);

            // If there is an error return false
            if (result != 0)
            {
                Log.ErrorFormat("Could not set the provided static IP address (returned {0}. Make sure to input a proper IP address.", result);
                return false;
            }

            return true;
        }

        public static bool SetDHCP(string interfaceName)
        {
            var servicename = GetServiceNameFromInterfaceName(interfaceName);
            if (servicename == null)
            {
                Log.ErrorFormat("Unable to find the name of the service in charge of the '{0}' interface", interfaceName);
                return false;
            }

            // Resolves the service, then sets its IPv4 method to dhcp; false means the lookup
            // failed or connmanctl exited nonzero.
            var arguments = string.Format("config {0} --ipv4 dhcp", servicename);

            string stdOut;
            string stdError;
            var result = DeviceHelper.ExecuteProcess(ConnectionManagerCommand, arguments, ProcessStartType.Wait, out stdOut, true, out stdError);

            // If there is an error
            if (result != 0)
            {
                Log.ErrorFormat("Could not switch back to DHCP (returned {0}).", result);
                return false;
            }

            return true;
        }

        public static bool SetDNSServerNames(string interfaceName, string dnsServers)
        {
            var servicename = GetServiceNameFromInterfaceName(interfaceName);
            if (servicename == null)
            {
                Log.ErrorFormat("Unable to find the name of the service in charge of the '{0}' interface", interfaceName);
                return false;
            }

            // Spaces are allowed here, so a space-separated list of servers becomes several
            // arguments after --nameservers.
            if (!IsSafeArgument(dnsServers, true))
            {
                Log.ErrorFormat("Could not set the server names {0}.", dnsServers);
                return false;
            }

            var arguments = string.Format("config {0} --nameservers {1}", servicename, dnsServers);

            string stdOut;
            string stdError;
            var result = DeviceHelper.ExecuteProcess(ConnectionManagerCommand, arguments, ProcessStartType.Wait, out stdOut, true, out stdError);

            // If there is an error return false
            if (result != 0)
            {
                Log.ErrorFormat("Could not set the server names {1} (returned {0}).", result, dnsServers);
                return false;
            }

            return true;
        }

        #region Private Methods

        /// <summary>
        /// Each call runs the full GetNetworkInterfaces scan. It returns the first service whose
        /// Ethernet.Interface equals the name exactly, skipping services with no Ethernet data, and
        /// returns null when none match.
        /// </summary>
        private static string GetServiceNameFromInterfaceName (string interfaceName)
        {
            string serviceName = null;
            var interfaces = GetNetworkInterfaces();
            foreach (var networkInterface in interfaces)
            {
                if (networkInterface.Ethernet != null && networkInterface.Ethernet.Interface == interfaceName)
                {
                    serviceName = networkInterface.ServiceName;
                    break;
                }
            }

            return serviceName;
        }

        /// <summary>
        /// Null or empty input counts as acceptable. Any double quote, single quote or backslash
        /// fails the check, as does whitespace unless allowSpaces is true.
        /// </summary>
        private static bool IsSafeArgument(string value, bool allowSpaces)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            foreach (var c in value)
            {
                if (c == '"' || c == '\'' || c == '\\' || (!allowSpaces && char.IsWhiteSpace(c)))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}

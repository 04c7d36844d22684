/*
 * Reads the IPv4 Address, Method, Netmask and Gateway from one key/value dictionary. Gateway comes
 * from a second configuration dictionary when the first has none, and missing keys become empty
 * strings.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class IPV4Settings
    {
        public IPV4Settings(Dictionary<string, string> content, Dictionary<string, string> contentConfiguration)
        {
            Address = SettingParserExtention.GetSettingValue("Address", content);
            Method = SettingParserExtention.GetSettingValue("Method", content);
            Netmask = SettingParserExtention.GetSettingValue("Netmask", content);
            Gateway = SettingParserExtention.GetSettingValue("Gateway", content);
            // A whitespace-only gateway also counts as missing. For example, Gateway = " " in
            // content falls back to the configuration value, which may itself be empty.
            if (string.IsNullOrWhiteSpace(Gateway))
            {
                Gateway = SettingParserExtention.GetSettingValue("Gateway", contentConfiguration);
            }
        }

        public string Address { get; private set; }
        public string Method { get; private set; }
        public string Netmask { get; private set; }
        public string Gateway { get; private set; }
    }
}

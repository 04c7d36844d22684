/*
 * Reads the IPv6 Address, Method, Gateway, PrefixLength and Privacy from a key/value dictionary
 * into read-only strings. Each absent key, or a null dictionary, gives an empty string.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class IPV6Settings
    {
        public IPV6Settings(Dictionary<string, string> content)
        {
            Address = SettingParserExtention.GetSettingValue("Address", content);
            Method = SettingParserExtention.GetSettingValue("Method", content);
            Gateway = SettingParserExtention.GetSettingValue("Gateway", content);
            // PrefixLength is kept as raw text and is not parsed into a number.
            PrefixLength = SettingParserExtention.GetSettingValue("PrefixLength", content);
            Privacy = SettingParserExtention.GetSettingValue("Privacy", content);
        }

        public string Address { get; private set; }
        public string Method { get; private set; }
        public string PrefixLength { get; private set; }
        public string Gateway { get; private set; }
        public string Privacy { get; private set; }
    }
}

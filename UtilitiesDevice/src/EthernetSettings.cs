/*
 * Copies the Address, Method, Interface and MTU entries from a key/value dictionary into read-only
 * strings. An absent key or a null dictionary gives an empty string.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class EthernetSettings
    {
        public EthernetSettings(Dictionary<string, string> content)
        {
            Address = SettingParserExtention.GetSettingValue("Address", content);
            Method = SettingParserExtention.GetSettingValue("Method", content);
            Interface = SettingParserExtention.GetSettingValue("Interface", content);
            // MTU is kept as raw text; nothing here parses it into a number.
            MTU = SettingParserExtention.GetSettingValue("MTU", content);
        }

        public string Address { get; private set; }
        public string Method { get; private set; }
        public string Interface { get; private set; }
        public string MTU { get; private set; }
    }
}

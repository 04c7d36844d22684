/*
 * Reads the proxy Method and URL from a key/value dictionary, using an empty string for an absent
 * key or a null dictionary.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class ProxySettings
    {
        public ProxySettings(Dictionary<string, string> content)
        {
            Method = SettingParserExtention.GetSettingValue("Method", content);
            URL = SettingParserExtention.GetSettingValue("URL", content);
        }

        public string URL { get; private set; }
        public string Method { get; private set; }
    }
}

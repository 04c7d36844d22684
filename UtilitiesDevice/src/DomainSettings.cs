/*
 * Joins a list of domain strings into one space-separated string, or an empty string when the list
 * is empty.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class DomainSettings
    {
        public DomainSettings(List<string> content)
        {
            Domains = SettingParserExtention.GetAllSettingValues(content);
        }
        public string Domains { get; private set; }
    }
}

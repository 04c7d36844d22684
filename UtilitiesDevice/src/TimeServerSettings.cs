/*
 * Joins a list of time server strings into one space-separated string, or an empty string when the
 * list has no entries.
 */
using System.Collections.Generic;

namespace Utilities.Device
{
    public class TimeServerSettings
    {
        public TimeServerSettings(List<string> content)
        {
            Timeservers = SettingParserExtention.GetAllSettingValues(content);
        }

        public string Timeservers { get; private set; }
    }
}

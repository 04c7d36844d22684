/*
 * Provides the two lookups the settings classes use: joining list entries with single spaces, and
 * fetching a dictionary value with an empty-string fallback.
 */
using System.Collections.Generic;
using System.Text;

namespace Utilities.Device
{
    /// <summary>
    /// This class contains methods that parses string information
    /// from config files to be readily used by other classes.
    /// </summary> 
    internal class SettingParserExtention
    {
        public static string GetAllSettingValues(List<string> listContent)
        {
            StringBuilder returnData = new StringBuilder();

            if (listContent.Count != 0)
            {
                foreach (string element in listContent)
                {
                    returnData.Append(element).Append(" ");
                }

                // TrimEnd drops the space after the last entry, so ["a", "b"] builds "a b " and
                // returns "a b".
                return returnData.ToString().TrimEnd();
            }

            returnData.Append(string.Empty);
            return returnData.ToString();
        }

        public static string GetSettingValue(string settingName, Dictionary<string, string> settingContent)
        {
            string resultString = string.Empty;

            // A null dictionary returns an empty string, the same as a missing key.
            if (settingContent != null &&
                settingContent.TryGetValue(settingName, out resultString))
            {
                return resultString;
            }

            return string.Empty;
        }
    }
}

/*
 * Parses text made of "Name: value" lines into a time zone name and two NTP flags. Each starts at
 * "n/a" or false and is overwritten whenever a matching line is found, so the last matching line
 * wins.
 */
using System;

namespace Utilities.Device
{
    /// <summary>
    /// This class contains methods that parses string information
    /// from config files to be readily used by other classes.
    /// </summary> 
    internal class TimeDateCtlParser
    {
        public const string UnknownTimeZoneName = "n/a";

        public TimeDateCtlParser(string outputContent)
        {
            this.TimeZoneName = TimeDateCtlParser.UnknownTimeZoneName;
            this.IsNTPEnabled = false;
            this.IsNTPSynchronized = false;

            // Blank lines are dropped. Surrounding whitespace on each part is removed later by
            // Trim.
            string[] contentInLines = outputContent.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in contentInLines)
            {
                string[] lineContent = line.Split(':');

                // A line with no colon, or with more than one, is skipped entirely. For example,
                // "X: 10:00" splits into three parts and is never read.
                if (lineContent.Length == 2)
                {
                    // Names are compared after trimming and upper-casing, so "  Time zone "
                    // matches "TIME ZONE".
                    string settingName = lineContent[0].Trim().ToUpperInvariant();

                    switch (settingName)
                    {
                        case "TIME ZONE":
                            // The zone name is the text before the first '(', so " Europe/Paris
                            // (CET, +0100)" gives "Europe/Paris". A '(' at position 0 is not
                            // treated as a suffix, and the whole trimmed value is kept.
                            int idx = lineContent[1].IndexOf('(');
                            if (idx > 0)
                            {
                                this.TimeZoneName = lineContent[1].Substring(0, idx).Trim();
                            }
                            else
                            {
                                this.TimeZoneName = lineContent[1].Trim();
                            }
                            break;
                        case "NTP ENABLED":
                            // The flag is true only for a case-insensitive "yes"; any other text,
                            // such as "no" or "n/a", leaves it false.
                            this.IsNTPEnabled = lineContent[1].Trim().ToUpperInvariant() == "YES";
                            break;
                        case "NTP SYNCHRONIZED":
                            this.IsNTPSynchronized = lineContent[1].Trim().ToUpperInvariant() == "YES";
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public string TimeZoneName { get; private set; }
        public bool IsNTPEnabled { get; private set; }
        public bool IsNTPSynchronized { get; private set; }
    }
}

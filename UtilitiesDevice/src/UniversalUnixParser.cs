/*
 * Turns whitespace-separated "name = value" text into a dictionary. Each value is a string, null
 * for an empty "[ ]", a nested name=value dictionary, or a list of strings. The text is split into
 * tokens, and the indexes of every "=" and "]" token are collected once. Each "=" is then resolved
 * from its neighbours: the token before it is the key, and the tokens after it decide the shape.
 * Bracketed content runs from two tokens past the "=" up to the first later "]", found by
 * FindLinesBetweenBrackets, and goes to one of the two nested parsers.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Text.RegularExpressions;

namespace Utilities.Device
{
    /// <summary>
    /// This class contains methods that parses string information
    /// from config files to be readily used by other classes.
    /// </summary>
    internal static class UniversalUnixParser
    {
        /// <summary>
        /// Reports settings whose brackets or tokens cannot be resolved; those settings are left
        /// out of the result and parsing continues.
        /// </summary>
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(UniversalUnixParser));

        /// <summary>  Parses output from a process into a dictionary of strings  </summary>
        /// <param name="inputString"> Content to be parsed by a process.</param>
        /// <returns> Returns a dictionary corresponding strings to be more easily used </returns>
        public static Dictionary<string, object> ParseProcessContent(string inputString)
        {
            // Splitting on whitespace runs means "=", "[" and "]" are recognized only as
            // standalone tokens; "a=b" is a single token with no "=" token. Leading whitespace
            // yields an empty first token.
            string[] inputContent = Regex.Split(inputString, @"\s+");
            Dictionary<string, object> tableSettings = new Dictionary<string, object>();

            // Both index lists come out in ascending order because each is built by one forward
            // scan.
            List<int> equalsLocations = FindSpecificElementLocations(inputContent, "=");
            List<int> bracketLocations = FindSpecificElementLocations(inputContent, "]");

            foreach (int signLocation in equalsLocations)
            {
                // Reading signLocation - 1 and signLocation + 1 requires the "=" token to be
                // neither the first nor the last token. For example, the tokens "Method", "=",
                // "dhcp" take the else branch and store Method -> "dhcp".
                if (inputContent[signLocation + 1].Equals("["))
                {
                    if (inputContent[signLocation + 2].Equals("]"))
                    {
                        // "Name = [ ]" is stored with a null value, not an empty list.
                        tableSettings.Add(inputContent[signLocation - 1], null);
                    }
                    else if (inputContent[signLocation + 2].Contains("=")) // This is a settingsname = [ settingName = Value ]
                    {
                        // This branch is reached when the first bracketed token contains '='. For
                        // example, "IPv4 = [ Method=dhcp, Privacy=disabled ]" becomes a dictionary
                        // {Method: dhcp, Privacy: disabled}.
                        List<int> nestedContentLines = FindLinesBetweenBrackets(signLocation, bracketLocations);
                        // An end index of 0 is the not-found marker from FindLinesBetweenBrackets;
                        // the setting is then logged and skipped.
                        if (nestedContentLines[1] != 0)
                        {
                            Dictionary<string, string> result = NestedEqualityParser(inputContent, nestedContentLines);
                            tableSettings.Add(inputContent[signLocation - 1], result);
                        }
                        else
                        {
                            Log.Error("UniversalUnixParser could not find the matching bracket for the setting located at " + (signLocation - 1) + 
                                      "within the document to be parsed.");
                        }
                    }
                    else if (!inputContent[signLocation + 2].Equals(string.Empty))
                    {
                        // Any other non-empty first token starts a plain list. For example,
                        // "Nameservers = [ a, b ]" gives ["a", "b"] once the commas are removed.
                        List<int> nestedContentLines = FindLinesBetweenBrackets(signLocation, bracketLocations);
                        if (nestedContentLines[1] != 0)
                        {
                            List<string> result = NestedListParser(inputContent, nestedContentLines);
                            tableSettings.Add(inputContent[signLocation - 1], result);
                        }
                        else
                        {
                            Log.Error("UniversalUnixParser could not find the matching bracket for the setting located at " + (signLocation - 1) + 
                                      "within the document to be parsed.");
                        }
                    }
                    else if (inputContent[signLocation + 2].Equals(string.Empty) || inputContent[signLocation - 1].Equals(string.Empty))
                    {
                        // This branch is reached only when the token after "[" is the empty token
                        // that a trailing whitespace run leaves at the end of the split. Nothing
                        // is stored for that key.
                        Log.Error("UniversalUnixParser detected a faulty input at line " + signLocation + "within the document to be parsed.");
                    }
                }
                else
                {
                    // Dictionary.Add throws ArgumentException on a repeated key, so each setting
                    // name may appear only once per input.
                    tableSettings.Add(inputContent[signLocation - 1], inputContent[signLocation + 1]);
                }
            }

            return tableSettings;
        }

        /// <summary> 
        /// Parses file content that is nested in [ ] and follows the structure of: 
        /// settingName = Value ]
        /// </summary>
        private static Dictionary<string, string> NestedEqualityParser(string[] inputContent, List<int> nestedContentLines)
        {
            Dictionary<string, string> nestedSettings = new Dictionary<string, string>();
            // The end index is the "]" token itself, so the loop stops just before it.
            for (int lineIdx = nestedContentLines[0]; lineIdx < nestedContentLines[1]; lineIdx++)
            {
                // Commas between entries are stripped first, so "Method=dhcp," yields key Method
                // and value dhcp.
                string cleansedContent = inputContent[lineIdx].Replace(",", string.Empty);
                // IndexOf finds the first '=', so a value may itself contain '='. A token with no
                // '=' gives -1, and Substring then throws.
                int equalsLocation = cleansedContent.IndexOf("=");
                
                string settingName = cleansedContent.Substring(0, equalsLocation);
                string settingValue = cleansedContent.Substring(equalsLocation+1, cleansedContent.Length - equalsLocation-1);
                
                nestedSettings.Add(settingName, settingValue);
            }
            return nestedSettings;
        }

        /// <summary> 
        /// Parses file content that is nested in [ ] and follows the structure of: 
        /// Value ]
        /// Value ]
        /// Value ]
        /// </summary>
        private static List<string> NestedListParser(string[] inputContent, List<int> nestedContentLines)
        {
            List<string> nestedSettings = new List<string>();
            for (int lineIdx = nestedContentLines[0]; lineIdx < nestedContentLines[1]; lineIdx++)
            {
                // Only commas are removed: "a," becomes "a", and a lone "," token becomes an empty
                // entry.
                nestedSettings.Add(inputContent[lineIdx].Replace(",", string.Empty));
            }

            return nestedSettings;
        }
        /// <summary> 
        /// Find all the locations of a specific element in a string array.
        /// </summary>
        private static List<int> FindSpecificElementLocations(string[] inputContent, string element)
        {
            List<int> elementLocations = new List<int>();
            int locationIdx = 0;

            foreach (string symbol in inputContent)
            {
                // Matches whole tokens only, using ordinal string equality.
                if (symbol.Equals(element))
                {
                    elementLocations.Add(locationIdx);
                }

                locationIdx++;
            }

            return elementLocations;
        }

        /// <summary> 
        /// Finds the locations of stuff between [ ]
        /// </summary>
        private static List<int> FindLinesBetweenBrackets(int signLocation, List<int> bracketLocations)
        {
            List<int> bracketsLocations = new List<int>();
            // Content begins two tokens after the "=", skipping the "[" token.
            int contentStart = signLocation + 2;
            bracketsLocations.Add(contentStart);

            int contentEnd = 0;

            foreach (int location in bracketLocations)
            {
                // Takes the first "]" strictly after the content start, so nested brackets are not
                // paired. For "a = [ x ]", with "=" at 1, the result is [3, 4].
                if (location > contentStart)
                {
                    contentEnd = location;
                    break;
                }
            }

            // contentEnd stays 0 when no later "]" exists, and callers read that as no match.
            bracketsLocations.Add(contentEnd);
            return bracketsLocations;
        }
    }
}//end of namespace

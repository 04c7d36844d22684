using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;



namespace Utilities.Device
{
    /// <summary>
    /// Settings are read once from the XML file and keyed by their element path joined with '/',
    /// for example "a/b/c".
    /// </summary>
    public static class ReadOnlySettings
    {
        static Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// This is set before the file is read, so a missing file or a failed read is never retried
        /// and the lookups stay empty.
        /// </summary>
        static bool alreadyLoaded = false;

        /// <summary>
        /// Get a setting, return empty string if setting not found.
        /// </summary>
        public static string Get(string name)
        {
            return Get(name, string.Empty);
        }

        /// <summary>
        /// Get a setting as a string, return default value if setting not found.
        /// </summary>
        public static string Get(string name, string defaultValue)
        {
            Load();
            string v = defaultValue;
            // TryGetValue sets v to null on a miss, so the default has to be assigned again here.
            if (!settings.TryGetValue(name, out v))
            {
                v = defaultValue;
            }
            return v;
        }

        /// <summary>
        /// Get a setting as boolean. Return default value if setting not found.
        /// </summary>
        public static bool Get(string name, bool defaultValue)
        {
            bool val;
            // A missing key turns the default into text and back; a value that is present but
            // can't be parsed also gives the default.
            if (!bool.TryParse(Get(name, defaultValue.ToString()), out val))
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Get a setting as Int32. Return default value if setting not found.
        /// </summary>
        public static int Get(string name, int defaultValue)
        {
            int val;
            if (!int.TryParse(Get(name, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Get a setting as Int64. Return default value if setting not found.
        /// </summary>
        public static long Get(string name, long defaultValue)
        {
            long val;
            if (!long.TryParse(Get(name, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Get a setting as double. Return default value if setting not found.
        /// </summary>
        public static double Get(string name, double defaultValue)
        {
            double val;
            if (!double.TryParse(Get(name, defaultValue.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                val = defaultValue;
            return val;
        }

        /// <summary>
        /// Loads the settings xml file; a second thread waits until the first has read it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        static void Load()
        {
            if (alreadyLoaded) return;

            alreadyLoaded = true;

            string settingsFile = @"/rw/config/settings.xml";
            // Without the file every Get returns its default.
            if (!new FileInfo(settingsFile).Exists) return;

            List<string> path = new List<string>();
            using (XmlTextReader reader = new XmlTextReader(settingsFile))
            {
                // With no resolver set, external entities and DTD references are not fetched.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Each start element pushes its name, so path always holds the chain
                            // of open elements; a self-closing element has no EndElement and
                            // is not pushed.
                            if (!reader.IsEmptyElement)
                                path.Add(reader.Name);
                            break;
                        case XmlNodeType.Text:
                            // Text is stored under the path of its enclosing elements; text
                            // outside any element is dropped by AddSetting.
                            AddSetting(path, reader.Value);
                            break;
                        case XmlNodeType.EndElement:
                            if (path.Count > 0)
                                path.RemoveAt(path.Count - 1);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the setting value.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="value"></param>
        static void AddSetting(List<string> path, string value)
        {
            if (path.Count == 0)
                return;
            StringBuilder name = new StringBuilder();
            foreach (string element in path)
            {
                if (name.Length != 0)
                {
                    name.Append("/");
                }
                name.Append(element);
            }
            // A repeated path, such as two sibling elements with the same name, keeps the last text.
            settings[name.ToString()] = value;
        }
    }
}

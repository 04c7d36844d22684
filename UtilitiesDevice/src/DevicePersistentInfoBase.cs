namespace Utilities.Device
{
    using System.Collections.Generic;

    /// <summary>
    /// Base class for all the device persistent information.
    /// </summary>
    public abstract class DevicePersistentInfoBase
    {
        /// <summary>
        /// Info1 and Info2 have alternates read only when the main file is missing or empty; Info3
        /// has none and is also where fallback serials are written.
        /// </summary>
        protected static readonly string Info1 = "/etc/device/info1.gg";
        protected static readonly string Info1Alt = "/rw/firmware/info1.gg";
        protected static readonly string Info2 = "/etc/device/info2.gg";
        protected static readonly string Info2Alt = "/rw/firmware/info2.gg";
        protected static readonly string Info3 = "/rw/firmware/info3.gg";

        #region "Constructors"
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicePersistentInfoBase"/> class.
        /// </summary>
        public DevicePersistentInfoBase()
        {
            // Empty dictionaries make lookups safe before Initialize runs; Initialize may then
            // replace the per-file ones with null.
            PersistentInfo1 = new Dictionary<string, string>();
            PersistentInfo2 = new Dictionary<string, string>();
            PersistentInfo3 = new Dictionary<string, string>();
            CombinedPersistentInfo = new Dictionary<string, string>();
        }
        #endregion

        #region "Properties"
        /// <summary>
        /// Gets the combined persistent info from "/etc/device/info1.gg", "/etc/device/info2.gg" and "/rw/firmware/info3.gg".
        /// </summary>
        /// <remarks>
        /// The combined info prioritize:
        /// 1. "/etc/device/info1.gg" info if available.
        /// 2. else "/rw/firmware/info1.gg".
        /// 3. "/etc/device/info2.gg" info if available.
        /// 4. else "/rw/firmware/info2.gg".
        /// 5. "/rw/firmware/info3.gg" info if available.
        /// </remarks>
        public Dictionary<string, string> CombinedPersistentInfo { get; private set; }

        /// <summary>
        /// Gets the persistent info from "/etc/device/info1.gg".
        /// </summary>
        /// <remarks>
        /// The property may return null.
        /// </remarks>
        public Dictionary<string, string> PersistentInfo1 { get; private set; }

        /// <summary>
        /// Gets the persistent info from "/etc/device/info2.gg".
        /// </summary>
        /// <remarks>
        /// The property may return null.
        /// </remarks>
        public Dictionary<string, string> PersistentInfo2 { get; private set; }

        /// <summary>
        /// Gets the persistent info from "/rw/firmware/info3.gg".
        /// </summary>
        /// <remarks>
        /// The property may return null.
        /// </remarks>
        public Dictionary<string, string> PersistentInfo3 { get; private set; }
        #endregion

        /// <summary>
        /// Retrieves the specified key's value from the specified dictionary or returns a default value if the key doesn't exist
        /// in the specified dictionary.
        /// </summary>
        /// <param name="dict">
        /// The dictionary containing the string key and value pairs.
        /// </param>
        /// <param name="key">
        /// The key for the value you want to retrieve.
        /// </param>
        /// <param name="defaultValue">
        /// The value you want the method to return if the key is not contained in the dictionary.
        /// </param>
        /// <returns>
        /// Returns the value of the key matching the specified key in the dictionary if the key exists, otherwise returns the default value.
        /// </returns>
        public string GetDictionaryValueOrDefault(Dictionary<string, string> dict, string key, string defaultValue = null)
        {
            string value;
            // Lookups upper-case the key to match how the loader stores keys. A null key or dict
            // throws, and a key that is present with a null value returns null, not the default.
            if (dict.TryGetValue(key.ToUpperInvariant(), out value))
            {
                return value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Retrieves the specified key's value from the combined persistent info dictionary or returns a default value if the key doesn't exist
        /// in the combined persistent info dictionary.
        /// </summary>
        /// <param name="key">
        /// The key for the value you want to retrieve.
        /// </param>
        /// <param name="defaultValue">
        /// The value you want the method to return if the key is not contained in the combined persistent info dictionary.
        /// </param>
        /// <returns>
        /// Returns the value of the key matching the specified key in the combined persistent info dictionary if the key exists, otherwise returns the default value.
        /// </returns>
        public string GetValueFromCombinedPersistentInfo(string key, string defaultValue = null)
        {
            return this.GetDictionaryValueOrDefault(this.CombinedPersistentInfo, key, defaultValue);
        }

        /// <summary>
        /// Initializes the class by reading the persistent info from the files "/etc/device/info1.gg", "/etc/device/info2.gg", and "/rw/firmware/info3.gg".
        /// </summary>
        protected void Initialize()
        {
            // The alternate file is used only when the main one gives null, so the two files are
            // never merged with each other.
            PersistentInfo1 = this.GetPersistentInfoFromFile(Info1) ?? this.GetPersistentInfoFromFile(Info1Alt);
            PersistentInfo2 = this.GetPersistentInfoFromFile(Info2) ?? this.GetPersistentInfoFromFile(Info2Alt);
            PersistentInfo3 = this.GetPersistentInfoFromFile(Info3);

            // List order sets priority: later dictionaries overwrite earlier ones, so info3 wins
            // over info2 and info2 wins over info1.
            List<Dictionary<string, string>> info = new List<Dictionary<string, string>>();
            // A null dictionary is swapped for an empty one so a missing file adds nothing and
            // MergeDictionaries never sees null.
            info.Add(PersistentInfo1 ?? new Dictionary<string, string>());
            info.Add(PersistentInfo2 ?? new Dictionary<string, string>());
            info.Add(PersistentInfo3 ?? new Dictionary<string, string>());
            this.CombinedPersistentInfo = this.MergeDictionaries(info);
        }

        /// <summary>
        /// Loads a file containing lines of key=value pairs and returns a dictionary containing the key and value pairs.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// A dictionary containing all the key - value pairs in the specified file or null if the file doesn't exist.
        /// </returns>
        protected abstract Dictionary<string, string> GetPersistentInfoFromFile(string filePath);

        /// <summary>
        /// Merges all the dictionaries provided in the specified list into one dictionary based on the order of the
        /// dictionaries in the list.
        /// </summary>
        /// <param name="list">
        /// The list containing all the dictionaries that are to be merged.
        /// </param>
        /// <returns>
        /// A dictionary containing the key and value pairs which were in the different provided dictionaries.
        /// </returns>
        private Dictionary<string, string> MergeDictionaries(List<Dictionary<string, string>> list)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            foreach (Dictionary<string, string> itemDict in list)
            {
                foreach (string key in itemDict.Keys)
                {
                    // Assigning by index lets a later source replace a duplicate key without
                    // throwing.
                    dict[key] = itemDict[key];
                }
            }

            return dict;
        }
    }
}

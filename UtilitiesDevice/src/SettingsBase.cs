using System;
using System.IO;
using System.Xml.Serialization;

namespace Utilities.Device
{
    /// <summary>
    /// Base class for serialization & deserialization when appropriate
    /// </summary>
    [Serializable]
    public class SettingsBase
    {
        /// <summary>
        ///  Indicates if changes shall be saved automatically or internally
        /// </summary>
        [NonSerialized]
        bool autoSave = true;

        /// <summary>
        /// Path of the file the settings are saved to
        /// </summary>
        [NonSerialized]
        string fileName = "/rw/config/Settings.xml";

        /// <summary>
        /// Get/Seet the autoSave property
        /// </summary>
        [XmlIgnore]
        public bool AutoSave
        {
            // When this is false, callers must call Save themselves for changes to reach the file.
            get { return autoSave; }
            set { autoSave = value; }
        }

        /// <summary>
        /// Get the FileName.
        /// </summary>
        [XmlIgnore]
        protected string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Save the object manually when auto save is disabled.
        /// </summary>
        public void Save()
        {
            // Writes to fileName, which subclasses can change through FileName.
            SettingsBase.Save(this, fileName);
        }

        /// <summary>
        /// Load object from a file
        /// </summary>
        /// <param name="file">Path of file to load from.</param>
        /// <param name="expectedType">Object type to load. Example: typeof(ObjecToLoad)</param>
        /// <exception cref="ArgumentNullException">Exception thrown if either file name is null or empty.</exception>
        /// <exception cref="ArgumentException">Exception thrown if file cannot be found or expected file type does not match file type is a mismatch.</exception>
        protected static SettingsBase Load(string file, Type expectedType)
        {
            // The cast throws InvalidCastException when the loaded object does not derive from
            // SettingsBase.
            return (SettingsBase)Internal.Shared.SimpleXmlSerializer.Load(file, expectedType);
        }

        /// <summary>
        /// Save object to a file
        /// </summary>
        /// <param name="obj">Obect to save to the file. The object shall be serializable.</param>
        /// <param name="file">Path of file to store the object into.</param>
        /// <exception cref="ArgumentNullException">Exception thrown if either file name is null or empty, or if obj is null.</exception>
        protected static void Save(SettingsBase obj, string file)
        {
            Internal.Shared.SimpleXmlSerializer.Save(obj, file);
        }

        /// <summary>
        /// Save the current instance if AutoSave is enabled. Sub classes should call this method whenever a property is changed.
        /// </summary>
        protected void AutoSaveNow()
        {
            // Subclasses call this after each property change, so every change rewrites the whole
            // file while autosave is on.
            if (autoSave)
            {
                Save();
            }
        }
    }
}

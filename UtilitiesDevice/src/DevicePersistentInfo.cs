namespace Utilities.Device
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// A class containing large amount of persistent info about a device.
    /// </summary>
    public class DevicePersistentInfo : DevicePersistentInfoBase
    {
        #region "Constructors"
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicePersistentInfo"/> class.
        /// </summary>
        public DevicePersistentInfo() : base()
        {
            // The files have to be loaded before any lookup below, because every value comes from
            // CombinedPersistentInfo.
            Initialize();

            DomainName = "schemas-upnp-org";
            // UPnPDeviceType and Urn are built from this prefix, so changing the order would build
            // them from null.
            UPnPPrefix = this.GetValueFromCombinedPersistentInfo("UPnPDevicePrefix", "mono-upnp-sv2");
            UPnPDeviceType = UPnPPrefix + "-device";

            Urn = string.Format("{0}:device:{1}:1", DomainName, UPnPDeviceType);
            // A null value, including a key whose value is blank in the file, moves on to the next
            // choice. Only when both keys are missing is a new GUID created and written to disk.
            SerialNumber = this.GetValueFromCombinedPersistentInfo("SerialNumber")
                           ?? this.GetValueFromCombinedPersistentInfo("FallbackSerialNumber")
                           ?? GenerateFallbackSerialNumber();

            #pragma warning disable SA1123 // Do not place regions within elements
            #region "UPnPDeviceProperties"
            Manufacturer = this.GetValueFromCombinedPersistentInfo("Manufacturer", "Matrox") ?? string.Empty;
            ManufacturerUrl = this.GetValueFromCombinedPersistentInfo("ManufacturerUrl", "http://www.matrox.com/") ?? string.Empty;
            ModelDescription = this.GetValueFromCombinedPersistentInfo("ModelDescription", "SV2 Device") ?? string.Empty;
            ModelName = this.GetValueFromCombinedPersistentInfo("ProductName", "Unknown model name") ?? string.Empty;
            PcbNumber = this.GetValueFromCombinedPersistentInfo("PcbNumber", "Unknown model number") ?? string.Empty;
            ModelUrl = this.GetValueFromCombinedPersistentInfo("ModelUrl", string.Empty) ?? string.Empty;
            // Udn is set after SerialNumber, so a generated fallback GUID becomes the device UUID.
            Udn = "uuid:" + SerialNumber;
            Upc = this.GetValueFromCombinedPersistentInfo("Upc", "UPC values") ?? string.Empty;

            LiberatusDrivers = this.GetValueFromCombinedPersistentInfo("SV2_Drivers", "Unknown") ?? string.Empty;
            #endregion
            #pragma warning restore SA1123 // Do not place regions within elements
        }
        #endregion

        #region "Properties"
        /// <summary>
        /// Gets the domain name of the device.
        /// </summary>
        /// <remarks>
        /// The name is 'schemas-upnp-org'.
        /// </remarks>
        public string DomainName { get; private set; }

        /// <summary>
        /// Gets the prefix used to identify UPnP products.
        /// </summary>
        /// <remarks>
        /// Defaults to 'mono-upnp-sv2'.
        /// </remarks>
        public string UPnPPrefix { get; private set; }

        /// <summary>
        /// Gets the UPnP device type being used.
        /// </summary>
        /// <remarks>
        /// Is 'UPnPPrefix' followed by '-device'.
        ///
        /// The default value when no override exists is:
        /// mono-upnp-sv2-device
        /// </remarks>
        public string UPnPDeviceType { get; private set; }

        /// <summary>
        /// Gets the Unique Resource Name.
        /// </summary>
        /// <remarks>
        /// Defaults to 'DomainName':device:'UPnPDeviceType':1.
        /// </remarks>
        public string Urn { get; private set; }

        /// <summary>
        /// Gets the device serial number.
        /// </summary>
        /// <remarks>
        /// Defaults to 'SerialNumber' value or if invalid 'FallbackSerialNumber', or else a newly generated serial number.
        /// </remarks>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets the device manufacturer.
        /// </summary>
        /// <remarks>
        /// Defaults to 'Matrox'.
        /// </remarks>
        public string Manufacturer { get; private set; }

        /// <summary>
        /// Gets the device manufacturer's URL.
        /// </summary>
        /// <remarks>
        /// Defaults to 'http://www.matrox.com/'.
        /// </remarks>
        public string ManufacturerUrl { get; private set; }

        /// <summary>
        /// Gets the device model description.
        /// </summary>
        /// <remarks>
        /// Defaults to 'SV2 Device'.
        /// </remarks>
        public string ModelDescription { get; private set; }

        /// <summary>
        /// Gets the device model name.
        /// </summary>
        /// <remarks>
        /// Defaults to 'ProductName' value or - if the value doesn't exist - 'Unknown model name'.
        /// </remarks>
        public string ModelName { get; private set; }

        /// <summary>
        /// Gets the device model number.
        /// </summary>
        /// <remarks>
        /// Defaults to 'PcbNumber' value or - if the value doesn't exist - 'Unknown model number'.
        /// </remarks>
        public string PcbNumber { get; private set; }

        /// <summary>
        /// Gets the device model URL.
        /// </summary>
        /// <remarks>
        /// Defaults to 'ModelUrl' value or - if the value doesn't exist - empty string.
        /// </remarks>
        public string ModelUrl { get; private set; }

        /// <summary>
        /// Gets the UDN.
        /// </summary>
        /// <remarks>
        /// Defaults to 'uuid:' plus the 'SerialNumber'.
        /// </remarks>
        public string Udn { get; private set; }

        /// <summary>
        /// Gets the UPC.
        /// </summary>
        /// <remarks>
        /// Defaults to 'Upc' value or - if the value doesn't exist - 'UPC values'.
        /// </remarks>
        public string Upc { get; private set; }

        /// <summary>
        /// Gets the Liberatus drivers version.
        /// </summary>
        /// <remarks>
        /// Defaults to 'SV2_Drivers' value or - if the value doesn't exist - 'Unknown'.
        /// </remarks>
        public string LiberatusDrivers { get; private set; }
        #endregion

        /// <summary>
        /// Loads a file containing lines of key=value pairs and returns a dictionary containing the key and value pairs.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// A dictionary containing all the key - value pairs in the specified file or null if the file doesn't exist or holds no pairs.
        /// </returns>
        protected override Dictionary<string, string> GetPersistentInfoFromFile(string filePath)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Lines with no '=' are skipped, and only the first '=' splits, so "A=b=c"
                        // stores "b=c" under key "A".
                        if (line.IndexOf('=') != -1)
                        {
                            string[] keyValue = line.Split(new[] { '=' }, 2);
                            if (!string.IsNullOrWhiteSpace(keyValue[0]))
                            {
                                // Keys are upper-cased to match the upper-cased lookup in
                                // GetDictionaryValueOrDefault. Values are kept untrimmed, a blank
                                // value becomes null, and a later duplicate key replaces an
                                // earlier one.
                                info[keyValue[0].ToUpperInvariant()] = string.IsNullOrWhiteSpace(keyValue[1]) ? null : keyValue[1];
                            }
                        }
                    }
                }
            }

            // Returning null for an empty file makes Initialize fall back to the alternate path,
            // the same as for a missing file.
            return info.Count == 0 ? null : info;
        }

        /// <summary>
        /// Generates a fallback serial number and appends it to the persistent info file.
        /// </summary>
        /// <returns>
        /// A string containing a guid.
        /// </returns>
        private string GenerateFallbackSerialNumber()
        {
            string fallbackSerialNumber = System.Guid.NewGuid().ToString();
            // Appends to the writable info3 file, so the next construction reads the GUID back as
            // FallbackSerialNumber. It throws if that directory cannot be written to.
            using (StreamWriter sw = new StreamWriter(Info3, true))
            {
                // The leading newline keeps the new entry off the end of a last line that has no
                // line break.
                sw.WriteLine(Environment.NewLine + "FallbackSerialNumber=" + fallbackSerialNumber);
            }

            return fallbackSerialNumber;
        }
    }
}

/*
 * Forms the common base for an updatable device: it owns a MatroxSv2Firmware object that derived
 * classes must assign, and by default forwards update checks and updates to it.
 * GetProductInformation runs a board-info script through Firmware.RunCommand and parses its
 * key:value lines. When a PcbNumber line and a product name were found, it also runs a temperature
 * script to fill the board and FPGA temperatures, and the result is stored on
 * Firmware.ProductInformation as well. Progress text passes through ReportUpdate, which tags it
 * with UniqueIdentifier before calling the optional UpdateHandler. Two devices compare equal when
 * their Identifier strings match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Matrox
{
    public abstract class MatroxSv2Device
    {
        public MatroxSv2Device()
        {
        }

        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Wraps a key and value pair.</summary>
        public class NameValuePair
        {
            public NameValuePair()
            {
            }

            public NameValuePair(string name, string value)
            {
                Name = name;
                Value = value;
            }

            /// <summary>Gets or sets the name component.</summary>
            public string Name { get; set; }

            /// <summary>Gets or sets the value component.</summary>
            public string Value { get; set; }

            public override string ToString()
            {
                // Joins with a colon, so a pair named "FPGA" with value "45" prints as "FPGA:45".
                return Name + ":" + Value;
            }
        }

        /// <summary>
        /// Parameters which may effect the update process.
        /// </summary>
        public class ProductInformation
        {
            /// <summary>Gets or sets the device model name.</summary>
            public string ProductIdentifier { get; set; }

            /// <summary>Gets or sets the PCB Number.</summary>
            public string PcbNumber { get; set; }

            /// <summary>Gets or sets the serial number of this card.</summary>
            public string SerialNumber { get; set; }

            /// <summary>Gets or sets the subsys ID of this card.</summary>
            public string SubsysID { get; set; }

            /// <summary>Gets or sets the HW Revision of this card.</summary>
            public int HardwareRevision { get; set; }

            /// <summary>Gets or sets the product temperature</summary>
            public string Sv2Temperature { get; set; }

            /// <summary>Gets or sets a list of FPGA temperatures.</summary>
            public List<NameValuePair> FpgaTemperatureList { get; set; }

            /// <summary>Gets the original imprinted product information</summary>
            public MatroxSv2FirmwareComponents.CustomizableInformation OriginalProductInformation { get; set; }

            /// <summary>Gets the current OEM product information</summary>
            public MatroxSv2FirmwareComponents.CustomizableInformation OemProductInformation { get; set; }

            /// <summary>
            /// Override ToString so we shown the ProductIdentifier instead.
            /// </summary>
            /// <returns>The ProductIdentifier of the holder ProductInformation</returns>
            public override String ToString()
            {
                // Joins identifier and serial with one space; a part left null prints as nothing.
                return ProductIdentifier + " " + SerialNumber;
            }
        }

        /// <summary>Gets or sets the update handler.</summary>
        public UpdateDelegate UpdateHandler { get; set; }

        public abstract bool Lock();
        public abstract void Unlock();

        public string SourceFolder { get; protected set; }
        public string Identifier { get; protected set; }
        public string UniqueIdentifier { get; set; }

        /// <summary>Gets or sets the core object.</summary>
        public MatroxSv2Firmware Firmware { get; protected set; }

        /// <summary>
        /// Forwards straight to Firmware, so a derived class must have set Firmware before this
        /// runs; a null fileContents is passed through unchanged.
        /// </summary>
        public virtual UpdateReturnState CanUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents=null, UpdateParameters updateParameters = UpdateParameters.Default, List<NameValuePair> versionList = null)
        {
            return this.Firmware.CanUpdate(fileContents, updateParameters, versionList);
        }

        public virtual void PerformUpdate(out UpdateReturnState returnState, MatroxSv2FirmwareComponents.UpdatePackageContents fileContents = null, UpdateParameters updateParameters = UpdateParameters.Default)
        {
            // The check runs without a version list, and the update is tried only when the check
            // returns Success. This call to the two-argument PerformUpdate is virtual, so a
            // derived override runs instead of the base one.
            returnState = CanUpdate(fileContents, updateParameters);
            if (returnState == UpdateReturnState.Success)
            {
                returnState = PerformUpdate(fileContents, updateParameters);
            }
        }

        public virtual UpdateReturnState PerformUpdate(MatroxSv2FirmwareComponents.UpdatePackageContents fileContents, UpdateParameters updateParameters = UpdateParameters.Default)
        {
            // Without package contents there is nothing to send, so this returns
            // MissingSourceFiles before the firmware is touched.
            if (fileContents == null)
            {
                return UpdateReturnState.MissingSourceFiles;
            }

            return this.Firmware.PerformUpdate(fileContents, updateParameters, true);
        }

        /// <summary>Overloaded Method</summary>
        /// <param name="obj">The object to compare to</param>
        /// <returns>True if equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            // A null or any object that is not a device compares unequal; otherwise the typed
            // overload decides.
            if (!(obj is MatroxSv2Device))
            {
                return false;
            }

            MatroxSv2Device otherMatroxSv2Device = (MatroxSv2Device)obj;
            return this.Equals(otherMatroxSv2Device);
        }

        public bool Equals(MatroxSv2Device compareMatroxSv2Device)
        {
            // Equality rests on Identifier alone, so two objects built for the same address count
            // as the same device.
            return Identifier == compareMatroxSv2Device.Identifier;
        }

        public virtual ProductInformation GetProductInformation()
        {
            ProductInformation productInformation = new ProductInformation();
            // The list is created up front, so callers get an empty list rather than null when no
            // FPGA temperature is found.
            productInformation.FpgaTemperatureList = new List<NameValuePair>();
            List<string> responseList = null;

            // Temperatures are read only when parsing reported a PcbNumber line and a non-blank
            // product name came back.
            if (ParseProductInformation(ref productInformation))
            {
                if (!string.IsNullOrWhiteSpace(productInformation.ProductIdentifier))
                {
                    Firmware.RunCommand("cd /tmp/tools/ ; ./temptool.sh", out responseList);

                    string[] stringArray;
                    string temperature;

                    foreach (var response in responseList)
                    {
                        if (response.StartsWith("GPU#"))
                        {
                            // Trace: a line "GPU#0-FPGA_3: 52" splits on ':' into a label and "
                            // 52", giving temperature "52". The label then splits on '-' and '_'
                            // into "FPGA" and "3", and since "3" is one character the name becomes
                            // "Add-in card FPGA SLOT3". A longer part such as "A10" keeps only its
                            // last character, giving "FPGA 0".
                            stringArray = response.Split(":".ToCharArray());
                            if (stringArray.Length > 1)
                            {
                                temperature = stringArray[1].Trim();
                                if (response.Contains("FPGA"))
                                {
                                    NameValuePair fpgaTemperature = new NameValuePair();
                                    if (response.Contains("FPGA_"))
                                    {
                                        // Lines with FPGA_ must have a '-' before that part,
                                        // because the code takes the second piece of both splits.
                                        stringArray = stringArray[0].Split("-".ToCharArray());
                                        stringArray = stringArray[1].Split("_".ToCharArray());
                                        string slot = stringArray[1].Trim();
                                        if (stringArray[1].Length == 1)
                                        {
                                            fpgaTemperature.Name = "Add-in card FPGA SLOT" + slot;
                                        }
                                        else
                                        {
                                            fpgaTemperature.Name = "FPGA " + slot.Substring(slot.Length - 1);
                                        }
                                    }
                                    else
                                    {
                                        fpgaTemperature.Name = "FPGA";
                                    }
                                    fpgaTemperature.Value = temperature;
                                    productInformation.FpgaTemperatureList.Add(fpgaTemperature);
                                }
                                else
                                {
                                    // Any GPU# line without FPGA sets the board temperature, so a
                                    // later such line replaces an earlier one.
                                    productInformation.Sv2Temperature = temperature;
                                }
                            }
                        }
                    }
                }
            }

            // The result is stored on Firmware even when parsing failed; it then holds the empty
            // temperature list and whatever fields parsing set.
            this.Firmware.ProductInformation = productInformation;
            return productInformation;
        }
        /// <summary>
        /// Reports an update message
        /// </summary>
        /// <param name="percentComplete">The percentage complete</param>
        /// <param name="message">The message</param>
        protected void ReportUpdate(int percentComplete, string message)
        {
            if (this.UpdateHandler != null)
            {
                // With no handler set, the message is dropped; otherwise it is prefixed, so
                // "Copying" for UniqueIdentifier "dev1" becomes "dev1: Copying".
                message = UniqueIdentifier + ": " + message;
                this.UpdateHandler(percentComplete, message);
            }
        }

        /// <summary>
        /// Parse the product information from the device
        /// </summary>
        /// <param name="productInformation">Output parameter for the information</param>
        private bool ParseProductInformation(ref ProductInformation productInformation)
        {
            bool addIn = false;

            List<string> response = null;
            // Appending echo $? makes the script's exit code the last response line. A "0" there
            // means the script succeeded; any other code leaves every field unset and returns
            // false.
            Firmware.RunCommand("cd /tmp/tools/ ; ./boardinfo.sh ; echo $?", out response);

            if (response[response.Count - 1] == "0")
            {
                // Device card
                foreach (string line in response)
                {
                    if (line.Contains(':'))
                    {
                        // The value is the trimmed text between the first and second colons, so
                        // "SerialNumber: A1:B2" yields "A1"; keys other than the four below are
                        // ignored.
                        string[] stringArray = line.Split(":".ToCharArray());
                        string key = stringArray[0];
                        string value = stringArray[1].Trim();

                        switch (key)
                        {
                            case "ProductName":
                                productInformation.ProductIdentifier = value;
                                break;

                            case "SerialNumber":
                                productInformation.SerialNumber = value;
                                break;

                            case "PcbNumber":
                                // Seeing this key, even with an empty value, is what makes the
                                // method return true and so enables the temperature read.
                                addIn = true;
                                productInformation.PcbNumber = value;
                                break;

                            case "SubSystemId":
                                productInformation.SubsysID = value;
                                break;
                        }
                    }
                }

                // Blank or missing fields are set to empty strings, so they hold neither null nor
                // whitespace.
                if (string.IsNullOrWhiteSpace(productInformation.ProductIdentifier))
                {
                    productInformation.ProductIdentifier = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(productInformation.SerialNumber))
                {
                    productInformation.SerialNumber = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(productInformation.PcbNumber))
                {
                    productInformation.PcbNumber = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(productInformation.SubsysID))
                {
                    productInformation.SubsysID = string.Empty;
                }
            }

            return addIn;
        }
    }
}

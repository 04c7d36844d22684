using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace Matrox
{
    /// <summary>
    /// Holds one or more 128-byte EDID blocks; every instance that construction returns has passed
    /// the header, length and per-block checksum checks.
    /// </summary>
    public class Edid
    {
        /// <summary>
        /// Initializes a new instance of the Matrox.Edid class.
        /// </summary>
        /// <param name="edidFilePath">The full path to the EDID file.</param>
        /// <param name="maximumBlockCount">The maximum block count to use - 0 means no limit</param>
        /// <param name="padEmptyBlocks">Pad output to maximum number of blocks</param>
        /// <param name="requireDigitalEdid">Require DVI Edid</param>
        public Edid(string edidFilePath, int maximumBlockCount = 0, bool padEmptyBlocks = false, bool requireDigitalEdid = false)
        {
            // The extension tests below ignore case; a file with neither extension is refused.
            if (File.Exists(edidFilePath) == true)
            {
                this.edidData = null;

                if (edidFilePath.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) == true)
                {
                    byte[] edidBytes;
                    using (FileStream fs = File.OpenRead(edidFilePath))
                    {
                        int length = (int)fs.Length;
                        edidBytes = new byte[length];
                        // A single Read is assumed to fill the whole buffer.
                        fs.Read(edidBytes, 0, length);
                    }

                    if (this.Initialize(edidBytes, maximumBlockCount, padEmptyBlocks, requireDigitalEdid) == false)
                    {
                        throw new FileLoadException("File does not contain a valid EDID structure: " + edidFilePath);
                    }
                }
                else if (edidFilePath.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) == true)
                {
                    if (this.GetEdidDataFromDatFile(edidFilePath, maximumBlockCount, padEmptyBlocks, requireDigitalEdid) == false)
                    {
                        throw new FileLoadException("File does not contain a valid EDID structure: " + edidFilePath);
                    }
                }
                else
                {
                    throw new FileLoadException("File is neither a .bin nor a .dat EDID file: " + edidFilePath);
                }
            }
            else
            {
                throw new FileNotFoundException("File not found: " + edidFilePath);
            }
        }

        /// <summary>
        /// Initializes a new instance of the Matrox.Edid class.
        /// </summary>
        /// <param name="edidDataBytes">The raw bytes of the EDID.</param>
        /// <param name="maximumBlockCount">The maximum block count to use - 0 means no limit</param>
        /// <param name="padEmptyBlocks">Pad output to maximum number of blocks</param>
        /// <param name="requireDigitalEdid">Require DVI Edid</param>
        public Edid(byte[] edidDataBytes, int maximumBlockCount = 0, bool padEmptyBlocks = false, bool requireDigitalEdid = false)
        {
            if (this.Initialize(edidDataBytes, maximumBlockCount, padEmptyBlocks, requireDigitalEdid) == false)
            {
                throw new FileLoadException("Data does not contain a valid EDID structure.");
            }
        }

        private Edid()
        {
            this.edidData = null;
        }

        /// <summary>
        /// Gets the monitor ID.
        /// </summary>
        public string ID
        {
            get
            {
                /*
                 Bytes 8-9: Manufacturer ID, three letters stored in 5 bits each, added to ASCII 64 (@).
                 Bytes 10-11: Product Code, written as hex.
                */

                int bits = (edidData[8] << 8) | edidData[9];
                // Each letter is five bits plus 64, so 1 gives 'A' and 26 gives 'Z'.
                byte[] chars = new byte[3];
                chars[0] = (byte)(((bits & 0x7C00) >> 10) + 64);
                chars[1] = (byte)(((bits & 0x03E0) >> 5) + 64);
                chars[2] = (byte)((bits & 0x001F) + 64);
                // Example: bytes 0x10 0xAC 0x12 0x34 give letters 4,5,12 ("DEL") plus "1234".
                return (System.Text.Encoding.ASCII.GetString(chars) + edidData[10].ToString("X2") + edidData[11].ToString("X2"));
            }
        }

        /// <summary>
        /// Gets the EDID data.
        /// </summary>
        public byte[] EdidData
        {
            get
            {
                // Callers get a copy, so changing the returned array never alters this instance.
                byte[] edid = new byte[this.edidData.Length];
                for (int i = 0; i < this.edidData.Length; i++)
                {
                    edid[i] = this.edidData[i];
                }
                return edid;
            }
        }

        /// <summary>
        /// Indicates whether two instances are equal.
        /// </summary>
        /// <param name="edid1">An Edid object.</param>
        /// <param name="edid2">An Edid object.</param>
        /// <returns>True if both objects have the same data, otherwise false.</returns>
        public static bool operator ==(Edid edid1, Edid edid2)
        {
            if (ReferenceEquals(edid1, null))
            {
                return ReferenceEquals(edid2, null);
            }
            return edid1.Equals(edid2);
        }

        /// <summary>
        /// Indicates whether two instances are different.
        /// </summary>
        /// <param name="edid1">An Edid object.</param>
        /// <param name="edid2">An Edid object.</param>
        /// <returns>True if the objects have different data, otherwise false.</returns>
        public static bool operator !=(Edid edid1, Edid edid2)
        {
            return !(edid1 == edid2);
        }

        /// <summary>
        /// Overrides the default Equals function.
        /// </summary>
        /// <param name="obj">An Edid object.</param>
        /// <returns>True if both objects have the same data, otherwise false.</returns>
        public override bool Equals(object obj)
        {
            return obj is Edid && this.Equals((Edid)obj);
        }

        /// <summary>
        /// Overrides the default Equals function for the Edid type.
        /// </summary>
        /// <param name="compareEdid">An Edid object</param>
        /// <returns>True if both objects have the same data, otherwise false.</returns>
        public bool Equals(Edid compareEdid)
        {
            bool areIdentical = false;

            if (ReferenceEquals(compareEdid, null))
            {
                return false;
            }

            // Arrays of different length are never equal, even when one is a padded form of the
            // other.
            if (this.edidData.Length == compareEdid.edidData.Length)
            {
                areIdentical = true;

                for (int i = 0; i < this.edidData.Length; i++)
                {
                    if (this.edidData[i] != compareEdid.edidData[i])
                    {
                        areIdentical = false;

                        break;
                    }
                }
            }

            return areIdentical;
        }

        /// <summary>
        /// Accepts 6 to 8 characters starting with two letters; anything else leaves the data
        /// unchanged, and parse or overflow errors are logged, not thrown.
        /// </summary>
        public void UpdateEdidSerialNumber(string serialNumber)
        {
            try
            {
                uint bits = 0;

                serialNumber = serialNumber.ToUpper();

                if (serialNumber.Length > 5 && serialNumber.Length < 9 && Regex.IsMatch(serialNumber.Substring(0, 2), "^[A-Z]+$") == true)
                {
                    if (Regex.IsMatch(serialNumber.Substring(2, 1), "^[A-Z]+$") == true)
                    {
                        // 3-character byte
                        char[] chars = serialNumber.Substring(0, 3).ToCharArray();
                        // Each letter takes five bits from bit 27 down ('A' is 0), so the numeric
                        // tail must fit below bit 17 (under 131072).
                        bits += ((uint)chars[0] - 65) << 27;
                        bits += ((uint)chars[1] - 65) << 22;
                        bits += ((uint)chars[2] - 65) << 17;
                        bits += Convert.ToUInt32(serialNumber.Substring(3));
                    }
                    else
                    {
                        // 2-character byte
                        char[] chars                       = serialNumber.Substring(0, 2).ToCharArray();
                        bits += ((uint)chars[0] - 65) << 27;
                        bits += ((uint)chars[1] - 65) << 22;
                        // 4063232 is 31 << 17, filling the third letter slot with 31, a value no
                        // letter A to Z can produce, which marks a two-letter serial.
                        bits += 4063232;
                        uint number = Convert.ToUInt32(serialNumber.Substring(2));
                        // A larger number would run into the marker and letter bits.
                        if (number > 131071)
                        {
                            throw new OverflowException("The number of a two-letter serial number must be under 131072");
                        }
                        bits += number;
                    }

                    // The serial field is stored little-endian in bytes 12 to 15.
                    this.edidData[12] = Convert.ToByte((bits & 0x000000FF));
                    this.edidData[13] = Convert.ToByte((bits & 0x0000FF00) >> 8);
                    this.edidData[14] = Convert.ToByte((bits & 0x00FF0000) >> 16);
                    this.edidData[15] = Convert.ToByte((bits & 0xFF000000) >> 24);

                    // The base block checksum must be recomputed after any byte change or Validate
                    // would reject the data.
                    this.edidData[EdidChecksumOffset] = this.GetCheckSum(0);
                }
            }
            catch (Exception e)
            {
                Log.Error("Edid.UpdateEdidSerialNumber threw exception from serial number \"" + serialNumber + "\"", e);
            }
        }

        /// <summary>
        /// Returns the shell commands that write this EDID's bytes into the file on the device: one
        /// printf per block, each byte as an octal escape, which both bash and dash honour.
        /// </summary>
        /// <param name="fileToLoad">The file to write on the device.</param>
        public string[] CreateLinuxConsoleCommands(string fileToLoad)
        {
            List<string> commands = new List<string>();
            for (int blockOffset = 0; blockOffset < this.edidData.Length; blockOffset += EdidBlockSize)
            {
                StringBuilder escapes = new StringBuilder();
                for (int i = blockOffset; i < blockOffset + EdidBlockSize && i < this.edidData.Length; i++)
                {
                    escapes.Append('\\').Append(Convert.ToString(this.edidData[i], 8).PadLeft(3, '0'));
                }
                commands.Add("printf '" + escapes + "' " + (blockOffset == 0 ? "> " : ">> ") + fileToLoad);
            }
            return commands.ToArray();
        }

        private const int EdidBlockSize = 128;
        private const int EdidChecksumOffset = 127;
        private byte[] edidData;
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool Initialize(byte[] edidDataBytes, int maximumBlockCount, bool padEmptyBlocks, bool requireDigitalEdid)
        {
            int copySize = 0;

            // Don't allow the user to truncate EDIDs in such a way that the checksum is lost
            if (maximumBlockCount > 0)
            {
                // Example: a limit of 2 blocks gives 256 bytes; a 384-byte input is cut to 256.
                int maximumOutputSize = maximumBlockCount * EdidBlockSize;
                copySize              = maximumOutputSize > edidDataBytes.Length ? edidDataBytes.Length : maximumOutputSize;

                if (padEmptyBlocks == true)
                {
                    // Padding leaves the extra blocks all zero; their checksum bytes are zero too,
                    // which GetCheckSum also yields for all-zero data, so they still validate.
                    this.edidData = new byte[maximumOutputSize];
                }
                else
                {
                    this.edidData = new byte[copySize];
                }
            }
            else
            {
                copySize      = edidDataBytes.Length;
                this.edidData = new byte[copySize];
            }

            for (int i = 0; i < copySize; i++)
            {
                this.edidData[i] = edidDataBytes[i];
            }

            if (copySize < edidDataBytes.Length)
            {
                // When truncating, the base block must already be valid before it is changed.
                if (this.ValidateCheckSum(0) == true)
                {
                    // Byte 126 of the base block is the extension count; it is set to the kept
                    // extension blocks, so the checksum is recomputed.
                    this.edidData[EdidChecksumOffset - 1] = (byte)(copySize / EdidBlockSize - 1);
                    this.edidData[EdidChecksumOffset] = this.GetCheckSum(0);
                }
                else
                {
                    return false;
                }
            }

            return this.Validate(requireDigitalEdid);
        }

        private bool GetEdidDataFromDatFile(string edidFilePath, int maximumBlockCount, bool padEmptyBlocks, bool requireDigitalEdid)
        {
            List<byte> bytes = new List<byte>();

            using (StreamReader myStreamReader = new StreamReader(edidFilePath))
            {
                string line                 = string.Empty;
                bool inDataStructure        = false;
                while ((line = myStreamReader.ReadLine()) != null)
                {
                    if (inDataStructure == true)
                    {
                        // Only lines of the form "...0  |  hex bytes" after the underline are data
                        // rows; the first other line ends the table.
                        if (line.Contains("0  |  ") == true)
                        {
                            string[] temp = line.Split('|');
                            temp = temp[1].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

                            foreach (string s in temp)
                            {
                                try
                                {
                                    // A token that is not hex is logged and skipped, so the byte
                                    // stream may be shorter than the dump.
                                    byte b = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                                    bytes.Add(b);
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Edid.GetEdidDataFromDatFile threw exception while parsing file \"" + edidFilePath + "\"", e);
                                }
                            }
                        }
                        else
                        {
                            inDataStructure = false;
                        }
                    }
                    else if (line.Contains("________________________________________") == true)
                    {
                        inDataStructure = true;
                    }
                }
            }

            return this.Initialize(bytes.ToArray(), maximumBlockCount, padEmptyBlocks, requireDigitalEdid);
        }

        private bool Validate(bool requireDigitalEdid)
        {
            bool result = false;

            int blocks = this.edidData.Length / EdidBlockSize;
            int extra  = this.edidData.Length % EdidBlockSize;
            // Length must be a whole number of blocks and start with the fixed header 00 FF FF FF
            // FF FF FF 00.
            if (blocks > 0 && extra == 0 && this.edidData[0] == 0 && this.edidData[1] == 255 && this.edidData[2] == 255 && this.edidData[3] == 255 && this.edidData[4] == 255 && this.edidData[5] == 255 && this.edidData[6] == 255 && this.edidData[7] == 0)
            {
                if (requireDigitalEdid == true)
                {
                    // Bit 7 of byte 20 marks a digital input.
                    result = (this.edidData[20] & 0x80) == 0x80;
                }
                else
                {
                    result = true;
                }

                if (result == true)
                {
                    for (int i = 0; i < this.edidData.Length; i = i + EdidBlockSize)
                    {
                        if (this.ValidateCheckSum(i) == false)
                        {
                            result = false;

                            break;
                        }
                    }
                }
            }

            return result;
        }

        private bool ValidateCheckSum(int blockOffset)
        {
            byte checksum = this.GetCheckSum(blockOffset);
            return checksum == this.edidData[EdidChecksumOffset + blockOffset];
        }

        private byte GetCheckSum(int blockOffset)
        {
            byte result = 0;

            // Sums bytes 0 to 126 of the block, wrapping at 256.
            for (int i = blockOffset; i < EdidChecksumOffset + blockOffset; i++)
            {
                result += this.edidData[i];
            }

            // The checksum makes all 128 bytes sum to 0 mod 256; a sum of 0 gives 256, which the
            // byte cast turns into 0.
            result = (byte)(256 - result);

            return result;
        }
    }
}

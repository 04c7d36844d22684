/*
 * Decodes a tag-length-value byte area into a list of entries and answers lookups on it. The
 * constructor walks the bytes once. For each entry it reads a two-byte little-endian tag, a
 * one-byte length and that many data bytes. It stops at tag 0xFFFF, or when fewer than four bytes
 * remain after an entry. GetEntry and GetStringEntry then find the first entry with a given tag
 * and read its bytes as a little-endian number or as zero-terminated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Matrox
{
    public class MatroxProductInformationStructure
    {
        public struct Entry
        {
            public int Tag;
            public Byte[] Data;

            public override string ToString()
            {
                // Renders the tag as four hex digits, then each data byte as two hex digits and a
                // space; tag 1 with data 41 42 gives "0x0001=41 42 ".
                string text = "0x" + Tag.ToString("X4") + "=";
                foreach (var b in Data)
                {
                    text += b.ToString("X2") + " ";
                }
                return text;
            }
        }

        List<Entry> m_Entries;

        public List<Entry> Entries
        {
            get { return m_Entries; }
            private set { m_Entries = value; }
        }

        /// <summary>
        /// Builds a structure based on the ProductInformation data area of the OTP memory
        /// </summary>
        /// <param name="dataBytes">The binary data</param>
        public MatroxProductInformationStructure(byte[] dataBytes)
        {
            Entries = new List<Entry>();

            int index = 0;
            bool endOfData = false;
            while (!endOfData)
            {
                Entry entry = new Entry();

                // Worked example: bytes 01 00 02 41 42 FF FF give tag 0x0001 with data 41 42. The
                // index then becomes 5, and since 5 + 3 >= 7 the loop ends without reading the FF
                // FF pair.
                entry.Tag = dataBytes[index] + (dataBytes[index + 1] << 8);
                if (entry.Tag == 0xFFFF)
                {
                    // End of data
                    endOfData = true;
                }
                else
                {
                    int datalength = dataBytes[index + 2];
                    entry.Data = new byte[datalength];
                    for (int i = 0; i < datalength; i++)
                    {
                        if (index + 3 + i >= dataBytes.Length)
                        {
                            // When the declared length runs past the array, the missing bytes are
                            // filled with the array's last byte instead of reading out of range.
                            entry.Data[i] = dataBytes[dataBytes.Length - 1];
                        }
                        else
                        {
                            entry.Data[i] = dataBytes[index + 3 + i];
                        }
                    }
                    Entries.Add(entry);

                    index += (3 + datalength);
                    if (index + 3 >= dataBytes.Length)
                    {
                        endOfData = true;
                    }
                }
            }
        }

        private MatroxProductInformationStructure()
        {
        }

        /// <summary>
        /// Gets a numeric data entry from the structure
        /// </summary>
        /// <param name="tag">The entry tag</param>
        public int GetEntry(int tag)
        {
            int value = 0;
            foreach (var entry in Entries)
            {
                if (entry.Tag == tag)
                {
                    for (int i = 0; i < entry.Data.Length; i++)
                    {
                        // Byte i lands at bits 8*i, so data 34 12 yields 0x1234; a tag that is not
                        // present leaves the result 0.
                        value = value | (entry.Data[i] << (i * 8));
                    }
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Gets a string data entry from the structure
        /// </summary>
        /// <param name="tag">The entry tag</param>
        public string GetStringEntry(int tag)
        {
            string value = string.Empty;
            foreach (var entry in Entries)
            {
                if (entry.Tag == tag)
                {
                    foreach (byte b in entry.Data)
                    {
                        // A zero byte ends the text and every other byte becomes one char of the
                        // same code; a tag that is not present gives an empty string.
                        if (b == 0)
                        {
                            break;
                        }
                        value += (char)b;
                    }
                    break;
                }
            }
            return value;
        }
    }
}

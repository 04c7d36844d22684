namespace Utilities.Internal.Shared
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Helper:s for IP address strings.
    /// </summary>
    internal static class IPAddressStringHelper
    {
        /// <summary>
        /// Attempts to convert an IP address in string format to a byte array.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="bytes">
        /// A byte array of size 4 containing the byte-wise representation of the IP address specified by <paramref name="address"/>.
        /// </param>
        /// <returns>
        /// true if the IP address was successfully parsed into a byte array; otherwise false.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// is thrown if the <paramref name="bytes"/> parameter is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// is thrown if the <paramref name="bytes"/> parameter isn't exactly 4 bytes long.
        /// </exception>
        public static bool TryGetIPAddressBytes(string address, byte[] bytes)
        {
            // Both argument checks come before any parsing, so a bad buffer throws even when the
            // address text is empty or malformed.
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            if (bytes.Length != 4)
            {
                throw new ArgumentException("Byte array must be exactly 4 bytes long", "bytes");
            }

            // Null, empty and whitespace-only text are treated as unparsable input and never reach
            // Split.
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            // Split keeps empty parts, so "1..2.3" yields four pieces and the empty one then fails
            // byte.TryParse.
            string[] textBytes = address.Split(new[] { '.' });
            if (textBytes.Length != 4)
            {
                return false;
            }

            // The buffer is written as each part parses, so on a false return its leading bytes
            // may already be overwritten.
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(textBytes[i], out bytes[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified textual IP address is multicast.
        /// </summary>
        /// <param name="address">
        /// The IP address string.
        /// </param>
        /// <returns>
        /// true if the specified textual IP address is multicast; otherwise false.
        /// </returns>
        /// <remarks>
        /// <para>
        /// If an empty string, null, or anything else other than an textual IP address is passed to the <paramref name="address"/>
        /// parameter, (in other words, anything that is not a series of 4 bytes separated by the '.' character) the method will return false.
        /// </para>
        /// <para>
        /// Note that the <paramref name="address"/> parameter only accepts IPv4 addresses.
        /// </para>
        /// </remarks>
        public static bool IsMulticastIPAddress(string address)
        {
            // A fresh 4-byte buffer satisfies the array checks, so this overload never throws and
            // returns false for anything unparsable.
            byte[] buffer = new byte[4];
            if (!TryGetIPAddressBytes(address, buffer))
            {
                return false;
            }

            return IsMulticastIPAddress(buffer);
        }

        /// <summary>
        /// Determines whether the specified textual IP address is multicast.
        /// </summary>
        /// <param name="address">
        /// The IP address as a series of bytes.
        /// </param>
        /// <returns>
        /// true if the specified IP address is multicast; otherwise false.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// is thrown if the <paramref name="address"/> parameter is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// is thrown if the <paramref name="address"/> parameter isn't exactly 4 bytes long.
        /// </exception>
        public static bool IsMulticastIPAddress(byte[] address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            if (address.Length != 4)
            {
                throw new ArgumentException("Byte array must be exactly 4 bytes long", "address");
            }

            if (address[0] < 224 || address[0] > 239)
            {
                return false;
            }

            // Don't really need to bother with the 4th byte being 255 check
            return true;
        }
    }
}

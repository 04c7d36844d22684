namespace Utilities.Internal.Shared
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// A simplified static wrapper class around the XmlSerializer to facilitate easier saving and loading of XML data to and from files.
    /// </summary>
    internal static class SimpleXmlSerializer
    {
        /// <summary>
        /// Lock object used while serializing and deserializing data.
        /// </summary>
        private static object syncLock = new object();

        /// <summary>
        /// Loads the file and expects it to contain XML data representing a type of the specified <paramref name="expectedType"/>.
        /// </summary>
        /// <param name="file">
        /// The file to load.
        /// </param>
        /// <param name="expectedType">
        /// The expected type of the data in the file. If the file doesn't contain data of this type the method will return null.
        /// </param>
        /// <returns>
        /// An object of the expected type being the deserialized data of the file being loaded. Null if the data doesn't exist or
        /// doesn't represent data of the expected type.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// is thrown if the <paramref name="expectedType"/> parameter is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// is thrown if the <paramref name="file"/> parameter is null or an empty string.
        /// </exception>
        public static object Load(string file, Type expectedType)
        {
            if (expectedType == null)
            {
                throw new ArgumentNullException("expectedType");
            }

            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException("string is null or empty", "file");
            }

            // The file can vanish between this check and the open; a FileNotFoundException or
            // IOException from the reader is not caught here.
            if (new FileInfo(file).Exists)
            {
                object destObject = null;

                // One lock covers every load and save in the process, so a read never interleaves
                // with a Save deleting and rewriting the same file.
                lock (syncLock)
                {
                    try
                    {
                        using (XmlTextReader tr = new XmlTextReader(file))
                        {
                            // A null resolver stops the reader fetching external DTDs or entities
                            // named in the file.
                            tr.XmlResolver = null;
                            XmlSerializer xs = new XmlSerializer(expectedType);
                            // XmlSerializer wraps malformed XML and type mismatches in
                            // InvalidOperationException, which is why that exception maps to a
                            // null result.
                            destObject = xs.Deserialize(tr);
                        }
                    }
                    catch (XmlException)
                    {
                        // Don't really need to handle anything.
                    }
                    catch (InvalidOperationException)
                    {
                        // Catch any internal exception and don't really handle it.
                    }
                }

                return destObject;
            }

            return null;
        }

        /// <summary>
        /// Loads the file and expects it to contain XML data representing a type of the specified <paramref name="expectedType"/>.
        /// </summary>
        /// <param name="stream">
        /// The stream containing the data to load.
        /// </param>
        /// <param name="expectedType">
        /// The expected type of the data in the stream. If the stream doesn't contain data of this type the method will return null.
        /// </param>
        /// <returns>
        /// An object of the expected type being the deserialized data of the file being loaded. Null if the data doesn't exist or
        /// doesn't represent data of the expected type.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// is thrown if the <paramref name="stream"/> parameter is null.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// is thrown if the <paramref name="expectedType"/> parameter is null.
        /// </exception>
        public static object Load(Stream stream, Type expectedType)
        {
            // Unlike the file overload, the stream is not checked for readability; disposing the
            // reader also disposes the caller's stream.
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (expectedType == null)
            {
                throw new ArgumentNullException("expectedType");
            }

            object destObject = null;

            lock (syncLock)
            {
                try
                {
                    using (XmlTextReader tr = new XmlTextReader(stream))
                    {
                        tr.XmlResolver = null;
                        XmlSerializer xs = new XmlSerializer(expectedType);
                        destObject = xs.Deserialize(tr);
                    }
                }
                catch (XmlException)
                {
                    // Don't really need to handle anything.
                }
                catch (InvalidOperationException)
                {
                    // Catch any internal exception and don't really handle it.
                }
            }

            return destObject;
        }

        /// <summary>
        /// Saves the specified <paramref name="valueToSave"/> to the specified file using the same naming convention as value to save.
        /// </summary>
        /// <param name="valueToSave">
        /// The object to serialize and save.
        /// </param>
        /// <param name="file">
        /// The file to save the data to.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// is thrown if the <paramref name="valueToSave"/> parameter is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// is thrown if the <paramref name="file"/> parameter is null or an empty string.
        /// </exception>
        public static void Save(object valueToSave, string file)
        {
            if (valueToSave == null)
            {
                throw new ArgumentNullException("valueToSave");
            }

            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentException("string is null or empty", "file");
            }

            // Save writes a temporary file and puts it in place of the old one only once
            // serialization has succeeded.
            lock (syncLock)
            {
                FileInfo fileInfo = new FileInfo(file);
                string tempFile = file + ".tmp";

                var XMLWriterSettings = new XmlWriterSettings();
                XMLWriterSettings.Encoding = System.Text.Encoding.UTF8;
                XMLWriterSettings.Indent = true;
                XMLWriterSettings.NewLineOnAttributes = true;
                XMLWriterSettings.NewLineHandling = NewLineHandling.Replace;
                XMLWriterSettings.NewLineChars = Environment.NewLine;

                XmlWriter xw = null;
                try
                {
                    // Serialize failures surface as InvalidOperationException and reach the caller.
                    xw = XmlWriter.Create(tempFile, XMLWriterSettings);
                    var xs = new XmlSerializer(valueToSave.GetType());
                    xs.Serialize(xw, valueToSave);
                }
                catch (InvalidOperationException)
                {
                    // The partial temporary file is dropped; the old file stays.
                    xw.Close();
                    File.Delete(tempFile);
                    throw;
                }
                finally
                {
                    // Closing in finally flushes whatever was written and releases the file handle
                    // even when serialization throws.
                    if (xw != null)
                    {
                        xw.Close();
                    }
                }

                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }

                File.Move(tempFile, file);
            }
        }
    }
}

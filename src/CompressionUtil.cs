/*
 * Wraps GZip around files, byte arrays, a DataSet and XML. The file methods stream a source file
 * through GZipStream into a chosen or sibling folder and return the output path, while the byte
 * methods do the same between memory streams. CompressDataSet writes the DataSet's XML with its
 * schema inlined as the root's first child, then gzips those bytes. DecompressDataSet and
 * DecompressXDocument reverse that by inflating into memory, rewinding, and loading XML. The
 * methods share one buffer size and keep no other state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Data;

namespace TELVANEX.Server
{
    // https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-compress-and-extract-files
    public static class CompressionUtil
    {
        /// <summary>
        /// Size in bytes (65536, 64 KiB) of the BufferedStream placed in front of each in-memory
        /// GZipStream; the file methods do not read it and copy with CopyTo's own buffer.
        /// </summary>
        private static int BUFFER_SIZE = 65536;

        // on file
        public static string GZipCompress(FileInfo sourceFileInfo, DirectoryInfo targetFolder = null)
        {
            // A supplied folder is created on demand; without one the output lands beside the
            // source file.
            if (targetFolder != null)
            {
                if (!targetFolder.Exists)
                {
                    targetFolder.Create();
                }
            }
            else targetFolder = sourceFileInfo.Directory;

            // Appends ".zip" to the full source name, so "report.csv" becomes "report.csv.zip";
            // File.Create below overwrites any existing file of that name.
            FileInfo targetFileInfo = new FileInfo(Path.Combine(targetFolder.FullName, sourceFileInfo.Name) + ".zip");

            using (FileStream originalStream = sourceFileInfo.OpenRead())
            {
                using (FileStream compressedStream = File.Create(targetFileInfo.FullName))
                {
                    // Disposing the compressor before the file stream writes the final GZip block
                    // and trailer, so the nesting order of these using blocks matters.
                    using (GZipStream compressor = new GZipStream(compressedStream, CompressionMode.Compress))
                    {
                        originalStream.CopyTo(compressor);
                    }
                }
            }

            return targetFileInfo.FullName;
        }

        /// <summary>
        /// Expects GZip data in the source file; other content throws while copying, after
        /// File.Create has already made the output file.
        /// </summary>
        public static string GZipDecompress(FileInfo sourceFileInfo, DirectoryInfo targetFolder = null)
        {
            if (targetFolder != null)
            {
                if (!targetFolder.Exists)
                {
                    targetFolder.Create();
                }
            }
            else targetFolder = sourceFileInfo.Directory;


            string outputFilePath;
            using (FileStream originalStream = sourceFileInfo.OpenRead())
            {
                // Strips only the last extension: "a.txt.zip" gives "a.txt"; a name with no
                // extension keeps its full name, with ".out" added where that is the source file itself.
                var filename = sourceFileInfo.Name.Substring(0, sourceFileInfo.Name.Length - sourceFileInfo.Extension.Length);
                outputFilePath = Path.Combine(targetFolder.FullName, filename);
                // The comparison ignores case, as Windows paths do. It catches the extensionless
                // case: source "data" decompressed into its own folder would map onto itself, so
                // the output becomes "data.out" instead of truncating the file being read.
                if (string.Equals(outputFilePath, sourceFileInfo.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    outputFilePath += ".out";
                }

                using (FileStream decompressedStream = File.Create(outputFilePath))
                {
                    using (GZipStream decompressor = new GZipStream(originalStream, CompressionMode.Decompress))
                    {
                        decompressor.CopyTo(decompressedStream);
                    }
                }
            }
            return outputFilePath;
        }

        // on bytes
        public static byte[] Compress(byte[] inputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData cannot be null");

            using (var compressIntoMs = new MemoryStream())
            {
                // Disposing the BufferedStream flushes its buffer into the GZipStream and disposes
                // that too, which writes the GZip trailer. ToArray must come after this block or
                // the result would be cut short; MemoryStream.ToArray still works once the stream
                // is closed.
                using (var gzs = new BufferedStream(new GZipStream(compressIntoMs, CompressionMode.Compress), BUFFER_SIZE))
                {
                    gzs.Write(inputData, 0, inputData.Length);
                }
                return compressIntoMs.ToArray();
            }
        }
        /// <summary>
        /// Inverse of Compress; input that is not GZip data throws while copying.
        /// </summary>
        public static byte[] Decompress(byte[] inputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData cannot be null");

            using (var compressedMs = new MemoryStream(inputData))
            {
                using (var decompressedMs = new MemoryStream())
                {
                    using (var gzs = new BufferedStream(new GZipStream(compressedMs, CompressionMode.Decompress), BUFFER_SIZE))
                    {
                        gzs.CopyTo(decompressedMs);
                    }

                    return decompressedMs.ToArray();
                }
            }
        }


        // Dataset
        public static byte[] CompressDataSet(DataSet dataSet)
        {
            if (dataSet == null)
                throw new ArgumentNullException("dataSet cannot be null");

            // GetXml gives the data without column types, so the schema from GetXmlSchema is
            // inserted as the root's first child; DataSet.ReadXml can then find an inline schema
            // and restore tables and types on the receiving side.
            var resultsDocument = XDocument.Parse(dataSet.GetXml());
            resultsDocument.Root.AddFirst(XElement.Parse(dataSet.GetXmlSchema()));


            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            // No declaration is written, so the payload starts directly with the root element.
            xmlWriterSettings.OmitXmlDeclaration = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, xmlWriterSettings))
                {
                    resultsDocument.WriteTo(xmlWriter);
                    // Flushing pushes everything the writer buffered into memoryStream before
                    // ToArray reads it; without it the bytes could be incomplete.
                    xmlWriter.Flush();

                    using (var compressIntoMs = new MemoryStream())
                    {
                        using (var gzs = new BufferedStream(new GZipStream(compressIntoMs, CompressionMode.Compress), BUFFER_SIZE))
                        {
                            byte[] inputData = memoryStream.ToArray();
                            gzs.Write(inputData, 0, inputData.Length);
                        }
                        // Read only after the BufferedStream and GZipStream are disposed, for the
                        // same trailer reason as in Compress.
                        return compressIntoMs.ToArray();
                    }
                }
            }
        }
        /// <summary>
        /// Pairs with CompressDataSet: inflates the bytes, parses them as XML, and lets ReadXml
        /// pick up the inline schema to rebuild tables and column types in a new DataSet.
        /// </summary>
        public static DataSet DecompressDataSet(byte[] inputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData cannot be null");


            DataSet dataSet = new DataSet();
            using (var compressedMs = new MemoryStream(inputData))
            {
                using (var decompressedMs = new MemoryStream())
                {
                    // Decompress bytes to stream
                    using (var gzs = new BufferedStream(new GZipStream(compressedMs, CompressionMode.Decompress), BUFFER_SIZE))
                    {
                        gzs.CopyTo(decompressedMs);
                    }

                    // Write stream to dataset
                    decompressedMs.Flush();
                    // CopyTo leaves the position at the end; without rewinding, XDocument.Load
                    // would see no content and throw.
                    decompressedMs.Seek(0, SeekOrigin.Begin);
                    var resultsDocument = XDocument.Load(decompressedMs);
                    dataSet.ReadXml(resultsDocument.CreateReader());
                }
            }
            return dataSet;
        }


        /// <summary>
        /// Inflates any gzipped XML payload, including CompressDataSet output, into an XDocument;
        /// failures in decompressing or parsing propagate as exceptions.
        /// </summary>
        public static XDocument DecompressXDocument(byte[] inputData)
        {
            if (inputData == null)
                throw new ArgumentNullException("inputData cannot be null");


            XDocument xDocument = null;
            using (var compressedMs = new MemoryStream(inputData))
            {
                using (var decompressedMs = new MemoryStream())
                {
                    // Decompress bytes to stream
                    using (var gzs = new BufferedStream(new GZipStream(compressedMs, CompressionMode.Decompress), BUFFER_SIZE))
                    {
                        gzs.CopyTo(decompressedMs);
                    }

                    // Write stream to document
                    decompressedMs.Flush();
                    decompressedMs.Seek(0, SeekOrigin.Begin);
                    xDocument = XDocument.Load(decompressedMs);
                }
            }

            return xDocument;
        }
    }
}

/*
 * Exercises CompressionUtil in three forms: byte arrays compressed and restored, a file gzipped to
 * a sibling with an added ".zip" and unpacked into another folder, and a DataSet packed as
 * compressed XML and read back either as a DataSet or as an XDocument. Each test checks that the
 * round trip gives back what went in, along with the failure cases of null input and compressed
 * bytes that are not XML.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace TELVANEX.Server.Tests
{
    public class CompressionUtilTests
    {
        [Fact]
        public void Bytes_RoundTrip_AndNullIsRefused()
        {
            // A hundred thousand repeated characters compress far below their size, which the
            // length check relies on; the trailing "end" shows the tail survives.
            var data = Encoding.UTF8.GetBytes(new string('x', 100000) + "end");
            var compressed = CompressionUtil.Compress(data);
            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, CompressionUtil.Decompress(compressed));
            Assert.Throws<ArgumentNullException>(() => CompressionUtil.Compress(null));
            Assert.Throws<ArgumentNullException>(() => CompressionUtil.Decompress(null));
        }

        [Fact]
        public void Files_RoundTrip_ThroughAnotherFolder()
        {
            // A fresh folder per run keeps files of concurrent runs apart, and the finally block
            // removes it with all its contents.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gz_" + Guid.NewGuid().ToString("N")));
            try
            {
                var source = new FileInfo(Path.Combine(folder.FullName, "a.txt"));
                File.WriteAllText(source.FullName, "file content");
                var zipped = CompressionUtil.GZipCompress(source);
                Assert.Equal(source.FullName + ".zip", zipped);

                // The "out" folder is not created here, so the call is expected to create it and
                // write the file under its name without ".zip".
                var restored = CompressionUtil.GZipDecompress(new FileInfo(zipped), new DirectoryInfo(Path.Combine(folder.FullName, "out")));
                Assert.Equal(Path.Combine(folder.FullName, "out", "a.txt"), restored);
                Assert.Equal("file content", File.ReadAllText(restored));
            }
            finally
            {
                folder.Delete(true);
            }
        }

        [Fact]
        public void DataSet_RoundTrip_KeepsSchemaAndRows()
        {
            var dataSet = new DataSet("Data");
            var table = dataSet.Tables.Add("Orders");
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add(7, "seven");

            var compressed = CompressionUtil.CompressDataSet(dataSet);
            var restored = CompressionUtil.DecompressDataSet(compressed);
            Assert.Equal(typeof(int), restored.Tables["Orders"].Columns["Id"].DataType);
            Assert.Equal("seven", restored.Tables["Orders"].Rows[0]["Name"]);

            Assert.Equal("Data", CompressionUtil.DecompressXDocument(compressed).Root.Name.LocalName);
            Assert.ThrowsAny<Exception>(() => CompressionUtil.DecompressXDocument(CompressionUtil.Compress(Encoding.UTF8.GetBytes("not xml"))));
        }
    }
}

/*
 * Tests FileService hosted by a TestGateway whose files live under gateway.RootPath: writing files
 * with SendFile, reading them back singly or by pattern, optional compression in both directions,
 * and refusal of paths that leave the root, of missing names or bytes, and of missing files. xUnit
 * builds a new instance per test and disposes it afterwards, so each test gets a fresh gateway.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TELVANEX.Server.Services;
using Xunit;

namespace TELVANEX.Server.Tests
{
    public class FileServiceTests : IDisposable
    {
        private readonly TestGateway gateway = new TestGateway();
        private readonly IFileService service;

        public FileServiceTests()
        {
            service = gateway.CreateService<FileService>(typeof(IFileService));
        }

        public void Dispose() => gateway.Dispose();

        [Fact]
        public void SendFile_GetFile_GetFiles_RoundTripUnderTheRoot()
        {
            var content = Encoding.UTF8.GetBytes("hello gateway");
            service.SendFile(new FileResponse { Path = "docs", FileName = "plain.txt", Bytes = content });
            // With IsCompressed set, the service unpacks the bytes before writing, which the next
            // assertion checks by reading the stored file directly.
            service.SendFile(new FileResponse { Path = "docs", FileName = "packed.txt", Bytes = CompressionUtil.Compress(content), IsCompressed = true });

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(gateway.RootPath, "docs", "packed.txt")));

            var plain = service.GetFile(new FileRequest { Path = "docs", FileName = "plain.txt" }, true);
            Assert.False(plain.IsCompressed);
            Assert.Equal(content, plain.Bytes);

            var compressed = service.GetFile(new FileRequest { Path = "docs", FileName = "plain.txt", Compress = true }, true);
            Assert.True(compressed.IsCompressed);
            Assert.Equal(content, CompressionUtil.Decompress(compressed.Bytes));

            // Passing false returns the file's entry without its content.
            Assert.Null(service.GetFile(new FileRequest { Path = "docs", FileName = "plain.txt" }, false).Bytes);

            // The order of the listing is not fixed, so names are sorted; with true, each entry
            // carries compressed content, as the Decompress below shows.
            var files = service.GetFiles("docs", "*.txt", true).OrderBy(f => f.FileName).ToList();
            Assert.Equal(new[] { "packed.txt", "plain.txt" }, files.Select(f => f.FileName));
            Assert.All(files, f => Assert.Equal(content, CompressionUtil.Decompress(f.Bytes)));
        }

        [Fact]
        public void Paths_ThatClimbOutOfTheRoot_AreRefused()
        {
            var bytes = new byte[] { 1 };
            // Three routes out of the root are tried: a parent folder as Path, a parent step
            // inside FileName, and a parent folder for listing. Each must fail with the same
            // message.
            Assert.Contains("inside the root", Assert.Throws<ApplicationException>(() => service.SendFile(new FileResponse { Path = "..", FileName = "x.txt", Bytes = bytes })).Message);
            Assert.Contains("inside the root", Assert.Throws<ApplicationException>(() => service.GetFile(new FileRequest { FileName = "../x.txt" }, true)).Message);
            Assert.Contains("inside the root", Assert.Throws<ApplicationException>(() => service.GetFiles("..", null, false)).Message);
            // Confirms that the refused write left nothing beside the root.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(gateway.RootPath), "x.txt")));
        }

        [Fact]
        public void Requests_WithoutNameOrBytes_OrForMissingFiles_Fail()
        {
            Assert.Contains("FileName cannot be empty", Assert.Throws<ApplicationException>(() => service.SendFile(new FileResponse { Bytes = new byte[] { 1 } })).Message);
            Assert.Contains("Bytes cannot be empty", Assert.Throws<ApplicationException>(() => service.SendFile(new FileResponse { FileName = "a.txt", Bytes = new byte[0] })).Message);
            Assert.Contains("File does not exist", Assert.Throws<ApplicationException>(() => service.GetFile(new FileRequest { FileName = "missing.txt" }, true)).Message);
        }
    }
}

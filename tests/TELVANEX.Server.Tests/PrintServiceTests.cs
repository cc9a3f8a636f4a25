using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TELVANEX.Server.Services;
using Xunit;

namespace TELVANEX.Server.Tests
{
    /// <summary>
    /// Prints on CUPS's cups-pdf printer "PDF" (scripts/printers.sh), whose output lands in ~/PDF.
    /// </summary>
    public class PrintServiceTests : IDisposable
    {
        private static readonly string OutputDirectory = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
        private readonly ManagementStandIn management = new ManagementStandIn();
        private readonly TestGateway gateway;
        private readonly IPrintService service;

        public PrintServiceTests()
        {
            gateway = new TestGateway(p =>
            {
                management.Configure(p);
                p.DefaultPrinter = "PDF";
            });
            gateway.Server.SecurityManager.Initialize();
            service = gateway.CreateService<PrintService>(typeof(IPrintService));
        }

        public void Dispose()
        {
            gateway.Dispose();
            management.Dispose();
        }

        /// <summary>
        /// Two Letter pages, "first page" and "second page", in a standard font.
        /// </summary>
        private static byte[] TwoPagePdf()
        {
            // Objects are numbered 1 to 7 in array order, which the references rely on: 1 is the
            // catalog, 2 the page tree, 3 and 4 the pages, 5 and 6 their content streams, and 7
            // the font. Each /Length is the byte count of its stream: 41 for the first, and 42 for
            // the second, which is one letter longer.
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 5 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 6 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
                "<< /Length 41 >>\nstream\nBT /F1 24 Tf 72 700 Td (first page) Tj ET\nendstream",
                "<< /Length 42 >>\nstream\nBT /F1 24 Tf 72 700 Td (second page) Tj ET\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // All text is ASCII, so the builder's length equals the byte offset where the
                // object starts.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            // The cross-reference table has one entry per object plus the free entry 0. Each entry
            // is 20 bytes with the offset padded to ten digits, and startxref points at the xref
            // keyword.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Text(PdfDocument document)
        {
            var text = new StringBuilder();
            // Joins the decoded content streams of every page as ASCII, so a test can search for
            // the shown text operands.
            foreach (var page in document.Pages.Cast<PdfPage>())
                for (int i = 0; i < page.Contents.Elements.Count; i++)
                    text.Append(Encoding.ASCII.GetString(page.Contents.Elements.GetDictionary(i).Stream.UnfilteredValue));
            return text.ToString();
        }

        /// <summary>
        /// Runs the print and returns the files cups-pdf wrote for it.
        /// </summary>
        private static string[] Printed(Action print, int expectedFiles = 1)
        {
            Directory.CreateDirectory(OutputDirectory);
            // Files already present are excluded, so only the output of this print counts.
            var before = Directory.GetFiles(OutputDirectory, "*.pdf");
            print();
            // Polls every 200 ms for up to 150 rounds, about 30 seconds. Once enough files appear,
            // it waits another half second so cups-pdf can finish writing them.
            for (int i = 0; i < 150; i++)
            {
                var added = Directory.GetFiles(OutputDirectory, "*.pdf").Except(before).ToArray();
                if (added.Length >= expectedFiles)
                {
                    Thread.Sleep(500);
                    return added;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("cups-pdf wrote nothing");
        }

        /// <summary>
        /// The attributes CUPS keeps of the job that printed the file (the IPP attributes of its
        /// control file), each as an int, a range "a-b", True, or text.
        /// </summary>
        private static Dictionary<string, string> JobAttributes(string printedFile)
        {
            // cups-pdf names the output after the job id, and CUPS keeps the job's control file as
            // "c" plus the id padded to five digits, so job_42.pdf maps to c00042.
            var file = "/var/spool/cups/c" + int.Parse(Regex.Match(printedFile, @"job_(\d+)\.pdf$").Groups[1].Value).ToString("D5");
            // Waits up to ten seconds for the control file; if it never appears, ReadAllBytes
            // throws.
            for (int wait = 0; wait < 100 && !File.Exists(file); wait++) Thread.Sleep(100);
            var bytes = File.ReadAllBytes(file);
            var attributes = new Dictionary<string, string>();
            int Int(int at) => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
            // The control file is an IPP message: the first 8 bytes hold version, operation and
            // request id, and tag 3 ends the attributes. Tags below 0x10 start attribute groups
            // and take one byte. Each attribute is a tag, a two-byte name length, the name, a
            // two-byte value length and the value.
            for (int i = 8; i < bytes.Length && bytes[i] != 3;)
            {
                int tag = bytes[i++];
                if (tag < 0x10) continue;
                int nameLength = (bytes[i] << 8) | bytes[i + 1];
                var name = Encoding.UTF8.GetString(bytes, i + 2, nameLength);
                i += 2 + nameLength;
                int valueLength = (bytes[i] << 8) | bytes[i + 1];
                i += 2;
                // A zero name length marks an extra value of the previous attribute; these are
                // skipped, so only the first value is kept. Integers and enums (0x21, 0x23) are
                // four big-endian bytes, a range (0x33) is two of them, so 2 and 2 give "2-2", and
                // a boolean (0x22) is one byte.
                if (nameLength > 0)
                    attributes[name] = tag == 0x21 || tag == 0x23 ? Int(i).ToString() : tag == 0x33 ? Int(i) + "-" + Int(i + 4) : tag == 0x22 ? (bytes[i] != 0).ToString() : Encoding.UTF8.GetString(bytes, i, valueLength);
                i += valueLength;
            }
            return attributes;
        }

        private void WaitForEvents(int count)
        {
            // Waits up to ten seconds and does not fail on its own; the assertions after it check
            // the count.
            for (int i = 0; i < 100 && management.Server.Events.Count < count; i++) Thread.Sleep(100);
        }

        [Fact]
        public void GetPrinters_ListsTheCupsPrinters_WithTheDefaultMarked()
        {
            var printers = service.GetPrinters().Printers;
            Assert.Contains(printers, p => p.PrinterName == "PDF" && p.IsDefault);
        }

        [Fact]
        public void PrintDocument_PrintsTheChosenPage_InTheRequestedOrientation_AndPublishesAnEvent()
        {
            // One file holding only page 2 is expected even with two copies; the copies, the range
            // 2-2 and landscape show up as job attributes.
            var file = Assert.Single(Printed(() => service.PrintDocument(new PrintRequest { PrinterName = "PDF", Bytes = TwoPagePdf(), PageNumbers = new[] { 2 }, Copies = 2, Orientation = PageOrientation.Landscape })));
            var printed = PdfReader.Open(file, PdfDocumentOpenMode.Import);
            Assert.Single(printed.Pages.Cast<PdfPage>());
            Assert.Contains("(second page)", Text(printed));
            var job = JobAttributes(file);
            Assert.Equal("2", job["copies"]);
            Assert.Equal("2-2", job["page-ranges"]);
            Assert.Equal("True", job["landscape"]);

            WaitForEvents(1);
            var recorded = Assert.Single(management.Server.Events);
            Assert.Equal("GATEWAY_PRINT_EVENT", (string)recorded["EventName"]);
            Assert.Equal("PDF", (string)recorded["Data"]["PrinterName"]);
            Assert.Null((string)recorded["Data"]["Exception"]);
        }
    

        [Fact]
        public void PrintDocument_WithoutPrinterName_UsesTheDefaultPrinter_AndItsConfigOverridesTheRequest()
        {
            // The config is put into the running server's parameters, so the default printer's
            // settings win: the request asks for landscape, but the job gets portrait and 50
            // percent scaling.
            gateway.Server.ServerStartupParameter.PrintersConfig["PDF"] = new PrinterConfig { PrinterName = "PDF", PageOrientation = PageOrientation.Portrait, ScaleMode = PrintScaleMode.CustomScale, ScalePercent = 50 };
            var file = Assert.Single(Printed(() => service.PrintDocument(new PrintRequest { Bytes = TwoPagePdf(), PageNumbers = new[] { 1 }, Orientation = PageOrientation.Landscape })));
            Assert.Contains("(first page)", Text(PdfReader.Open(file, PdfDocumentOpenMode.Import)));
            var job = JobAttributes(file);
            Assert.Equal("PDF", job["printer-uri"].Split('/').Last());
            Assert.Equal("True", job["portrait"]);
            Assert.Equal("50", job["scaling"]);
        }

        [Fact]
        public void PrintDocument_TestPrint_PrintsTheTestPage()
        {
            // A test print needs neither bytes nor a printer name.
            var file = Assert.Single(Printed(() => service.PrintDocument(new PrintRequest { TestPrint = true })));
            Assert.Single(PdfReader.Open(file, PdfDocumentOpenMode.Import).Pages.Cast<PdfPage>());
        }

        [Fact]
        public void PrintDocument_WithoutBytes_OrWithBytesThatAreNoPdf_Fails_AndPublishesTheFailure()
        {
            Assert.Contains("Bytes cannot be empty", Assert.Throws<ApplicationException>(() => service.PrintDocument(new PrintRequest { PrinterName = "PDF", Bytes = new byte[0] })).Message);
            Assert.Throws<ApplicationException>(() => service.PrintDocument(new PrintRequest { PrinterName = "PDF", Bytes = Encoding.ASCII.GetBytes("not a pdf") }));

            // Both failures publish an event, each with its exception text.
            WaitForEvents(2);
            Assert.Equal(2, management.Server.Events.Count);
            Assert.All(management.Server.Events, e => Assert.False(string.IsNullOrEmpty((string)e["Data"]["Exception"])));
        }
    }
}

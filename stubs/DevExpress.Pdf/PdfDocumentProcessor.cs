// Stand-in for the PDF processor of a commercial component library (not served by any registry):
// creates and loads documents through PdfSharpCore, and prints them, as loaded or as created, through CUPS's lp. Printing is a
// device: PdfPrinterSettings.EnableLegacyPrinting has no CUPS counterpart, so it is taken and has
// no effect.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DevExpress.Pdf
{
    public enum PdfCompatibility { Pdf }
    public enum PdfPrintPageOrientation { Auto, Portrait, Landscape }
    public enum PdfPrintScaleMode { Fit, ActualSize, CustomScale }

    public class PdfCreationOptions
    {
        public PdfCompatibility Compatibility { get; set; }
    }

    public class PdfSaveOptions
    {
    }

    /// <summary>
    /// Page sizes in points.
    /// </summary>
    public class PdfPaperSize
    {
        public static readonly PdfPaperSize Letter = new PdfPaperSize(612, 792);
        public PdfPaperSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public class PdfPrinterSettings
    {
        public PrinterSettings Settings { get; } = new PrinterSettings();
        public PdfPrintPageOrientation PageOrientation { get; set; }
        public int[] PageNumbers { get; set; }
        public PdfPrintScaleMode ScaleMode { get; set; }
        public float Scale { get; set; } = 100F;
        public bool EnableLegacyPrinting { get; set; }
    }

    /// <summary>
    /// Collects what is drawn, in units of 1/96 inch from the top left corner (font sizes in points),
    /// until RenderNewPage puts it on a page.
    /// </summary>
    public class PdfGraphics : IDisposable
    {
        private const double POINTS_PER_UNIT = 72.0 / 96.0;
        internal readonly List<Action<XGraphics>> Operations = new List<Action<XGraphics>>();

        public void DrawString(string text, Font font, SolidBrush brush, PointF location)
        {
            var style = (font.Bold ? XFontStyle.Bold : XFontStyle.Regular) | (font.Italic ? XFontStyle.Italic : XFontStyle.Regular);
            var color = XColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
            Operations.Add(g => g.DrawString(text, new XFont(font.Name, font.SizeInPoints, style), new XSolidBrush(color), location.X * POINTS_PER_UNIT, location.Y * POINTS_PER_UNIT, XStringFormats.TopLeft));
        }

        public void DrawImage(byte[] imageData, PointF location)
        {
            Operations.Add(g =>
            {
                using (var image = XImage.FromStream(() => new MemoryStream(imageData)))
                    g.DrawImage(image, location.X * POINTS_PER_UNIT, location.Y * POINTS_PER_UNIT, image.PixelWidth * POINTS_PER_UNIT, image.PixelHeight * POINTS_PER_UNIT);
            });
        }

        public void Dispose() { }
    }

    public class PdfDocumentProcessor : IDisposable
    {
        private PdfDocument document;
        private Stream outputStream;
        private byte[] loadedBytes;

        public void CreateEmptyDocument(Stream stream, PdfSaveOptions saveOptions, PdfCreationOptions creationOptions)
        {
            // Both option arguments are ignored in this stub, so every document is plain PDF; in
            // the library, creationOptions.Compatibility can ask for PDF/A output.
            document = new PdfDocument();
            outputStream = stream;
            loadedBytes = null;
        }

        public PdfGraphics CreateGraphics() => new PdfGraphics();

        public void RenderNewPage(PdfPaperSize paperSize, PdfGraphics graphics)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(paperSize.Width);
            page.Height = XUnit.FromPoint(paperSize.Height);
            using (var g = XGraphics.FromPdfPage(page))
            {
                foreach (var operation in graphics.Operations) operation(g);
            }
            if (outputStream != null)
            {
                outputStream.SetLength(0);
                document.Save(outputStream, false);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the bytes are not a PDF document.
        /// </summary>
        public void LoadDocument(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                loadedBytes = copy.ToArray();
            }
            document = PdfReader.Open(new MemoryStream(loadedBytes), PdfDocumentOpenMode.Import);
            outputStream = null;
        }

        /// <summary>
        /// Hands the document to CUPS: lp with the printer, copies, pages, orientation and scale.
        /// </summary>
        public void Print(PdfPrinterSettings printerSettings)
        {
            if (document == null || document.PageCount == 0) throw new InvalidOperationException("No document to print");
            var file = Path.Combine(Path.GetTempPath(), "print_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                if (loadedBytes != null) File.WriteAllBytes(file, loadedBytes);
                else document.Save(file);

                var arguments = new List<string>();
                if (!string.IsNullOrEmpty(printerSettings.Settings.PrinterName)) arguments.Add("-d " + Quote(printerSettings.Settings.PrinterName));
                arguments.Add("-n " + Math.Max((short)1, printerSettings.Settings.Copies));
                if (printerSettings.PageNumbers?.Length > 0) arguments.Add("-P " + string.Join(",", printerSettings.PageNumbers));
                if (printerSettings.PageOrientation == PdfPrintPageOrientation.Landscape) arguments.Add("-o landscape");
                else if (printerSettings.PageOrientation == PdfPrintPageOrientation.Portrait) arguments.Add("-o portrait");
                if (printerSettings.ScaleMode == PdfPrintScaleMode.Fit) arguments.Add("-o fit-to-page");
                else if (printerSettings.ScaleMode == PdfPrintScaleMode.ActualSize) arguments.Add("-o print-scaling=none");
                else arguments.Add("-o scaling=" + ((int)printerSettings.Scale).ToString(CultureInfo.InvariantCulture));
                arguments.Add(Quote(file));

                var start = new ProcessStartInfo("lp", string.Join(" ", arguments)) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                using (var process = Process.Start(start))
                {
                    var error = process.StandardError.ReadToEnd();
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("Printing failed: " + error.Trim());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

        public void Dispose()
        {
            document?.Dispose();
            document = null;
        }
    }
}

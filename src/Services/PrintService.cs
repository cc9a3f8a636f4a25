/*
 * Implements the printing endpoint as one shared WCF instance that serves calls concurrently.
 * GetPrinters reads the installed printers through WMI. PrintDocument validates and logs a
 * request, hands it to PrintPdfDocument, then publishes a print event whether printing succeeded
 * or failed. PrintPdfDocument loads the PDF bytes, or draws a one-page test sheet, into a
 * DevExpress PdfDocumentProcessor. It then builds printer settings in which the printer's entry in
 * the startup configuration overrides the request's orientation, scale and legacy mode. Failures
 * reach callers as ApplicationException carrying only the original message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using DevExpress.Pdf;
using TELVANEX.Server.Properties;
using Logger = MobiSolutions.Logging.Logger;
using MobiSolutions.Logging;
using NLog;

namespace TELVANEX.Server.Services
{
    /// <summary>
    /// Single instance with Multiple concurrency means every request runs on this same object in
    /// parallel, so WcfServiceInstance is shared by all calls; this class only reads it.
    /// </summary>
    [ServiceBehavior(Namespace = "http://www.gateway-vendor.example/services/gateway", MaxItemsInObjectGraph = int.MaxValue, InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PrintService : IPrintService
    {
        /// <summary>
        /// Read only by the test page, where a null instance or null organization prints an empty
        /// organization name.
        /// </summary>
        public WcfServiceInstance WcfServiceInstance { get; set; }

        #region IPrintService Members
        /// <summary>
        /// Builds one PrinterInfo per WMI printer object; a printer without a non-null Name or
        /// Default keeps the PrinterInfo default for that field.
        /// </summary>
        public PrinterInfoResult GetPrinters()
        {
            var result = new PrinterInfoResult
            {
                Printers = new List<PrinterInfo>()
            };
            var correlationId = Guid.NewGuid().ToString();

            Logger.Trace($"Getting printers", correlationId: correlationId);

            try
            {
                var query = @"SELECT * FROM Win32_Printer"; //NOTE: Can be filtered
                using var searcher = new ManagementObjectSearcher(query);

                using var results = searcher.Get();

                foreach (ManagementObject printer in results)
                {
                    var properties = printer.Properties.GetEnumerator();
                    var printerInfo = new PrinterInfo();
                    var bname = false;
                    var bdefault = false;
                    // Scans the properties once and stops as soon as both Name and Default have
                    // been seen, in either order; e.g. if Default comes first, bdefault is set and
                    // the loop breaks right after Name is read.
                    while (properties.MoveNext())
                    {
                        if (properties.Current.Name == "Name" && properties.Current.Value != null)
                        {
                            printerInfo.PrinterName = properties.Current.Value.ToString();
                            bname = true;
                            if (bdefault) break;
                        }
                        else if (properties.Current.Name == "Default" && properties.Current.Value != null)
                        {
                            printerInfo.IsDefault = (bool)properties.Current.Value;
                            bdefault = true;
                            if (bname) break;
                        }
                    }
                    result.Printers.Add(printerInfo);
                    printer.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Getting printers failed", ex, correlationId: correlationId);
                // Callers receive only the message; the full exception is written to the log under
                // the correlation id.
                throw new ApplicationException($"WCF Service Call ({nameof(PrintService)}.{nameof(GetPrinters)}) failed: '{ex.Message}'");
            }

            return result;
        }

        /// <summary>
        /// Order matters: input is checked before printing, and the print event is published only
        /// after PrintPdfDocument returns, or from the catch block with the exception.
        /// </summary>
        public void PrintDocument(PrintRequest printRequest)
        {
            // Logs the request fields but replaces Bytes with a placeholder so document content
            // never reaches the log; null-conditional access lets this line run on a null request,
            // which the check below then rejects.
            Logger.Log(WcfServiceExtension.CreateMobiLogEventInfo(OperationContext.Current, LogLevel.Info, $"Printing document", Guid.NewGuid().ToString(), $"{nameof(PrintService)}/{nameof(PrintDocument)}", nameof(PrintService), nameof(PrintService), null, null, null, null, null, new System.Text.StringBuilder(new { PrinterName = printRequest?.PrinterName, PageNumbers = printRequest?.PageNumbers, Orientation = printRequest?.Orientation, ScaleMode = printRequest?.ScaleMode, Copies = printRequest?.Copies, Bytes = "*** Omitted***", TestPrint = printRequest?.TestPrint }.SerializeObject_Json()), "application/json", "Body", WebOperationContext.Current));

            try
            {
                // A null request is refused; missing or empty Bytes are refused only when
                // TestPrint is not true, since a test print generates its own page.
                if (printRequest == null) throw new ApplicationException($"Parameter PrintRequest cannot be null");
                else if ((printRequest.Bytes == null || printRequest.Bytes.Length == 0) && printRequest.TestPrint != true) throw new ApplicationException($"Parameter PrintRequest.Bytes cannot be empty");

                // A null TestPrint is treated as false.
                PrintPdfDocument(printRequest.PrinterName, printRequest.Bytes, printRequest.Copies, printRequest.PageNumbers, printRequest.Orientation, printRequest.ScaleMode, printRequest.Scale, printRequest.TestPrint ?? false);

                PublishPrintEvent(printRequest);
            }
            catch (Exception ex)
            {
                Logger.Log(WcfServiceExtension.CreateMobiLogEventInfo(OperationContext.Current, LogLevel.Error, $"Printing document failed", Guid.NewGuid().ToString(), $"{nameof(PrintService)}/{nameof(PrintDocument)}", nameof(PrintService), nameof(PrintService), null, null, null, null, ex, null, null, null, WebOperationContext.Current));
                // Flushing pushes the buffered error entry out before the event is published and
                // the call fails.
                Logger.Flush();

                // The event also reports failures and carries the exception message; the request
                // may be null here.
                PublishPrintEvent(printRequest, ex);

                throw new ApplicationException($"WCF Service Call ({nameof(PrintService)}.{nameof(PrintDocument)}) failed: '{ex.Message}'");
            }
        }

        /// <summary>
        /// Picks the printer in this order: printerName, else the startup DefaultPrinter, else the
        /// settings' default. For orientation, scale mode, scale percent and legacy mode, a value
        /// from the printer's PrintersConfig entry wins over the argument or startup value.
        /// </summary>
        public void PrintPdfDocument(string printerName, byte[] pdfBytes, int copies, int[] pageNumbers, PageOrientation pageOrientation, PrintScaleMode printScaleMode, float? scale, bool? testPrint = false)
        {
            using var pdfProcessor = new PdfDocumentProcessor();

            // The test page is a Letter page drawn into an empty in-memory document with text
            // lines and a logo, so no input bytes are needed.
            if (testPrint == true)
            {
                Stream ms = new MemoryStream();
                pdfProcessor.CreateEmptyDocument(ms, default, new PdfCreationOptions { Compatibility = PdfCompatibility.Pdf });

                using (var graphics = pdfProcessor.CreateGraphics())
                {
                    var brush = (SolidBrush)Brushes.Black;
                    using (var font = new Font("Arial", 20, FontStyle.Bold))
                    {
                        // Text sits at x 168, the bold heading at y 80 and the detail lines
                        // stepping down by 70 from y 160 to 510.
                        graphics.DrawString("TEST PRINT", font, brush, new PointF(168, 80));
                    }
                    using (var font = new Font("Arial", 20))
                    {
                        graphics.DrawString($"Application: Mobi OnPremise Gateway Server", font, brush, new PointF(168, 160));
                        graphics.DrawString($"Organization: {WcfServiceInstance?.Organization?.Name}", font, brush, new PointF(168, 230));
                        graphics.DrawString($"Machine name: {GatewayServer.Instance.MachineName}", font, brush, new PointF(168, 300));
                        graphics.DrawString($"Installation name: {GatewayServer.Instance.InstallationName}", font, brush, new PointF(168, 370));
                        graphics.DrawString($"Environment: {GatewayServer.Instance.ENVIRONMENT}", font, brush, new PointF(168, 440));
                        graphics.DrawString($"Version: {GatewayServer.APPLICATION_VERSION}", font, brush, new PointF(168, 510));
                    }

                    using (var logoStream = new MemoryStream())
                    {
                        var logoImg = Resources.BrireRio_logo_blue;
                        // The resource bitmap is encoded to PNG bytes because this DrawImage
                        // overload takes a byte array.
                        logoImg.Save(logoStream, System.Drawing.Imaging.ImageFormat.Png);
                        graphics.DrawImage(logoStream.ToArray(), new PointF(20, 200));
                    }

                    // Adds the drawn graphics to the empty document as a new page.
                    pdfProcessor.RenderNewPage(PdfPaperSize.Letter, graphics);
                }

            }
            else
            {
                Stream ms = new MemoryStream();
                ms.Write(pdfBytes, 0, pdfBytes.Length);
                ms.Flush();
                // Rewinding to 0 is required after writing; otherwise LoadDocument would start
                // reading at the end of the stream.
                ms.Position = 0;


                pdfProcessor.LoadDocument(ms);

            }

            var ps = new PdfPrinterSettings();
            if (!string.IsNullOrEmpty(printerName))
            {
                ps.Settings.PrinterName = printerName;
            }
            else if (!string.IsNullOrEmpty(GatewayServer.Instance.ServerStartupParameter?.DefaultPrinter))
            {
                ps.Settings.PrinterName = GatewayServer.Instance.ServerStartupParameter.DefaultPrinter;
            }

            // Copies are clamped to at least 1: copies 0 or -2 print once, copies 3 prints three.
            ps.Settings.Copies = (short)Math.Max(1, copies);

            var orientation = PdfPrintPageOrientation.Auto;
            //read from config first
            PrinterConfig printerConfig = null;
            // The config key is the printer name in upper case, or an empty string when no name is
            // set, so entries must be stored upper-cased; e.g. printer 'Office Laser' matches key
            // 'OFFICE LASER'.
            if (GatewayServer.Instance.ServerStartupParameter.PrintersConfig.ContainsKey(ps.Settings.PrinterName?.ToUpper() ?? ""))
            {
                printerConfig = GatewayServer.Instance.ServerStartupParameter.PrintersConfig[ps.Settings.PrinterName?.ToUpper() ?? ""];
            }
            if (printerConfig?.PageOrientation != null)
            {
                pageOrientation = printerConfig.PageOrientation.Value;
            }
            // Maps the chosen orientation one to one onto the library enum.
            switch (pageOrientation)
            {
                case PageOrientation.Auto:
                    orientation = PdfPrintPageOrientation.Auto;
                    break;
                case PageOrientation.Portrait:
                    orientation = PdfPrintPageOrientation.Portrait;
                    break;
                case PageOrientation.Landscape:
                    orientation = PdfPrintPageOrientation.Landscape;
                    break;
            }
            ps.PageOrientation = orientation;

            // Pages are restricted only for a non-empty array; null or empty leaves the default
            // page selection.
            if (pageNumbers?.Length > 0)
            {
                ps.PageNumbers = pageNumbers;
            }

            var pdfScaleMode = PdfPrintScaleMode.Fit;
            if (printerConfig?.ScaleMode != null)
            {
                printScaleMode = printerConfig.ScaleMode.Value;
            }
            switch (printScaleMode)
            {
                case PrintScaleMode.Fit:
                    pdfScaleMode = PdfPrintScaleMode.Fit;
                    break;
                case PrintScaleMode.ActualSize:
                    pdfScaleMode = PdfPrintScaleMode.ActualSize;
                    break;
                case PrintScaleMode.CustomScale:
                    pdfScaleMode = PdfPrintScaleMode.CustomScale;
                    break;
                default:
                    break;
            }
            ps.ScaleMode = pdfScaleMode;

            // A scale percent applies only in CustomScale mode: the config ScalePercent beats the
            // argument, and a missing, zero or negative value falls back to 100; e.g. scale 75
            // gives 75, and scale null gives 100.
            if (pdfScaleMode == PdfPrintScaleMode.CustomScale)
            {
                if (printerConfig?.ScalePercent != null)
                {
                    scale = printerConfig.ScalePercent.Value;
                }
                if (scale > 0)
                {
                    ps.Scale = scale.Value;
                }
                else
                {
                    ps.Scale = 100F;
                }
            }

            // Legacy printing comes from the startup parameter unless the printer's config sets
            // it.
            bool? legacyMode = GatewayServer.Instance.ServerStartupParameter.PrintLegacyMode;
            if (printerConfig?.PrintLegacyMode != null)
            {
                legacyMode = printerConfig.PrintLegacyMode.Value;
            }
            ps.EnableLegacyPrinting = legacyMode.Value;


            // The request waits here until Print returns, so print time counts toward the call.
            pdfProcessor.Print(ps);
            Logger.Log(WcfServiceExtension.CreateMobiLogEventInfo(OperationContext.Current, LogLevel.Trace, $"Document sent to printer: {ps.Settings?.PrinterName}", Guid.NewGuid().ToString(), $"{nameof(PrintService)}/{nameof(PrintPdfDocument)}", nameof(PrintService), nameof(PrintService), null, null, null, null, null, null, null, null, WebOperationContext.Current));
        }

        /// <summary>
        /// Publishes GATEWAY_PRINT_EVENT with gateway name, machine name, time, printer name and
        /// optional error message on a background task. The caller does not wait, and publishing
        /// errors are logged and swallowed, so they never change the print result.
        /// </summary>
        public void PublishPrintEvent(PrintRequest printRequest,Exception exception = null)
        {
            Logger.Trace($"PublishPrintEvent: {printRequest?.PrinterName}");

            Task.Run(async () =>
            {
                try
                {
                    // Time is the current UTC instant converted to the server's local time.
                    var data = new
                    {
                        GatewayName = GatewayServer.Instance.InstallationName,
                        GatewayMachineName = Environment.MachineName,
                        Time = DateTime.UtcNow.ToLocalTime(),
                        PrinterName = printRequest?.PrinterName,
                        Exception = exception?.Message,
                    };
                    
                    await GatewayServer.Instance.SecurityManager.PublishEvent("GATEWAY_PRINT_EVENT", data);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message,ex);
                }
            });
        }
        #endregion

        /// <summary>
        /// Answers a liveness check with machine, version, environment and installation details,
        /// with the time stamped in UTC.
        /// </summary>
        public ServicePingResult Ping()
        {
            Logger.Log(WcfServiceExtension.CreateMobiLogEventInfo(OperationContext.Current, LogLevel.Trace, $"Ping request sent", Guid.NewGuid().ToString(), $"{nameof(PrintService)}/{nameof(Ping)}", nameof(PrintService), nameof(PrintService), null, null, null, null, null, null, null, null, WebOperationContext.Current));
            return new ServicePingResult
            {
                MachineName = GatewayServer.Instance.MachineName,
                Time = DateTime.UtcNow,
                Version = GatewayServer.APPLICATION_VERSION,
                ENVIRONMENT = GatewayServer.Instance.ENVIRONMENT,
                InstallationName = GatewayServer.Instance.InstallationName
            };
        }
    }

    /// <summary>
    /// Members have implicit values Auto 0, Portrait 1 and Landscape 2, so reordering or inserting
    /// members changes those numbers; PrintPdfDocument maps each onto the PdfPrintPageOrientation
    /// value of the same name.
    /// </summary>
    [Serializable]
    [DataContract(Name = "PageOrientation", Namespace = "http://www.gateway-vendor.example/services/gateway")]
    public enum PageOrientation
    {
        // Summary:
        //     Specifies that the orientation can be determined automatically (portrait or
        //     landscape).
        [EnumMember]
        Auto,
        // Summary:
        //     Specifies that the print orientation is portrait (the printed content is taller
        //     than it is wide).
        [EnumMember]
        Portrait,
        // Summary:
        //     Specifies that the print orientation is landscape (the printed content is wider
        //     than it is tall).
        [EnumMember]
        Landscape,
    }

    /// <summary>
    /// Implicit values are Fit 0, ActualSize 1 and CustomScale 2; only CustomScale makes
    /// PrintPdfDocument apply a scale percent.
    /// </summary>
    [Serializable]
    [DataContract(Name = "PrintScaleMode", Namespace = "http://www.gateway-vendor.example/services/gateway")]
    public enum PrintScaleMode
    {
        // Summary:
        //     Specifies that printed pages are scaled to fit the printable area of the sheet.
        [EnumMember]
        Fit,
        // Summary:
        //     Specifies that the print size of a document doesn't change.
        [EnumMember]
        ActualSize,
        // Summary:
        //     Specifies that a document is scaled depending on a specified percentage.
        [EnumMember]
        CustomScale,
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Welrivio.Desktop.Shell.Printing;

/// <summary>
/// A print job: the raw PDF bytes plus the printer, tray, paper-size,
/// orientation and copy-count preferences.
/// </summary>
internal sealed record PrintJobRequest(
    byte[] PdfBytes,
    string PrinterName,
    string? TrayName,
    string? PaperSizeName,
    bool Landscape = false,
    int Copies = 1);

internal sealed record PrintJobResult(bool Success, string? Error, int PageCount, string? Warning)
{
    public static PrintJobResult Ok(int pageCount, string? warning = null)
        => new(true, null, pageCount, warning);
    public static PrintJobResult Failed(string error)
        => new(false, error, 0, null);
}

/// <summary>
/// Turns a <see cref="PrintJobRequest"/> into actual spooled print output.
/// PDF → bitmap rasterisation is the part that's NOT in the box on .NET,
/// so we keep that as an injectable concern via <see cref="PdfRenderer"/>.
///
/// Two modes:
///   1. A renderer has been registered via <see cref="UseRenderer"/> →
///      rasterise → hand pages to <see cref="PrintDocument"/>. Honours
///      tray/paper-size picks.
///   2. Otherwise → spawn Windows shell verb (<c>Process.Start</c> with
///      <c>Verb = "printto"</c>). The tray/paper-size prefs are ignored in
///      this mode and the result carries a warning saying so.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PrintJobRunner
{
    public delegate IReadOnlyList<Image> PdfRenderer(byte[] pdfBytes, int dpi);

    private static PdfRenderer? _renderer;

    public static void UseRenderer(PdfRenderer renderer) => _renderer = renderer;

    public static PrintJobResult Run(PrintJobRequest request)
    {
        if (request.PdfBytes is null || request.PdfBytes.Length == 0)
            return PrintJobResult.Failed("PDF data is empty.");
        if (string.IsNullOrWhiteSpace(request.PrinterName))
            return PrintJobResult.Failed("Printer name is required.");

        // The renderer is static, so once registered it applies to every later job.
        if (_renderer is not null)
        {
            return RunViaPrintDocument(request, _renderer);
        }

        return RunViaShellVerb(request);
    }

    private static PrintJobResult RunViaPrintDocument(PrintJobRequest request, PdfRenderer renderer)
    {
        // Pages are rasterised at 300 dpi.
        IReadOnlyList<Image> pages;
        try { pages = renderer(request.PdfBytes, 300); }
        catch (Exception ex) { return PrintJobResult.Failed(ex.Message); }
        if (pages.Count == 0)
            return PrintJobResult.Failed("PDF rendered to zero pages.");

        try
        {
            using var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = request.PrinterName;
            if (!doc.PrinterSettings.IsValid)
                return PrintJobResult.Failed($"Printer '{request.PrinterName}' is not valid.");

            if (!string.IsNullOrWhiteSpace(request.TrayName))
            {
                var tray = doc.PrinterSettings.PaperSources
                    .Cast<PaperSource>()
                    .FirstOrDefault(s => string.Equals(s.SourceName, request.TrayName, StringComparison.OrdinalIgnoreCase));
                // An unmatched tray name leaves the printer's default tray in place without a
                // warning.
                if (tray is not null) doc.DefaultPageSettings.PaperSource = tray;
            }

            if (!string.IsNullOrWhiteSpace(request.PaperSizeName))
            {
                var size = doc.PrinterSettings.PaperSizes
                    .Cast<PaperSize>()
                    .FirstOrDefault(s => string.Equals(s.PaperName, request.PaperSizeName, StringComparison.OrdinalIgnoreCase));
                // An unmatched paper name likewise keeps the printer's default size.
                if (size is not null) doc.DefaultPageSettings.PaperSize = size;
            }

            doc.DefaultPageSettings.Landscape = request.Landscape;
            // Zero or negative copy counts become 1, so the printer always gets at least one copy.
            doc.PrinterSettings.Copies = (short)Math.Max(1, request.Copies);

            var pageIndex = 0;
            // PrintDocument raises PrintPage once per sheet and calls again only while
            // HasMorePages is true; pageIndex is the cursor shared across those calls.
            doc.PrintPage += (_, e) =>
            {
                // Stops cleanly if the handler is raised after the last page has already been
                // drawn.
                if (pageIndex >= pages.Count)
                {
                    e.HasMorePages = false;
                    return;
                }
                var img = pages[pageIndex++];
                // Each bitmap is scaled to fill the margin rectangle of the chosen paper size and
                // orientation.
                e.Graphics?.DrawImage(img, e.MarginBounds);
                e.HasMorePages = pageIndex < pages.Count;
            };
            doc.Print();
            return PrintJobResult.Ok(pages.Count);
        }
        catch (Exception ex)
        {
            return PrintJobResult.Failed(ex.Message);
        }
        finally
        {
            // Print runs the handler synchronously, so the bitmaps are no longer needed once it
            // returns or throws, and they are released too when printing never starts.
            foreach (var p in pages) p.Dispose();
        }
    }

    /// <summary>
    /// Shell-verb fallback. Writes the PDF to a uniquely-named temp file, then
    /// starts the <c>printto</c> verb on it with the quoted printer name as
    /// argument. The temp file is removed after 30 s — long enough for the
    /// spooler to read it, short enough to not pile up.
    /// </summary>
    private static PrintJobResult RunViaShellVerb(PrintJobRequest request)
    {
        try
        {
            // A GUID in "N" format (32 hex digits) keeps concurrent jobs from sharing a temp file.
            var tmp = Path.Combine(Path.GetTempPath(), $"quatavia-print-{Guid.NewGuid():N}.pdf");
            File.WriteAllBytes(tmp, request.PdfBytes);

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = tmp,
                Verb = "printto",
                Arguments = $"\"{request.PrinterName.Replace("\"", string.Empty)}\"",
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                UseShellExecute = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);

            // Best-effort temp cleanup after the spooler has had time to read.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30));
                try { File.Delete(tmp); } catch { /* file may still be in use; leave it */ }
            });

            // PageCount -1 marks that the page count is unknown in shell mode.
            return proc is null
                ? PrintJobResult.Failed("Failed to start PDF print process.")
                : PrintJobResult.Ok(-1, "Printed via shell verb — tray/paper-size selection ignored. Register a PDF renderer to honour those settings.");
        }
        catch (Exception ex)
        {
            return PrintJobResult.Failed(ex.Message);
        }
    }
}

/*
 * Lists the installed Windows printers with their trays and paper sizes, and flags the one whose
 * name matches the default printer, ignoring case. The default name is looked up once before the
 * loop. Printers that are invalid or throw while being read are left out, so the rest of the list
 * still comes back.
 */
using System.Drawing.Printing;
using System.Runtime.Versioning;

namespace Welrivio.Desktop.Shell.Printing;

/// <summary>
/// Windows printer / tray / paper catalog for the Photino shell.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PrinterCatalog
{
    public static IReadOnlyList<PrinterInfo> Enumerate()
    {
        // A fresh PrinterSettings points at the default printer; if reading it throws, the result
        // is null and no printer is flagged.
        var defaultName = ResolveDefault();
        var result = new List<PrinterInfo>();

        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            try
            {
                var ps = new PrinterSettings { PrinterName = name };
                // Names that no longer resolve to a usable printer are skipped.
                if (!ps.IsValid) continue;

                var trays = new List<TrayInfo>();
                foreach (PaperSource src in ps.PaperSources)
                {
                    trays.Add(new TrayInfo(src.SourceName, src.RawKind));
                }

                var papers = new List<PaperSizeInfo>();
                // Sizes are converted to millimetres and rounded to one decimal, so a width of 850
                // becomes 215.9.
                foreach (PaperSize sz in ps.PaperSizes)
                {
                    // PaperSize dimensions are in 1/100 inch.
                    papers.Add(new PaperSizeInfo(
                        sz.PaperName,
                        sz.Kind.ToString(),
                        Math.Round(sz.Width * 0.254, 1),
                        Math.Round(sz.Height * 0.254, 1)));
                }

                result.Add(new PrinterInfo(
                    name,
                    string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                    trays,
                    papers));
            }
            catch
            {
                // Skip malformed printers silently.
            }
        }

        return result;
    }

    private static string? ResolveDefault()
    {
        try
        {
            var ps = new PrinterSettings();
            return ps.PrinterName;
        }
        catch
        {
            return null;
        }
    }
}

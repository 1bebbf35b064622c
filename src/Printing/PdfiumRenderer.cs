using System.Drawing;
using System.Runtime.Versioning;
using PDFtoImage;
using SkiaSharp;

namespace Welrivio.Desktop.Shell.Printing;

/// <summary>
/// Windows PDF rasterization for the Photino shell.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PdfiumRenderer
{
    /// <summary>
    /// Renders each page of a PDF into PNG-encoded System.Drawing.Image pages using the specified DPI.
    /// </summary>
    /// <param name="pdfBytes">The PDF content as a byte array.</param>
    /// <param name="dpi">Rendering resolution in dots per inch for each page.</param>
    /// <returns>A list of System.Drawing.Image objects, one per page of the PDF. Each image's underlying Skia bitmap is disposed after encoding; ownership of the returned images transfers to the caller, who should dispose them when finished.</returns>
    public static IReadOnlyList<Image> Render(byte[] pdfBytes, int dpi)
    {
        var images = new List<Image>();

        var options = new RenderOptions(
            Dpi: dpi,
            Rotation: PdfRotation.Rotate0);

        // A null password means encrypted PDFs are not opened.
        var skBitmaps = PDFtoImage.Conversion.ToImages(pdfBytes, password: null, options);

        // We encode each page into PNG as an intermediary format to create a
        // System.Drawing.Image that can outlive the SKBitmap — and avoid
        // dragging Skia types into the print code path.
        foreach (var skBitmap in skBitmaps)
        {
            // The finally disposes each Skia bitmap even if encoding or decoding fails; images
            // already added stay in the list.
            try
            {
                using var encoded = skBitmap.Encode(SKEncodedImageFormat.Png, 100);
                using var stream = new MemoryStream(encoded.ToArray());
                using var decoded = Image.FromStream(stream);
                // Copying into a new Bitmap detaches it from the stream, which GDI+ otherwise
                // needs kept open for the image's lifetime.
                images.Add(new Bitmap(decoded));
            }
            finally
            {
                skBitmap.Dispose();
            }
        }

        return images;
    }
}

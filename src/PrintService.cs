/*
 * Prints the readable invoice rendering on Windows. Each page is rasterized with PdfRenderer,
 * passed through PNG into a System.Drawing image and drawn onto the pages of a GDI PrintDocument.
 * Printers and DefaultPrinter feed the dialog's list. On other platforms they return an empty list
 * and null, and Print throws PlatformNotSupportedException.
 */
using System.Runtime.Versioning;
using SkiaSharp;
using Pelvonor.ERechnung.Core;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>
/// Drucken der lesbaren Darstellung.
///
/// Auf Windows werden die Seiten als Bild gerendert und über GDI auf die ganze Seite gezeichnet.
/// </summary>
public static class PrintService
{
    public static IReadOnlyList<string> Printers()
        => OperatingSystem.IsWindows() ? ListWindows() : Array.Empty<string>();

    [SupportedOSPlatform("windows")]
    private static List<string> ListWindows()
    {
        var names = new List<string>();
        foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) names.Add(p);
        return names;
    }

    public static string? DefaultPrinter()
        => OperatingSystem.IsWindows() ? DefaultWindows() : null;

    [SupportedOSPlatform("windows")]
    private static string? DefaultWindows()
    {
        try
        {
            var s = new System.Drawing.Printing.PrinterSettings();
            // An invalid configuration and any exception both yield null, which the dialog treats
            // as having no default printer.
            return s.IsValid ? s.PrinterName : null;
        }
        catch { return null; }
    }

    /// <summary>Druckt die Darstellung am angegebenen Drucker (ohne Ränder).</summary>
    public static void Print(Invoice inv, string? printer, int copies, string title)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Drucken ist nur unter Windows verfügbar.");

        PrintWindows(inv, printer, copies, title);
    }

    [SupportedOSPlatform("windows")]
    private static void PrintWindows(Invoice inv, string? printer, int copies, string title)
    {
        using var renderer = new PdfRenderer(inv);
        // The page index is captured by the PrintPage handler and advanced once per printed page.
        int pageCount = renderer.PageCount, page = 0;

        using var doc = new System.Drawing.Printing.PrintDocument();
        doc.DocumentName = title;
        doc.OriginAtMargins = false;
        // A null or blank name keeps the printer that PrintDocument selects by default.
        if (!string.IsNullOrWhiteSpace(printer)) doc.PrinterSettings.PrinterName = printer;
        // The copies value is clamped to 1–99, the same range as the dialog, so the cast to short
        // cannot overflow.
        doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 99);
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("Der gewählte Drucker ist nicht verfügbar.");
        doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

        // Feste Zielauflösung statt der des Geräts.
        doc.PrintPage += (_, e) =>
        {
            using SKBitmap bmp = renderer.RenderPage(page, 220);
            using SKImage image = SKImage.FromBitmap(bmp);
            using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
            // GDI cannot draw Skia bitmaps, so the PNG bytes are decoded again as a System.Drawing
            // image.
            using var ms = new MemoryStream(png.ToArray());
            using var gdiImg = System.Drawing.Image.FromStream(ms);

            var b = e.PageBounds; // Seite ohne Ränder
            // Uniform scale that fits the whole image on the page. Example: bounds 827×1169 and an
            // image of 1819×2572 give min(0.4547, 0.4545) = 0.4545, so the image is drawn at about
            // 827×1169.
            float scale = Math.Min(b.Width / (float)gdiImg.Width, b.Height / (float)gdiImg.Height);
            float w = gdiImg.Width * scale, h = gdiImg.Height * scale;
            // The image is centred horizontally and aligned to the top edge.
            e.Graphics.DrawImage(gdiImg, b.Left + (b.Width - w) / 2f, b.Top, w, h);
            page++;
            // HasMorePages turns false after the last page, which ends the PrintPage callbacks.
            e.HasMorePages = page < pageCount;
        };
        doc.Print();
    }
}

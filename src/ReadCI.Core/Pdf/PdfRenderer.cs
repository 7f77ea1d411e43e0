using PDFtoImage;
using PdfSharp.Pdf.IO;

namespace ReadCI.Core.Pdf;

public static class PdfRenderer
{
    public static int PageCount(string path)
    {
        // Import mode opens read-only page access, enough for counting.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>Page size in PDF points.</summary>
    public static (double W, double H) PageSizePoints(string path, int page)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // page is zero-based; out-of-range throws.
        var p = doc.Pages[page];
        return (p.Width.Point, p.Height.Point);
    }

    /// <summary>Renders one page to PNG.</summary>
    public static byte[] RenderPng(string path, int page, int widthPx)
    {
        using var fs = File.OpenRead(path);
        using var ms = new MemoryStream();
        // page is zero-based here as well.
        Conversion.SavePng(ms, fs, page: page, options: new RenderOptions(Dpi: 300, Width: widthPx, WithAspectRatio: true));
        return ms.ToArray();
    }

    /// <summary>
    /// UI image coordinates (pixels from top-left of the rendered image) →
    /// PDF points, scaled to the page size.
    /// </summary>
    public static (double X, double Y) PixelToPoint(double px, double py, double imgW, double imgH, double pageW, double pageH) =>
        (px * pageW / imgW, py * pageH / imgH);
}

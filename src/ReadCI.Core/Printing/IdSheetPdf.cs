/*
 * Builds a one-page A4 ID sheet as a PDF from parsed MRZ fields and an optional photo, and can
 * rasterize a PDF's first page to PNG. Every label and heading comes from Loc.T, so the sheet's
 * text follows the current UI language. The font setup call runs before any XFont is created.
 * SheetPrinter sends the PDF to a printer and, on Windows, uses RenderPng to turn it into an image
 * first.
 */
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace ReadCI.Core.Printing;

public static class IdSheetPdf
{
    /// <summary>Generates a one-page PDF to print: photo, decoded fields, print date/time and footer.</summary>
    public static byte[] Build(MrzData mrz, byte[]? photoPng, string footer)
    {
        Signing.PdfFonts.Ensure();
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        page.Orientation = PdfSharp.PageOrientation.Portrait;
        using var g = XGraphics.FromPdfPage(page);
        var title = new XFont(Signing.PdfFonts.Family, 20, XFontStyleEx.Bold);
        var labelFont = new XFont(Signing.PdfFonts.Family, 8, XFontStyleEx.Regular);
        var valueFont = new XFont(Signing.PdfFonts.Family, 13, XFontStyleEx.Bold);
        var mono = new XFont(Signing.PdfFonts.Family, 8, XFontStyleEx.Regular);
        var small = new XFont(Signing.PdfFonts.Family, 10, XFontStyleEx.Regular);
        // The header band is 595 points wide, which is the full width of an A4 page, and 70 points
        // tall; the title and the print time sit on it in white.
        g.DrawRectangle(new XSolidBrush(XColor.FromArgb(0x0D, 0x47, 0xA1)), 0, 0, 595, 70);
        g.DrawString(Localization.Loc.T("Sheet_Title"), title, XBrushes.White, new XRect(50, 14, 595, 30), XStringFormats.TopLeft);
        g.DrawString(Localization.Loc.T("Sheet_Printed", DateTime.Now.ToString("yyyy-MM-dd HH:mm")),
            mono, XBrushes.White, new XRect(50, 42, 595, 28), XStringFormats.TopLeft);
        const int left = 50;
        const int right = 400;
        // The grey frame is drawn first, and the photo is then drawn into the same 120×155 box,
        // which stretches it to that size whatever its aspect ratio.
        g.DrawRectangle(new XPen(XColors.Gray, .8), left, 100, 120, 155);
        if (photoPng != null)
        {
            using var ms = new MemoryStream(photoPng);
            using var img = XImage.FromStream(ms);
            g.DrawImage(img, left, 100, 120, 155);
        }
        else
        {
            g.DrawString(Localization.Loc.T("Main_NoPhoto"), mono, XBrushes.Gray, new XRect(left, 100, 120, 155), XStringFormats.Center);
        }
        int y = 110;
        // The local function reads the captured y, so y must be advanced between rows; two calls
        // in one row share it. The value baseline sits 17 points below the label.
        void Field(int col, string key, string value)
        {
            // A null or empty field prints an em dash instead of leaving a blank.
            var v = string.IsNullOrEmpty(value) ? "—" : value;
            g.DrawString(Localization.Loc.T(key), labelFont, XBrushes.Gray, col, y);
            g.DrawString(v, valueFont, XBrushes.Black, col, y + 17);
        }
        // Label baselines fall at y = 110, 156, 202, 248 and 294, so the last value lands at 311,
        // above the divider at 400.
        Field(left + 150, "Sheet_Surname", mrz.Surname);
        y += 46;
        Field(left + 150, "Sheet_GivenNames", mrz.GivenNames);
        y += 46;
        Field(left + 150, "Main_Cnp", mrz.Cnp);
        Field(right, "Main_Sex", mrz.Sex);
        y += 46;
        Field(left + 150, "Main_Birth", mrz.DateOfBirth);
        Field(right, "Main_Nationality", mrz.Nationality);
        y += 46;
        Field(left + 150, "Main_DocType", mrz.DocumentType);
        Field(right, "Main_DocNumber", mrz.DocumentNumber);
        y += 46;
        Field(left + 150, "Sheet_IssuingState", mrz.IssuingState);
        Field(right, "Main_Expiry", mrz.DateOfExpiry);
        g.DrawLine(new XPen(XColors.LightGray, .8), left, 400, 545, 400);
        if (!string.IsNullOrEmpty(mrz.RawMrz))
        {
            g.DrawString(Localization.Loc.T("Sheet_Mrz"), mono, XBrushes.Black, left, 425);
            // Each MRZ line is drawn 16 points below the previous one; a three-line TD1 MRZ lands
            // at 445, 461 and 477.
            var lines = mrz.RawMrz.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
                g.DrawString(lines[i].Trim(), small, XBrushes.Black, left, 445 + i * 16);
        }
        g.DrawString(footer, mono, XBrushes.Gray, left, 812);
        using var output = new MemoryStream();
        // Passing false keeps the MemoryStream open so ToArray can still read it.
        doc.Save(output, false);
        return output.ToArray();
    }

    /// <summary>Rasterize the first page to PNG for the system print pipeline (Windows GDI).</summary>
    public static byte[] RenderPng(byte[] pdf, int widthPx)
    {
        using var src = new MemoryStream(pdf);
        using var dst = new MemoryStream();
        // Width is in pixels and the height follows the page's aspect ratio.
        PDFtoImage.Conversion.SavePng(dst, src, page: 0, options: new PDFtoImage.RenderOptions(Dpi: 300, Width: widthPx, WithAspectRatio: true));
        return dst.ToArray();
    }
}

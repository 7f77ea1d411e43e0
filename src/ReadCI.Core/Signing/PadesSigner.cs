using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using ReadCI.Core.Localization;

namespace ReadCI.Core.Signing;

/// <summary>Poziția semnăturii vizuale pe pagină, în puncte PDF.</summary>
public sealed record SignaturePlacement(int PageIndex, double X, double Y,
                                        double Width, double Height);

public static class PadesSigner
{
    public const double DefaultWidth = 180;   // puncte ≈ 63,5 mm — compact
    /// <summary>
    /// 60 points is about 21 mm. The stamp's last text baseline sits 51 points below the top, so
    /// all four lines fit.
    /// </summary>
    public const double DefaultHeight = 60;

    public static string AlreadySignedMessage => Loc.T("Core_AlreadySigned");

    /// <summary>Un PDF deja semnat conține cheia structurală /ByteRange.</summary>
    public static bool HasSignature(byte[] pdf)
        => System.Text.Encoding.Latin1.GetString(pdf).Contains("/ByteRange", StringComparison.Ordinal);

    /// <summary>
    /// Semnează <paramref name="pdfPath"/> detașat (CAdES) și scrie
    /// <c>&lt;nume&gt;-semnat.pdf</c>. Aspectul vizual poartă numele semnatarului.
    /// </summary>
    /// <exception cref="InvalidOperationException">Fișier ilizibil sau deja semnat.</exception>
    public static string Sign(string pdfPath, X509Certificate2 cert, AsymmetricAlgorithm key,
                              SignaturePlacement? placement,
                              IEnumerable<X509Certificate2>? extraCerts = null)
    {
        // Any occurrence of "/ByteRange" counts as already signed. Read errors from this call
        // propagate unwrapped; only the open below wraps its errors.
        if (HasSignature(File.ReadAllBytes(pdfPath)))
            throw new InvalidOperationException(Loc.T("Core_AlreadySigned"));
        // The appearance draws with PdfFonts.Family, so the resolver must be installed before the
        // document is saved.
        PdfFonts.Ensure();

        PdfDocument doc;
        try { doc = PdfReader.Open(pdfPath); }
        catch (Exception ex) { throw new InvalidOperationException(Loc.T("Core_PdfCannotOpen", ex.Message), ex); }

        var name = cert.GetNameInfo(X509NameType.SimpleName, false);
        var options = new DigitalSignatureOptions
        {
            AppName = "ReadCI",
            Reason = Loc.T("Core_Reason"),
            PageIndex = placement?.PageIndex ?? 0,
            Rectangle = placement == null
                ? new XRect(0, 0, 0, 0)
                // The placement is measured from the top of the page (as SignView draws it); PDF
                // user space starts at the bottom.
                : new XRect(placement.X, doc.Pages[placement.PageIndex].Height.Point - placement.Y - placement.Height,
                            placement.Width, placement.Height),
            AppearanceHandler = new Appearance(name, DateTime.Now),
        };

        // The CMS is produced later, during doc.Save, through PdfCmsSigner.
        DigitalSignatureHandler.ForDocument(doc, new PdfCmsSigner(cert, key, extraCerts), options);

        var outPath = OutputPaths.ForSignedPdf(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(pdfPath))!,
            Path.GetFileNameWithoutExtension(pdfPath) + "-semnat.pdf"));

        // Scrieri paralele nu mai pot pierde un fișier semnat: fiecare
        // proces construiește integral PDF-ul în temp propriu înainte de înlocuire.
        var temporaryPath = outPath + "." + Environment.ProcessId + ".tmp";
        try
        {
            // For "act-semnat.pdf" and process 4242 this writes "act-semnat.pdf.4242.tmp". The
            // move then replaces any existing output.
            doc.Save(temporaryPath);
            File.Move(temporaryPath, outPath, overwrite: true);
        }
        catch
        {
            // Cleanup errors are ignored so that the original exception is the one rethrown.
            try { File.Delete(temporaryPath); } catch { }
            throw;
        }
        return outPath;
    }

    // IDigitalSigner: PdfSharp cere întâi mărimea rezervată, apoi fluxul
    // acoperit de ByteRange.
    private sealed class PdfCmsSigner : IDigitalSigner
    {
        private readonly X509Certificate2 _cert;
        private readonly AsymmetricAlgorithm _key;
        private readonly IEnumerable<X509Certificate2>? _extra;

        public PdfCmsSigner(X509Certificate2 cert, AsymmetricAlgorithm key,
                            IEnumerable<X509Certificate2>? extraCerts)
        {
            _cert = cert;
            _key = key;
            _extra = extraCerts;
        }

        public string CertificateName => _cert.GetNameInfo(X509NameType.SimpleName, false);

        /// <summary>
        /// This many bytes are reserved for the CMS. The output of CadesSigner, including any extra
        /// certificates, has to fit in it.
        /// </summary>
        public Task<int> GetSignatureSizeAsync() => Task.FromResult(16384);

        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            // Stream.Read may return fewer bytes than requested, hence the loop. If the stream
            // ends early, only what was read gets signed.
            var total = (int)stream.Length;
            var read = 0;
            var buffer = new byte[total];
            while (read < total)
            {
                var n = stream.Read(buffer, read, total - read);
                if (n <= 0) break;
                read += n;
            }
            return Task.FromResult(CadesSigner.SignDetached(buffer.AsSpan(0, read).ToArray(), _cert, _key, _extra));
        }
    }

    private sealed class Appearance(string name, DateTime when) : IAnnotationAppearanceHandler
    {
        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            // rect is the box's place on the page; the stamp's form has its own origin at its corner.
            rect = new XRect(0, 0, rect.Width, rect.Height);
            // The fill is the same blue at alpha 0x14, about 8% opacity (20/255).
            var blue = XColor.FromArgb(0x19, 0x76, 0xD2);
            gfx.DrawRectangle(new XPen(blue, 1),
                new XSolidBrush(XColor.FromArgb(0x14, 0x19, 0x76, 0xD2)), rect);
            // Familia cunoscută de rezolver-ul fontului.
            var small = new XFont(PdfFonts.Family, 7);
            var title = new XFont(PdfFonts.Family, 9, XFontStyleEx.Bold);
            // Text baselines fall 12, 26, 39 and 51 points below the top edge.
            var x = rect.X + 6;
            var y = rect.Y + 12;
            gfx.DrawString(Loc.T("Core_SignedBy"), small, new XSolidBrush(blue), x, y);
            gfx.DrawString(name, title, XBrushes.Black, x, y + 14);
            gfx.DrawString(when.ToString("dd.MM.yyyy HH:mm"), small, XBrushes.Black, x, y + 27);
            gfx.DrawString(Loc.T("Core_StampFooter"), small, XBrushes.Gray, x, y + 39);
        }
    }
}

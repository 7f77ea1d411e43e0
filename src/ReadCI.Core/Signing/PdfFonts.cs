using System.Reflection;
using PdfSharp.Fonts;

namespace ReadCI.Core.Signing;

/// <summary>
/// Rezolver de font pentru PdfSharp.
///
/// PdfSharp 6.x are nevoie de un <see cref="IFontResolver"/> doar pentru ce adaugă el
/// însuși într-un PDF: aici, aspectul semnăturii. Fontul ne e livrat împreună cu binarul
/// (embed).
/// </summary>
public static class PdfFonts
{
    /// <summary>Familia sub care desenăm semnătura.</summary>
    public const string Family = "ReadCI Sans";

    private static readonly object Gate = new();

    public static void Ensure()
    {
        lock (Gate)
        {
            // Any other resolver installed globally is replaced. The lock keeps concurrent callers
            // from both assigning.
            if (GlobalFontSettings.FontResolver is Resolver) return;
            GlobalFontSettings.FontResolver = new Resolver();
        }
    }

    private sealed class Resolver : IFontResolver
    {
        private static byte[]? _font;

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new("ReadCI-DejaVuSans", bold, italic);

        public byte[] GetFont(string faceName)
        {
            // The font is loaded once from the embedded resource and cached for all later faces.
            if (_font != null) return _font;
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReadCI.Fonts.DejaVuSans.ttf")!;
            using var m = new MemoryStream();
            s.CopyTo(m);
            return _font = m.ToArray();
        }
    }
}

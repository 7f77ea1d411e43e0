namespace ReadCI.Core.Parsing;

/// <summary>
/// Pulls the card holder photo out of a DG2 blob (ISO 19794-5 face image).
///
/// - JPEG images start FF D8 FF and end FF D9.
/// - JPEG 2000 images are found either as a JP2 container or as a raw J2K codestream.
/// JPEG markers are tried first, then the JP2 box signature, then the raw codestream.
/// </summary>
public static class Dg2Photo
{
    /// <summary>
    /// Returns (null, null) when no known signature is found; Kind is "jpeg" or "jp2".
    /// </summary>
    public static (byte[]? Bytes, string? Kind) Extract(byte[] dg2)
    {
        // JPEG: SOI FF D8 FF ... EOI FF D9
        int soi = IndexOf(dg2, new byte[] { 0xFF, 0xD8, 0xFF });
        if (soi >= 0)
        {
            // The last EOI is used because an embedded thumbnail can end with its own FF D9 before
            // the main image does.
            int eoi = LastIndexOf(dg2, new byte[] { 0xFF, 0xD9 });
            // An EOI before the SOI means no usable JPEG, so the JPEG 2000 checks are tried.
            if (eoi > soi)
                return (dg2[soi..(eoi + 2)], "jpeg");
        }
        // JP2 container: "jP  " box signature preceded by 00 00 00 0C
        int jp2 = IndexOf(dg2, new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20 });
        if (jp2 < 0)
            // Raw j2k codestream SOC FF 4F followed by SIZ FF 51
            jp2 = IndexOf(dg2, new byte[] { 0xFF, 0x4F, 0xFF, 0x51 });
        if (jp2 >= 0)
            return (dg2[jp2..], "jp2");
        return (null, null);
    }

    static int IndexOf(byte[] hay, byte[] needle)
    {
        // A needle longer than the data gives -1 without scanning.
        for (int i = 0; i + needle.Length <= hay.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
                if (hay[i + j] != needle[j]) { match = false; break; }
            if (match) return i;
        }
        return -1;
    }

    static int LastIndexOf(byte[] hay, byte[] needle)
    {
        for (int i = hay.Length - needle.Length; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
                if (hay[i + j] != needle[j]) { match = false; break; }
            if (match) return i;
        }
        return -1;
    }
}

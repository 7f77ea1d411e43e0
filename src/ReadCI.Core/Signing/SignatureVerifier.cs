/*
 * Verifies detached CMS signatures, either against content the caller supplies or against each
 * signature embedded in a PDF. VerifyPdf finds every /ByteRange in the file's Latin1 text,
 * rebuilds the signed bytes from the two ranges, decodes the hex between them into CMS and hands
 * both to Verify. Verify decodes the CMS, reads the first signer's name, issuer and signing time,
 * checks the signature value, then builds a chain to the caller's anchors. Bad ranges, unreadable
 * CMS and signature mismatches become reports carrying an error text instead of thrown exceptions.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ReadCI.Core.Localization;

namespace ReadCI.Core.Signing;

/// <summary>Rezultatul verificării unei semnături.</summary>
public sealed record SignatureReport(
    bool IsValid,
    string Signer,
    string Issuer,
    DateTime? SigningTime,
    bool ChainTrusted,
    bool CoversWholeFile,
    string? Error);

public static class SignatureVerifier
{
    /// <summary>Verifică o semnătură CMS/PKCS#7 detașată față de conținut. <paramref name="cas"/>:
    /// ancore (rădăcini) de încredere — certificatele embeddate adaugă verigi intermediare.</summary>
    public static SignatureReport VerifyDetached(byte[] content, byte[] p7s,
                                                 IReadOnlyCollection<X509Certificate2> cas)
        => Verify(content, p7s, cas, coversWholeFile: true);

    /// <summary>
    /// Verifică semnăturile unui PDF semnat de <see cref="PadesSigner"/>.
    /// Una per /ByteRange; <see cref="SignatureReport.CoversWholeFile"/> e fals
    /// când ceva a fost adăugat după semnare.
    /// </summary>
    public static IReadOnlyList<SignatureReport> VerifyPdf(byte[] pdf,
                                                           IReadOnlyCollection<X509Certificate2> cas)
    {
        // PDF e ASCII în zona structurală: Latin1 reprezintă fiecare octet 1:1,
        // deci offset-urile din ByteRange se potrivesc cu octeții de pe disc.
        var latin1 = System.Text.Encoding.Latin1.GetString(pdf);
        var reports = new List<SignatureReport>();

        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     latin1, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]"))
        {
            var a = long.Parse(m.Groups[1].Value);
            var b = long.Parse(m.Groups[2].Value);
            var c = long.Parse(m.Groups[3].Value);
            var d = long.Parse(m.Groups[4].Value);
            // Both ranges must fit in the file, and the second must start at or after the end of
            // the first.
            if (a + b > pdf.Length || c + d > pdf.Length || c < a + b)
            {
                reports.Add(new SignatureReport(false, "?", "?", null, false, false,
                    Loc.T("Core_BadByteRange")));
                continue;
            }

            // The signed content is the two ranges joined together, leaving out the gap between
            // them that holds the signature.
            var content = new byte[b + d];
            pdf.AsSpan((int)a, (int)b).CopyTo(content);
            pdf.AsSpan((int)c, (int)d).CopyTo(content.AsSpan((int)b));

            // The gap is the hex-encoded CMS inside angle brackets; trimming removes the brackets
            // and surrounding whitespace before hex decoding.
            var hex = latin1.Substring((int)(a + b), (int)(c - a - b))
                .Trim('<', '>', ' ', '\r', '\n');
            byte[] cms;
            try
            {
                cms = Convert.FromHexString(hex);
                // Completarea e zero-padată după ASN.1: păstrăm doar TLV-ul.
                AsnDecoder.ReadEncodedValue(cms, AsnEncodingRules.BER, out _, out _, out var len);
                // len counts the tag, length and content bytes of the first ASN.1 value, so any
                // zero bytes after it are dropped before decoding.
                cms = cms[..len];
            }
            catch (Exception ex)
            {
                reports.Add(new SignatureReport(false, "?", "?", null, false, false,
                    Loc.T("Core_Unreadable", ex.Message)));
                continue;
            }
            // For a 16900-byte file with ByteRange [0 100 16500 400], c + d = 16900, so the
            // signature covers the whole file; bytes appended later make this false.
            reports.Add(Verify(content, cms, cas, coversWholeFile: c + d == pdf.Length));
        }
        return reports;
    }

    private static SignatureReport Verify(byte[] content, byte[] cmsBytes,
                                          IReadOnlyCollection<X509Certificate2> cas,
                                          bool coversWholeFile)
    {
        var cms = new System.Security.Cryptography.Pkcs.SignedCms(
            new System.Security.Cryptography.Pkcs.ContentInfo(content), detached: true);
        // A decode failure still keeps the coversWholeFile value computed by the caller.
        try { cms.Decode(cmsBytes); }
        catch (CryptographicException ex)
        {
            return new SignatureReport(false, "?", "?", null, false, coversWholeFile,
                Loc.T("Core_Unreadable", ex.Message));
        }

        // Only the first signer is reported; cert stays null when the CMS carries no matching
        // certificate, giving "?" names.
        var si = cms.SignerInfos[0];
        var cert = si.Certificate;

        var signer = cert?.GetNameInfo(X509NameType.SimpleName, false) ?? "?";
        var issuer = cert?.GetNameInfo(X509NameType.SimpleName, true) ?? "?";
        // The typed Pkcs9SigningTime values are tried first, then any attribute with the PKCS#9
        // signing-time OID is decoded by hand; time is null when neither is found.
        var time = si.SignedAttributes.OfType<CryptographicAttributeObject>()
                       .SelectMany(a => a.Values.Cast<AsnEncodedData>())
                       .OfType<System.Security.Cryptography.Pkcs.Pkcs9SigningTime>()
                       .Select(t => (DateTime?)t.SigningTime.ToLocalTime()).FirstOrDefault()
                   ?? si.SignedAttributes.Cast<CryptographicAttributeObject>()
                       .Where(a => a.Oid.Value == "1.2.840.113549.1.9.5")
                       .Select(a => (DateTime?)new System.Security.Cryptography.Pkcs.Pkcs9SigningTime(a.Values[0].RawData).SigningTime.ToLocalTime())
                       .FirstOrDefault();

        // This checks only the signature value against the content; certificate trust is judged
        // separately below.
        try { cms.CheckSignature(verifySignatureOnly: true); }
        catch (CryptographicException ex)
        {
            return new SignatureReport(false, signer, issuer, time, false, coversWholeFile,
                Loc.T("Core_Mismatch", ex.Message));
        }

        // A signature can be valid yet untrusted: without a certificate or with no anchors,
        // chainTrusted is false.
        var chainTrusted = cert != null && cas.Count > 0 && ChainTrusted(cert, cms.Certificates, cas, time);
        return new SignatureReport(true, signer, issuer, time, chainTrusted, coversWholeFile, null);
    }

    private static bool ChainTrusted(X509Certificate2 cert, X509Certificate2Collection embedded,
                                     IReadOnlyCollection<X509Certificate2> cas, DateTime? signingTime)
    {
        using var chain = new X509Chain();
        // Only the given anchors count as roots, not the system store, and revocation is not
        // checked.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Validating at the signing time lets a certificate that expired after signing still build
        // a chain.
        if (signingTime is { } t) chain.ChainPolicy.VerificationTime = t;
        // Self-issued certificates, whose subject equals their issuer, become trusted roots; all
        // others are offered only as intermediates.
        foreach (var ca in cas)
            (ca.SubjectName.RawData.AsSpan().SequenceEqual(ca.IssuerName.RawData)
                ? chain.ChainPolicy.CustomTrustStore : chain.ChainPolicy.ExtraStore).Add(ca);
        chain.ChainPolicy.ExtraStore.AddRange(embedded);
        return chain.Build(cert);
    }
}

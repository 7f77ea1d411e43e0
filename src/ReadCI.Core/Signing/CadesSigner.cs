using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace ReadCI.Core.Signing;

/// <summary>
/// Detached CAdES signature (ETSI EN 319 122-1): the signing time and the
/// ESSCertIDv2 signing-certificate attribute ride along as signed attributes.
/// </summary>
public static class CadesSigner
{
    /// <summary>SHA-384, the message digest algorithm of the signature.</summary>
    public const string Sha384Oid = "2.16.840.1.101.3.4.2.2";

    /// <summary>The signing-certificate-v2 signed attribute. Its certificate
    /// hash is SHA-256, the ESSCertIDv2 default.</summary>
    public const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";

    /// <param name="content">The exact bytes signed — a PDF, an XML document,
    /// whatever the caller addresses. The signature is detached: the content
    /// is not carried in the CMS object.</param>
    public static byte[] SignDetached(byte[] content, X509Certificate2 cert,
        AsymmetricAlgorithm key, IEnumerable<X509Certificate2>? extraCerts = null)
    {
        // The second SignedCms argument is true, making the signature detached: content is hashed
        // but not embedded.
        var contentInfo = new ContentInfo(content);
        var cms = new SignedCms(contentInfo, true);
        // Only the signer's own certificate is embedded; any chain certificates must come through
        // extraCerts.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert, key)
        {
            DigestAlgorithm = new Oid(Sha384Oid),
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        // Signing time in UTC.
        signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        // This attribute binds the signature to this exact certificate, so the signature cannot be
        // reattributed to another certificate carrying the same key.
        signer.SignedAttributes.Add(SigningCertificateV2(cert));
        if (extraCerts != null)
            foreach (var e in extraCerts)
                signer.Certificates.Add(e);
        // Silent mode forbids any interactive key prompt; a card-backed key must already be
        // unlocked.
        cms.ComputeSignature(signer, silent: true);
        return cms.Encode();
    }

    /// <summary>ETSI EN 319 122 SigningCertificateV2 — SEQUENCE { certs
    /// SEQUENCE OF ESSCertIDv2 }, with the certificate described by its hash,
    /// issuer name and serial in that order inside its own SEQUENCE.</summary>
    internal static AsnEncodedData SigningCertificateV2(X509Certificate2 cert)
    {
        var w = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (w.PushSequence())                       // SigningCertificateV2
        using (w.PushSequence())                       //   certs SEQUENCE OF ESSCertIDv2
        using (w.PushSequence())                       //     ESSCertIDv2
        {
            w.WriteOctetString(SHA256.HashData(cert.RawData));   // certHash, SHA-256
                                                                   // hashAlgorithm omitted: DEFAULT is SHA-256,
                                                                   // and DER says a DEFAULT must not be encoded.
            using (w.PushSequence())                   //       issuerSerial
            {
                using (w.PushSequence())               //         issuer GeneralNames
                using (w.PushSequence(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 4, true)))
                    w.WriteEncodedValue(cert.IssuerName.RawData);
                // The serial is written from its raw big-endian bytes, keeping the certificate's
                // exact encoding, including any leading zero.
                w.WriteInteger(cert.SerialNumberBytes.Span);
            }
        }
        return new AsnEncodedData(new Oid(SigningCertificateV2Oid), w.Encode());
    }

    public static string SignFile(string path, X509Certificate2 cert,
        AsymmetricAlgorithm key, IEnumerable<X509Certificate2>? extraCerts = null)
    {
        // The suffix-based unique name keeps an existing .p7s from being overwritten.
        string sig = OutputPaths.UniqueWithSuffix(path, ".p7s");
        File.WriteAllBytes(sig, SignDetached(File.ReadAllBytes(path), cert, key, extraCerts));
        return sig;
    }
}

/// <summary>
/// An ECDsa backed by a card operation. The private key never leaves the card:
/// <see cref="CmsSigner"/> asks the key to sign a digest, and this object forwards
/// exactly what it was handed to the card's <see cref="IHashSigner"/>.
/// </summary>
public sealed class CardEcdsa : ECDsa
{
    private readonly IHashSigner _signer;
    private readonly ECParameters _public;

    public CardEcdsa(IHashSigner signer, X509Certificate2 cert)
    {
        _signer = signer;
        using var pub = cert.GetECDsaPublicKey()
            ?? throw new ArgumentException("Certificatul nu are cheie ECC.");
        // Only the public half is kept; verification and export below rely on it.
        _public = pub.ExportParameters(false);
        KeySizeValue = pub.KeySize;
    }

    /// <summary>
    /// The hash is passed on unchanged; the card signer must return the signature in the format
    /// ECDsa expects from SignHash.
    /// </summary>
    public override byte[] SignHash(byte[] hash) => _signer.SignHash(hash);

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        // Verification runs in software against the certificate's public key, without touching the
        // card.
        using var e = ECDsa.Create(_public);
        return e.VerifyHash(hash, signature);
    }

    public override ECParameters ExportParameters(bool includePrivateParameters) =>
        includePrivateParameters
            ? throw new NotSupportedException("Cheia privată nu părăsește cardul.")
            : _public;

    public override ECParameters ExportExplicitParameters(bool includePrivateParameters) =>
        ExportParameters(includePrivateParameters);

    public override void ImportParameters(ECParameters parameters) =>
        throw new NotSupportedException();

    public override void GenerateKey(ECCurve curve) =>
        throw new NotSupportedException();
}

/*
 * Keeps CA certificates as DER files named by thumbprint in one folder, by default under the
 * user's application data. Save adds only certificates not yet on disk, and Load reads every .cer
 * file in that folder back.
 */
using System.Security.Cryptography.X509Certificates;

namespace ReadCI.Core.Signing;

/// <summary>
/// Stores CA certificates in a folder, one file per thumbprint, and loads them back.
/// </summary>
public sealed class CaStore
{
    readonly string _dir;

    public CaStore(string? dir = null) => _dir = dir ?? DefaultDir;

    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReadCI", "ca");

    public void Save(IEnumerable<X509Certificate2> cas)
    {
        Directory.CreateDirectory(_dir);
        foreach (var cert in cas)
        {
            var path = Path.Combine(_dir, cert.Thumbprint + ".cer");
            // A file already named by this thumbprint is left untouched, so saving the same chain
            // again writes nothing.
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));
            }
        }
    }

    public IReadOnlyCollection<X509Certificate2> Load()
    {
        // A folder that Save never created gives an empty list instead of an exception.
        if (!Directory.Exists(_dir))
        {
            return new List<X509Certificate2>();
        }

        return Directory.EnumerateFiles(_dir, "*.cer").Select(f => X509CertificateLoader.LoadCertificateFromFile(f)).ToList();
    }
}

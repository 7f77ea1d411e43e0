using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Tar;
using System.IO.Compression;

namespace ReadCI.Core.Update;

/// <summary>
/// Package download + in-place replacement. The swap works on a running binary
/// (legal on Linux and Windows): executable renamed to .old, new copy moved in.
/// The next start calls <see cref="CleanupOld"/>.
/// </summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly X509Certificate2 _publisher;

    public Updater(HttpClient http, Uri baseUrl, X509Certificate2? publisher = null)
    {
        _http = http; _baseUrl = baseUrl;
        _publisher = publisher ?? DefaultPublisher;
    }

    /// <summary>
    /// Loaded once on first use; a missing resource throws here, so every Updater built without an
    /// explicit publisher fails at construction.
    /// </summary>
    static readonly Lazy<X509Certificate2> EmbeddedPublisher = new(() =>
    {
        using var s = typeof(Updater).Assembly.GetManifestResourceStream("ReadCI.UpdateSigner.cer")
            ?? throw new InvalidOperationException("The update signing certificate is not embedded.");
        using var m = new MemoryStream(); s.CopyTo(m);
        return X509CertificateLoader.LoadCertificate(m.ToArray());
    });

    /// <summary>
    /// Only two runtimes are told apart: any non-Windows system, macOS included, asks for the
    /// linux-x64 package.
    /// </summary>
    public static string CurrentRid =>
        OperatingSystem.IsWindows() ? "win-x64" : "linux-x64";

    public static X509Certificate2 DefaultPublisher => EmbeddedPublisher.Value;

    public async Task<UpdateInfo?> CheckAsync(string localBuild, CancellationToken ct = default)
    {
        try
        {
            string json = await _http.GetStringAsync(new Uri(_baseUrl, "latest.json"), ct);
            var info = UpdateInfo.Parse(json);
            // An update counts only if the manifest parses, carries a package for this runtime and
            // names a newer build than the local one.
            return info is not null && info.ForRuntime(CurrentRid) is not null
                && UpdateInfo.IsNewer(info.Build, localBuild) ? info : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The filter lets cancellation escape as an exception, while every other failure reads
            // as "no update".
            return null; // no network, DNS, malformed JSON — stay silent
        }
    }

    public async Task<List<ChangelogEntry>> GetChangelogAsync(string localBuild,
        CancellationToken ct = default)
    {
        try
        {
            string json = await _http.GetStringAsync(new Uri(_baseUrl, "changelog.json"), ct);
            // Any failure yields an empty list, so callers cannot tell "no changes" from
            // "changelog unreachable".
            return Changelog.Since(Changelog.Parse(json), localBuild);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return new(); }
    }

    /// <summary>
    /// Download, verify, extract, swap. Returns the path of the installed exe.
    /// </summary>
    public async Task<string> InstallAsync(UpdateInfo info, string exePath, string rid,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var pkg = info.ForRuntime(rid)
            ?? throw new InvalidOperationException($"No package for {rid}.");

        // The executable's own folder; the swap below relies on the new file and the .old copy
        // sharing this directory with it.
        string dir = Path.GetDirectoryName(exePath)!;
        // A fresh folder per call keeps concurrent or leftover attempts apart; the finally block
        // removes it whatever happens.
        string tmp = Path.Combine(Path.GetTempPath(), $"readci-update-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tmp);
        try
        {
            // Only the last path segment of the package URL names the local file, so its extension
            // decides zip or tar.gz below.
            string archive = Path.Combine(tmp, Path.GetFileName(pkg.Url));
            // Same server as the manifest: one origin to trust, one to take down.
            await DownloadAsync(_http, new Uri(_baseUrl, pkg.Url), archive, pkg.Size, progress, ct);

            // The whole archive is held in memory because both the hash and the signature check
            // need the full bytes.
            byte[] bytes = File.ReadAllBytes(archive);
            string sha = Convert.ToHexString(SHA256.HashData(bytes));
            if (!sha.Equals(pkg.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 mismatch.");

            // The hash comes from the same manifest the archive comes from, so it
            // says nothing about origin. The signature does: a detached RSA
            // signature made with the key we ship, which is what this binary trusts.
            await VerifySignatureAsync(pkg, bytes, ct);

            // Extraction only follows both checks, so unverified archive contents are never
            // unpacked.
            string extracted = Path.Combine(tmp, "x");
            Directory.CreateDirectory(extracted);
            // Anything not ending in .zip is treated as gzip-compressed tar.
            if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                ZipFile.ExtractToDirectory(archive, extracted);
            else
            {
                await using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gz, extracted, overwriteFiles: true, ct);
            }

            // The package holds exactly one file: the new executable.
            string newExe = Directory.EnumerateFiles(extracted).Single();
            // A leftover .old from an earlier swap is removed first, since File.Move does not
            // overwrite.
            string old = exePath + ".old";
            if (File.Exists(old)) File.Delete(old);
            // Renaming the running executable aside frees its name while the process keeps
            // running.
            File.Move(exePath, old);
            try { File.Move(newExe, exePath); }
            catch
            {
                File.Move(old, exePath); // put the running copy back
                throw;
            }

            // Sets mode 755, because extraction does not guarantee the execute bit on the moved
            // file.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exePath, UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute |
                                              UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            return exePath;
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    private async Task VerifySignatureAsync(UpdatePackage pkg, byte[] archive, CancellationToken ct)
    {
        // No signature, no install. A package produced before signing existed,
        // and one replayed from a mirror with the manifest stripped, both land
        // here; the cost is a user who can check for updates but not take one
        // until a signed build is promoted.
        byte[] sig;
        // The signature sits beside the package under the same name plus ".sig"; only HTTP
        // failures are reworded, cancellation still propagates.
        try { sig = await _http.GetByteArrayAsync(new Uri(_baseUrl, pkg.Url + ".sig"), ct); }
        catch (HttpRequestException e) { throw new InvalidDataException("Package signature is missing.", e); }

        using var key = _publisher.GetRSAPublicKey()
            ?? throw new InvalidDataException("The update certificate has no RSA key.");
        // The signature must be RSA PKCS#1 v1.5 over SHA-256 of the exact archive bytes checked
        // against the hash above.
        if (!key.VerifyData(archive, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Package signature is invalid.");
    }

    /// <summary>Removes the executable left behind by the last swap, if any.</summary>
    public static void CleanupOld(string exePath)
    {
        // Failures are ignored: if the old copy is still locked, the next start tries again.
        try { File.Delete(exePath + ".old"); }
        catch { }
    }

    /// <summary>True if the executable's folder accepts a new file; probed by
    /// writing and removing an empty one.</summary>
    public static bool CanWrite(string exePath)
    {
        try
        {
            // A random hidden name keeps the probe from colliding with a real file.
            string probe = Path.Combine(Path.GetDirectoryName(exePath)!, $".readci-w-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Streams <paramref name="url"/> into <paramref name="target"/>, reporting
    /// progress as a fraction of the announced length (or <paramref name="size"/>).</summary>
    internal static async Task DownloadAsync(HttpClient http, Uri url, string target, long size,
        IProgress<double>? progress, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // The server's Content-Length wins over the manifest size; when both are missing or zero,
        // no progress is reported.
        long total = resp.Content.Headers.ContentLength ?? size;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(target);
        // 81920 bytes matches the default buffer size of Stream.CopyTo.
        byte[] buf = new byte[81920];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            // Progress can exceed 1.0 if the body is longer than the announced length.
            if (total > 0) progress?.Report((double)done / total);
        }
    }
}

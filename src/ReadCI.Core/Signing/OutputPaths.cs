using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace ReadCI.Core.Signing;

/// <summary>
/// Chooses output names that leave existing files untouched, except a signed PDF that verifies as
/// broken.
/// </summary>
public static class OutputPaths
{
    /// <summary>
    /// Returns <paramref name="path"/> if it's free, otherwise the first free marked copy:
    /// `name-2.pdf`, `name-3.pdf`, ...
    /// </summary>
    public static string Unique(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Numbering starts at 2, so for "a.pdf" the first copy tried is "a-2.pdf", then "a-3.pdf".
        var i = 2;
        while (true)
        {
            var candidate = Path.Combine(dir, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            i++;
        }
    }

    /// <summary>Like <see cref="Unique"/>, with a suffix appended to the final path (e.g. `.xml`).</summary>
    public static string UniqueWithSuffix(string file, string suffix)
    {
        var candidate = file + suffix;
        var i = 2;
        while (File.Exists(candidate))
        {
            // Here the number goes between file and suffix: for "doc.pdf" and ".xml", the names
            // are "doc.pdf.xml", then "doc.pdf.2.xml".
            candidate = $"{file}.{i}{suffix}";
            i++;
        }

        return candidate;
    }

    /// <summary>
    /// Like <c>Unique</c>, but a file that is in the way yet fails its own verification is
    /// reused instead of bypassed.
    /// </summary>
    public static string ForSignedPdf(string path)
    {
        var candidate = path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        if (!File.Exists(candidate))
        {
            return candidate;
        }

        // A broken file at the first name is overwritten rather than left beside a new copy.
        if (IsBrokenSignedPdf(candidate))
        {
            Log.ForContext(typeof(OutputPaths))
                .Information("Replacing broken signed file {Path}", candidate);
            return candidate;
        }

        var i = 2;
        while (true)
        {
            candidate = Path.Combine(dir, $"{stem}-{i}{ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            // Each numbered name in the way is checked too, so the first broken copy is reused
            // before a new number is taken.
            if (IsBrokenSignedPdf(candidate))
            {
                Log.ForContext(typeof(OutputPaths))
                    .Information("Replacing broken signed file {Path}", candidate);
                return candidate;
            }

            i++;
        }
    }

    // Only a definite negative counts: any failure leaves the file alone.
    internal static bool IsBrokenSignedPdf(string path)
    {
        try
        {
            // A file counts as broken if any of its signatures is reported invalid; no extra
            // certificates are given to the check.
            return SignatureVerifier.VerifyPdf(File.ReadAllBytes(path), Array.Empty<X509Certificate2>())
                .Any(r => !r.IsValid);
        }
        catch (Exception ex)
        {
            Log.ForContext(typeof(OutputPaths)).Warning(ex, "Cannot check {Path}; keeping it", path);
            return false;
        }
    }
}

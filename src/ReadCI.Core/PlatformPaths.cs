/*
 * Finds a PKCS#11 module on disk by walking a fixed, per-platform list of candidate paths and
 * returning the first file that exists, or null. Each public method pairs one lazily yielded
 * candidate list with FirstExisting, so the order of the list sets the priority. Windows and macOS
 * are detected explicitly, and any other OS gets the Linux-style paths.
 */
using System.Runtime.InteropServices;

namespace ReadCI.Core;

/// <summary>Discovers the PKCS#11 module to load per platform.
/// Returns null when none is installed.</summary>
public static class PlatformPaths
{
    /// <summary>IDEMIA IDPlugClassic PKCS#11 module.</summary>
    public static string? IdPlugModule()
        => FirstExisting(IdPlugCandidates());

    /// <summary>OpenSC fallback module.</summary>
    public static string? OpenScModule()
        => FirstExisting(OpenScCandidates());

    /// <summary>
    /// On Windows both DLL names sit in one folder under Program Files, and idplug-pkcs11.dll is
    /// tried before OcsCryptolib_P11.dll.
    /// </summary>
    private static IEnumerable<string> IdPlugCandidates()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var dlls = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    "IDEMIA", "IDPlugClassic", "DLLs");
            yield return Path.Combine(dlls, "idplug-pkcs11.dll");
            yield return Path.Combine(dlls, "OcsCryptolib_P11.dll");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return "/Library/IDPlugClassic/libidplug-pkcs11.dylib";
            yield return "/usr/local/lib/libidplug-pkcs11.dylib";
            yield return "/Applications/IDPlugClassic.app/Contents/Frameworks/libidplug-pkcs11.dylib";
        }
        else
        {
            yield return "/usr/lib/idplugclassic/libidplug-pkcs11.so";
            yield return "/usr/lib64/idplugclassic/libidplug-pkcs11.so";
        }
    }

    private static IEnumerable<string> OpenScCandidates()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                      "OpenSC Project", "OpenSC", "pkcs11", "opensc-pkcs11.dll");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return "/Library/OpenSC/lib/opensc-pkcs11.so";   // mind the name: .so even on macOS
            yield return "/opt/homebrew/lib/opensc-pkcs11.so";
            yield return "/usr/local/lib/opensc-pkcs11.so";
        }
        else
        {
            // The Debian-style multiarch directory is checked first, then lib64, plain lib and
            // finally /usr/local/lib.
            yield return "/usr/lib/x86_64-linux-gnu/opensc-pkcs11.so";
            yield return "/usr/lib64/opensc-pkcs11.so";
            yield return "/usr/lib/opensc-pkcs11.so";
            yield return "/usr/local/lib/opensc-pkcs11.so";
        }
    }

    /// <summary>
    /// Returns at the first hit, so later candidates are never yielded; an empty sequence or no
    /// existing file gives null, and File.Exists also reports false for directories.
    /// </summary>
    private static string? FirstExisting(IEnumerable<string> candidates)
    {
        foreach (var c in candidates)
            if (File.Exists(c))
                return c;
        return null;
    }
}

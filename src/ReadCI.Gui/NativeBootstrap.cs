using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ReadCI.Core;
using Serilog;

namespace ReadCI.Gui;

/// <summary>
/// Makes the single-file publish work: the native runtime libraries that
/// Avalonia/Skia reach via P/Invoke are embedded as resources, extracted to a
/// cache, and routed to through a DllImportResolver.
/// </summary>
internal static class NativeBootstrap
{
    private const string NativePrefix = "native/";
    private const string ToolsPrefix = "opensc/";

    public static void Init()
    {
        var asm = typeof(NativeBootstrap).Assembly;
        // Ordinal prefix match: only "native/" entries become resolvable libraries and only
        // "opensc/" entries become tools; anything else is ignored.
        var resources = asm.GetManifestResourceNames()
            .Where(r => r.StartsWith(NativePrefix) || r.StartsWith(ToolsPrefix)).ToArray();
        // No embedded resources means nothing is resolved or preloaded, so the default native
        // library probing applies.
        if (resources.Length == 0)
        {
            Log.Debug("NativeBootstrap: no embedded resources (dev run)");
            return;
        }

        // Versioned by the full build string so a rebuilt binary gets a fresh
        // cache instead of finding the previous build's one.
        var root = Path.Combine(CacheRoot(), SafeVersion());
        // Keyed by file name without extension, case-insensitively, so "libSkiaSharp.so" and
        // "libSkiaSharp.dll" collide and the last extracted wins.
        var natives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var toolsUsed = false;
        foreach (var resource in resources)
        {
            var tools = resource.StartsWith(ToolsPrefix);
            // The name below the prefix is kept as a relative path, so subfolders in a resource
            // name become subdirectories under the cache.
            var rel = resource[(tools ? ToolsPrefix : NativePrefix).Length..];
            var dir = tools ? Path.Combine(root, "opensc") : root;
            string full;
            try
            {
                full = Extract(asm, resource, Path.Combine(dir, rel));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "NativeBootstrap: failed to extract {Resource}", resource);
                // Rethrown so startup aborts rather than running with a partial set of libraries.
                throw;
            }

            if (tools)
            {
                toolsUsed = true;
                if (!OperatingSystem.IsWindows())
                    // The OpenSC tools must be executable.
                    File.SetUnixFileMode(full, UnixFileMode.UserRead | UnixFileMode.UserWrite
                        | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                        | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            else
                natives[Path.GetFileNameWithoutExtension(rel)] = full;
        }
        // Set only when at least one tool was extracted; otherwise the reader keeps its own
        // default tools directory.
        if (toolsUsed)
            NativeCardReader.ToolsDirectory = Path.Combine(root, "opensc");

        Log.Information("NativeBootstrap: extracted {Count} resources to {Root}; OpenSC tools {Tools}",
            resources.Length, root, toolsUsed ? Path.Combine(root, "opensc") : "(none)");

        // Returning IntPtr.Zero hands the lookup back to the runtime's default probing, so unknown
        // libraries still load normally.
        DllImportResolver resolve = (libraryName, _, _) =>
        {
            var name = Path.GetFileNameWithoutExtension(libraryName);
            // Fall back to the "lib"-prefixed file name when the plain one is not known.
            if (!natives.ContainsKey(name) && natives.ContainsKey("lib" + name))
                name = "lib" + name;
            // Example: a request for "SkiaSharp" matches "libSkiaSharp" extracted from
            // "native/libSkiaSharp.so".
            return natives.TryGetValue(name, out var path) ? NativeLibrary.Load(path) : IntPtr.Zero;
        };
        foreach (var lib in new[] { typeof(SkiaSharp.SKObject).Assembly,
                                    typeof(HarfBuzzSharp.Blob).Assembly })
        {
            try
            {
                // The runtime allows one resolver per assembly; a second call throws
                // InvalidOperationException.
                NativeLibrary.SetDllImportResolver(lib, resolve);
            }
            catch (InvalidOperationException)
            {
                // a resolver already installed by whoever got here first: fine
            }
        }

        // Preload the extracted GLES library so it is already loaded when
        // Avalonia requests its GL backend.
        foreach (var kv in natives)
            if (kv.Key.StartsWith("av_libglesv2", StringComparison.OrdinalIgnoreCase))
                NativeLibrary.TryLoad(kv.Value, out _);
    }

    /// <summary>
    /// Writes the embedded library to disk (skipping the write when a file of
    /// the same size is already there), to a pid-suffixed temp and renames into
    /// place: concurrent first runs cannot clobber each other, and no process
    /// ever maps a half-written library.
    /// </summary>
    private static string Extract(Assembly assembly, string resource, string target)
    {
        using var stream = assembly.GetManifestResourceStream(resource)!;
        // Equal length is the only check; a same-size file with different content is reused as is.
        if (File.Exists(target) && new FileInfo(target).Length == stream.Length)
            return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The process id keeps concurrent first runs from writing the same temp file.
        var tmp = target + "." + Environment.ProcessId + ".tmp";
        using (var file = File.Create(tmp))
            stream.CopyTo(file);
        // Rename after the full copy so the target is either the old file or a complete new one.
        File.Move(tmp, target, overwrite: true);
        return target;
    }

    /// <summary>Per-user cache directory: LocalApplicationData on Windows, else XDG_CACHE_HOME or ~/.cache.</summary>
    private static string CacheRoot()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReadCI");
        var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        return !string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(xdg, "ReadCI")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "ReadCI");
    }

    /// <summary>
    /// Characters other than letters, digits, '.' and '-' become '_' so the version string is
    /// usable as one directory name.
    /// </summary>
    private static string SafeVersion() =>
        new(VersionInfo.Full.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
}

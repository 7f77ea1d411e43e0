using System.Reflection;

namespace ReadCI.Core;

/// <summary>
/// Versiunea aplicației: citită din AssemblyInformationalVersion,
/// de forma "1.0.3+build.20260516.1005". In afișaj apare ca "v1.0.3 · build
/// 20260516.1005".
/// </summary>
public static class VersionInfo
{
    public static string Full
    {
        get
        {
            // The entry assembly can be null in some hosts, so this falls back to the assembly
            // holding this type.
            var asm = Assembly.GetEntryAssembly() ?? typeof(VersionInfo).Assembly;
            var inf = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without an informational version this uses the four-part assembly version, which has
            // no build tag.
            return inf ?? asm.GetName().Version?.ToString() ?? "0.0.0";
        }
    }

    /// <summary>Partea semver (fără metadata de build).</summary>
    public static string Semantic
    {
        get
        {
            var v = Full;
            int plus = v.IndexOf('+');
            // With "1.0.3+build.20260516.1005" this gives "1.0.3"; a leading '+' at index 0 leaves
            // the string whole.
            return plus > 0 ? v.Substring(0, plus) : v;
        }
    }

    /// <summary>Metadata-ul de build (ex. "20260516.1005").</summary>
    public static string Build
    {
        get
        {
            var v = Full;
            const string tag = "build.";
            int i = v.IndexOf(tag, StringComparison.Ordinal);
            // Returns empty when there is no "build." tag, and Label then drops the build part.
            return i < 0 ? "" : v.Substring(i + tag.Length);
        }
    }

    /// <summary>Afișaj: "v1.0.3 · build 20260516.1005".</summary>
    public static string Label
        => Build.Length > 0 ? $"v{Semantic} · build {Build}" : $"v{Semantic}";
}

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ReadCI.Core.Update;

/// <summary>Un pachet publicat per platformă.</summary>
public sealed class UpdatePackage
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Manifestul de update: versiunea publicată + pachetul per RID.
/// </summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("build")]
    public string Build { get; set; } = "";

    [JsonPropertyName("linux-x64")]
    public UpdatePackage? Linux { get; set; }

    [JsonPropertyName("win-x64")]
    public UpdatePackage? Windows { get; set; }

    public static UpdateInfo? Parse(string json)
        => JsonSerializer.Deserialize(json, UpdateJson.Default.UpdateInfo);

    public UpdatePackage? ForRuntime(string rid) =>
        rid switch
        {
            "linux-x64" => Linux,
            "win-x64" => Windows,
            _ => null,
        };

    /// <summary>
    /// True dacă remoteBuild e strict mai nou decât localBuild (comparație
    /// numerică decimal pe yyyyMMdd.HHmm zero-pad, nu textuală).
    /// </summary>
    public static bool IsNewer(string remoteBuild, string localBuild)
    {
        // Only digits and a decimal point are accepted, so signs, spaces or a thousands separator
        // make the value unparseable.
        decimal? N(string s) => decimal.TryParse(s, NumberStyles.AllowDecimalPoint,
                                                CultureInfo.InvariantCulture, out var d) ? d : null;
        var r = N(remoteBuild);
        // An unreadable remote build is never treated as newer.
        if (r is null) return false;
        var l = N(localBuild);
        // An unreadable or empty local build counts as older than any readable remote build. Zero
        // padding keeps decimals ordered: 20260516.1005 is greater than 20260516.0959.
        return l is null || r > l;
    }
}

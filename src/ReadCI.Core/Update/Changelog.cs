using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ReadCI.Core.Localization;

namespace ReadCI.Core.Update;

/// <summary>
/// Entrie de changelog pentru un build, cu note în română și engleză.
/// </summary>
public sealed class ChangelogEntry
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("ro")]
    public List<string> Ro { get; set; } = new();

    [JsonPropertyName("en")]
    public List<string> En { get; set; } = new();

    /// <summary>Notele în limba interfeței (fallback pe română dacă lipsește EN).</summary>
    public IReadOnlyList<string> For(Lang lang)
        => lang == Lang.En && En.Count > 0 ? En : Ro;

    /// <summary>Build-ul sub formă de dată afișabilă (yyyyMMdd.HHmm → dd.MM.yyyy).</summary>
    public string DisplayDate
        => DateTime.TryParseExact(Date, "yyyyMMdd.HHmm", CultureInfo.InvariantCulture,
                                  DateTimeStyles.None, out var d) ? d.ToString("dd.MM.yyyy") : Date;
}

/// <summary>
/// Changelog per build.
/// </summary>
public static class Changelog
{
    /// <summary>
    /// A JSON null yields an empty list rather than null; malformed JSON throws.
    /// </summary>
    public static List<ChangelogEntry> Parse(string json)
        => JsonSerializer.Deserialize(json, ChangelogJson.Default.ListChangelogEntry) ?? new();

    /// <summary>Entriile mai noi decât build-ul local, cele mai noi primele.</summary>
    public static List<ChangelogEntry> Since(IEnumerable<ChangelogEntry> entries, string localBuild)
        => entries.Where(e => UpdateInfo.IsNewer(e.Date, localBuild))
                  .OrderByDescending(e => e.Date, StringComparer.Ordinal)
                  .ToList();
}

// Context de serializare generat la compilare.
[JsonSerializable(typeof(List<ChangelogEntry>))]
internal sealed partial class ChangelogJson : JsonSerializerContext;

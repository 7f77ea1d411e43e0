using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ReadCI.Core.Localization;

namespace ReadCI.Core;

// User preferences: %APPDATA%\ReadCI\settings.json.
// Loading never throws, settings must not stop the app from starting.
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class AppSettingsJson : JsonSerializerContext;

public sealed class AppSettings
{
    /// <summary>
    /// Any value other than "en" falls back to Romanian in Lang, so unknown codes still load.
    /// </summary>
    public string Language { get; set; } = "ro";

    // Where updates are checked.
    public string UpdateUrl { get; set; } = "https://updates.example/";

    /// <summary>
    /// The user dismissed the IDEMIA plugin install for good.
    /// </summary>
    public bool IdPlugDeclined { get; set; }

    [JsonIgnore]
    public Lang Lang => Language == "en" ? Lang.En : Lang.Ro;

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ReadCI", "settings.json");

    /// <summary>
    /// An unreadable file, malformed JSON or a literal null all yield defaults instead of an
    /// exception.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        try
        {
            var text = File.ReadAllText(path ?? DefaultPath);
            return JsonSerializer.Deserialize(text, AppSettingsJson.Default.AppSettings) ?? new();
        }
        catch { return new(); }
    }

    public void Save(string? path = null)
    {
        var target = path ?? DefaultPath;
        // GetDirectoryName is non-null here because the target always has a folder part.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var text = JsonSerializer.Serialize(this, AppSettingsJson.Default.AppSettings);
        // Writes the file whole; a crash mid-write leaves a damaged file, which Load then treats
        // as defaults.
        File.WriteAllText(target, text);
    }
}

/*
 * Holds one shared UI language and resolves string keys against it, raising change events so bound
 * text refreshes when the language is switched.
 */
using System.ComponentModel;

namespace ReadCI.Core.Localization;

/// <summary>Language-switchable string lookups with change notification for UI bindings.</summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    Lang _language = Lang.Ro;
    /// <summary>
    /// Setting the same language returns early with no events; a real change also raises "Item[]"
    /// so bindings on the indexer re-read every key.
    /// </summary>
    public Lang Language { get => _language; set { if (_language == value) return; _language = value; PropertyChanged?.Invoke(this, new(nameof(Language))); PropertyChanged?.Invoke(this, new("Item[]")); } }
    public string this[string key] => Strings.Get(key, _language);
    public static string T(string key) => Strings.Get(key, Instance.Language);
    public static string T(string key, params object[] args) => string.Format(T(key), args);
    public event PropertyChangedEventHandler? PropertyChanged;
}

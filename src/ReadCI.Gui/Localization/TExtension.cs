/*
 * Turns a XAML key into a one-way binding on the shared Loc language, whose converter looks the
 * key up in Strings each time a language value arrives.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using ReadCI.Core.Localization;

namespace ReadCI.Gui.Localization
{
  // XAML translation markup: Text="{loc:T Main_Subtitle}". Binds Loc.Language,
  // so the view re-renders the translation whenever the language changes.
  public sealed class TExtension : MarkupExtension
  {
    public string Key { get; set; } = "";

    public TExtension() { }
    public TExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      // The bound value carries only the language, so the key travels inside the converter.
      return new Binding
      {
        Source = Loc.Instance,
        Path = nameof(Loc.Language),
        Mode = BindingMode.OneWay,
        Converter = new KeyConverter(Key)
      };
    }

    sealed class KeyConverter : IValueConverter
    {
      readonly string key;
      public KeyConverter(string key) { this.key = key; }

      /// <summary>
      /// Any value that is not a Lang, including null, falls back to Lang.En.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Strings.Get(key, value is Lang l ? l : Lang.En);

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
    }
  }
}

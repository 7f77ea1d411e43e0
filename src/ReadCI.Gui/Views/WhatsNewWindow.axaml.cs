using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Update;

namespace ReadCI.Gui.Views;

public partial class WhatsNewWindow : Window
{
  readonly UpdateInfo _info;
  readonly List<ChangelogEntry> _notes = new();

  /// <summary>
  /// Parameterless path used when XAML loads the window without data; _info stays null, so Render
  /// draws nothing.
  /// </summary>
  public WhatsNewWindow() { InitializeComponent(); }

  // What's New dialog: lists the given release notes. Install closes
  // with true, Later closes with false.
  public WhatsNewWindow(UpdateInfo info, List<ChangelogEntry> notes) : this()
  {
    _info = info;
    _notes = notes;
    BtnLater.Click += (_, _) => Close(false);
    BtnInstall.Click += (_, _) => Close(true);
    // Any Loc property change rebuilds the dialog, so dates and bullets follow the newly chosen
    // language; the handler goes when the dialog closes.
    System.ComponentModel.PropertyChangedEventHandler localeChanged = (_, _) => Render();
    Loc.Instance.PropertyChanged += localeChanged;
    Closed += (_, _) => Loc.Instance.PropertyChanged -= localeChanged;
    Render();
  }

  void Render()
  {
    if (_info == null) return;
    FromTo.Text = Loc.T("Update_FromTo", VersionInfo.Build, _info.Build);

    // Rebuilt from scratch and assigned whole, so old-language items are never kept.
    var all = new List<Control>();
    foreach (var e in _notes)
    {
      var group = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 18) };
      group.Children.Add(new TextBlock
      {
        Text = Loc.T("Update_Released", e.DisplayDate),
        FontWeight = FontWeight.Bold,
        Foreground = new SolidColorBrush(Color.Parse("#1976D2")) // Colors.Blue.Darken2
      });
      foreach (var bullet in e.For(Loc.Instance.Language))
        group.Children.Add(new TextBlock
        {
          Text = "•  " + bullet,
          TextWrapping = TextWrapping.Wrap,
          Margin = new Thickness(6, 0)
        });
      all.Add(group);
    }
    // With no notes, the dialog shows one placeholder line instead of an empty list.
    if (all.Count == 0)
      all.Add(new TextBlock { Text = Loc.T("Update_NoNotes") });
    Entries.ItemsSource = all;
  }
}

/*
 * Loads the application's XAML, applies the saved language before any window exists, and on a
 * desktop lifetime opens the main window before the base completion runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ReadCI.Core;
using ReadCI.Core.Localization;

namespace ReadCI.Gui;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The language saved by SetLanguage is used from the first window on.
        Loc.Instance.Language = AppSettings.Load().Lang;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

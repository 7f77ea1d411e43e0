using System;
using Avalonia;
using ReadCI.Core;
using ReadCI.Core.Logging;
using Serilog;

namespace ReadCI.Gui;

internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        AppLog.Init("ReadCI.Gui");
        try
        {
            // Must run before Avalonia starts, since the resolvers have to be installed before
            // Skia's first P/Invoke.
            NativeBootstrap.Init();
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "GUI crashed");
            // Rethrown after logging so the process still ends with the failure.
            throw;
        }
        finally
        {
            // Runs on normal exit and on crash alike, before the log is flushed so its output is
            // kept.
            IdPlugUi.RestartIfStopped();
            Log.CloseAndFlush();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

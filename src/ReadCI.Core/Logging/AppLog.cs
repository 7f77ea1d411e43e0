using Microsoft.Extensions.Configuration;
using Serilog;

namespace ReadCI.Core.Logging;

/// <summary>
/// Logs outside the install dir, so nothing is lost on upgrade and the files
/// can be handed over when support asks for them.
/// Windows: %LocalAppData%\ReadCI\logs    Linux: $XDG_STATE_HOME/ReadCI/logs (else ~/.local/state/ReadCI/logs)
/// Override with READCI_LOG_DIR.
/// </summary>
public static class AppLog
{
    public static string LogDirectory
    {
        get
        {
            var over = Environment.GetEnvironmentVariable("READCI_LOG_DIR");
            // An explicit override wins and is used exactly as given, even if relative.
            if (!string.IsNullOrEmpty(over)) return over!;
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows))
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), "ReadCI", "logs");
            var stateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            if (!string.IsNullOrEmpty(stateHome)) return Path.Combine(stateHome, "ReadCI", "logs");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "state", "ReadCI", "logs");
        }
    }

    /// <summary>logging.json: beside the exe if present (portable), else next to other settings.</summary>
    public static string? ConfigPath { get; private set; }

    public static void Init(string appName)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // Sinks read {LogDir} from env var READCI_LOG_DIR — so json never needs editing for the path
            Environment.SetEnvironmentVariable("READCI_LOG_DIR", LogDirectory);

            string? cfg = Path.Combine(AppContext.BaseDirectory, "logging.json");
            // A logging.json next to the exe takes priority over the per-user copy.
            if (!File.Exists(cfg))
                // Seed config where the user can actually edit it (per-user, not elevated)
                cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.Create), "ReadCI", "logging.json");
            if (!File.Exists(cfg))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
                var embedded = typeof(AppLog).Assembly.GetManifestResourceStream("ReadCI.logging.default.json");
                // Without the embedded default no file is written, and AddJsonFile with
                // optional:false throws, ending in the fallback logger.
                if (embedded != null)
                {
                    using var r = new StreamReader(embedded);
                    File.WriteAllText(cfg, r.ReadToEnd());
                }
            }
            ConfigPath = cfg;

            var config = new ConfigurationBuilder().AddJsonFile(ConfigPath, optional: false, reloadOnChange: false).Build();

            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(config, new Serilog.Settings.Configuration.ConfigurationReaderOptions(
                    typeof(Serilog.Sinks.File.FileSink).Assembly) { SectionName = "Serilog" })
                .Enrich.WithProperty("App", appName)
                .Enrich.WithProperty("Version", VersionInfo.Label)
                .CreateLogger();

            Log.Information("Start {App} {Version} on {OS} ({Arch}), {Runtime}, base dir {BaseDir}, config {Config}, logs {LogDir}",
                appName, VersionInfo.Label,
                System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
                System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                AppContext.BaseDirectory, ConfigPath, LogDirectory);

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
                // Flushed here because the process may end right after this handler.
                Log.CloseAndFlush();
            };
            TaskScheduler.UnobservedTaskException += (s, e) => Log.Error(e.Exception, "Unobserved task exception");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Log.CloseAndFlush();
        }
        catch (Exception ex)
        {
            // On any setup failure the logger discards everything and the error goes only to
            // stderr.
            Log.Logger = new LoggerConfiguration().CreateLogger();
            Console.Error.WriteLine(ex.ToString());
        }
    }

    /// <summary>Replace hex dump lines (raw card data) in text we log and cap its length.</summary>
    public static string Scrub(string s)
    {
        var lines = s.Split('\n');
        var kept = new List<string>();
        // A line counts as a hex dump when it starts with at least 8 hex digits, optionally
        // followed by space-separated hex groups.
        var re = new System.Text.RegularExpressions.Regex(@"^[0-9A-Fa-f]{8,}( +[0-9A-Fa-f]+)*$");
        bool droppedRun = false;
        foreach (var l in lines)
        {
            var t = l.Trim();
            if (!string.IsNullOrEmpty(t) && re.IsMatch(t))
            {
                // Consecutive dump lines become a single marker; a kept line starts a new run.
                if (!droppedRun) { kept.Add("[card data removed]"); droppedRun = true; }
                continue;
            }
            kept.Add(l); droppedRun = false;
        }
        var r = string.Join("\n", kept);
        // Caps the text at 4000 characters and reports how many were cut, e.g. 4500 characters
        // yield 4000 plus "(+500 chars)".
        return r.Length > 4000 ? r.Substring(0, 4000) + $"… (+{r.Length - 4000} chars)" : r;
    }

    /// <summary>Process args with PIN/CAN values masked for the diagnostic log.</summary>
    public static IEnumerable<string> RedactArgs(IReadOnlyList<string> args)
    {
        var sensitiveFlags = new[] { "--pin", "--so-pin", "--can" };
        string? prev = null;
        foreach (var a in args)
        {
            // The "--flag=value" form is masked too, keeping the flag.
            var joined = sensitiveFlags.FirstOrDefault(f => a.StartsWith(f + "=", StringComparison.Ordinal));
            if (joined != null)
                yield return joined + "=******";
            else if (prev != null && sensitiveFlags.Contains(prev, StringComparer.Ordinal))
                yield return "******";
            else
                yield return a;
            // prev keeps the raw argument, so a value right after a sensitive flag is masked even
            // if it looks like another flag.
            prev = a;
        }
    }
}

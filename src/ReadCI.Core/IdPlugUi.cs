using System.Diagnostics;
using System.IO;
using Serilog;

namespace ReadCI.Core;

/// <summary>
/// <c>idplug-ui.exe</c> is the ID-Plug Classic UI that IDEMIA's MSI installs.
///
/// It holds the smart card reader for as long as it runs.
///
/// So: while ReadCI is open, the UI is not. It is stopped, and brought back
/// when ReadCI exits — without starting one that was not running.
/// </summary>
public static class IdPlugUi
{
    public const string ProcessName = "idplug-ui";

    /// <summary>The install from the MSI.</summary>
    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "IDEMIA", "IDPlugClassic", ProcessName + ".exe");

    /// <summary>
    /// The path of a copy that was stopped, by this process or by a previous
    /// run (read back from the marker). Null while none was.
    /// </summary>
    private static string? _stopped;

    /// <summary>The marker that tells a later run of ReadCI what was stopped.</summary>
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ReadCI", "idplug-stopped");

    private static readonly ILogger Log = global::Serilog.Log.ForContext(typeof(IdPlugUi));

    public static bool StoppedByUs => _stopped != null;

    /// <summary>
    /// Kills every copy belonging to this login session and remembers where it
    /// was started from. Returns false when none was stopped.
    /// </summary>
    public static bool StopUntilExit()
    {
        // A marker left by a run that ended before restarting the UI is adopted so that copy is
        // restarted now.
        if (_stopped == null && File.Exists(MarkerPath))
        {
            try { Interlocked.CompareExchange(ref _stopped, File.ReadAllText(MarkerPath).Trim(), null); }
            catch (Exception e) { Log.Warning(e, "Cannot read {Marker}", MarkerPath); }
        }
        // Stopping still runs when a path is already known, so a copy started since is closed too.
        string? path = Stop();
        if (path == null)
            return false;
        // First remembered path wins: a second call must not forget it.
        if (Interlocked.CompareExchange(ref _stopped, path, null) == null)
        {
            // This process may be killed before it restarts the UI; the next run has to know.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
                // If the marker cannot be written, a crash before exit leaves the UI stopped until
                // started by hand.
                File.WriteAllText(MarkerPath, path);
            }
            catch (Exception e) { Log.Warning(e, "Cannot write {Marker}", MarkerPath); }
        }
        return true;
    }

    /// <summary>
    /// Starts the UI again, but only if it was stopped.
    /// ReadCI never starts what was not already running.
    /// </summary>
    public static void RestartIfStopped()
    {
        // Exchange makes the restart happen once even if called from several exit paths.
        string? path = Interlocked.Exchange(ref _stopped, null);
        // Marker is removed before restarting, so a failed start is not retried on the next run.
        try { File.Delete(MarkerPath); } catch { }
        if (path == null || !OperatingSystem.IsWindows())
            return;
        // Something else may have brought it back already; a second copy is
        // not wanted.
        var running = Process.GetProcessesByName(ProcessName);
        // Only the count matters; the handles are released at once.
        foreach (var p in running) p.Dispose();
        if (running.Length > 0)
        {
            Log.Information("{Name} already running, not restarted", ProcessName);
            return;
        }
        Start(path);
    }

    private static string? Stop()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // Only the copies in this process's session.
        int session;
        using (var self = Process.GetCurrentProcess())
            session = self.SessionId;

        string? path = null;
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            using (p)
            {
                // Copies in other login sessions keep their reader and are left running.
                if (p.SessionId != session)
                    continue;
                // "Access denied" is the expected reason for a copy we cannot read.
                try
                {
                    // Keep where it was started from, so there is a path to
                    // start again.
                    string? pathOfThis = null;
                    // MainModule can throw for a copy we cannot inspect; the default install path
                    // is used then.
                    try { pathOfThis = p.MainModule?.FileName; } catch { }
                    p.Kill();
                    // Waits up to 5 s so the reader is released before ReadCI opens it; a timeout
                    // is not treated as failure.
                    p.WaitForExit(5000);
                    // With several copies the last one stopped gives the path.
                    path = pathOfThis ?? DefaultPath;
                    Log.Information("Stopped {Name} (PID {Pid}) while ReadCI is open", ProcessName, p.Id);
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Cannot stop {Name} (PID {Pid})", ProcessName, p.Id);
                }
            }
        }
        return path;
    }

    private static void Start(string exePath)
    {
        try
        {
            var start = new ProcessStartInfo(exePath) { UseShellExecute = true };
            // Start it in its own folder.
            start.WorkingDirectory = Path.GetDirectoryName(exePath)!;
            Process.Start(start)?.Dispose();
            Log.Information("Restarted {Path}", exePath);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Cannot restart {Path}", exePath);
        }
    }
}

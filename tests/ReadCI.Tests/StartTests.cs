/*
 * Checks the app's start and language switch in a headless window, plus the core rules beneath
 * them: settings defaults, log location and scrubbing, installer exit codes, and that every
 * translation key the sources use exists in the string table. Window tests share TestEnv's card
 * folder, settings folder and the singleton Loc, so whatever they change is set back before they
 * end.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Logging;
using ReadCI.Gui;
using Xunit;
using static ReadCI.Tests.TestEnv;

namespace ReadCI.Tests;

/// <summary>The start and the language switch, and the rules they rest on.</summary>
public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensWithTheAppsResourcesAndTheBuildStamp()
    {
        var window = new MainWindow();
        window.Show();
        foreach (var key in new[] { "PrimaryHueMidBrush", "PrimaryHueDarkBrush", "IdCardIcon" })
            Assert.True(window.TryFindResource(key, out var value) && value != null, key);
        // The stamp is eight date digits and four time digits, for example "v1.0.0 · build
        // 20260516.1005".
        Assert.Matches(@"^v1\.0\.0 · build \d{8}\.\d{4}$", Find<TextBlock>(window, "VersionText").Text);
        // The theme gives the controls their templates, the Card included.
        Assert.NotNull(Find<Button>(window, "BtnPublic").Template);
        Assert.NotNull(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window)
            .OfType<Material.Styles.Controls.Card>().First().Template);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LanguageSwitchTranslatesTheWindowAndIsUsedAtTheNextStart()
    {
        UseCard(SampleCard);
        var window = new MainWindow();
        window.Show();
        var status = Find<TextBlock>(window, "StatusText");
        await Until(() => status.Text == "CEI detectată (în fantă)");

        Click(Find<Button>(window, "BtnEn"));
        Assert.Equal("ID card detected (contact slot)", status.Text);
        Assert.Contains("READ PUBLIC DATA", window.GetVisualDescendantTexts());
        // The choice is saved at the click, not only when the window closes.
        Assert.Equal("en", AppSettings.Load().Language);

        Click(Find<Button>(window, "BtnRo"));
        Assert.Equal("CEI detectată (în fantă)", status.Text);
        Assert.Contains("CITEȘTE DATELE PUBLICE", window.GetVisualDescendantTexts());
        window.Close();

        // Saving English and rerunning the start logic shows the saved language applies at
        // startup; both are then put back to Romanian for the tests that follow.
        var saved = AppSettings.Load();
        saved.Language = "en";
        saved.Save();
        new App().OnFrameworkInitializationCompleted();
        Assert.Equal(Lang.En, Loc.Instance.Language);
        Loc.Instance.Language = Lang.Ro;
        saved.Language = "ro";
        saved.Save();
    }

    [Fact]
    public void LogIsWrittenUnderReadciLogDir()
    {
        // READCI_LOG_DIR points at a fresh temporary folder, so Single finds one file;
        // CloseAndFlush must come first or buffered lines may not be on disk yet.
        AppLog.Init("ReadCI.Tests");
        Serilog.Log.Information("probe {Value}", 42);
        Serilog.Log.CloseAndFlush();
        var log = Directory.GetFiles(Environment.GetEnvironmentVariable("READCI_LOG_DIR")!, "readci-*.log").Single();
        Assert.Contains("probe 42", File.ReadAllText(log));
        Assert.True(File.Exists(AppLog.ConfigPath));
    }

    [Fact]
    public void SettingsFallBackToDefaults()
    {
        var dir = TempDir();
        // A missing file, malformed JSON and a literal null all load as defaults: Romanian, and
        // the install offer not declined.
        File.WriteAllText(Path.Combine(dir, "bad.json"), "{ not json");
        File.WriteAllText(Path.Combine(dir, "null.json"), "null");
        foreach (var file in new[] { "missing.json", "bad.json", "null.json" })
        {
            var s = AppSettings.Load(Path.Combine(dir, file));
            Assert.Equal(Lang.Ro, s.Lang);
            Assert.False(s.IdPlugDeclined);
        }
        new AppSettings { Language = "en" }.Save(Path.Combine(dir, "s.json"));
        Assert.Equal(Lang.En, AppSettings.Load(Path.Combine(dir, "s.json")).Lang);
    }

    [Fact]
    public void ScrubDropsCardDataAndCapsTheText()
    {
        var text = "before\n615D5F1F5A494452\n5F1F5A4944524F55 52 58\nafter\n61 5D kept";
        // Both card-data lines collapse into one marker, while the short mixed line at the end is
        // kept.
        Assert.Equal("before\n[card data removed]\nafter\n61 5D kept", AppLog.Scrub(text));
        // 4500 characters become the first 4000 plus the 14-character suffix, 4014 in all.
        var longText = AppLog.Scrub(new string('x', 4500));
        Assert.EndsWith("… (+500 chars)", longText);
        Assert.Equal(4000 + "… (+500 chars)".Length, longText.Length);
    }

    [Fact]
    public void RedactArgsMasksPinAndCan()
    {
        // The value after --pin or --so-pin is masked whatever it is, even "--x"; the =value forms
        // are masked in place, and other arguments pass through.
        var args = new[] { "--reader", "0", "--can=123456", "--pin", "1234", "--so-pin", "--x", "--read-dg1", "--pin=1234", "--so-pin=87654321" };
        Assert.Equal(new[] { "--reader", "0", "--can=******", "--pin", "******", "--so-pin", "******", "--read-dg1", "--pin=******", "--so-pin=******" },
            AppLog.RedactArgs(args));
    }

    [Fact]
    public void IdPlugInstallerReadsMsiexecCodesAndThePublisher()
    {
        // Windows Installer codes: 3010 and 1641 ask for a restart, 1602 and 1223 mean the user
        // cancelled, 1603 is a failure.
        Assert.Equal(IdPlugInstaller.Result.Installed, IdPlugInstaller.FromExitCode(0));
        Assert.Equal(IdPlugInstaller.Result.RebootRequired, IdPlugInstaller.FromExitCode(3010));
        Assert.Equal(IdPlugInstaller.Result.RebootRequired, IdPlugInstaller.FromExitCode(1641));
        Assert.Equal(IdPlugInstaller.Result.Declined, IdPlugInstaller.FromExitCode(1602));
        Assert.Equal(IdPlugInstaller.Result.Declined, IdPlugInstaller.FromExitCode(1223));
        Assert.Equal(IdPlugInstaller.Result.Failed, IdPlugInstaller.FromExitCode(1603));
        // Matching ignores case, rejects a name that merely contains the publisher's, and is false
        // for null.
        Assert.True(IdPlugInstaller.IsPublisherName("idemia identity & security"));
        Assert.False(IdPlugInstaller.IsPublisherName("Not IDEMIA"));
        Assert.False(IdPlugInstaller.IsPublisherName(null));
    }

    [Fact]
    public void EveryKeyTheCodeUsesIsInTheTable()
    {
        var used = new HashSet<string>();
        // Whole-line // comments are stripped first so keys named only in comments do not count;
        // the string table and obj output are skipped.
        foreach (var file in Directory.EnumerateFiles(Root, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.Contains("src") && (f.EndsWith(".cs") || f.EndsWith(".axaml"))
                                 && !f.EndsWith("Strings.cs") && !f.Contains("obj")))
            foreach (Match m in Regex.Matches(Regex.Replace(File.ReadAllText(file), @"^\s*//.*$", "", RegexOptions.Multiline),
                         @"\{(?:loc|local):T (\w+)\}|""((?:Main|Core|About|Mai|Sign|Verify|Update|Sheet|Print)_\w+)"""))
                used.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        // The lower bound stops the test passing if the patterns match nothing.
        Assert.True(used.Count > 150);
        Assert.Empty(used.Where(k => !Strings.Keys.Contains(k)));
        // Both languages carry the same placeholders, so Format fills either one.
        foreach (var key in Strings.Keys)
            Assert.Equal(Regex.Matches(Strings.Get(key, Lang.Ro), @"\{\d\}").Count,
                         Regex.Matches(Strings.Get(key, Lang.En), @"\{\d\}").Count);
    }
}

/// <summary>
/// Controls whose content is not a string yield nothing.
/// </summary>
static class VisualTexts
{
    /// <summary>Every text the window shows: text blocks and button captions.</summary>
    public static IEnumerable<string> GetVisualDescendantTexts(this Visual root) =>
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(root)
            .Select(v => v switch { TextBlock t => t.Text, ContentControl { Content: string s } => s, _ => null })
            .Where(t => t != null)!;
}

/*
 * Tests the updater against the local server from TestEnv: manifest checks, changelog filtering,
 * and installing a signed tar.gz over a temporary executable, then the same flow through the main
 * window's toast and the About window. Publish builds each package in memory, serves it with a
 * detached signature and returns the parsed manifest entry. Every test clears the server's files
 * at the end, since all tests share one server.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using ReadCI.Core.Localization;
using ReadCI.Core.Update;
using ReadCI.Gui;
using ReadCI.Gui.Views;
using Xunit;
using static ReadCI.Tests.TestEnv;

namespace ReadCI.Tests;

/// <summary>About's CHECK FOR UPDATES and the update itself, against a local update server.</summary>
public class UpdateTests
{
    /// <summary>
    /// One RSA key per run signs the packages; its self-signed certificate, valid for a day, is the
    /// publisher Updater trusts.
    /// </summary>
    static readonly RSA PublisherKey = RSA.Create(2048);
    static readonly X509Certificate2 Publisher = new CertificateRequest("CN=Test publisher", PublisherKey,
        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

    static Updater Updater() => new(new HttpClient(), new Uri(Server.Url), Publisher);

    /// <summary>
    /// One entry keyed by runtime id; a null sha is written as an empty string.
    /// </summary>
    static string Manifest(string build, string package, string? sha = null, string rid = "linux-x64") =>
        $$"""{ "version": "1.0.1", "build": "{{build}}", "{{rid}}": { "url": "{{package}}", "size": 0, "sha256": "{{sha ?? ""}}" } }""";

    /// <summary>Serves a tar.gz holding one new executable, signed by the given key.</summary>
    static UpdateInfo Publish(string name, RSA signer, string? sha = null)
    {
        using var tar = new MemoryStream();
        // The gzip stream is disposed before ToArray so its trailer is written; leaveOpen keeps
        // the MemoryStream readable.
        using (var gz = new GZipStream(tar, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new TarWriter(gz))
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "ReadCI.Gui")
                { DataStream = new MemoryStream("new build"u8.ToArray()) });
        var package = tar.ToArray();
        Server.Put(name, package);
        // The signature sits beside the package as name.sig, RSA PKCS#1 over SHA-256 of the exact
        // bytes.
        Server.Put(name + ".sig", signer.SignData(package, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Build 20990101.0000 is newer than any real stamp; sha lets a test advertise a
        // non-matching hash.
        return UpdateInfo.Parse(Manifest("20990101.0000", name, sha ?? Convert.ToHexString(SHA256.HashData(package))))!;
    }

    [Fact]
    public async Task CheckOffersOnlyANewerBuildForThisRuntime()
    {
        Server.Put("latest.json", Manifest("20260516.1005", "p.tar.gz"));
        // Only an older running build (0959 against 1005) gets the offer.
        Assert.Equal("20260516.1005", (await Updater().CheckAsync("20260516.0959"))?.Build);
        Assert.Null(await Updater().CheckAsync("20260516.1005"));
        Assert.Null(await Updater().CheckAsync("20260517.0000"));
        // An entry for another runtime id only, a cut-off manifest and a 404 after Clear all give
        // null instead of throwing.
        Server.Put("latest.json", Manifest("20260516.1005", "p.zip", rid: "osx-arm64"));
        Assert.Null(await Updater().CheckAsync("20260516.0959"));
        Server.Put("latest.json", "{ \"build\": ");
        Assert.Null(await Updater().CheckAsync("20260516.0959"));
        Server.Clear();
        Assert.Null(await Updater().CheckAsync("20260516.0959"));
    }

    [Fact]
    public async Task ChangelogKeepsNewerEntriesNewestFirst()
    {
        Server.Put("changelog.json", """
            [ { "date": "20260101.1200", "ro": ["vechi"] },
              { "date": "20260601.1200", "ro": ["mai nou"], "en": ["newer"] },
              { "date": "20260301.1200", "ro": ["nou"] } ]
            """);
        // Only the March and June entries are newer than 20260201.0000, returned June first.
        var notes = await Updater().GetChangelogAsync("20260201.0000");
        Assert.Equal(["20260601.1200", "20260301.1200"], notes.Select(n => n.Date));
        Server.Clear();
    }

    [Fact]
    public async Task InstallSwapsTheExecutableAndKeepsTheOldOne()
    {
        var exe = Path.Combine(TempDir(), "ReadCI.Gui");
        File.WriteAllText(exe, "old build");
        var info = Publish("ReadCI.Gui-linux-x64.tar.gz", PublisherKey);

        // The previous binary stays as .old until CleanupOld removes it.
        Assert.Equal(exe, await Updater().InstallAsync(info, exe, "linux-x64"));
        Assert.Equal("new build", File.ReadAllText(exe));
        Assert.Equal("old build", File.ReadAllText(exe + ".old"));
        Assert.True(File.GetUnixFileMode(exe).HasFlag(UnixFileMode.UserExecute));
        ReadCI.Core.Update.Updater.CleanupOld(exe);
        Assert.False(File.Exists(exe + ".old"));
        Server.Clear();
    }

    [Fact]
    public async Task InstallRefusesABadHashAMissingSignatureAndAnotherKey()
    {
        var exe = Path.Combine(TempDir(), "ReadCI.Gui");
        File.WriteAllText(exe, "old build");
        // Each refusal must leave the old binary untouched and create no .old.
        async Task Refused(UpdateInfo info, string message)
        {
            var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater().InstallAsync(info, exe, "linux-x64"));
            Assert.Equal(message, ex.Message);
            Assert.Equal("old build", File.ReadAllText(exe));
            Assert.False(File.Exists(exe + ".old"));
        }

        await Refused(Publish("a.tar.gz", PublisherKey, sha: new string('0', 64)), "SHA-256 mismatch.");
        // A key other than the publisher's signs the second package; the third loses its .sig on
        // the server.
        await Refused(Publish("b.tar.gz", RSA.Create(2048)), "Package signature is invalid.");
        var unsigned = Publish("c.tar.gz", PublisherKey);
        Server.Files.Remove("c.tar.gz.sig");
        await Refused(unsigned, "Package signature is missing.");
        Server.Clear();
    }

    [Fact]
    public void IsNewerComparesBuildsAsNumbers()
    {
        // Stamps compare as numbers; an empty current build is older than any, and an empty
        // candidate is never newer.
        Assert.True(UpdateInfo.IsNewer("20260516.1005", "20260516.0959"));
        Assert.False(UpdateInfo.IsNewer("20260516.0959", "20260516.1005"));
        Assert.False(UpdateInfo.IsNewer("20260516.1005", "20260516.1005"));
        Assert.True(UpdateInfo.IsNewer("20260516.1005", ""));
        Assert.False(UpdateInfo.IsNewer("", "20260516.1005"));
    }

    [Fact]
    public void ChangelogEntryGivesTheUiLanguageAndADisplayDate()
    {
        var entry = new ChangelogEntry { Date = "20260516.1005", Ro = ["ro"], En = ["en"] };
        // Missing English notes fall back to Romanian; DisplayDate turns 20260516.1005 into
        // 16.05.2026 and passes other text through.
        Assert.Equal(["en"], entry.For(Lang.En));
        Assert.Equal(["ro"], entry.For(Lang.Ro));
        Assert.Equal(["ro"], new ChangelogEntry { Ro = ["ro"] }.For(Lang.En));
        Assert.Equal("16.05.2026", entry.DisplayDate);
        Assert.Equal("latest", new ChangelogEntry { Date = "latest" }.DisplayDate);
    }

    [AvaloniaFact]
    public async Task NewerBuildShowsTheToastAndTheNotesInTheUiLanguage()
    {
        Server.Put("latest.json", Manifest("20990101.0000", "p.tar.gz"));
        Server.Put("changelog.json", """[ { "date": "20990101.0000", "ro": ["Noutate"], "en": ["What is new"] } ]""");
        var window = new MainWindow();
        window.Show();
        var toast = Find<UpdateToast>(window, "Toast");
        await Until(() => toast.IsVisible);
        Assert.True(Find<Button>(window, "BtnUpdate").IsVisible);
        string Notes() => string.Join("|", Find<ItemsControl>(toast, "Highlights").Items.Cast<TextBlock>().Select(t => t.Text));
        Assert.Equal("•  Noutate", Notes());
        // Switching language re-renders the notes; Romanian is restored for later tests.
        Loc.Instance.Language = Lang.En;
        Assert.Equal("•  What is new", Notes());
        Loc.Instance.Language = Lang.Ro;

        // Run from the build output (not the installed app), UPDATE says so and changes nothing.
        Click(Find<Button>(toast, "BtnInstall"));
        // From the build output, install only logs the dev-build message.
        await Until(() => Find<TextBox>(window, "LogBox").Text?.Contains(Loc.T("Main_UpdateDevBuild")) == true);
        window.Close();
        Server.Clear();
    }

    [AvaloniaFact]
    public async Task AboutShowsTheComponentsAndChecksForUpdates()
    {
        UseCard(SampleCard);
        var about = new AboutWindow();
        about.Show();
        var rows = Find<ItemsControl>(about, "Components");
        await Until(() => rows.ItemCount == 6);
        var text = rows.Items.Cast<TextBlock>().Select(t => t.Text).ToList();
        Assert.Equal("●  Cititor: Generic CCID Dual Reader 00 00", text[0]);
        Assert.Equal("●  Card: prezent", text[1]);
        Assert.Equal("●  Middleware MAI: /usr/lib/idplugclassic/libidplug-pkcs11.so", text[2]);

        Click(Find<Button>(about, "BtnCopy"));
        string? copied = null;
        // The clipboard is polled up to 100 × 50 ms, five seconds.
        for (var i = 0; i < 100 && string.IsNullOrEmpty(copied); i++)
        {
            await Task.Delay(50);
            copied = await about.Clipboard!.TryGetTextAsync();
        }
        // The copied report is in English although the window is Romanian.
        Assert.Contains("Reader: found\nCard: present\n", copied);

        var status = Find<TextBlock>(about, "UpdateStatus");
        var check = Find<Button>(about, "BtnCheckUpdate");
        // Without a newer manifest the check reports up to date; once one is served, the status
        // names the build and the button becomes install now.
        Click(check);
        await Until(() => status.Text == Loc.T("About_UpToDate"));
        Server.Put("latest.json", Manifest("20990101.0000", "p.tar.gz"));
        Click(check);
        await Until(() => status.Text == Loc.T("About_UpdateAvailable", "20990101.0000"));
        Assert.Equal(Loc.T("Update_InstallNow"), check.Content);
        about.Close();
        Server.Clear();
    }
}

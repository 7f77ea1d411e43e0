using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Printing;
using ReadCI.Core.Signing;
using ReadCI.Core.Update;

namespace ReadCI.Gui;

public partial class MainWindow : Window
{
    private static readonly Updater Updater = new(
        new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
        new Uri(AppSettings.Load().UpdateUrl),
        null);

    private static readonly Serilog.ILogger _log = Serilog.Log.ForContext<MainWindow>();

    private readonly CardData _data = new();
    private readonly NativeCardReader _reader = new("npa-tool", "opensc-tool");

    private UpdateInfo? _update;
    private List<ChangelogEntry> _notes = new();
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(1) };

    // detectie card la intrare / iesire pentru banner status
    private string? _lastCheckedBuild;   // build pe care l-am checkat ultima data
    private readonly DispatcherTimer _statusPoll = new() { Interval = TimeSpan.FromSeconds(2) };
    private NativeCardReader.CardStatus? _lastStatus;
    private string? _infoKey;   // cheia banner-ului tinut sa se reafiseze la schimb de limba

    /// <summary>Exclusivitate pentru tranzactiile pe card (un singur pcscd; doua conexiuni race-uiesc).</summary>
    private readonly SemaphoreSlim _cardLock = new(1, 1);
    private string? _maiKey;
    private object[] _maiArgs = Array.Empty<object>();
    private bool _maiBusy;

    private string? _statusKey;
    private string? _opKey;
    private string? _certOpKey;
    private string? _certsKey;


    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = VersionInfo.Label;
        Title = Loc.T("Main_WindowTitle", VersionInfo.Label);

        BtnPublic.Click += OnReadPublic;
        BtnPin.Click += OnReadPin;
        CanBox.TextChanged += (_, _) =>
            PaceCan.Current = PaceCan.IsValid(CanBox.Text?.Trim()) ? CanBox.Text.Trim() : null;
        // Enter in CAN/PIN rulează citirea (identică cu butonul).
        CanBox.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            // A tunnelling handler sees Enter before the text box does; it respects the disabled
            // button, so Enter cannot start a second read while one is running.
            if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; if (BtnPublic.IsEnabled) OnReadPublic(BtnPublic, e); }
        }, RoutingStrategies.Tunnel);
        PinBox.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; if (BtnPin.IsEnabled) OnReadPin(BtnPin, e); }
        }, RoutingStrategies.Tunnel);
        BtnSavePhoto.Click += OnSavePhoto;
        BtnPrintSheet.Click += OnPrintSheet;
        BtnAbout.Click += (_, _) =>
        {
            new Views.AboutWindow(OnUpdateFoundFromAbout).ShowDialog(this);
        };

        // comutator de limba din header
        BtnRo.Click += (_, _) => SetLanguage(Lang.Ro);
        BtnEn.Click += (_, _) => SetLanguage(Lang.En);
        Loc.Instance.PropertyChanged += (_, _) => ApplyLanguage();
        ApplyLanguage();

        // curata resturile aplicarii unui update
        if (Environment.ProcessPath is { } own) Updater.CleanupOld(own);

        BtnUpdate.Click += async (_, _) => await ShowWhatsNewAsync();
        Toast.ViewNotesRequested += async (_, _) => await ShowWhatsNewAsync();
        Toast.InstallRequested   += async (_, _) => await InstallUpdateAsync();

        _ = CheckForUpdateAsync();

        // re-check periodic, pentru o aplicatie ramasa deschisa mult timp
        _updateTimer.Tick += (_, _) => _ = CheckForUpdateAsync();
        _updateTimer.Start();

        // detectie card la intrare/iesire
        _statusPoll.Tick += async (_, _) => await RefreshStatusAsync();

        // banner Mai: instalare la cerere / inchidere
        BtnMaiInstall.Click += async (_, _) => await EnsureIdPlugAsync(userRequested: true);
        BtnMaiClose.Click += (_, _) => ShowMai(null);
        _ = StartAsync();   // starea initiala + polling

    }

    private void ShowInfo(string? text, bool error = false)
    {
        // Explicit text cannot be translated again, so any stored key is dropped; ShowInfoKey sets
        // the key only after this call for the same reason.
        _infoKey = null;   // un text explicit suprascrie orice cheie reafisabila la schimb de limba
        InfoBanner.IsVisible = text != null;
        if (text == null) return;
        InfoText.Text = text;
        InfoBanner.Background = new SolidColorBrush(Color.Parse(error ? "#FDECEA" : "#FFF3E0"));
        InfoBanner.BorderBrush = new SolidColorBrush(Color.Parse(error ? "#EF9A9A" : "#FFB74D"));
        InfoText.Foreground = new SolidColorBrush(Color.Parse(error ? "#B71C1C" : "#E65100"));
    }

    // text static, traducibil — retine cheia ca sa se reafiseze la schimb de limba
    private void ShowInfoKey(string key) { ShowInfo(Loc.T(key)); _infoKey = key; }

    /// <summary>Stare initiala + pornirea polling-ului de card.</summary>
    private async Task StartAsync()
    {
        await RefreshStatusAsync();
        // Polling starts only after the first status is shown, and the plugin check comes after
        // that, so the reader status appears before any download.
        _statusPoll.Start();
        await EnsureIdPlugAsync();   // pluginul Mai lipsă: instalare automată sau avertisment
    }

    // ---- banner instalare plugin Mai ----

    private enum Tone { Progress, Ok, Warn, Error }

    /// <summary>Afișează/ascunde banner-ul Mai. <paramref name="install"/> arată butonul Instalează.</summary>
    private void ShowMai(string? key, Tone tone = Tone.Warn, bool install = false, params object[] args)
    {
        // Key and arguments are kept so ApplyLanguage can translate the message again, including
        // values such as the installer exit code.
        _maiKey = key; _maiArgs = args;
        MaiBanner.IsVisible = key != null;
        if (key == null) return;
        MaiText.Text = Loc.T(key, args);
        var (bg, border, fg) = tone switch
        {
            Tone.Progress => ("#E3F2FD", "#90CAF9", "#0D47A1"),
            Tone.Ok       => ("#E8F5E9", "#A5D6A7", "#1B5E20"),
            Tone.Error    => ("#FDECEA", "#EF9A9A", "#B71C1C"),
            _             => ("#FFF3E0", "#FFB74D", "#E65100"),
        };
        MaiBanner.Background = new SolidColorBrush(Color.Parse(bg));
        MaiBanner.BorderBrush = new SolidColorBrush(Color.Parse(border));
        MaiText.Foreground = new SolidColorBrush(Color.Parse(fg));
        BtnMaiInstall.IsVisible = install;
        // A banner that shows progress has no close button, so it cannot be dismissed while a
        // download or install is running.
        BtnMaiClose.IsVisible = tone != Tone.Progress;
        MaiProgress.IsVisible = tone == Tone.Progress;
    }

    /// <summary>Dacă pluginul Mai lipsește, îl descarcă, îi verifică semnătura și îl instalează.
    /// Dacă utilizatorul a refuzat anterior instalarea, la start arată doar banner-ul cu butonul Instalează.</summary>
    private async Task EnsureIdPlugAsync(bool userRequested = false)
    {
        // Stops a second download when Install is clicked while startup is still installing, since
        // the banner button stays visible in the warning states.
        if (_maiBusy) return;

        if (IdPlugInstaller.IsInstalled)
        {
            if (userRequested) ShowMai(null);   // pluginul e instalat — nimic de afișat
            return;
        }
        if (!IdPlugInstaller.CanInstall)                  // non-Windows
        { ShowMai("Mai_MissingLinux", Tone.Warn); return; }

        // After an earlier refusal, startup only shows the banner with an install button; clicking
        // that button passes userRequested and skips this check.
        if (!userRequested && AppSettings.Load().IdPlugDeclined)
        { ShowMai("Mai_Missing", Tone.Warn, install: true); return; }

        _maiBusy = true;
        // A fresh GUID folder per attempt keeps leftovers from a failed or interrupted run from
        // clashing with this one; finally deletes it whatever the result.
        string tmp = Path.Combine(Path.GetTempPath(), "readci-idplug-" + Guid.NewGuid().ToString("N"));
        try
        {
            ShowMai("Mai_Downloading", Tone.Progress);
            MaiProgress.IsIndeterminate = true;
            // The first report switches the bar from indeterminate to a value between 0 and 1,
            // matching its Maximum of 1.
            var prog = new Progress<double>(v => { MaiProgress.IsIndeterminate = false; MaiProgress.Value = v; });

            Directory.CreateDirectory(tmp);
            string msi = Path.Combine(tmp, "idplug-classic.msi");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                await IdPlugInstaller.DownloadAsync(http, msi, prog);
            // The package is run only if its signature names the expected publisher; otherwise
            // nothing is executed and the user may retry.
            if (!await Task.Run(() => IdPlugInstaller.IsSignedByPublisher(msi)))
            {
                _log.Warning("IDPlug MSI is not signed by {Publisher}; not run", IdPlugInstaller.Publisher);
                ShowMai("Mai_BadSignature", Tone.Error, install: true);
                return;
            }

            ShowMai("Mai_Installing", Tone.Progress);
            MaiProgress.IsIndeterminate = true;
            var (r, code) = await IdPlugInstaller.InstallAsync(msi);
            _log.Information("IDPlug install: {Result} (msiexec {Code})", r, code);
            // The refusal is saved only when it changes; a successful or failed install clears it,
            // so the next start installs again without asking.
            SaveIdPlugDeclined(r == IdPlugInstaller.Result.Declined);   // refuz ⇒ nu repetăm intruziv
            switch (r)
            {
                case IdPlugInstaller.Result.Installed:
                    ShowMai("Mai_Installed", Tone.Ok);
                    break;
                case IdPlugInstaller.Result.RebootRequired:
                    ShowMai("Mai_Reboot", Tone.Warn);
                    break;
                case IdPlugInstaller.Result.Declined:
                    ShowMai("Mai_Declined", Tone.Warn, install: true);
                    break;
                default:
                    ShowMai("Mai_FailedCode", Tone.Error, install: true, code);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "IDPlug install failed");
            ShowMai("Mai_Failed", Tone.Error, install: true, ex.Message);
        }
        finally
        {
            _maiBusy = false;
            try { Directory.Delete(tmp, true); } catch { /* resturile fișierelor temp */ }
        }
    }

    /// <summary>Persistă preferința „nu instala Mai" — scrie doar când se schimbă.</summary>
    private static void SaveIdPlugDeclined(bool declined)
    {
        var s = AppSettings.Load();
        if (s.IdPlugDeclined == declined) return;
        s.IdPlugDeclined = declined;
        s.Save();
    }

    // ---- status card ----

    private async Task RefreshStatusAsync()
    {
        // nu suprapune tranzacțiile cu o citire în curs; sărim peste această tură de sondare.
        if (!await _cardLock.WaitAsync(0)) return;
        try
        {
            var (wasPaused, status) = await Task.Run(() =>
            {
                // Runs on the thread pool together with DetectStatus, so a slow check never blocks
                // the UI thread; the flag only adds a log line.
                bool paused = IdPlugUi.StopUntilExit();
                return (paused, _reader.DetectStatus());
            });
            if (wasPaused) { _data.Note(Loc.T("Core_IdPlugPaused")); RefreshLog(); }
            // The status is a record-like value compared by value, so an unchanged poll returns
            // here and leaves the status pill, info banner and form untouched; the first poll
            // always differs from the initial null.
            if (status == _lastStatus) return;                      // nu rescrie UI dacă nu s-a schimbat nimic
            var prev = _lastStatus;
            _lastStatus = status;
            ApplyStatus(status, prev);
        }
        catch (Exception ex) { _log.Debug(ex, "Status check failed"); }
        finally { _cardLock.Release(); }
    }

    private void ApplyStatus(NativeCardReader.CardStatus? s, NativeCardReader.CardStatus? previous)
    {
        // The first matching case wins: reader problems come before card problems, and only a
        // working identity card has no info banner.
        var (key, dot, info) = s switch
        {
            { Device: NativeCardReader.DeviceState.ClaimedByOther }
                => ("Main_DeviceNotResponding", "#EF4444", "Main_DeviceNotRespondingInfo"),
            { Device: NativeCardReader.DeviceState.NoDevice }
                => ("Main_NoDevice", "#EF4444", "Main_NoDeviceInfo"),
            { Cei: NativeCardReader.CeiState.Blocked }
                => ("Main_CeiBlocked", "#F59E0B", "Main_CeiBlockedInfo"),
            { Cei: NativeCardReader.CeiState.NoCei }
                => ("Main_NoCei", "#F59E0B", "Main_NoCeiInfo"),
            { Contactless: true } => ("Main_CeiContactless", "#22C55E", null),
            _ => ("Main_CeiContact", "#22C55E", null)   // contact
        };

        SetStatus(key, Color.Parse(dot));
        if (info != null) ShowInfoKey(info);
        else if (_infoKey != null) ShowInfo(null);   // trecut de probleme — curata banner-ul de info

        // A card counts as removed only if the previous poll saw a present card that was an
        // identity card; a reader that held some other card never triggers a clear.
        bool removed = previous?.Device == NativeCardReader.DeviceState.CardPresent && previous?.Cei != NativeCardReader.CeiState.NoCei;
        bool noCardNow = s?.Device != NativeCardReader.DeviceState.CardPresent || s?.Cei == NativeCardReader.CeiState.NoCei;
        // Both conditions are needed: a change from contact to contactless, or from one blocked
        // state to another, keeps the card present and must not wipe what was read.
        if (removed && noCardNow) ClearCardForm();
    }

    /// <summary>Card scos: CAN, PIN și datele cititorului nu mai sunt valide pentru cardul următor.</summary>
    private void ClearCardForm()
    {
        // Does nothing when the form is already empty, so repeated removals do not add another
        // note to the log.
        if (_data.Mrz == null && _data.Photo == null && _data.Certificates.Count == 0
            && string.IsNullOrEmpty(CanBox.Text) && string.IsNullOrEmpty(PinBox.Text)) return;
        _data.Mrz = null; _data.Photo = null; _data.PhotoFormat = null;
        _data.Certificates.Clear();
        foreach (var v in new[] { ValTip, ValNr, ValCet, ValCnp, ValSex, ValNastere, ValExpira, ValNume })
            v.Text = "—";
        ValPrenume.Text = "";
        Photo.Source = null;
        BtnSavePhoto.IsEnabled = BtnPrintSheet.IsEnabled = false;
        _certsKey = null;
        ValCerts.Text = "—";
        CanBox.Text = "";
        PinBox.Text = "";
        SetOp(null);
        SetCertOp(null);
        _data.Note(Loc.T("Main_FormCleared"));
        RefreshLog();
    }

    private void SetStatus(string key, Color dot)
    {
        _statusKey = key;                          // cheia ca sa se reafiseze la schimb de limba
        StatusText.Text = Loc.T(key);
        StatusDot.Fill = new SolidColorBrush(dot);
    }

    // ---- pastila de operatie (citire in curs) ----

    private void SetOp(string? key, Color dot = default)
    {
        _opKey = key;                              // cheia ca sa se reafiseze la schimb de limba
        OpPill.IsVisible = key != null;
        if (key == null) return;
        OpText.Text = Loc.T(key);
        OpDot.Fill = new SolidColorBrush(dot);
    }

    private void SetCertOp(string? key, Color dot = default)
    {
        _certOpKey = key;
        CertOpPill.IsVisible = key != null;
        if (key == null) return;
        CertOpText.Text = Loc.T(key);
        CertOpDot.Fill = new SolidColorBrush(dot);
    }

    // ---- comutator limba din titlebar ----

    private static void StyleLangButton(Button b, bool active)
    {
        b.Background = active ? Brushes.White : Brushes.Transparent;
        // text albastru-primary pe pill-ul activ, text alb pe fundalul transparent
        b.Foreground = active ? new SolidColorBrush(Color.Parse("#0D47A1")) : Brushes.White;
    }

    private static void SetLanguage(Lang lang)
    {
        Loc.Instance.Language = lang;
        var s = AppSettings.Load();
        s.Language = lang == Lang.En ? "en" : "ro";
        s.Save();
        // Loc.Instance.PropertyChanged → ApplyLanguage()
    }

    /// <summary>Synchronizeaza comutatorul + titlul + toate label-urile pe limba curenta.
    /// Apelat o singura data la start si la fiecare schimbare (Loc.Instance.PropertyChanged).</summary>
    private void ApplyLanguage()
    {
        StyleLangButton(BtnRo, Loc.Instance.Language == Lang.Ro);
        StyleLangButton(BtnEn, Loc.Instance.Language == Lang.En);

        // StatusText: starea curenta — pastreaza cheia.
        if (_statusKey != null) StatusText.Text = Loc.T(_statusKey);

        // OpPill/CertOp: text dinamic in mijlocul unei activitati — pastreaza cheia.
        if (_opKey != null) OpText.Text = Loc.T(_opKey);
        if (_certOpKey != null) CertOpText.Text = Loc.T(_certOpKey);

        // InfoText static — retine cheia (ex: Main_CeiBlockedInfo).
        if (_infoKey != null) InfoText.Text = Loc.T(_infoKey);

        // Banner Mai — retinut cheie+parametri (mesajul e retradus).
        if (_maiKey != null) MaiText.Text = Loc.T(_maiKey, _maiArgs);

        // certuri — cheia ca sa se reafiseze la schimb de limba.
        if (_certsKey != null) ValCerts.Text = Loc.T(_certsKey);
        else if (_data.Certificates.Count > 0) ValCerts.Text = CertsText();

        RefreshUpdateButton();
    }

    // ---- citire ----

    private async void OnReadPublic(object? sender, EventArgs e)
    {
        string can = CanBox.Text?.Trim() ?? string.Empty;
        BtnPublic.IsEnabled = false;
        ShowInfo(null);
        SetOp("Main_Reading", Color.Parse("#3B82F6"));

        bool failed = false;
        // Reads wait for the lock instead of skipping, so a click made while a poll is running
        // still goes ahead once that poll finishes.
        await _cardLock.WaitAsync();
        try
        {
            // citirea blocheaza: rulam pe thread-pool
            await Task.Run(() => _reader.ReadPublicWithCan(_data, can, attempt =>
                Dispatcher.UIThread.Post(() =>
                {
                    // The first attempt keeps the plain reading text; later ones show the attempt
                    // count out of ReadAttempts.
                    if (attempt > 1) OpText.Text = Loc.T("Main_ReadingAttempt", attempt, NativeCardReader.ReadAttempts);
                })));

            // afiseaza datele disponibile
            if (_data.Mrz is { } m)
            {
                ValNume.Text = string.IsNullOrWhiteSpace(m.Surname) ? "—" : m.Surname;
                ValPrenume.Text = m.GivenNames ?? "";
                ValTip.Text = Dash(m.DocumentType);
                ValNr.Text = Dash(m.DocumentNumber);
                ValCet.Text = Dash(m.Nationality);
                ValCnp.Text = Dash(m.Cnp);
                ValSex.Text = Dash(m.Sex);
                ValNastere.Text = Dash(m.DateOfBirth);
                ValExpira.Text = Dash(m.DateOfExpiry);
                SetOp("Main_DataRead", Color.Parse("#22C55E"));
                BtnPrintSheet.IsEnabled = true;
            }
            else SetOp("Main_DataFailed", Color.Parse("#EF4444"));

            if (_data.Photo != null)
            {
                try
                {
                    // A photo that cannot be decoded only adds a note with its format, and saving
                    // stays disabled; the data that was read is still shown.
                    using var ms = new MemoryStream(_data.Photo);
                    Photo.Source = new Bitmap(ms);
                    BtnSavePhoto.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "OnReadPublic photo display failed");
                    _data.Note(Loc.T("Main_PhotoShowFailed", _data.PhotoFormat ?? "?", ex.Message));
                }
            }

            RefreshLog();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnReadPublic failed");
            SetOp("Main_ReadError", Color.Parse("#EF4444"));
            _data.Note(ex.Message);
            ShowInfo(ex.Message, error: true);
            RefreshLog();
            failed = true;
        }
        finally
        {
            _cardLock.Release();
            BtnPublic.IsEnabled = true;
        }
        // Polls that ran during the read were skipped, so after a failure the status is refreshed
        // here, once the lock has been released; calling it inside the try would find the lock
        // still taken and do nothing.
        if (failed) await RefreshStatusAsync();   // sondarea sărea cât timp holdul era luat — reflectă cardul acum
    }

    private async void OnReadPin(object? sender, EventArgs e)
    {
        string? pin = PinBox.Text;
        // An empty box is passed as null, so certificates are read without a PIN check.
        if (string.IsNullOrEmpty(pin)) pin = null;

        // Certificates from a previous read are dropped first, so an empty list afterwards means
        // this read found none.
        _data.Certificates.Clear();
        BtnPin.IsEnabled = false;
        // An identity warning shown by key, such as a blocked card, stays visible while
        // certificates are read; only a free-text message is cleared.
        if (_infoKey == null) ShowInfo(null);   // nu sterge un avertisment de identitate (ex: Main_CeiBlockedInfo)
        SetCertOp("Main_Reading", Color.Parse("#3B82F6"));

        await _cardLock.WaitAsync();
        try
        {
            await Task.Run(() => _reader.ReadCertificates(_data, pin));

            if (_data.Certificates.Count > 0)
            {
                _certsKey = null;             // date reale, nu text de tip „niciun certificat"
                ValCerts.Text = CertsText();
            }
            else
            {
                _certsKey = "Main_NoCerts";  // cheia ca sa se reafiseze la schimb de limba
                ValCerts.Text = Loc.T(_certsKey);
            }

            // PinOk is nullable: false means the PIN was rejected, true means it was checked, null
            // means no check was made.
            if (_data.PinOk == false)
            {
                SetCertOp("Main_PinWrongShort", Color.Parse("#EF4444"));
                ShowInfo(_data.PinMessage, error: true);
            }
            else if (_data.Certificates.Count == 0)
            {
                SetCertOp("Main_ReadError", Color.Parse("#EF4444"));
                // arătăm detaliul real, dacă există
                if (_data.PinMessage != null) ShowInfo(_data.PinMessage, error: true);
            }
            else
                SetCertOp(_data.PinOk == true ? "Main_PinVerified" : "Main_DataRead",
                          Color.Parse("#22C55E"));
            RefreshLog();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnReadPin failed");
            _data.Note(Loc.T("Main_CertsError", ex.Message));
            SetCertOp("Main_ReadError", Color.Parse("#EF4444"));
            ShowInfo(Loc.T("Main_CertsError", ex.Message), error: true);
            RefreshLog();
        }
        finally
        {
            _cardLock.Release();
            BtnPin.IsEnabled = true;
        }
    }

    // ---- foaie de date si salvare poza ----

    private async void OnPrintSheet(object? sender, EventArgs e)
    {
        try
        {
            if (_data.Mrz is not { } mrz) return;
            // poza afișată, re-codată PNG pentru foaie
            byte[]? photo = null;
            // The sheet gets the displayed bitmap re-encoded as PNG, not the raw bytes from the
            // card, so it does not depend on the card's image format.
            if (Photo.Source is Bitmap bmp)
                using (var ms = new MemoryStream()) { bmp.Save(ms, PngBitmapEncoderOptions.Default); photo = ms.ToArray(); }
            await new Views.PrintSheetWindow(IdSheetPdf.Build(mrz, photo, Loc.T("Sheet_Footer", VersionInfo.Label))).ShowDialog(this);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnPrintSheet failed");
            _data.Note(Loc.T("Main_PrintError", ex.Message));
            RefreshLog();
        }
    }

    private async void OnSavePhoto(object? sender, EventArgs e)
    {
        try
        {
            if (_data.Photo == null) return;

            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                SuggestedFileName = "poza.jpg"
            });
            if (file == null) return;
            await using var s = await file.OpenWriteAsync();
            // Writes the bytes from the card unchanged, whatever file name is picked.
            await s.WriteAsync(_data.Photo);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnSavePhoto failed");
            _data.Note(Loc.T("Main_PhotoSaveError", ex.Message));
            RefreshLog();
        }
    }

    private string CertsText()
    {
        return string.Join(Environment.NewLine,
            _data.Certificates.Select(c =>
            {
                // Uses the CN value of the subject when there is one, otherwise the label, so an
                // empty subject gives the label or an empty name.
                var cn = System.Text.RegularExpressions.Regex.Match(c.Subject ?? "", @"CN=([^,]+)");
                var name = cn.Success ? cn.Groups[1].Value.Trim() : c.Label ?? "";
                var validity = c.NotAfter != null ? Loc.T("Main_ValidUntil", c.NotAfter) : "";
                return $"• {name}{validity}";
            }));
    }

    private static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    private void RefreshLog()
    {
        LogBox.Text = string.Join(Environment.NewLine, _data.Log);
    }


    /// <summary>Update găsit din fereastra Despre: îl reține și îl instalează.</summary>
    private async void OnUpdateFoundFromAbout(UpdateInfo u)
    {
        try
        {
            _update = u;
            RefreshUpdateButton();
            await InstallUpdateAsync();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnUpdateFoundFromAbout failed");
            _data.Note(ex.Message);
            RefreshLog();
        }
    }

    private async Task CheckForUpdateAsync()
    {
        UpdateInfo? u = await Updater.CheckAsync(VersionInfo.Build);
        // A periodic check that finds the same build already shown returns here, so the toast is
        // not shown again every hour; a null result always goes through so the button is hidden.
        if (u is not null && u.Build == _lastCheckedBuild) return;   // deja prezentat, nimic nou de făcut
        // Stores null when nothing was found, so a build that disappears and then comes back is
        // presented again.
        _lastCheckedBuild = u?.Build;
        _update = u;
        RefreshUpdateButton();
        if (_update is null) return;
        // notele de versiune pentru toast
        _notes = await Updater.GetChangelogAsync(VersionInfo.Build);
        Toast.Show(_update, _notes);
    }

    private void RefreshUpdateButton()
    {
        BtnUpdate.IsVisible = _update is not null;
        if (_update is null) return;
        BtnUpdate.Content = Loc.T("Main_UpdateButton");
        ToolTip.SetTip(BtnUpdate, Loc.T("Main_UpdateTip", _update.Build));
    }

    private async Task InstallUpdateAsync()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;

        // In modul dezvoltator exe-ul nu e ReadCI (ex: 'dotnet') sau ReadCI.Gui.dll sta langa exe — nu aplicam update-ul.
        string selfName = Path.GetFileNameWithoutExtension(exe);
        string? exeDir = Path.GetDirectoryName(exe);
        // Updating is refused when the running executable is not named ReadCI or ReadCI.Gui, or
        // when ReadCI.Gui.dll sits beside it; replacing the files in either of these layouts would
        // not replace this app.
        if ((selfName != "ReadCI" && selfName != "ReadCI.Gui") || File.Exists(Path.Combine(exeDir!, "ReadCI.Gui.dll")))
        {
            _data.Note(Loc.T("Main_UpdateDevBuild"));
            RefreshLog();
            return;
        }

        // fara drept de scriere langa exe update-ul nu se poate aplica
        if (!Updater.CanWrite(exe))
        {
            _data.Note(Loc.T("Main_UpdateNoWrite", exeDir ?? "?"));
            RefreshLog();
            return;
        }

        BtnUpdate.IsEnabled = false;
        var progress = new Progress<double>(v =>
            BtnUpdate.Content = Loc.T("Main_Updating", (int)(v * 100)));

        try
        {
            // _update is only non-null here when the call came from the button, the toast, the
            // about window or the what's-new dialog, all of which run after an update was
            // recorded.
            string installed = await Updater.InstallAsync(_update!, exe,
                Updater.CurrentRid, progress);
            var psi = new System.Diagnostics.ProcessStartInfo(installed) { UseShellExecute = false };
            System.Diagnostics.Process.Start(psi);
            // The installed executable is started before the window closes; Shutdown then ends
            // this process, whose file the new one has already replaced.
            Close();
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
                lt.Shutdown(0);         // force-exit (nu rămâne în idle)
        }
        catch (Exception ex)
        {
            _log.Error(ex, "InstallUpdateAsync failed");
            _data.Note(Loc.T("Main_UpdateFailed", ex.Message));
            RefreshLog();
            // On failure the button is enabled again and its text, which progress had turned into
            // a percentage, is reset to the normal label.
            BtnUpdate.IsEnabled = true;
            RefreshUpdateButton();
        }
    }

    private async Task ShowWhatsNewAsync()
    {
        if (_update is null) return;
        bool install = await new Views.WhatsNewWindow(_update, _notes).ShowDialog<bool>(this);
        if (install) await InstallUpdateAsync();
    }
}

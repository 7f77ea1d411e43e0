using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Update;

namespace ReadCI.Gui.Views;

/// <summary>
/// Jendela "Tentang" — nama app, versi, status komponen, tombol salin info
/// diagnostik ke clipboard, dan tombol cek pembaruan.
/// Logic update tetap di Core.Update.Updater.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>Dipanggil kalau cek update ketemu sesuatu & pengguna milih install di sini.</summary>
    private readonly Action<UpdateInfo>? _onUpdateFound;

    /// <summary>Manifes update yang sudah terdeteksi tapi belum di-install; null = belum dicek/tidak ada update.</summary>
    private UpdateInfo? _pendingUpdate;

    /// <summary>Baris status komponen: kunci nama, nilai, apakah nilai itu kunci terjemahan, dan sehat/tidak.</summary>
    private readonly List<(string Name, string Value, bool IsKey, bool Healthy)> _status = new();

    /// <summary>Konstruktor tanpa hook update.</summary>
    public AboutWindow() : this(null) { }

    /// <summary>
    /// <paramref name="onUpdateFound"/> = callback yg menerima info update kalau
    /// pengguna menyetujui update dari dialog ini; jendela ini ditutup dulu sebelum callback dipanggil.
    /// </summary>
    public AboutWindow(Action<UpdateInfo>? onUpdateFound = null)
    {
        _onUpdateFound = onUpdateFound;
        InitializeComponent();

        VersionText.Text = VersionInfo.Label;

        BtnClose.Click += (_, _) => Close();
        BtnCopy.Click += async (_, _) =>
        {
            // With no clipboard available, the copy click silently does nothing.
            if (Clipboard is not null)
                await Clipboard.SetTextAsync(Diagnostics());
        };

        BtnCheckUpdate.Click += async (_, _) => await OnCheckUpdateClickedAsync();

        // Every language change rebuilds the rows from the stored tuples, until the window closes.
        // Before loading finishes, the list is empty and nothing is shown.
        System.ComponentModel.PropertyChangedEventHandler localeChanged = (_, _) => Render();
        Loc.Instance.PropertyChanged += localeChanged;
        Closed += (_, _) => Loc.Instance.PropertyChanged -= localeChanged;
        _ = LoadStatusAsync();
    }

    /// <summary>
    /// Klik "Cek pembaruan":
    /// - belum ada yg terdeteksi → jalankan pemeriksaan; kalau ada update, tombol jadi "Pasang sekarang"
    /// - sudah dapat info update → tutup jendela ini dan serahkan info update ke callback
    /// </summary>
    private async Task OnCheckUpdateClickedAsync()
    {
        // The first click only checks. The button is then relabelled, and a second click hands the
        // found update to the callback.
        if (_pendingUpdate is null)
        {
            await CheckForUpdateAsync();
            return;
        }

        // The window closes before the callback runs, so the installer starts with this dialog
        // already gone.
        Close();
        _onUpdateFound?.Invoke(_pendingUpdate);
        // The update is cleared after being handed over, so a later click would check again
        // instead of repeating the install.
        _pendingUpdate = null;
    }

    /// <summary>Isi tabel status: reader, kartu, modul plugin, OpenSC, sistem, dan .NET.</summary>
    private async Task LoadStatusAsync()
    {
        CardData card = new();
        await Task.Run(() =>
        {
            // Any failure while reading the ATR is ignored. The card object then stays empty, and
            // the rows below show the reader as not found and the card as missing.
            try { new NativeCardReader("npa-tool", "opensc-tool").ReadAtr(card); } catch { }
        });
        string? plugin = PlatformPaths.IdPlugModule();
        // The list is cleared first so that reloading it replaces the rows rather than appending
        // duplicates.
        _status.Clear();
        // The value is a translation key only in the fallback case. A real reader name is shown as
        // it is.
        _status.Add(("About_Reader", card.ReaderName ?? "About_NotFound", card.ReaderName is null, card.ReaderName is not null));
        _status.Add(("About_Card", card.Atr is not null ? "About_Present" : "About_Missing", true, card.Atr is not null));
        _status.Add(("About_Mai", plugin ?? "About_NotInstalled", plugin is null, plugin is not null));
        // This row is always marked healthy. Only the label changes, depending on whether bundled
        // tools were found.
        _status.Add(("About_OpenSc", NativeCardReader.ToolsDirectory is not null ? "About_Bundled" : "About_FromSystem", true, true));
        _status.Add(("About_System", RuntimeInformation.OSDescription, false, true));
        _status.Add((".NET", RuntimeInformation.FrameworkDescription, false, true));
        Render();
    }

    private static string Text(string s, bool isKey, Lang lang) => isKey ? Strings.Get(s, lang) : s;

    private void Render()
    {
        Components.ItemsSource = _status
            .Select(s => new TextBlock
            {
                Text = $"{(s.Healthy ? "●" : "○")}  {Strings.Get(s.Name, Loc.Instance.Language)}: {Text(s.Value, s.IsKey, Loc.Instance.Language)}",
                Foreground = s.Healthy ? Brush.Parse("#2E7D32") : Brush.Parse("#C62828")
            })
            .ToList();
    }

    /// <summary>Cek manifes update di UpdateUrl dari pengaturan; hasilnya ditampilkan di UpdateStatus.</summary>
    private async Task CheckForUpdateAsync()
    {
        UpdateStatus.Text = Loc.T("About_Checking");
        using HttpClient http = new();
        // A check that takes longer than 20 seconds is aborted by the timeout.
        http.Timeout = TimeSpan.FromSeconds(20);
        UpdateInfo? update = await new Updater(
                http,
                new Uri(AppSettings.Load().UpdateUrl),
                null
            ).CheckAsync(VersionInfo.Build, default);

        if (update is not null)
        {
            _pendingUpdate = update;
            BtnCheckUpdate.Content = Loc.T("Update_InstallNow");
            UpdateStatus.Text = Loc.T("About_UpdateAvailable", update.Build);
        }
        else
        {
            UpdateStatus.Text = Loc.T("About_UpToDate");
        }
    }

    /// <summary>Teks yang disalin dengan tombol Salin (versi aplikasi dan semua baris status).</summary>
    private string Diagnostics()
    {
        // The diagnostics text always uses English, whatever the UI language is. The reader's
        // name is replaced with found/not found, so the device name is never copied.
        return "ReadCI " + VersionInfo.Full + "\n"
            + string.Join("\n", _status.Select(s =>
                Strings.Get(s.Name, Lang.En) + ": "
                + (s.Name == "About_Reader" ? (s.Healthy ? "found" : "not found") : Text(s.Value, s.IsKey, Lang.En))));
    }
}

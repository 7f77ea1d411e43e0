/*
 * Lets the user gather files, preview PDF pages, click to place a signature box, and sign the
 * whole list with a card. Selecting a list entry sets _currentPdf and resets to the first page.
 * RenderPage then records both the bitmap's pixel size and the page's point size, which
 * OnPreviewClick and DrawBox use to convert between preview and page coordinates. Placements are
 * kept per file path and dropped with the file. SignAllAsync checks the PIN, snapshots the files
 * and placements, and does the card work on a background thread, posting progress back to the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ReadCI.Core.Localization;
using ReadCI.Core.Pdf;
using ReadCI.Core.Signing;

namespace ReadCI.Gui.Views;

public partial class SignView : UserControl
{
    private static readonly Serilog.ILogger _log = Serilog.Log.ForContext<SignView>();
    private readonly ObservableCollection<string> _files = [];
    /// <summary>
    /// Signature box per file path; a file without an entry is passed to PadesSigner.Sign as the
    /// placement type's default value.
    /// </summary>
    private readonly Dictionary<string, SignaturePlacement> _placements = [];

    // state of the currently shown PDF preview
    private string? _currentPdf;
    private int _page;
    private int _pageCount;
    /// <summary>
    /// _imgW/_imgH are the rendered bitmap's pixel size and _pageW/_pageH the page size in PDF
    /// points; their ratio is the scale between preview and page.
    /// </summary>
    private double _imgW, _imgH, _pageW, _pageH;
    private string? _lastOutputDir;

    public SignView()
    {
        InitializeComponent();

        Files.ItemsSource = _files;

        // Rebuilds the label text in the new language from the current state; with nothing
        // selected the label is left as it is.
        System.ComponentModel.PropertyChangedEventHandler localeChanged = (_, _) =>
        {
            if (_currentPdf != null)
                PageLabel.Text = Loc.T("Sign_Page", _page + 1, _pageCount);
            else if (Files.SelectedItem != null)
                PageLabel.Text = Loc.T("Sign_NoPreview");
        };
        Loc.Instance.PropertyChanged += localeChanged;
        Files.SelectionChanged += (_, _) => ShowSelected();

        BtnAdd.Click += async (_, _) => await AddFilesAsync();
        BtnRemove.Click += (_, _) =>
        {
            if (Files.SelectedItem is string f)
            {
                _files.Remove(f);
                // The placement goes with the file, so a re-added file starts without a box.
                _placements.Remove(f);
            }
        };

        // Keeps _page within 0 to _pageCount - 1; on a one-page PDF neither button moves.
        BtnPrev.Click += (_, _) => { if (_page > 0) { _page--; RenderPage(); } };
        BtnNext.Click += (_, _) => { if (_page < _pageCount - 1) { _page++; RenderPage(); } };
        // DrawBox then finds no placement and hides the box.
        BtnClearPlacement.Click += (_, _) => { if (_currentPdf != null) _placements.Remove(_currentPdf); DrawBox(); };

        Overlay.PointerPressed += OnPreviewClick;

        BtnSign.Click += async (_, _) => await SignAllAsync();
        BtnOpenFolder.Click += (_, _) =>
        {
            // Stays null until a batch has produced at least one output file.
            if (_lastOutputDir != null)
                Process.Start(new ProcessStartInfo(_lastOutputDir) { UseShellExecute = true });
        };

        // drag and drop onto the file list
        Files.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // TryGetFiles can return null, so an empty array stands in; AddFile skips paths that
            // don't exist or are already listed.
            foreach (var item in e.DataTransfer.TryGetFiles() ?? [])
                AddFile(item.Path.LocalPath);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static bool IsPdf(string f) =>
        f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    private void AddFile(string path)
    {
        if (File.Exists(path) && !_files.Contains(path)) _files.Add(path);
        // Selecting the first entry fires SelectionChanged, which runs ShowSelected and previews
        // it.
        if (Files.SelectedItem == null && _files.Count > 0) Files.SelectedIndex = 0;
    }

    private async Task AddFilesAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        var picked = await top!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            Title = Loc.T("Sign_PickTitle"),
        });
        foreach (var f in picked) AddFile(f.Path.LocalPath);
    }

    private void ShowSelected()
    {
        // Non-PDF files can be listed and signed but get no preview.
        _currentPdf = Files.SelectedItem is string f && IsPdf(f) ? f : null;
        _page = 0;

        if (_currentPdf == null)
        {
            (Preview.Source as Bitmap)?.Dispose();
            Preview.Source = null;
            PageLabel.Text = Loc.T("Sign_NoPreview");
            Box.IsVisible = false;
            return;
        }

        try
        {
            // A failure to count or render pages is logged and shown in the label rather than
            // raised to the UI.
            _pageCount = PdfRenderer.PageCount(_currentPdf);
            RenderPage();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Sign preview failed");
            (Preview.Source as Bitmap)?.Dispose();
            Preview.Source = null;
            PageLabel.Text = Loc.T("Sign_CannotShow", ex.Message);
        }
    }

    private void RenderPage()
    {
        if (_currentPdf == null) return;
        (_pageW, _pageH) = PdfRenderer.PageSizePoints(_currentPdf, _page);
        // The real pixel size is read from the decoded bitmap below instead of being assumed from
        // this target.
        const int target = 700;
        using var ms = new MemoryStream(PdfRenderer.RenderPng(_currentPdf, _page, target));
        var bmp = new Bitmap(ms);
        // The new bitmap is shown before the old one is disposed, so the Image never holds a
        // disposed source.
        var previous = Preview.Source as Bitmap;
        Preview.Source = bmp;
        previous?.Dispose();
        _imgW = bmp.PixelSize.Width;
        _imgH = bmp.PixelSize.Height;
        // The overlay matches the bitmap's pixel size, so click positions on it are in the same
        // pixel space that PixelToPoint receives.
        Overlay.Width = _imgW;
        Overlay.Height = _imgH;
        PageLabel.Text = Loc.T("Sign_Page", _page + 1, _pageCount);
        DrawBox();
    }

    private void OnPreviewClick(object? sender, PointerPressedEventArgs e)
    {
        if (_currentPdf == null) return;
        var p = e.GetPosition(Overlay);
        var (px, py) = PdfRenderer.PixelToPoint(p.X, p.Y, _imgW, _imgH, _pageW, _pageH);

        const double w = PadesSigner.DefaultWidth, h = PadesSigner.DefaultHeight; // signature box around the click
        // Centres the box on the click and keeps it inside the page, in PDF points; on a page
        // narrower than 180 or lower than 60 points it starts at the page's edge.
        px = Math.Clamp(px - w / 2, 0, Math.Max(0, _pageW - w));
        py = Math.Clamp(py - h / 2, 0, Math.Max(0, _pageH - h));

        // Example on a 595 x 842 point page: a click mapped to (100, 20) gives px = clamp(10, 0,
        // 415) = 10 and py = clamp(-10, 0, 782) = 0.
        var placement = new SignaturePlacement(_page, px, py, w, h);
        // Every PDF already in the list gets this same page and position; files added later get
        // none.
        if (SamePlacement.IsChecked == true)
        {
            foreach (var f in _files.Where(IsPdf)) _placements[f] = placement;
        }
        else
        {
            _placements[_currentPdf] = placement;
        }

        DrawBox();
    }

    private void DrawBox()
    {
        // The box shows only while the page holding the placement is on screen.
        if (_currentPdf == null || !_placements.TryGetValue(_currentPdf, out var p) || p.PageIndex != _page)
        {
            Box.IsVisible = false;
            return;
        }

        // Points to pixels: a 700-pixel render of a 595-point-wide page gives sx ≈ 1.18, so x = 10
        // lands at about 11.8 pixels.
        var sx = _imgW / _pageW;
        var sy = _imgH / _pageH;
        Canvas.SetLeft(Box, p.X * sx);
        Canvas.SetTop(Box, p.Y * sy);
        Box.Width = p.Width * sx;
        Box.Height = p.Height * sy;
        Box.IsVisible = true;
    }

    private async Task SignAllAsync()
    {
        if (_files.Count == 0)
        {
            ShowResults([Loc.T("Sign_AddOne")]);
            return;
        }

        var pin = PinBox.Text ?? "";
        PinBox.Text = ""; // forget it straight away
        // Example: "12345" fails on length and "12345a" on the digit check.
        if (pin.Length is < 6 or > 12 || !pin.All(char.IsDigit))
        {
            ShowResults([Loc.T("Sign_PinLen")]);
            return;
        }

        // Copies made so that UI changes during the background run don't alter the batch.
        var files = _files.ToList();
        var placements = new Dictionary<string, SignaturePlacement>(_placements);
        // Disabled until the batch ends, so a second batch can't start over the first.
        BtnSign.IsEnabled = false;
        Progress.IsVisible = true;
        Progress.Maximum = files.Count;
        Progress.Value = 0;

        var lines = new List<string>();
        string? outDir = null;

        // lines and outDir are written only inside this task and read after the await; controls
        // are touched from here only through Dispatcher.UIThread.Post.
        await Task.Run(() =>
        {
            try
            {
                // One card session serves the whole batch and is disposed when the task body ends.
                using var card = CardSession.Open();
                Dispatcher.UIThread.Post(() => CertInfo.Text =
                    Loc.T("Sign_CertInfo",
                        card.SigningCertificate.GetNameInfo(
                            System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                        card.SigningCertificate.NotAfter.ToString("dd.MM.yyyy")));

                // CA certificates are saved before login, so they are stored even when the PIN is
                // wrong.
                new CaStore().Save(card.CaCertificates);
                // a wrong PIN comes back as CardException(PinWrong) and is shown as
                // a normal batch error rather than escaping to the UI.
                card.Login(pin);

                _log.Information("Signing {Count} file(s) with certificate {Subject} (valid until {NotAfter:yyyy-MM-dd})",
                    files.Count, card.SigningCertificate.GetNameInfo(
                        System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                    card.SigningCertificate.NotAfter);

                // The key is created only after a successful login and used for every file.
                using var key = card.CreateKey();

                foreach (var f in files)
                {
                    try
                    {
                        // PDFs get a PAdES signature with their placement; every other file gets a
                        // CAdES signature.
                        var output = IsPdf(f)
                            ? PadesSigner.Sign(f, card.SigningCertificate, key,
                                placements.GetValueOrDefault(f), card.CaCertificates)
                            : CadesSigner.SignFile(f, card.SigningCertificate, key, card.CaCertificates);
                        lines.Add("✓ " + Path.GetFileName(f) + " → " + Path.GetFileName(output));
                        _log.Information("Signed {File} → {Output}", f, output);
                        // Ends as the folder of the last successful output.
                        outDir = Path.GetDirectoryName(output);
                    }
                    catch (CardException cx) when (cx.StopsBatch)
                    {
                        // card removed / blocked / desync: every following file
                        // would fail the same way — stop instead of spamming.
                        _log.Error(cx, "Signing {File} failed", Path.GetFileName(f));
                        lines.Add("✗ " + Path.GetFileName(f) + ": " + cx.Message);
                        // The outer catch then adds a stop line; the progress bar isn't advanced
                        // for this file.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Signing {File} failed", Path.GetFileName(f));
                        lines.Add("✗ " + Path.GetFileName(f) + ": " + ex.Message);
                    }
                    // Advanced after success or an ordinary per-file error alike.
                    Dispatcher.UIThread.Post(() => Progress.Value += 1);
                }
            }
            catch (CardException cx)
            {
                _log.Error(cx, "Signing batch stopped by card error");
                lines.Add(Loc.T("Sign_Stopped", cx.Message));
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Signing failed");
                lines.Add(Loc.T("Sign_Error", ex.Message));
            }
        });

        // Back on the UI thread after the background task.
        _lastOutputDir = outDir;
        BtnOpenFolder.IsVisible = outDir != null;
        BtnSign.IsEnabled = true;
        Progress.IsVisible = false;
        ShowResults(lines);
    }

    /// <summary>
    /// One wrapping TextBlock per result line, replacing the previous results.
    /// </summary>
    private void ShowResults(IEnumerable<string> lines) =>
        Results.ItemsSource = lines.Select(l => new TextBlock { Text = l, TextWrapping = Avalonia.Media.TextWrapping.Wrap }).ToList();
}

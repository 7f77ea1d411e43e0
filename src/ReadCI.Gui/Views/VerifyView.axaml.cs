using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ReadCI.Core.Localization;
using ReadCI.Core.Signing;
using Serilog;

namespace ReadCI.Gui.Views;

/// <summary>
/// Provera potpisa. Izabere se dokument i automatski se traži detached potpis uz njega
/// (isto ime + .p7s), ili se bira eksplicitno. Svaki potpis se ispuni kao kartica sa samo
/// činjenicama – potpisnik, važi li i vreme.
/// </summary>
public partial class VerifyView : UserControl
{
    private static readonly ILogger _log = Log.ForContext<VerifyView>();

    public VerifyView()
    {
        InitializeComponent();
        // A language change rebuilds the cards, because every text in them comes from Loc at build
        // time; before any file has been picked there is nothing to redo.
        Loc.Instance.PropertyChanged += (_, _) => { if (_lastPath != null) Verify(_lastPath); };
        BtnPick.Click += async (_, _) =>
        {
            var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions { Title = Loc.T("Verify_PickTitle") });
            if (files.Count > 0) Verify(files[0].Path.LocalPath);
        };
    }

    string? _lastPath;

    void Verify(string path)
    {
        _lastPath = path;
        FileName.Text = Path.GetFileName(path);

        // The anchors are loaded again on each run, so a run triggered by a language change also
        // picks up a changed CaStore.
        var anchors = new CaStore().Load();
        IReadOnlyList<SignatureReport> reports;
        string? problem = null;
        try
        {
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // PDF nosi potpis sam sebi, nema šta da se traži.
                reports = SignatureVerifier.VerifyPdf(File.ReadAllBytes(path), anchors);
                // A PDF with no embedded signatures shows a message instead of an empty list.
                if (reports.Count == 0) problem = Loc.T("Verify_NoSigs");
            }
            else
            {
                // Svesak ne stoji ispred/iza svog potpisa, pa piše pored njega.
                // Izabran je .p7s → dokument se izvede iz imena.
                var sig = path.EndsWith(".p7s", StringComparison.OrdinalIgnoreCase) ? path : path + ".p7s";
                // Both branches above leave sig ending in ".p7s", so dropping the last four
                // characters gives the document path; "report.docx" is paired with
                // "report.docx.p7s".
                var doc = sig[..^4];
                if (!File.Exists(sig))
                {
                    reports = [];
                    problem = Loc.T("Verify_NoP7s");
                }
                else if (!File.Exists(doc))
                {
                    reports = [];
                    problem = Loc.T("Verify_MissingDoc", Path.GetFileName(doc));
                }
                else reports = [SignatureVerifier.VerifyDetached(File.ReadAllBytes(doc), File.ReadAllBytes(sig), anchors)];
            }
        }
        catch (Exception ex)
        {
            reports = [];
            // Any failure while reading or verifying becomes a message on the panel, and no cards
            // are shown.
            problem = Loc.T("Verify_Error", ex.Message);
        }

        var panel = new List<Control>();
        if (problem != null) panel.Add(new TextBlock { Text = problem });
        foreach (var r in reports) panel.Add(Card(r));

        // Kroz čija usta sme da se kaže da dokument važi. Bez sidra svak sebi izgenerište
        // sertifikat koji mu se valja, pa svako od njih važi – a to ne znači ništa.
        if (anchors.Count == 0 && reports.Count > 0)
            panel.Add(new TextBlock
            {
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Text = Loc.T("Verify_ChainHint")
            });
        // The whole list is replaced each run, so cards from a previous file never remain.
        Reports.ItemsSource = panel;
    }

    static Control Card(SignatureReport r)
    {
        // The card's colour and wording follow the same order of checks: invalid first, then a
        // signature that leaves part of the file uncovered, and only then whether the chain is
        // trusted.
        var word = r.IsValid
            ? r.CoversWholeFile
                ? (r.ChainTrusted ? Loc.T("Verify_ValidMai") : Loc.T("Verify_ValidUnknown"))
                : Loc.T("Verify_Appended")
            : Loc.T("Verify_Invalid");
        // This must stay in step with word above; each outcome has one colour, used for both the
        // heading and the left stripe.
        var color = r.IsValid ? (r.CoversWholeFile ? (r.ChainTrusted ? "#22C55E" : "#3B82F6") : "#F59E0B") : "#EF4444";

        var panel = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 6) };
        panel.Children.Add(new TextBlock
        {
            Text = word,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse(color)
        });
        panel.Children.Add(new TextBlock { Text = Loc.T("Verify_Signer", r.Signer) });
        panel.Children.Add(new TextBlock { Text = Loc.T("Verify_Issuer", r.Issuer) });
        // The signing time line appears only when the report carries one.
        if (r.SigningTime is { } t)
            panel.Children.Add(new TextBlock { Text = Loc.T("Verify_SignedAt", t.ToString("dd.MM.yyyy HH:mm")) });
        if (r.Error != null)
            panel.Children.Add(new TextBlock { Text = r.Error, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });

        // Leva pruga u boji ishoda.
        return new Border
        {
            BorderBrush = Brush.Parse(color),
            BorderThickness = new Avalonia.Thickness(4, 0, 0, 0),
            Padding = new Avalonia.Thickness(12, 4),
            Child = panel,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
    }
}

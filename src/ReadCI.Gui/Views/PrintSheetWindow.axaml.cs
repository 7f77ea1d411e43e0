/*
 * Shows a PNG preview of a PDF byte array and sends that PDF to a printer the user picks. The
 * constructor renders the preview, fills the printer list and wires the buttons. PrintAsync runs
 * the print call on a worker thread and reports progress in the status text. The PDF reference is
 * cleared when the window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using ReadCI.Core.Printing;
using Serilog;

namespace ReadCI.Gui.Views;

/// <summary>Renders the generated Id sheet (PDF) as a preview and lets the user
/// print it on a chosen printer.</summary>
public partial class PrintSheetWindow : Window
{
    private static readonly ILogger _log = Log.ForContext<PrintSheetWindow>();

    private byte[] _pdf;

    /// <summary>
    /// An empty array skips preview rendering.
    /// </summary>
    public PrintSheetWindow() : this([]) { }

    public PrintSheetWindow(byte[] pdf)
    {
        InitializeComponent();
        _pdf = pdf;

        BtnClose.Click += (_, _) => Close();
        BtnPrint.Click += async (_, _) => await PrintAsync();
        // Once this field is null, PrintAsync returns without printing.
        Closed += (_, _) => _pdf = null!;

        if (pdf.Length > 0)
        {
            using var ms = new MemoryStream(IdSheetPdf.RenderPng(pdf, 1100));
            Preview.Source = new Bitmap(ms);
        }

        var printers = SheetPrinter.Printers();
        PrinterBox.ItemsSource = printers;
        // Selecting the first printer lets Print work without the user choosing one.
        if (printers.Count > 0)
        {
            PrinterBox.SelectedIndex = 0;
        }
        else
        {
            BtnPrint.IsEnabled = false;
            StatusText.Text = Core.Localization.Loc.T("Print_NoPrinters");
        }
    }

    private async Task PrintAsync()
    {
        // Does nothing after close or when no printer is selected.
        if (_pdf is null || PrinterBox.SelectedItem is not string printer)
        {
            return;
        }

        // Disabling the button blocks a second send while one is running. The finally block
        // re-enables it after success or failure.
        BtnPrint.IsEnabled = false;
        StatusText.Text = Core.Localization.Loc.T("Print_Sending");
        // The local copy keeps the bytes for the worker even if Closed nulls the field meanwhile.
        var pdf = _pdf;
        try
        {
            await Task.Run(() => SheetPrinter.Print(pdf, printer));
            StatusText.Text = Core.Localization.Loc.T("Print_Sent", printer);
            _log.Information("Id sheet sent to printer");
        }
        catch (Exception ex)
        {
            // Failures are logged and shown, not rethrown from the async click handler.
            _log.Error(ex, "Print failed");
            StatusText.Text = Core.Localization.Loc.T("Print_Failed", ex.Message);
        }
        finally
        {
            BtnPrint.IsEnabled = true;
        }
    }
}

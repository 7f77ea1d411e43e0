/*
 * Checks the identity-sheet PDF and its printing. The sheet's text is pulled out with pdftotext
 * and searched for each field. Printing goes through CUPS queues listed by SheetPrinter, and the
 * print window is checked both with a reachable server and with none.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PdfSharp.Pdf.IO;
using ReadCI.Core.Localization;
using ReadCI.Core.Parsing;
using ReadCI.Core.Printing;
using ReadCI.Gui.Views;
using Xunit;
using static ReadCI.Tests.TestEnv;

namespace ReadCI.Tests;

/// <summary>The identity sheet printed through CUPS and its PDF queue.</summary>
public class PrintTests
{
    /// <summary>
    /// Sex is blanked so the sheet must show a dash for an empty field, and with no photo passed
    /// the no-photo caption is expected.
    /// </summary>
    static byte[] Sheet(string footer = "Generat de ReadCI")
    {
        var mrz = MrzParser.Parse(File.ReadAllText(Path.Combine(SampleCard, "mrz")));
        mrz.Sex = "";
        return IdSheetPdf.Build(mrz, null, footer);
    }

    static string Text(byte[] pdf)
    {
        // pdftotext reads the PDF from standard input and writes layout-preserving text to
        // standard output, both given as "-".
        using var p = Process.Start(new ProcessStartInfo("pdftotext", "-layout - -")
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        p.StandardInput.BaseStream.Write(pdf);
        p.StandardInput.Close();
        return p.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void SheetHoldsTheFieldsADashForAnEmptyOneAndTheMrz()
    {
        var pdf = Sheet("footer 123");
        using (var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
            Assert.Equal(1, doc.PageCount);
        var text = Text(pdf);
        foreach (var value in new[] { "EXEMPLU", "MARIA ELENA", "2900315401239", "1990-03-15", "RX123456", "2033-03-15",
                     "—", Loc.T("Main_NoPhoto"), "footer 123", "IDROURX123456<92900315401239<<",
                     "9003152F3303159ROU<<<<<<<<<<<5", "EXEMPLU<<MARIA<ELENA<<<<<<<<<<" })
            Assert.Contains(value, text);
    }

    [Fact]
    public async Task PrintingSendsTheSheetToTheQueue()
    {
        Assert.Contains("PDF", SheetPrinter.Printers());
        // Files printed to the PDF queue land in this folder, so counting them before and after
        // tells a new job apart from earlier ones.
        var output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var before = Directory.Exists(output) ? Directory.GetFiles(output).Length : 0;
        SheetPrinter.Print(Sheet(), "PDF");
        await Until(() => Directory.Exists(output) && Directory.GetFiles(output).Length > before);

        var ex = Assert.Throws<InvalidOperationException>(() => SheetPrinter.Print(Sheet(), "NoSuchQueue"));
        Assert.Contains("does not exist", ex.Message);
        // ParseLpstat drops empty and whitespace-only lines and keeps the queue order.
        Assert.Equal(["PDF", "Office"], SheetPrinter.ParseLpstat("PDF\n\n  \nOffice\n"));
    }

    [AvaloniaFact]
    public async Task PrintSheetWindowPreviewsAndPrintsOrSaysThereIsNoPrinter()
    {
        var window = new PrintSheetWindow(Sheet());
        window.Show();
        Assert.NotNull(Find<Image>(window, "Preview").Source);
        Assert.Equal("PDF", Find<ComboBox>(window, "PrinterBox").SelectedItem);
        Click(Find<Button>(window, "BtnPrint"));
        await Until(() => Find<TextBlock>(window, "StatusText").Text == Loc.T("Print_Sent", "PDF"));
        window.Close();

        // A CUPS_SERVER socket that does not exist leaves no printers, so the print button is
        // disabled. The finally block clears the variable again for later tests.
        Environment.SetEnvironmentVariable("CUPS_SERVER", "/nonexistent/cups.sock");
        try
        {
            window = new PrintSheetWindow(Sheet());
            window.Show();
            Assert.False(Find<Button>(window, "BtnPrint").IsEnabled);
            Assert.Equal(Loc.T("Print_NoPrinters"), Find<TextBlock>(window, "StatusText").Text);
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("CUPS_SERVER", null); }
    }
}

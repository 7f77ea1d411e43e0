/*
 * Lists the printers the OS can see and prints a sheet PDF on them. On Windows it reads the
 * installed printers and prints the PDF rasterized to PNG through System.Drawing. On other
 * platforms it runs lpstat -e to list print queues and pipes the PDF to lp.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ReadCI.Core.Printing;

public static class SheetPrinter
{
    static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>Printer names the OS can see (CUPS queues / installed Windows printers).</summary>
    public static IReadOnlyList<string> Printers()
    {
        if (IsWindows) return WindowsPrinters();
        try
        {
            using var p = Process.Start(new ProcessStartInfo("lpstat", "-e")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            })!;
            var output = p.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, and any failure, such as lpstat being
            // absent, yields an empty list.
            p.WaitForExit(5000);
            return ParseLpstat(output);
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>One printer name per line, empties dropped.</summary>
    public static IReadOnlyList<string> ParseLpstat(string output) =>
        output.Split('\n', StringSplitOptions.None).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>Hand the PDF to the OS print pipeline.</summary>
    public static void Print(byte[] pdf, string printer)
    {
        if (IsWindows)
        {
            PrintWindows(pdf, printer);
            return;
        }
        // PDF straight to CUPS on raw stdin — no temp file left behind.
        using var p = Process.Start(new ProcessStartInfo("lp")
        {
            RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true,
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "-d", printer, "-t", "ReadCI" }
        })!;
        p.StandardInput.BaseStream.Write(pdf);
        // Closing stdin marks the end of the PDF, so lp can finish and its stderr can be read to
        // the end.
        p.StandardInput.Close();
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
        // A non-zero exit code from lp becomes an exception carrying lp's trimmed error text.
        if (p.ExitCode != 0) throw new InvalidOperationException(err.Trim());
    }

    static IReadOnlyList<string> WindowsPrinters() =>
        System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    static void PrintWindows(byte[] pdf, string printer)
    {
        // 2480 px is about the width of A4 at 300 dpi (8.27 in × 300).
        using var png = new MemoryStream(IdSheetPdf.RenderPng(pdf, 2480)); // ~A4 @ 300dpi
        using var img = System.Drawing.Image.FromStream(png);
        using var doc = new System.Drawing.Printing.PrintDocument();
        doc.PrinterSettings.PrinterName = printer;
        doc.DocumentName = "ReadCI";
        doc.PrintPage += (_, e) =>
        {
            // The image is stretched over the whole physical page bounds, and printing stops after
            // this single page.
            e.Graphics!.DrawImage(img, e.PageBounds);
            e.HasMorePages = false;
        };
        doc.Print();
    }
}

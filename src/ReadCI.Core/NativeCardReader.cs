using System.Diagnostics;
using System.Text.RegularExpressions;
using Net.Pkcs11Interop.Common;
using ReadCI.Core.Localization;
using ReadCI.Core.Logging;
using ReadCI.Core.Parsing;
using ReadCI.Core.Signing;
using Serilog;

namespace ReadCI.Core;

/// <summary>
/// Talks to the reader and the card through OpenSC's command-line tools: opensc-tool lists the
/// readers, reads the ATR and selects the eMRTD application; npa-tool opens PACE with the CAN and
/// reads DG1 (the MRZ) and DG2 (the photo). Certificates and the PIN go through PKCS#11.
/// </summary>
public sealed class NativeCardReader(string npaTool, string openscTool)
{
    /// <summary>SELECT of the eMRTD application (AID A0 00 00 02 47 10 01).</summary>
    const string SelectEmrtd = "00:A4:04:0C:07:A0:00:00:02:47:10:01";

    /// <summary>A status poll must come back before the next one, every 2 s.</summary>
    const int StatusTimeoutSeconds = 5;

    /// <summary>PACE plus two data groups can take a while on a contactless reader.</summary>
    const int ReadTimeoutSeconds = 30;

    public const int ReadAttempts = 3;

    static readonly ILogger Log = Serilog.Log.ForContext<NativeCardReader>();

    /// <summary>
    /// The folder of the bundled OpenSC tools (set by NativeBootstrap); null runs them by name from
    /// PATH.
    /// </summary>
    public static string? ToolsDirectory { get; set; }

    public enum DeviceState { NoDevice, ClaimedByOther, NoCard, CardPresent }

    public enum CeiState { Blocked, NoCei, Detected }

    public sealed record CardStatus(DeviceState Device, CeiState Cei, bool Contactless);

    sealed record Reader(int Number, string Name, string? Atr, bool Exclusive);

    public CardStatus DetectStatus()
    {
        try
        {
            var (code, output, _) = Run(openscTool, StatusTimeoutSeconds, "--list-readers", "--verbose");
            if (code != 0)
                return new(DeviceState.ClaimedByOther, CeiState.NoCei, false);
            var readers = ParseReaders(output);
            if (readers.Count == 0)
                return new(DeviceState.NoDevice, CeiState.NoCei, false);
            var card = readers.FirstOrDefault(r => r.Atr != null);
            if (card == null)
                return new(DeviceState.NoCard, CeiState.NoCei, false);
            var contactless = IsContactless(card.Atr!);
            if (card.Exclusive)
                return new(DeviceState.CardPresent, CeiState.Blocked, contactless);
            var (_, reply, _) = Run(openscTool, StatusTimeoutSeconds,
                "--reader", card.Number.ToString(), "--send-apdu", SelectEmrtd);
            return new(DeviceState.CardPresent,
                reply.Contains("SW1=0x90, SW2=0x00", StringComparison.OrdinalIgnoreCase) ? CeiState.Detected : CeiState.NoCei,
                contactless);
        }
        catch (TimeoutException)
        {
            return new(DeviceState.ClaimedByOther, CeiState.NoCei, false);
        }
    }

    /// <summary>PC/SC builds a contactless card's ATR as 3B 8x 80 01 followed by its bytes.</summary>
    static bool IsContactless(string atr)
    {
        var b = Convert.FromHexString(atr.Replace(":", ""));
        return b.Length >= 4 && b[0] == 0x3B && (b[1] & 0xF0) == 0x80 && b[2] == 0x80 && b[3] == 0x01;
    }

    /// <summary>The reader with a card (else the first reader) and the card's ATR.</summary>
    public void ReadAtr(CardData data)
    {
        var (_, output, _) = Run(openscTool, StatusTimeoutSeconds, "--list-readers", "--verbose");
        var readers = ParseReaders(output);
        var reader = readers.FirstOrDefault(r => r.Atr != null) ?? readers.FirstOrDefault();
        if (reader == null) return;
        data.ReaderName = reader.Name;
        var (code, atr, err) = Run(openscTool, StatusTimeoutSeconds, "--reader", reader.Number.ToString(), "--atr");
        if (code == 0)
            data.Atr = atr.Trim();
        else
            data.Note(Loc.T("Core_AtrFailed", err.Trim()));
    }

    /// <summary>
    /// PACE with the CAN, then DG1 and DG2 from the eMRTD application, on each reader with a card
    /// until one gives its MRZ.
    /// </summary>
    public void ReadPublicWithCan(CardData data, string can, Action<int> onAttempt)
    {
        data.Mrz = null;
        data.Photo = null;
        data.PhotoFormat = null;
        if (!PaceCan.IsValid(can))
            throw new CardException(Loc.T("Core_CanFormat"));

        var (_, list, _) = Run(openscTool, StatusTimeoutSeconds, "--list-readers", "--verbose");
        var readers = ParseReaders(list).Where(r => r.Atr != null).ToList();
        if (readers.Count == 0)
            throw new CardException(Loc.T("Core_NoCardInReaders"));
        data.Note(Loc.T("Core_Readers", string.Join(", ", readers.Select(r => r.Name))));

        foreach (var reader in readers)
        {
            var (output, error) = ReadGroups(data, reader, can, onAttempt);
            var dg1 = DumpAfter(output, "Read DG 01");
            var mrz = dg1 == null ? null : Value(dg1, 0x5F, 0x1F);
            if (mrz == null)
            {
                data.Note(Loc.T("Core_Dg1FailedOn", reader.Name, error.Trim()));
                continue;
            }
            data.Mrz = MrzParser.Parse(System.Text.Encoding.ASCII.GetString(mrz));
            data.Note(Loc.T("Core_Dg1Read", dg1!.Length));
            data.ReaderName = reader.Name;
            data.Note(Loc.T("Core_ReaderUsed", reader.Name));

            var dg2 = DumpAfter(output, "Read DG 02");
            var (photo, kind) = dg2 == null ? (null, null) : Dg2Photo.Extract(dg2);
            data.Photo = photo;
            data.PhotoFormat = kind;
            data.Note(photo != null ? Loc.T("Core_Dg2Read", photo.Length, kind!) : Loc.T("Core_Dg2Missing"));
            return;
        }
    }

    /// <summary>
    /// Runs npa-tool on one reader, trying again while the card does not answer. A failure after
    /// the PACE channel was established (DG1 unreadable) returns what the tool printed.
    /// </summary>
    (string Output, string Error) ReadGroups(CardData data, Reader reader, string can, Action<int> onAttempt)
    {
        for (var attempt = 1; ; attempt++)
        {
            onAttempt(attempt);
            string output = "", error = "";
            bool silent;
            try
            {
                int code;
                (code, output, error) = Run(npaTool, ReadTimeoutSeconds, "--reader", reader.Number.ToString(),
                    "--can=" + can, "--application=eMRTD", "--read-dg1", "--read-dg2");
                if (code == 0) return (output, error);
                silent = Regex.IsMatch(error, "transmit failed|card was removed|card was reset|unresponsive",
                    RegexOptions.IgnoreCase);
            }
            catch (TimeoutException)
            {
                silent = true;
            }

            if (silent)
            {
                if (attempt == ReadAttempts)
                    throw new CardException(Loc.T("Core_CardNoResponse"));
                data.Note(Loc.T("Core_ReadRetry", attempt, ReadAttempts));
                continue;
            }
            if (error.Contains("in use by another application", StringComparison.OrdinalIgnoreCase))
                throw new CardException(Loc.T(IdPlugUi.StoppedByUs ? "Core_CardReplace" : "Core_CardAccessBlocked", reader.Name));
            if (!output.Contains("Established PACE channel", StringComparison.Ordinal))
                throw new CardException(Loc.T("Core_CanRejected"));
            return (output, error);
        }
    }

    /// <summary>
    /// The holder's certificates from the PKCS#11 module and, with a PIN, a check of that PIN on
    /// the authentication application.
    /// </summary>
    public void ReadCertificates(CardData data, string? pin)
    {
        data.PinOk = null;
        data.PinMessage = null;
        var module = PlatformPaths.IdPlugModule() ?? PlatformPaths.OpenScModule();
        if (module == null)
        {
            Say(data, Loc.T("Core_NoPkcs11"));
            return;
        }

        try
        {
            var certs = CardSession.ReadHolderCertificates(module);
            foreach (var token in certs.Select(c => c.TokenLabel).Distinct())
                data.Note(Loc.T("Core_CeiToken", token));
            foreach (var c in certs)
                data.Certificates.Add(new CertificateInfo
                {
                    Label = c.Label,
                    Subject = c.Certificate.Subject,
                    Issuer = c.Certificate.Issuer,
                    NotBefore = c.Certificate.NotBefore.ToString("dd.MM.yyyy"),
                    NotAfter = c.Certificate.NotAfter.ToString("dd.MM.yyyy"),
                    Der = c.Certificate.RawData,
                });
            data.Note(Loc.T("Core_CertsFound", certs.Count));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reading the certificates failed");
            data.Note(Loc.T("Core_CertsReadFailed", ex.Message));
        }

        if (pin == null) return;
        var rv = CardSession.VerifyPin(module, pin);
        if (rv == CKR.CKR_TOKEN_NOT_PRESENT)
        {
            Say(data, Loc.T("Core_PinNoCeiToken"));
            return;
        }
        data.PinOk = rv == CKR.CKR_OK;
        Say(data, rv switch
        {
            CKR.CKR_OK => Loc.T("Core_PinOk"),
            CKR.CKR_PIN_INCORRECT => Loc.T("Core_PinCheckWrong"),
            CKR.CKR_PIN_LOCKED => Loc.T("Core_PinCheckLocked"),
            _ => Loc.T("Core_PinCheckFailed", rv),
        });
    }

    static void Say(CardData data, string message)
    {
        data.PinMessage = message;
        data.Note(message);
    }

    /// <summary>
    /// opensc-tool --list-readers --verbose: a row "%-5d%-6s%-10s%s" per reader (number, Yes/No,
    /// features, name), and under a row with a card its ATR, indented, maybe marked [EXCLUSIVE].
    /// </summary>
    static List<Reader> ParseReaders(string output)
    {
        var readers = new List<Reader>();
        foreach (var line in output.Replace("\r", "").Split('\n'))
        {
            var row = Regex.Match(line, @"^(\d+)\s+(Yes|No)\s");
            if (row.Success && line.Length > 21)
            {
                readers.Add(new(int.Parse(row.Groups[1].Value), line[21..].Trim(), null, false));
                continue;
            }
            var atr = Regex.Match(line, @"^\s+((?:[0-9a-fA-F]{2}:)*[0-9a-fA-F]{2})(.*)$");
            if (atr.Success && readers.Count > 0 && readers[^1].Atr == null)
                readers[^1] = readers[^1] with
                {
                    Atr = atr.Groups[1].Value,
                    Exclusive = atr.Groups[2].Value.Contains("[EXCLUSIVE]", StringComparison.Ordinal)
                };
        }
        return readers;
    }

    /// <summary>
    /// The bytes of the OpenSC hex dump that follows the header line: 16 bytes a line, each
    /// "XX ", then their printable-ASCII column; with more than one line the last one is padded
    /// to the full width, so its byte count is what stands beyond 48 characters.
    /// </summary>
    static byte[]? DumpAfter(string output, string header)
    {
        var lines = output.Replace("\r", "").Split('\n');
        var start = Array.FindIndex(lines, l => l.StartsWith(header, StringComparison.Ordinal));
        if (start < 0) return null;
        var dump = lines.Skip(start + 1).TakeWhile(l => Regex.IsMatch(l, "^[0-9A-Fa-f]{2} ")).ToList();
        if (dump.Count == 0) return null;
        var bytes = new List<byte>();
        foreach (var line in dump)
        {
            var n = dump.Count == 1 ? line.Length / 4 : Math.Min(16, line.Length - 48);
            bytes.AddRange(Convert.FromHexString(line[..(3 * n)].Replace(" ", "")));
        }
        return bytes.ToArray();
    }

    /// <summary>The value of the two-byte BER-TLV tag inside a data group, e.g. 5F1F (the MRZ) in DG1.</summary>
    static byte[]? Value(byte[] group, byte tag1, byte tag2)
    {
        for (var i = 0; i + 2 < group.Length; i++)
        {
            if (group[i] != tag1 || group[i + 1] != tag2) continue;
            int at = i + 2, length = group[at++];
            if (length > 0x80)
            {
                var size = length & 0x7F;
                length = 0;
                for (var k = 0; k < size && at < group.Length; k++) length = (length << 8) | group[at++];
            }
            return at + length <= group.Length ? group[at..(at + length)] : null;
        }
        return null;
    }

    /// <summary>
    /// Runs an OpenSC tool with its arguments (logged with the CAN and PIN masked), reading its
    /// output whole; past the timeout the process is killed and the error reads Core_Timeout.
    /// </summary>
    static (int Code, string Output, string Error) Run(string tool, int timeoutSeconds, params string[] args)
    {
        var start = new ProcessStartInfo(ToolsDirectory != null ? Path.Combine(ToolsDirectory, tool) : tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        Log.Debug("Run {Tool} {Args}", tool, string.Join(" ", AppLog.RedactArgs(args)));

        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutSeconds * 1000))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            Log.Warning("{Tool} did not answer within {Seconds}s", tool, timeoutSeconds);
            throw new TimeoutException(Loc.T("Core_Timeout", timeoutSeconds));
        }
        p.WaitForExit();
        Log.Debug("{Tool} exited with {Code}: {Error}", tool, p.ExitCode, AppLog.Scrub(error.Result.Trim()));
        return (p.ExitCode, output.Result, error.Result);
    }
}

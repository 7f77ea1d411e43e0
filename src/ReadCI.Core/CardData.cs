/*
 * Holds what was read from one identity card: ATR, reader name, MRZ fields, photo bytes, the PIN
 * check outcome and certificates, plus a running list of notes. Note keeps each line as given in
 * Log and sends it to Serilog only after passing it through AppLog.Scrub.
 */
using ReadCI.Core.Logging;

namespace ReadCI.Core;

public sealed class CardData
{
    public string? Atr { get; set; }
    public string? ReaderName { get; set; }
    public MrzData? Mrz { get; set; }
    public byte[]? Photo { get; set; }
    public string? PhotoFormat { get; set; }
    /// <summary>
    /// Null while no PIN result has been set, so it is distinct from a failed check (false).
    /// </summary>
    public bool? PinOk { get; set; }
    public string? PinMessage { get; set; }
    /// <summary>
    /// Both lists are get-only and start empty, so they are never null; callers add to them rather
    /// than replace them.
    /// </summary>
    public List<CertificateInfo> Certificates { get; } = new();
    public List<string> Log { get; } = new();

    public void Note(string line)
    {
        Log.Add(line);
        global::Serilog.Log.ForContext<CardData>().Information("Note: {Line}", AppLog.Scrub(line));
    }
}

public sealed class MrzData
{
    public string? DocumentType { get; set; }   // I
    public string? IssuingState { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Surname { get; set; }
    public string? GivenNames { get; set; }
    public string? Cnp { get; set; }            // 13 digits
    public string? Nationality { get; set; }
    public string? DateOfBirth { get; set; }    // yymmdd
    public string? Sex { get; set; }
    public string? DateOfExpiry { get; set; }
    public string? RawMrz { get; set; }
}

public sealed class CertificateInfo
{
    public string? Label { get; set; }
    public string? Subject { get; set; }
    public string? Issuer { get; set; }
    public string? NotBefore { get; set; }
    public string? NotAfter { get; set; }
    public byte[]? Der { get; set; }
}

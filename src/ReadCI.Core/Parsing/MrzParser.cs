namespace ReadCI.Core.Parsing;

/// <summary>
/// Parses the ICAO 9303 TD1 MRZ (3 lines × 30 chars = 90 chars, Romanian eID format).
/// Line 1: doc type(2) + issuing state(3) + document number(9) + check(1) + optional data(15)
///          — on RO eID the optional data is the CNP.
/// Line 2: DOB(6,YYMMDD) + check(1) + sex + expiry(6,YYMMDD) + check + nationality(3) + optional(11) + check + composite check
/// Line 3: SURNAME&lt;&lt;GIVEN&lt;NAMES&lt;&lt;...
/// </summary>
public static class MrzParser
{
    public static MrzData Parse(string mrz)
    {
        // All whitespace, newlines included, is removed, so the lines may arrive joined or split.
        string clean = new string(mrz.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Longer input is accepted; only the first 90 characters are read.
        if (clean.Length < 90)
            throw new FormatException($"MRZ too short: {clean.Length} chars, expected 90 (TD1).");
        string l1 = clean.Substring(0, 30);
        string l2 = clean.Substring(30, 30);
        string l3 = clean.Substring(60, 30);

        // RawMrz is always rebuilt as three 30-character lines joined by '\n', which the sheet
        // relies on.
        var d = new MrzData { RawMrz = $"{l1}\n{l2}\n{l3}" };

        d.DocumentType = CleanFiller(l1.Substring(0, 2));
        d.IssuingState = CleanFiller(l1.Substring(2, 3));
        d.DocumentNumber = CleanFiller(l1.Substring(5, 9));
        // RO eID: optional data holds the CNP (13 digits + filler)
        string opt = l1.Substring(15, 15);
        // Filler '<' is stripped, so a CNP of 13 digits plus two fillers becomes 13 digits.
        d.Cnp = CleanFiller(opt);

        d.DateOfBirth = ParseDate(l2.Substring(0, 6), isBirth: true);
        d.Sex = CleanFiller(l2.Substring(7, 1));
        d.DateOfExpiry = ParseDate(l2.Substring(8, 6), isBirth: false);
        d.Nationality = CleanFiller(l2.Substring(15, 3));

        // Names: SURNAME << GIVEN << NAMES, fillers '<' separate words
        var nameParts = l3.Split(new[] { "<<" }, 2, StringSplitOptions.None);
        d.Surname = NameField(nameParts.Length > 0 ? nameParts[0] : "");
        d.GivenNames = nameParts.Length > 1 ? NameField(nameParts[1]) : "";
        return d;
    }

    /// <summary>
    /// Removes every '&lt;', inside the value too, not only trailing padding.
    /// </summary>
    static string CleanFiller(string s) => s.Replace("<", "").Trim();

    static string NameField(string s)
    {
        var words = s.Split('<', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words).Trim();
    }

    static string ParseDate(string yymmdd, bool isBirth)
    {
        // Non-numeric dates such as "<<<<<<" are returned unchanged instead of throwing.
        if (yymmdd.Length != 6 || !int.TryParse(yymmdd, out _)) return yymmdd;
        int yy = int.Parse(yymmdd.Substring(0, 2), System.Globalization.CultureInfo.InvariantCulture);
        int mm = int.Parse(yymmdd.Substring(2, 2), System.Globalization.CultureInfo.InvariantCulture);
        int dd = int.Parse(yymmdd.Substring(4, 2), System.Globalization.CultureInfo.InvariantCulture);
        int currentYY = DateTime.UtcNow.Year % 100;
        // Example in 2025 (currentYY 25): birth "250101" gives 2025-01-01 and "260101" gives
        // 1926-01-01; expiry "990101" always gives 2099-01-01.
        int century = isBirth
            ? (yy <= currentYY ? 2000 : 1900)   // birth dates can't be future
            : 2000;                              // expiry dates are future
        // Month and day are not range-checked, so "991399" prints as 1999-13-99.
        return $"{century + yy:D4}-{mm:D2}-{dd:D2}";
    }
}

/*
 * Drives NativeCardReader and MainWindow against card setups made by Card and put in place by
 * UseCard. The tests check the status reported for each reader and card state, the fields and
 * photo read with a CAN, the message each failed read ends in, and how the window fills, saves and
 * clears its form. The MRZ parser and the DG2 photo finder are checked on hand-built input.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Parsing;
using ReadCI.Core.Signing;
using ReadCI.Gui;
using Xunit;
using static ReadCI.Core.NativeCardReader;
using static ReadCI.Tests.TestEnv;

namespace ReadCI.Tests;

/// <summary>Card status, reading the public data and saving the photo, through the card stand-in.</summary>
public class CardReaderTests
{
    /// <summary>
    /// Bare tool names: unless ToolsDirectory is set, Run starts them by name from PATH.
    /// </summary>
    static readonly NativeCardReader Reader = new("npa-tool", "opensc-tool");
    /// <summary>
    /// The photo bytes the card is expected to yield, compared byte for byte with what DG2 and the
    /// saved file give.
    /// </summary>
    static readonly byte[] SamplePhoto = File.ReadAllBytes(Path.Combine(SampleCard, "photo.jpg"));

    /// <summary>
    /// Each row gives a flag and a removed part for Card, an optional ATR, and the expected status.
    /// The last ATR is contactless under IsContactless: byte 0 is 3B, 88 masked with F0 is 80, then
    /// come 80 and 01. The hang row expects ClaimedByOther, which DetectStatus returns on a nonzero
    /// exit or a TimeoutException.
    /// </summary>
    [Theory]
    [InlineData(null, "reader", null, DeviceState.NoDevice, CeiState.NoCei, false)]
    [InlineData("hang", null, null, DeviceState.ClaimedByOther, CeiState.NoCei, false)]
    [InlineData(null, "atr", null, DeviceState.NoCard, CeiState.NoCei, false)]
    [InlineData("exclusive", null, null, DeviceState.CardPresent, CeiState.Blocked, false)]
    [InlineData("not-cei", null, null, DeviceState.CardPresent, CeiState.NoCei, false)]
    [InlineData(null, null, null, DeviceState.CardPresent, CeiState.Detected, false)]
    [InlineData(null, null, "3b:88:80:01:00:00:00:00:77:81:81:00:79", DeviceState.CardPresent, CeiState.Detected, true)]
    public void StatusFollowsTheReaderAndTheCard(string? flag, string? without, string? atr,
        DeviceState device, CeiState cei, bool contactless)
    {
        UseCard(Card(flag == null ? null : [flag], without == null ? null : [without], atr));
        Assert.Equal(new CardStatus(device, cei, contactless), Reader.DetectStatus());
    }

    [Fact]
    public void ReadWithTheRightCanGivesEveryFieldAndThePhoto()
    {
        UseCard(Card());
        var data = new CardData();
        var attempts = new List<int>();
        // attempts.Add records each attempt number, so a single 1 shows that the first npa-tool
        // run succeeded.
        Reader.ReadPublicWithCan(data, "123456", attempts.Add);

        var m = data.Mrz!;
        Assert.Equal(("ID", "ROU", "RX123456", "EXEMPLU", "MARIA ELENA"),
            (m.DocumentType, m.IssuingState, m.DocumentNumber, m.Surname, m.GivenNames));
        Assert.Equal(("2900315401239", "ROU", "F", "1990-03-15", "2033-03-15"),
            (m.Cnp, m.Nationality, m.Sex, m.DateOfBirth, m.DateOfExpiry));
        Assert.Equal(SamplePhoto, data.Photo);
        Assert.Equal("jpeg", data.PhotoFormat);
        Assert.Equal([1], attempts);
        // The reader must be the one that gave the MRZ, because ReadPublicWithCan notes only that
        // reader as used.
        Assert.Contains(Loc.T("Core_ReaderUsed", "Generic CCID Dual Reader 00 00"), data.Log);
    }

    [Fact]
    public void ReadErrorsEachEndInTheirOwnMessage()
    {
        // Photo starts non-null, so each failure also shows that ReadPublicWithCan clears earlier
        // results before it can throw.
        string Fails(string can, string[]? flags = null, string[]? without = null, List<int>? attempts = null)
        {
            UseCard(Card(flags, without));
            var data = new CardData { Photo = [1] };
            var ex = Assert.Throws<CardException>(() => Reader.ReadPublicWithCan(data, can, a => attempts?.Add(a)));
            Assert.Null(data.Photo);
            return ex.Message;
        }

        // Five digits fail PaceCan.IsValid before any tool runs. 654321 passes the format but
        // brings up no PACE channel, so ReadGroups throws Core_CanRejected.
        Assert.Equal(Loc.T("Core_CanFormat"), Fails("12345"));
        Assert.Equal(Loc.T("Core_CanRejected"), Fails("654321"));
        // Without an ATR no reader qualifies. Core_CardAccessBlocked is thrown only when npa-tool
        // reports the card in use by another application.
        Assert.Equal(Loc.T("Core_NoCardInReaders"), Fails("123456", without: ["atr"]));
        Assert.Equal(Loc.T("Core_CardAccessBlocked", "Generic CCID Dual Reader 00 00"), Fails("123456", ["exclusive"]));
        var attempts = new List<int>();
        // A card that does not answer is retried up to ReadAttempts, so the callback sees 1, 2 and
        // 3 before Core_CardNoResponse.
        Assert.Equal(Loc.T("Core_CardNoResponse"), Fails("123456", ["silent"], attempts: attempts));
        Assert.Equal([1, 2, 3], attempts);
    }

    /// <summary>The window with the sample card read through CAN + READ PUBLIC DATA.</summary>
    static async Task<MainWindow> ReadInWindow(string card)
    {
        UseCard(card);
        var window = new MainWindow();
        window.Show();
        // The CAN is typed only once the status shows a contact card, and ValCnp leaving its dash
        // marks the read as finished.
        await Until(() => Find<TextBlock>(window, "StatusText").Text == Loc.T("Main_CeiContact"));
        Find<TextBox>(window, "CanBox").Text = "123456";
        Click(Find<Button>(window, "BtnPublic"));
        await Until(() => Find<TextBlock>(window, "ValCnp").Text != "—");
        return window;
    }

    [AvaloniaFact]
    public async Task ReadingFromTheWindowShowsTheHolder()
    {
        var window = await ReadInWindow(Card());
        Assert.Equal("2900315401239", Find<TextBlock>(window, "ValCnp").Text);
        Assert.Equal("EXEMPLU", Find<TextBlock>(window, "ValNume").Text);
        Assert.Equal("MARIA ELENA", Find<TextBlock>(window, "ValPrenume").Text);
        Assert.NotNull(Find<Image>(window, "Photo").Source);
        Assert.True(Find<Button>(window, "BtnPrintSheet").IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SavePhotoWritesTheBytesReadFromTheCard()
    {
        var window = await ReadInWindow(Card());
        var target = Path.Combine(TempDir(), "poza.jpg");
        // The target path is queued in Picker.Next before the save click. The wait also checks the
        // length, so a half-written file is not compared.
        Picker.Next = [target];
        Click(Find<Button>(window, "BtnSavePhoto"));
        await Until(() => File.Exists(target) && new FileInfo(target).Length == SamplePhoto.Length);
        Assert.Equal(SamplePhoto, File.ReadAllBytes(target));
        window.Close();
    }

    [AvaloniaFact]
    public async Task RemovingTheCardThatWasReadClearsTheForm()
    {
        var card = Card();
        var window = await ReadInWindow(card);
        // Once the ATR file is gone, the window reports no CEI and resets the fields, the photo,
        // the CAN and the info text.
        File.Delete(Path.Combine(card, "atr"));
        await Until(() => Find<TextBlock>(window, "StatusText").Text == Loc.T("Main_NoCei"));
        Assert.Equal("—", Find<TextBlock>(window, "ValCnp").Text);
        Assert.Null(Find<Image>(window, "Photo").Source);
        Assert.Equal("", Find<TextBox>(window, "CanBox").Text);
        Assert.Equal(Loc.T("Main_NoCeiInfo"), Find<TextBlock>(window, "InfoText").Text);

        // With the card directory gone, the status moves on to Main_NoDevice.
        Directory.Delete(card, true);
        await Until(() => Find<TextBlock>(window, "StatusText").Text == Loc.T("Main_NoDevice"));
        window.Close();
    }

    [Fact]
    public void MrzParserReadsDatesFillersAndRefusesShortInput()
    {
        // Dates depend on the current two-digit year yy. A birth year of yy reads as 20yy, yy + 1
        // reads as 19(yy + 1), and an expiry year of 99 reads as 2099.
        var yy = DateTime.UtcNow.Year % 100;
        string Line2(string birth, string expiry) => $"{birth}2F{expiry}9ROU<<<<<<<<<<<5";
        var l1 = "IDROURX123456<92900315401239<<";
        var l3 = "EXEMPLU<<MARIA<ELENA<<<<<<<<<<";

        // Leading and trailing spaces and a CRLF are accepted, and RawMrz comes back trimmed with
        // LF separators.
        var m = MrzParser.Parse($" {l1}\r\n{Line2($"{yy:D2}0101", "990101")}\n{l3}  ");
        Assert.Equal($"20{yy:D2}-01-01", m.DateOfBirth);
        Assert.Equal("2099-01-01", m.DateOfExpiry);
        Assert.Equal($"{l1}\n{Line2($"{yy:D2}0101", "990101")}\n{l3}", m.RawMrz);
        // The three lines may also come joined with no separator, and an all-filler birth date is
        // kept as written.
        Assert.Equal($"19{(yy + 1) % 100:D2}-01-01", MrzParser.Parse(l1 + Line2($"{(yy + 1) % 100:D2}0101", "300101") + l3).DateOfBirth);
        Assert.Equal("<<<<<<", MrzParser.Parse(l1 + Line2("<<<<<<", "300101") + l3).DateOfBirth);

        // A single filler inside a name becomes a space. A name field with nothing after the
        // surname gives empty GivenNames.
        var names = MrzParser.Parse(l1 + Line2("900315", "300101") + "POP<IONESCU<<ANA<<<<<<<<<<<<<<");
        Assert.Equal(("POP IONESCU", "ANA", "RX123456", "2900315401239"),
            (names.Surname, names.GivenNames, names.DocumentNumber, names.Cnp));
        Assert.Equal("", MrzParser.Parse(l1 + Line2("900315", "300101") + "EXEMPLU".PadRight(30, '<')).GivenNames);

        // Two lines alone fail with FormatException.
        Assert.Throws<FormatException>(() => MrzParser.Parse(l1 + l3));
    }

    [Fact]
    public void Dg2PhotoFindsJpegJp2AndCodestream()
    {
        void Finds(byte[] dg2, byte[]? photo, string? kind)
        {
            var (bytes, found) = Dg2Photo.Extract(dg2);
            Assert.Equal(photo, bytes);
            Assert.Equal(kind, found);
        }

        // The expected JPEG runs through its last end marker, so the earlier FF D9 inside it does
        // not cut it short. The leading tag bytes and the trailing 00 are left out.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 0xFF, 0xD9, 2, 0xFF, 0xD9];
        Finds([0x75, 0x10, .. jpeg, 0x00], jpeg, "jpeg");
        byte[] jp2 = [0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A];
        Finds([0x5F, 0x2E, .. jp2], jp2, "jp2");
        byte[] j2k = [0xFF, 0x4F, 0xFF, 0x51, 0x00];
        // A raw codestream is reported with the same jp2 kind as a boxed JPEG 2000 file.
        Finds([0x01, .. j2k], j2k, "jp2");
        // An end marker before the start is no JPEG.
        Finds([0xFF, 0xD9, 0xFF, 0xD8, 0xFF, 0x00], null, null);
    }
}

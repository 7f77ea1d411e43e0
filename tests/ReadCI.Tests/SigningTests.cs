/*
 * Exercises certificate listing, PIN checks and signing with the card's PKCS#11 token through
 * NativeCardReader, CardSession and the SIGN and VERIFY views. Results are checked with
 * SignatureVerifier against CaStore anchors. Chains made in software by SoftwareChain let
 * PadesSigner, CadesSigner, OutputPaths and the verifier run without the card. UI tests put file
 * paths in Picker.Next, click a button and wait with Until for the view to publish its result. The
 * last tests build malformed byte ranges and decode a CAdES signed attribute field by field.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using ReadCI.Core;
using ReadCI.Core.Localization;
using ReadCI.Core.Pdf;
using ReadCI.Core.Signing;
using ReadCI.Gui;
using ReadCI.Gui.Views;
using Xunit;
using static ReadCI.Tests.TestEnv;

namespace ReadCI.Tests;

/// <summary>
/// Certificates and the PIN check, signing and verifying against the SoftHSM2 stand-in of the
/// MAI middleware, and the rules of the signers and the verifier.
/// </summary>
public class SigningTests
{
    /// <summary>A blank one-page A4 PDF.</summary>
    static string BlankPdf(string dir, string name = "act.pdf")
    {
        var path = Path.Combine(dir, name);
        using var doc = new PdfDocument();
        doc.AddPage().Size = PdfSharp.PageSize.A4;
        doc.Save(path);
        return path;
    }

    /// <summary>A CA and a holder certificate issued by it, made in software.</summary>
    static (X509Certificate2 Root, X509Certificate2 Holder, ECDsa Key) SoftwareChain()
    {
        // The root key is needed only to sign the holder certificate, so it is disposed on return,
        // while the holder key is handed back for signing.
        using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var rootRequest = new CertificateRequest("CN=CEI Test Root", rootKey, HashAlgorithmName.SHA384);
        // A critical CA basic constraint lets the holder chain to this root once it is saved as an
        // anchor.
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Validity starts a day back so both certificates are already valid. The holder's six
        // months lie inside the root's year, and serial 1 2 3 is checked later by the
        // signing-certificate test.
        var root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var holder = new CertificateRequest("CN=EXEMPLU MARIA ELENA", key, HashAlgorithmName.SHA384)
            .Create(root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), [1, 2, 3]);
        return (root, holder, key);
    }

    [AvaloniaFact]
    public async Task CertificatesAreListedAndThePinVerified()
    {
        UseCard(SampleCard);
        var window = new MainWindow();
        window.Show();
        // PIN 1234 is expected to verify. The certificate list must then show two entries, each
        // starting with the holder's name.
        Find<TextBox>(window, "PinBox").Text = "1234";
        Click(Find<Button>(window, "BtnPin"));
        await Until(() => Find<TextBlock>(window, "CertOpText").Text == Loc.T("Main_PinVerified"));
        var certs = Find<TextBlock>(window, "ValCerts").Text!.Split(Environment.NewLine);
        Assert.Equal(2, certs.Length);
        Assert.All(certs, c => Assert.StartsWith("• EXEMPLU MARIA ELENA", c));
        window.Close();
    }

    [Fact]
    public void PinCheckSaysWrongAndReadsWithoutAPin()
    {
        var reader = new NativeCardReader("npa-tool", "opensc-tool");
        var data = new CardData();
        // Core_PinCheckWrong is the message for CKR_PIN_INCORRECT, and PinOk is false for any code
        // other than CKR_OK.
        reader.ReadCertificates(data, "0000");
        Assert.False(data.PinOk);
        Assert.Equal(Loc.T("Core_PinCheckWrong"), data.PinMessage);

        data = new CardData();
        // With no PIN, ReadCertificates returns after listing the certificates, so PinOk and
        // PinMessage stay at the null it set first.
        reader.ReadCertificates(data, null);
        Assert.Null(data.PinOk);
        Assert.Null(data.PinMessage);
        Assert.All(data.Certificates, c => Assert.Contains("CEI", c.Issuer));
        Assert.Contains(Loc.T("Core_CeiToken", CardSession.AuthTokenLabel), data.Log);
    }

    /// <summary>The SIGN tab in a window, with these files added through ADD.</summary>
    static async Task<(Window Window, SignView View)> SignTab(params string[] files)
    {
        // The view sits in a large window so the page overlay has room to lay out, and the
        // ItemCount wait confirms every file was added.
        var view = new SignView();
        var window = new Window { Width = 1200, Height = 900, Content = view };
        window.Show();
        Picker.Next = files;
        Click(Find<Button>(view, "BtnAdd"));
        await Until(() => Find<ListBox>(view, "Files").ItemCount == files.Length);
        return (window, view);
    }

    static async Task<string[]> Sign(SignView view, string pin)
    {
        Find<TextBox>(view, "PinBox").Text = pin;
        var results = Find<ItemsControl>(view, "Results");
        // Clearing ItemsSource first lets the wait tell this run's results from the previous ones.
        results.ItemsSource = null;
        Click(Find<Button>(view, "BtnSign"));
        await Until(() => results.ItemsSource != null);
        return results.Items.Cast<TextBlock>().Select(t => t.Text!).ToArray();
    }

    [AvaloniaFact]
    public async Task SignTabSignsAPdfWithItsStampAndAFileBesideIt()
    {
        var dir = TempDir();
        var pdf = BlankPdf(dir);
        var txt = Path.Combine(dir, "nota.txt");
        File.WriteAllText(txt, "o notă");
        var (window, view) = await SignTab(pdf, txt);

        // A click near the top of the page places the box around it.
        var overlay = Find<Canvas>(view, "Overlay");
        // Bounds stay zero until layout runs, so the coordinate conversions wait for a measured
        // overlay.
        await Until(() => overlay.Bounds.Width > 0);
        var (pageW, pageH) = PdfRenderer.PageSizePoints(pdf, 0);
        // The click lands mid-width, 100 pixels down the overlay, and is turned into window
        // coordinates for the mouse events.
        var click = new Point(overlay.Width / 2, 100);
        var at = overlay.TranslatePoint(click, window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.True(Find<Border>(view, "Box").IsVisible);
        // The box is expected as 180 by 60 points centred on the click, in top-origin page
        // coordinates.
        var (px, py) = PdfRenderer.PixelToPoint(click.X, click.Y, overlay.Width, overlay.Height, pageW, pageH);
        var box = new PdfSharp.Drawing.XRect(px - 90, py - 30, 180, 60);   // from the top of the page

        // With PIN 123456 a PDF gets a -semnat copy and any other file gets a detached .p7s beside
        // it.
        Assert.Equal(["✓ act.pdf → act-semnat.pdf", "✓ nota.txt → nota.txt.p7s"], await Sign(view, "123456"));
        Assert.True(Find<Button>(view, "BtnOpenFolder").IsVisible);
        window.Close();

        var signed = Path.Combine(dir, "act-semnat.pdf");
        var anchors = new CaStore().Load();
        var report = Assert.Single(SignatureVerifier.VerifyPdf(File.ReadAllBytes(signed), anchors));
        // Both signatures must match their content and chain to the CaStore anchors.
        Assert.True(report is { IsValid: true, ChainTrusted: true, CoversWholeFile: true });
        Assert.Equal("EXEMPLU MARIA ELENA", report.Signer);
        var p7s = SignatureVerifier.VerifyDetached(File.ReadAllBytes(txt), File.ReadAllBytes(txt + ".p7s"), anchors);
        Assert.True(p7s is { IsValid: true, ChainTrusted: true });

        // The annotation lies where the box was placed, measured from the top of the page ...
        using (var doc = PdfReader.Open(signed, PdfDocumentOpenMode.Import))
        {
            var rect = doc.Pages[0].Annotations.Cast<PdfAnnotation>().Single().Rectangle;
            // PDF rectangles count upward from the bottom, so the top edge is pageH minus Y2. Each
            // check allows one decimal place.
            Assert.Equal(box.X, rect.X1, 1);
            Assert.Equal(box.Y, pageH - rect.Y2, 1);
            Assert.Equal(box.Height, rect.Height, 1);
        }
        // ... and its dark text is drawn inside it, nowhere else on the blank page.
        using var page = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(signed), 0,
            options: new PDFtoImage.RenderOptions(Dpi: 72, WithAnnotations: true, WithFormFill: true));
        int inside = 0, outside = 0;
        for (var y = 0; y < page.Height; y++)
            for (var x = 0; x < page.Width; x++)
            {
                var c = page.GetPixel(x, y);
                // A pixel counts as dark only if all three channels are at most 90.
                if (c.Red > 90 || c.Green > 90 || c.Blue > 90) continue;
                if (box.Contains(x, y)) inside++; else outside++;
            }
        Assert.True(inside > 50, $"{inside} dark pixels inside the stamp");
        Assert.Equal(0, outside);
    }

    [AvaloniaFact]
    public async Task SignTabPlacesTheBoxOnAPageSmallerThanTheBox()
    {
        var label = Path.Combine(TempDir(), "eticheta.pdf");
        using (var doc = new PdfDocument())
        {
            var page = doc.AddPage();
            (page.Width, page.Height) = (PdfSharp.Drawing.XUnit.FromPoint(120), PdfSharp.Drawing.XUnit.FromPoint(50));
            doc.Save(label);
        }
        var (window, view) = await SignTab(label);
        var overlay = Find<Canvas>(view, "Overlay");
        await Until(() => overlay.Bounds.Width > 0);
        var at = overlay.TranslatePoint(new Point(overlay.Width / 2, overlay.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        var box = Find<Border>(view, "Box");
        Assert.True(box.IsVisible);
        // Even with the click in the middle, the box is pinned to the overlay's top-left corner.
        Assert.Equal((0d, 0d), (Canvas.GetLeft(box), Canvas.GetTop(box)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SignTabRefusalsEachGiveTheirMessage()
    {
        var dir = TempDir();
        var signed = Path.Combine(dir, "semnat.pdf");
        // One file has a /ByteRange, which is what the already-signed refusal looks for, and the
        // other is not a PDF at all.
        File.WriteAllText(signed, "%PDF-1.4\n1 0 obj << /ByteRange [0 10 20 30] >> endobj\n%%EOF\n");
        var broken = Path.Combine(dir, "rupt.pdf");
        File.WriteAllText(broken, "not a pdf");
        var (window, view) = await SignTab();

        // With no files, the refusal comes before the PIN is looked at.
        Assert.Equal([Loc.T("Sign_AddOne")], await Sign(view, "123456"));
        Picker.Next = [signed, broken];
        Click(Find<Button>(view, "BtnAdd"));
        await Until(() => Find<ListBox>(view, "Files").ItemCount == 2);
        // Five digits and a PIN with a letter both give Sign_PinLen. A well-formed wrong PIN stops
        // the whole run with Core_PinWrong.
        Assert.Equal([Loc.T("Sign_PinLen")], await Sign(view, "12345"));
        Assert.Equal([Loc.T("Sign_PinLen")], await Sign(view, "12345a"));
        Assert.Equal([Loc.T("Sign_Stopped", Loc.T("Core_PinWrong"))], await Sign(view, "999999"));

        // With the right PIN each file fails on its own line in list order, and the directory
        // listing shows that no output file was left.
        var lines = await Sign(view, "123456");
        Assert.Equal("✗ semnat.pdf: " + Loc.T("Core_AlreadySigned"), lines[0]);
        Assert.StartsWith("✗ rupt.pdf: " + Loc.T("Core_PdfCannotOpen", ""), lines[1]);
        Assert.Equal(["rupt.pdf", "semnat.pdf"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        window.Close();
    }

    [Fact]
    public void CardKeySignsOnlyAfterLogin()
    {
        using var card = CardSession.Open();
        using var key = card.CreateKey();
        var hash = SHA384.HashData("document"u8);
        // SignHash fails with Core_NotLoggedIn until Login. Afterwards the SHA-384 signature
        // verifies with the signing certificate's public key.
        Assert.Equal(Loc.T("Core_NotLoggedIn"), Assert.Throws<CardException>(() => key.SignHash(hash)).Message);
        card.Login("123456");
        Assert.True(card.SigningCertificate.GetECDsaPublicKey()!.VerifyHash(hash, key.SignHash(hash)));
    }

    [AvaloniaFact]
    public async Task VerifyTabReportsEachSignature()
    {
        var (root, holder, key) = SoftwareChain();
        // Saving the software root in CaStore makes these signatures report as valid ones.
        new CaStore().Save([root]);
        var dir = TempDir();
        var signed = PadesSigner.Sign(BlankPdf(dir), holder, key, null);
        var txt = Path.Combine(dir, "nota.txt");
        File.WriteAllText(txt, "o notă");
        // SignFile writes its signature beside the text file, so both nota.txt and nota.txt.p7s
        // can be picked.
        CadesSigner.SignFile(txt, holder, key);

        var view = new VerifyView();
        var window = new Window { Content = view };
        window.Show();
        async Task<string[]> Pick(string path)
        {
            var reports = Find<ItemsControl>(view, "Reports");
            reports.ItemsSource = null;
            Picker.Next = [path];
            Click(Find<Button>(view, "BtnPick"));
            await Until(() => reports.ItemsSource != null);
            // A report is either a plain TextBlock or a Border whose StackPanel starts with a
            // heading TextBlock, and only that first text is compared.
            return reports.Items.Cast<Control>().Select(c => c is TextBlock t ? t.Text!
                : ((TextBlock)((StackPanel)((Border)c).Child!).Children[0]).Text!).ToArray();
        }

        Assert.Equal([Loc.T("Verify_ValidMai")], await Pick(signed));
        Assert.Equal([Loc.T("Verify_ValidMai")], await Pick(txt));
        Assert.Equal([Loc.T("Verify_ValidMai")], await Pick(txt + ".p7s"));
        // Bytes appended after a signed PDF give Verify_Appended, while a changed text file gives
        // Verify_Invalid against its .p7s.
        File.AppendAllText(signed, "\n% appended\n");
        Assert.Equal([Loc.T("Verify_Appended")], await Pick(signed));
        File.AppendAllText(txt, "changed");
        Assert.Equal([Loc.T("Verify_Invalid")], await Pick(txt));
        var other = Path.Combine(dir, "other.txt");
        File.WriteAllText(other, "unsigned");
        Assert.Equal([Loc.T("Verify_NoP7s")], await Pick(other));
        // With the document deleted, its .p7s alone names the missing file.
        File.Delete(txt);
        Assert.Equal([Loc.T("Verify_MissingDoc", "nota.txt")], await Pick(txt + ".p7s"));
        Assert.Equal([Loc.T("Verify_NoSigs")], await Pick(BlankPdf(dir, "unsigned.pdf")));
        window.Close();
    }

    [Fact]
    public void OutputPathsNumberFreeNamesAndReuseABrokenSignedFile()
    {
        var dir = TempDir();
        var a = Path.Combine(dir, "a.pdf");
        // A free path is returned as is. With a.pdf and a-2.pdf taken the next name is a-3.pdf,
        // while the .p7s variant puts its number before the suffix.
        Assert.Equal(a, OutputPaths.Unique(a));
        File.WriteAllText(a, "");
        File.WriteAllText(Path.Combine(dir, "a-2.pdf"), "");
        Assert.Equal(Path.Combine(dir, "a-3.pdf"), OutputPaths.Unique(a));
        Assert.Equal(a + ".p7s", OutputPaths.UniqueWithSuffix(a, ".p7s"));
        File.WriteAllText(a + ".p7s", "");
        Assert.Equal(a + ".2.p7s", OutputPaths.UniqueWithSuffix(a, ".p7s"));

        var (_, holder, key) = SoftwareChain();
        var good = PadesSigner.Sign(BlankPdf(dir, "b.pdf"), holder, key, null);
        // While the valid signed file exists, the next signed name gets -2.
        Assert.Equal(Path.Combine(dir, "b-semnat-2.pdf"), OutputPaths.ForSignedPdf(good));
        // A byte changed inside the signed range makes the file broken: it is reused.
        var bytes = File.ReadAllBytes(good);
        bytes[20] ^= 1;
        File.WriteAllBytes(Path.Combine(dir, "b-semnat-2.pdf"), bytes);
        File.WriteAllBytes(good, bytes);
        // A broken signed file is reused in place. Once the first signed file is valid again, the
        // broken -2 file is reused instead of moving on to -3.
        Assert.Equal(good, OutputPaths.ForSignedPdf(good));
        File.Copy(PadesSigner.Sign(BlankPdf(dir, "c.pdf"), holder, key, null), good, true);
        Assert.Equal(Path.Combine(dir, "b-semnat-2.pdf"), OutputPaths.ForSignedPdf(good));
    }

    [Fact]
    public void VerifierRefusesByteRangesOutsideTheFileAndUnreadableContents()
    {
        // The /Contents hex lies between the two signed segments: [0, start) and [end, length).
        string Error(string contents, Func<int, int, int, (int, int, int, int)> range)
        {
            // Each number is padded to six digits, so the all-zero probe has the same length and
            // offsets as the final file; start and end bound the /Contents token.
            string Pdf((int A, int B, int C, int D) r) =>
                $"%PDF-1.4 /ByteRange [{r.A:D6} {r.B:D6} {r.C:D6} {r.D:D6}] /Contents {contents} %%EOF";
            var probe = Pdf((0, 0, 0, 0));
            var start = probe.IndexOf(contents, StringComparison.Ordinal);
            var pdf = System.Text.Encoding.Latin1.GetBytes(Pdf(range(start, start + contents.Length, probe.Length)));
            return Assert.Single(SignatureVerifier.VerifyPdf(pdf, [])).Error!;
        }

        // In order: the second segment runs one byte past the end; the first segment ends beyond
        // the file; the second segment starts before the first ends; and non-hex contents cannot
        // be decoded.
        Assert.Equal(Loc.T("Core_BadByteRange"), Error("<3000>", (s, e, n) => (0, s, e, n - e + 1)));
        Assert.Equal(Loc.T("Core_BadByteRange"), Error("<3000>", (s, e, n) => (0, n + 1, e, 0)));
        Assert.Equal(Loc.T("Core_BadByteRange"), Error("<3000>", (s, e, n) => (0, e, s, n - s)));
        Assert.StartsWith(Loc.T("Core_Unreadable", ""), Error("<zz00>", (s, e, n) => (0, s, e, n - e)));
    }

    [Fact]
    public void CadesSignatureCarriesTheSigningCertificateV2()
    {
        var (_, holder, key) = SoftwareChain();
        var cms = new SignedCms(new ContentInfo("content"u8.ToArray()), detached: true);
        cms.Decode(CadesSigner.SignDetached("content"u8.ToArray(), holder, key));
        var signer = cms.SignerInfos[0];
        // The digest must be SHA-384, and exactly one signing-certificate-v2 attribute must be
        // present.
        Assert.Equal(CadesSigner.Sha384Oid, signer.DigestAlgorithm.Value);
        var attribute = signer.SignedAttributes.Cast<CryptographicAttributeObject>()
            .Single(a => a.Oid.Value == CadesSigner.SigningCertificateV2Oid).Values[0].RawData;

        // The attribute value is a SigningCertificateV2 sequence whose first field is the list of
        // certificate IDs. The ID leaves out its hash algorithm, so SHA-256 applies and the octet
        // string comes first.
        var certs = new AsnReader(attribute, AsnEncodingRules.DER).ReadSequence().ReadSequence();
        var id = certs.ReadSequence();
        Assert.Equal(SHA256.HashData(holder.RawData), id.ReadOctetString());
        var issuerSerial = id.ReadSequence();
        // The issuer is GeneralNames holding a directoryName, an explicit [4] tag around the
        // issuer Name.
        var issuer = issuerSerial.ReadSequence().ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true));
        Assert.Equal(holder.IssuerName.RawData, issuer.ReadEncodedValue().ToArray());
        Assert.Equal(holder.SerialNumberBytes.ToArray(), issuerSerial.ReadIntegerBytes().ToArray());
        // Nothing may follow: the ID holds only its hash and issuerSerial, and the list holds only
        // this one ID.
        Assert.False(id.HasData);
        Assert.False(certs.HasData);
    }
}

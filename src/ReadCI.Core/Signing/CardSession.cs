/*
 * Signs through a PKCS#11 smart-card module. Open loads the module and scans the slots that hold
 * tokens. It keeps the first session whose token carries the signature certificate, together with
 * that certificate's ID and any CA certificates on the token. Login must come next: it
 * authenticates and finds the private key with that ID, which SignHash then uses. Dispose logs out
 * and releases the session and library. The static helpers ReadHolderCertificates and VerifyPin
 * each load their own copy of the module, list holder certificates or test a PIN, and unload it
 * again.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using ReadCI.Core.Localization;
using Serilog;

namespace ReadCI.Core.Signing;

/// <remarks>
/// <see cref="SigningCertificate"/> is read from the token that holds the signature certificate and
/// pairs with the private key found after <see cref="Login"/>.
/// </remarks>
public sealed class CardSession : IDisposable, IHashSigner
{
    /// <summary>
    /// Must match the certificate's label exactly; the ID of that certificate is what Login later
    /// uses to find the private key.
    /// </summary>
    public const string SignatureCertLabel = "Certificate ECC Advanced Signature";
    public const string AuthTokenLabel = "PKI Application";

    static readonly Pkcs11InteropFactories Factories = new();

    readonly IPkcs11Library _lib;
    readonly ISession _session;
    /// <summary>
    /// CKA_ID of the signature certificate, copied from the token in Open.
    /// </summary>
    readonly byte[] _keyId;
    /// <summary>
    /// Null until Login succeeds; SignHash refuses to sign while it is null, and Dispose only logs
    /// out when it is set.
    /// </summary>
    IObjectHandle? _privateKey;

    public X509Certificate2 SigningCertificate { get; }
    public IReadOnlyList<X509Certificate2> CaCertificates { get; }

    static CardSession()
    {
        if (OperatingSystem.IsLinux())
        {
            // On Linux, a request from the interop assembly for libdl is redirected to libdl.so.2.
            // Any other name returns zero, which leaves that name to the default native lookup.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, _, _) =>
                name == "libdl" ? NativeLibrary.Load("libdl.so.2") : nint.Zero);
        }
    }

    CardSession(IPkcs11Library lib, ISession session, X509Certificate2 cert, byte[] keyId, IReadOnlyList<X509Certificate2> cas)
    {
        _lib = lib; _session = session; SigningCertificate = cert; _keyId = keyId; CaCertificates = cas;
    }

    public static CardSession Open(string? modulePath = null)
    {
        var module = modulePath ?? PlatformPaths.IdPlugModule();
        // A missing path or file is reported as absent middleware before any native load is
        // attempted.
        if (module == null || !File.Exists(module))
        {
            throw new CardException(Loc.T("Core_NoMiddleware"), true);
        }

        IPkcs11Library lib;
        try
        {
            lib = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, module, AppType.MultiThreaded);
        }
        catch (Exception ex)
        {
            Log.ForContext<CardSession>().Error(ex, "Cannot load PKCS#11 module {Module}", module);
            throw new CardException(Loc.T("Core_ModuleLoad", ex.Message), true);
        }

        // The CAN is handed to the module after it is loaded and before any slot is listed.
        PaceCan.ApplyTo(module);
        try
        {
            var slots = lib.GetSlotList(SlotsType.WithTokenPresent);
            if (slots.Count == 0)
            {
                throw new CardException(Loc.T("Core_NoCard"), true);
            }

            // Slots are tried in order; the first token with the signature certificate wins, and
            // its session stays open inside the returned CardSession.
            foreach (var slot in slots)
            {
                ISession? session = null;
                try
                {
                    session = slot.OpenSession(SessionType.ReadOnly);
                    var certObjects = session.FindAllObjects(new List<IObjectAttribute>
                    {
                        Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    });
                    X509Certificate2? signCert = null;
                    byte[]? signId = null;
                    var cas = new List<X509Certificate2>();
                    foreach (var cert in certObjects)
                    {
                        // Values come back in request order: attrs[0] is the label, attrs[1] the
                        // DER certificate and attrs[2] the ID.
                        var attrs = session.GetAttributeValue(cert, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_VALUE, CKA.CKA_ID });
                        var x = X509CertificateLoader.LoadCertificate(attrs[1].GetValueAsByteArray());
                        // The signature certificate needs an exact label match, while chain
                        // certificates are any whose label starts with CA in any case; all other
                        // certificates are ignored.
                        if (attrs[0].GetValueAsString() == SignatureCertLabel)
                        {
                            signCert = x; signId = attrs[2].GetValueAsByteArray();
                        }
                        else if (attrs[0].GetValueAsString().StartsWith("CA", StringComparison.OrdinalIgnoreCase))
                        {
                            cas.Add(x);
                        }
                    }

                    if (signCert != null)
                    {
                        return new CardSession(lib, session, signCert, signId!, cas);
                    }
                }
                catch (Exception ex) when (ex is Pkcs11Exception or CryptographicException)
                {
                    Log.ForContext<CardSession>().Warning(ex, "Skipping token in slot {Slot}", slot.SlotId);
                }

                // Reached after a token without the signature certificate or after a skipped
                // PKCS#11 or certificate error; either way that session is closed before the next
                // slot is tried.
                session?.Dispose();
            }

            throw new CardException(Loc.T("Core_NoSignCert"), true);
        }
        catch
        {
            // Any failure, including the CardExceptions thrown above, unloads the module before
            // rethrowing; on success the returned session owns the library.
            lib.Dispose();
            throw;
        }
    }

    public void Login(string pin)
    {
        try
        {
            // CKR_USER_ALREADY_LOGGED_IN passes the filter below and counts as success, so calling
            // Login twice still goes on to the key lookup.
            _session.Login(CKU.CKU_USER, pin);
        }
        catch (Pkcs11Exception ex) when (ex.RV != CKR.CKR_USER_ALREADY_LOGGED_IN)
        {
            // Known PIN errors get their own messages; any other return code is shown inside a
            // generic login-failed message.
            throw new CardException(ex.RV switch
            {
                CKR.CKR_PIN_INCORRECT => Loc.T("Core_PinWrong"),
                CKR.CKR_PIN_LOCKED => Loc.T("Core_PinLocked"),
                CKR.CKR_PIN_LEN_RANGE => Loc.T("Core_PinLen"),
                _ => Loc.T("Core_LoginFailed", ex.RV),
            }, true);
        }

        // The key must share the certificate's CKA_ID; the first match is kept, and finding none
        // is a CardException.
        _privateKey = _session.FindAllObjects(new List<IObjectAttribute>
        {
            Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, _keyId),
        }).FirstOrDefault() ?? throw new CardException(Loc.T("Core_NoPrivateKey"), true);
    }

    public ECDsa CreateKey() => new CardEcdsa(this, SigningCertificate);

    /// <summary>
    /// Signs the digest on the card with CKM_ECDSA and the key found at <see cref="Login"/>; the
    /// token returns the raw r‖s that ECDsa.SignHash hands back.
    /// </summary>
    public byte[] SignHash(byte[] hash)
    {
        if (_privateKey == null)
        {
            throw new CardException(Loc.T("Core_NotLoggedIn"), true);
        }

        try
        {
            // The hash is sent as given, so it must already be a digest; the mechanism is disposed
            // after each call.
            using var mechanism = Factories.MechanismFactory.Create(CKM.CKM_ECDSA);
            return _session.Sign(mechanism, _privateKey, hash);
        }
        catch (Pkcs11Exception ex) when (ex.RV is CKR.CKR_DEVICE_REMOVED or CKR.CKR_TOKEN_NOT_PRESENT
                                             or CKR.CKR_SESSION_CLOSED or CKR.CKR_SESSION_HANDLE_INVALID)
        {
            // The card is gone: every following document would fail the same way.
            throw new CardException(Loc.T("Core_CardRemoved"), true);
        }
    }

    /// <summary>Whether the certificate's issuer name contains "CEI".</summary>
    public static bool IsCeiIssued(X509Certificate2 cert) =>
        cert.GetNameInfo(X509NameType.SimpleName, true).Contains("CEI", StringComparison.OrdinalIgnoreCase);

    /// <summary>The CEI-issued holder certificates on the card's tokens, read without logging in.</summary>
    public static List<HolderCertificate> ReadHolderCertificates(string modulePath)
    {
        // This library instance is separate from any open CardSession and is disposed on return.
        using var lib = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, modulePath, AppType.MultiThreaded);
        PaceCan.ApplyTo(modulePath);
        var holder = new List<HolderCertificate>();
        foreach (var slot in lib.GetSlotList(SlotsType.WithTokenPresent))
        {
            // Each slot gets at most two passes. A full read or an unrecognized token ends the
            // loop, and any other PKCS#11 error retries once. After a second failure, the slot
            // adds nothing.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    // PKCS#11 token labels are fixed-width and blank-padded, hence the Trim;
                    // certificate labels are trimmed the same way in SlotCertificates.
                    var tokenLabel = slot.GetTokenInfo().Label.Trim();
                    foreach (var (label, cert) in SlotCertificates(slot))
                    {
                        // "CA..." labels are chain certificates, not the holder's.
                        if (!label.StartsWith("CA", StringComparison.OrdinalIgnoreCase) && IsCeiIssued(cert))
                        {
                            holder.Add(new HolderCertificate(tokenLabel, label, cert));
                        }
                    }

                    break;
                }
                // CKR_TOKEN_NOT_RECOGNIZED: the slot is skipped. Other errors get one more try
                // after a half-second pause.
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_TOKEN_NOT_RECOGNIZED)
                {
                    Log.ForContext<CardSession>().Debug("Slot {Slot}: token not recognized, skipped", slot.SlotId);
                    break;
                }
                catch (Pkcs11Exception ex)
                {
                    Log.ForContext<CardSession>().Warning(ex, "Slot {Slot}: attempt {Attempt} failed", slot.SlotId, attempt);
                    if (attempt == 1)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        return holder;
    }

    static List<(string Label, X509Certificate2 Cert)> SlotCertificates(ISlot slot)
    {
        // A read-only session with no login is enough to list certificates; it is closed when this
        // method returns.
        using var s = slot.OpenSession(SessionType.ReadOnly);
        var certs = new List<(string, X509Certificate2)>();
        foreach (var obj in s.FindAllObjects(new List<IObjectAttribute>
        {
            Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
        }))
        {
            var attrs = s.GetAttributeValue(obj, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_VALUE });
            // A certificate object that won't load is skipped instead of failing the whole listing.
            var label = attrs[0].GetValueAsString().Trim();
            try
            {
                certs.Add((label, X509CertificateLoader.LoadCertificate(attrs[1].GetValueAsByteArray())));
            }
            catch (CryptographicException ex)
            {
                Log.ForContext<CardSession>().Debug("Slot {Slot}: object {Label} is not a readable certificate ({Error})",
                    slot.SlotId, label, ex.Message);
            }
        }

        return certs;
    }

    /// <summary>
    /// Whether the token in this slot is the authentication application and carries a CEI-issued certificate.
    /// </summary>
    static bool IsCeiAuthToken(ISlot slot)
    {
        try
        {
            // The label check runs first, so certificates are only read from tokens whose label
            // contains AuthTokenLabel.
            return slot.GetTokenInfo().Label.Contains(AuthTokenLabel, StringComparison.OrdinalIgnoreCase)
                   && SlotCertificates(slot).Any(c => IsCeiIssued(c.Cert));
        }
        catch (Exception ex) when (ex is Pkcs11Exception or CryptographicException)
        {
            // A token that won't read is no match.
            return false;
        }
    }

    /// <summary>
    /// Logs in to the card's CEI authentication application with the given PIN and logs out again.
    /// </summary>
    public static CKR VerifyPin(string modulePath, string pin)
    {
        using var lib = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, modulePath, AppType.MultiThreaded);
        PaceCan.ApplyTo(modulePath);
        // Only the first matching slot is checked; with no match the result is
        // CKR_TOKEN_NOT_PRESENT instead of an exception.
        var slot = lib.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(IsCeiAuthToken);
        if (slot == null)
        {
            return CKR.CKR_TOKEN_NOT_PRESENT;
        }

        using var session = slot.OpenSession(SessionType.ReadOnly);
        try
        {
            // An already-logged-in user counts as success; any other login failure returns its
            // code, such as CKR_PIN_INCORRECT, for the caller to interpret.
            session.Login(CKU.CKU_USER, pin);
        }
        catch (Pkcs11Exception ex) when (ex.RV != CKR.CKR_USER_ALREADY_LOGGED_IN)
        {
            return ex.RV;
        }

        try
        {
            session.Logout();
        }
        catch (Pkcs11Exception)
        {
            // Ignore logout failures - we still have the result.
        }

        return CKR.CKR_OK;
    }

    public void Dispose()
    {
        // Logout is attempted only after a successful Login, and its errors are swallowed so that
        // they do not stop the session and library from being released.
        try { if (_privateKey != null) { _session.Logout(); } } catch { }
        _session.Dispose();
        _lib.Dispose();
    }

    /// <param name="TokenLabel">The slot's token label, e.g. "PKI Application".</param>
    /// <param name="Label">The certificate's PKCS#11 label.</param>
    public sealed record HolderCertificate(string TokenLabel, string Label, X509Certificate2 Certificate);
}

/*
 * Builds one bilingual text table at type initialization and answers lookups from it by key and
 * language. Seven private properties each return an array of (key, Romanian, English) triples
 * grouped by screen or feature. Build walks those arrays and merges them into a single dictionary
 * held in All. After that, Get and Keys only read that dictionary and nothing writes to it again,
 * so callers need no setup or call order; the first use of any member triggers the build. Texts
 * that contain placeholders such as {0} are returned as raw templates, and filling them is left to
 * the caller.
 */
using System.Collections.Generic;

namespace ReadCI.Core.Localization;

/// <summary>
/// The shared string table. Each key holds a Romanian and an English text;
/// every frontend reads from the same keys.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Static field initializer, so Build runs once, inside the type initializer, before the first
    /// use of any Strings member. The field reference is readonly, but the Dictionary itself is
    /// mutable. Nothing in this class writes to it after Build returns, and outside code sees it
    /// only through Keys and Get. Dictionary supports many concurrent readers as long as no writer
    /// runs, which is the case here. If Build throws, the runtime wraps the error in a
    /// TypeInitializationException, and every later access to Strings fails the same way.
    /// </summary>
    static readonly Dictionary<string, (string Ro, string En)> All = Build();

    /// <summary>
    /// Merges all the feature tables into one map from key to a (Ro, En) pair. The tables are
    /// properties rather than fields, so each one is built when it is read here. That means this
    /// initializer does not depend on the order in which static members are declared further down
    /// the class. A table could sit below All in the file and still be filled in at this point.
    /// Every key must be unique across all seven tables. The first repeated key makes Add throw,
    /// and the type fails to initialize.
    /// </summary>
    static Dictionary<string, (string Ro, string En)> Build()
    {
        // Uses the default string comparer, which is ordinal and case-sensitive. A lookup for
        // "main_tabread" does not find "Main_TabRead", so Get falls back to returning the key text
        // as it was passed. Culture and accent rules play no part in matching.
        var d = new Dictionary<string, (string Ro, string En)>();
        // Each property read allocates a fresh array, and this runs only once, so that cost is
        // paid a single time. The tuples are deconstructed by position, so the element names in
        // the arrays (Key, Ro, En) do not matter here. Only their order matters: key first, then
        // Romanian, then English. A new table added to the class is not looked up until it is
        // listed in this array. Until then, Get returns its keys unchanged.
        foreach (var tbl in new[] { Main, Sign, Verify, About, Core, Update, Mai })
            foreach (var (key, ro, en) in tbl)
                d.Add(key, (ro, en));
        // At this point the dictionary's count equals the sum of the entries in all seven tables,
        // because a duplicate would already have stopped the build with an exception. No entry
        // from one table overwrites an entry from another.
        return d;
    }

    /// <summary>
    /// Exposes the live key view of All as a read-only collection, with no copy made. Because All
    /// never changes after Build, the contents and count are fixed for the life of the process.
    /// Dictionary does not document an enumeration order, so nothing should depend on keys coming
    /// back grouped by table or in declaration order.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => All.Keys;

    /// <summary>
    /// Looks up key and returns the text for lang. It does no formatting, so placeholders come back
    /// untouched. For example, Get("Core_ReadRetry", Lang.En) returns "The card did not respond;
    /// retrying ({0}/{1})…". Passing that to string.Format with 2 and 3 gives "retrying (2/3)…". A
    /// null key makes Dictionary.TryGetValue throw ArgumentNullException rather than reach the
    /// fallback below.
    /// </summary>
    public static string Get(string key, Lang lang)
    {
        // A key that is not in the table is returned unchanged as the display text, in either
        // language. For example, Get("Main_Missing", Lang.Ro) returns "Main_Missing". The call
        // never throws for an unknown key, and the raw key simply appears where the text would be.
        if (!All.TryGetValue(key, out var t)) return key;
        // Only Lang.En selects the English text. Lang.Ro, and any other value of the enum
        // including one that is not defined, gets the Romanian text. For example, "Main_TabRead"
        // yields "READ" for Lang.En and "CITIRE" for everything else. Where both languages hold
        // the same string, as with "About_Card" or "Lang_Ro", the choice of language makes no
        // visible difference.
        return lang == Lang.En ? t.En : t.Ro;
    }

    // MAI middleware install: status lines and the install button.
    static (string Key, string Ro, string En)[] Mai => new[]
    {
        ("Mai_Downloading", "Middleware-ul MAI (IDPlugClassic) nu este instalat; fără el nu merg certificatele și semnarea. Îl descarc de pe hub.mai.gov.ro…", "The MAI middleware (IDPlugClassic) is not installed; certificates and signing need it. Downloading it from hub.mai.gov.ro…"),
        ("Mai_Installing", "Instalez middleware-ul MAI. Windows îți cere acordul (UAC) doar pentru instalatorul MAI.", "Installing the MAI middleware. Windows asks for your consent (UAC) only for the MAI installer."),
        ("Mai_Installed", "Middleware-ul MAI a fost instalat. Certificatele și semnarea sunt disponibile.", "The MAI middleware is installed. Certificates and signing are available."),
        ("Mai_Reboot", "Middleware-ul MAI a fost instalat și cere o repornire a calculatorului; repornește-l când îți convine.", "The MAI middleware is installed and asks for a restart of the computer; restart it when convenient."),
        ("Mai_Declined", "Middleware-ul MAI nu a fost instalat. Fără el nu merg certificatele și semnarea; îl poți instala oricând de aici.", "The MAI middleware was not installed. Certificates and signing need it; you can install it from here at any time."),
        ("Mai_Missing", "Middleware-ul MAI (IDPlugClassic) nu este instalat; fără el nu merg certificatele și semnarea.", "The MAI middleware (IDPlugClassic) is not installed; certificates and signing need it."),
        ("Mai_MissingLinux", "Middleware-ul MAI (IDPlugClassic) nu este instalat; fără el nu merg certificatele și semnarea. Rulează din nou scriptul de instalare ReadCI, care îl instalează.", "The MAI middleware (IDPlugClassic) is not installed; certificates and signing need it. Run the ReadCI install script again; it installs it."),
        ("Mai_Failed", "Middleware-ul MAI nu s-a instalat: {0}. Încearcă din nou sau instalează-l de pe hub.mai.gov.ro/aplicatie-cei.", "The MAI middleware was not installed: {0}. Try again or install it from hub.mai.gov.ro/aplicatie-cei."),
        ("Mai_FailedCode", "Instalatorul MAI s-a oprit cu codul {0}. Încearcă din nou sau instalează-l de pe hub.mai.gov.ro/aplicatie-cei.", "The MAI installer stopped with code {0}. Try again or install it from hub.mai.gov.ro/aplicatie-cei."),
        ("Mai_BadSignature", "Fișierul descărcat nu poartă semnătura IDEMIA, așa că nu l-am rulat. Încearcă din nou sau instalează middleware-ul de pe hub.mai.gov.ro/aplicatie-cei.", "The downloaded file does not carry the IDEMIA signature, so it was not run. Try again or install the middleware from hub.mai.gov.ro/aplicatie-cei."),
        ("Mai_Install", "INSTALEAZĂ", "INSTALL"),
    };

    // ── About dialog ──────────────────────────────────────────────────────────
    static (string Key, string Ro, string En)[] About => new[]
    {
        ("About_Title", "Despre ReadCI", "About ReadCI"),
        ("About_Copy", "COPIAZĂ INFORMAȚII DE DIAGNOSTIC", "COPY DIAGNOSTIC INFO"),
        ("About_Close", "ÎNCHIDE", "CLOSE"),
        ("About_Desc", "Cititor și semnătură electronică pentru cartea electronică de identitate (CEI). Datele rămân pe acest calculator.", "Reader and electronic signature for the Romanian electronic identity card (CEI). Your data stays on this computer."),
        ("About_Status", "STAREA COMPONENTELOR", "COMPONENT STATUS"),
        ("About_ThirdParty", "COMPONENTE TERȚE", "THIRD-PARTY COMPONENTS"),
        ("About_MaiNote", "Middleware-ul MAI IDPlugClassic (IDEMIA) se instalează separat și nu face parte din ReadCI.", "The MAI IDPlugClassic middleware (IDEMIA) is installed separately and is not part of ReadCI."),
        ("About_Copyright", "© 2026 Dan Exemplu · uz intern", "© 2026 Dan Exemplu · internal use"),
        ("About_Reader", "Cititor", "Reader"),
        ("About_Card", "Card", "Card"),
        ("About_Mai", "Middleware MAI", "MAI middleware"),
        ("About_OpenSc", "OpenSC", "OpenSC"),
        ("About_System", "Sistem", "System"),
        ("About_NotFound", "negăsit", "not found"),
        ("About_Present", "prezent", "present"),
        ("About_Missing", "lipsă", "missing"),
        ("About_NotInstalled", "neinstalat", "not installed"),
        ("About_Bundled", "inclus în aplicație", "bundled with the app"),
        ("About_FromSystem", "din sistem", "from the system"),
        ("About_CheckUpdates", "CAUTĂ ACTUALIZĂRI", "CHECK FOR UPDATES"),
        ("About_Checking", "Se caută…", "Checking…"),
        ("About_UpToDate", "Ai ultima versiune.", "You have the latest version."),
        ("About_UpdateAvailable", "Versiune nouă: {0}.", "New version available: {0}."),
    };

    // ── Core: card, PIN, signing and verification messages ────────────────────
    static (string Key, string Ro, string En)[] Core => new[]
    {
        ("Core_NoMiddleware", "Middleware-ul MAI (IDPlugClassic) nu este instalat.", "The MAI middleware (IDPlugClassic) is not installed."),
        ("Core_ModuleLoad", "Modulul MAI nu a putut fi încărcat: {0}", "The MAI module could not be loaded: {0}"),
        ("Core_NoCard", "Niciun card în cititor.", "No card in the reader."),
        ("Core_NoSignCert", "Nu am găsit în cititoare o carte de identitate cu certificat de semnătură avansată.", "No identity card with an advanced signature certificate was found in the readers."),
        ("Core_PinWrong", "PIN de semnătură greșit. Atenție: după mai multe încercări greșite PIN-ul se blochează.", "Wrong signature PIN. Careful: the PIN locks after several wrong attempts."),
        ("Core_PinLocked", "PIN-ul de semnătură este blocat. Deblocarea se face cu PUK, din aplicația MAI.", "The signature PIN is locked. Unlock it with the PUK in the MAI application."),
        ("Core_PinLen", "PIN-ul de semnătură are 6–12 cifre.", "The signature PIN has 6–12 digits."),
        ("Core_LoginFailed", "Autentificarea a eșuat ({0}).", "Authentication failed ({0})."),
        ("Core_NoPrivateKey", "Cheia privată de semnătură nu a fost găsită pe card.", "The signature private key was not found on the card."),
        ("Core_NotLoggedIn", "Nu ești autentificat cu PIN-ul de semnătură.", "You are not logged in with the signature PIN."),
        ("Core_CardRemoved", "Cardul a fost scos din cititor.", "The card was removed from the reader."),
        ("Core_AlreadySigned", "PDF-ul are deja o semnătură; o nouă semnătură ar invalida-o. Folosește semnătura .p7s.", "The PDF is already signed; a new signature would invalidate it. Use a .p7s signature instead."),
        ("Core_PdfCannotOpen", "PDF-ul nu poate fi deschis: {0}", "The PDF cannot be opened: {0}"),
        ("Core_Reason", "Semnat cu ReadCI", "Signed with ReadCI"),
        ("Core_SignedBy", "Semnat digital de", "Digitally signed by"),
        ("Core_StampFooter", "ReadCI · carte electronică de identitate", "ReadCI · electronic identity card"),
        ("Core_BadByteRange", "ByteRange invalid.", "Invalid ByteRange."),
        ("Core_Unreadable", "Semnătură ilizibilă: {0}", "Unreadable signature: {0}"),
        ("Core_Mismatch", "Semnătura nu corespunde documentului: {0}", "The signature does not match the document: {0}"),
        ("Core_CanFormat", "Codul CAN are 6 cifre (tipărite pe card).", "The CAN has 6 digits (printed on the card)."),
        ("Core_ReadRetry", "Cardul nu a răspuns; încerc din nou ({0}/{1})…", "The card did not respond; retrying ({0}/{1})…"),
        ("Core_CanRejected", "Cardul nu a acceptat codul CAN. Verifică cele 6 cifre din colțul din dreapta jos, pe fața cardului.", "The card did not accept the CAN. Check the 6 digits in the bottom-right corner on the front of the card."),
        ("Core_CardNoResponse", "Cardul nu răspunde. Scoate-l și introdu-l din nou în cititor, apoi mai încearcă.", "The card is not responding. Remove it, insert it again, then try once more."),
        ("Core_AtrFailed", "opensc-tool -a a eșuat: {0}", "opensc-tool -a failed: {0}"),
        ("Core_Dg1FailedOn", "{0}: DG1 nu a putut fi citit ({1}).", "{0}: DG1 could not be read ({1})."),
        ("Core_Readers", "Cititoare cu card: {0}", "Readers with a card: {0}"),
        ("Core_ReaderUsed", "Cartea de identitate a fost citită pe: {0}", "The identity card was read on: {0}"),
        ("Core_CardAccessBlocked", "Cartea de pe „{0}” nu poate fi citită acum: dacă e pusă fără contact, middleware-ul MAI (IDplug) o folosește deja. Introdu cartea în fanta cu contact (cipul în sus) sau închide IDplug din zona de notificare, apoi ridică și repune cartea.", "The card on \"{0}\" cannot be read right now: if it lies on the contactless area, the MAI middleware (IDplug) is already using it. Insert the card into the contact slot (chip facing up), or close IDplug from the notification area, then lift and replace the card."),
        ("Core_IdPlugPaused", "Middleware-ul MAI (IDplug) e închis cât timp e deschis ReadCI, pentru că ține ocupată cartea pusă fără contact; la închiderea ReadCI revine cum era.", "The MAI middleware (IDplug) is closed while ReadCI is open, because it holds the card on the contactless reader; it is restored when ReadCI closes."),
        ("Core_CardReplace", "Ridică cartea de pe „{0}” și pune-o la loc, apoi apasă din nou „Citește datele publice”. Middleware-ul MAI (IDplug) o ținea ocupată; l-am închis cât timp e deschis ReadCI.", "Lift the card off \"{0}\" and put it back, then press \"Read public data\" again. The MAI middleware (IDplug) was holding it; it stays closed while ReadCI is open."),
        ("Core_NoCardInReaders", "Niciun card în cititoare. Pune cartea de identitate în cititor.", "No card in the readers. Put the identity card in the reader."),
        ("Core_Dg1Read", "DG1 citit ({0} octeți), MRZ interpretat.", "DG1 read ({0} bytes), MRZ parsed."),
        ("Core_Dg2Read", "Poza din DG2 extrasă ({0} octeți, {1}).", "DG2 photo extracted ({0} bytes, {1})."),
        ("Core_Dg2Missing", "Poza nu a fost găsită în DG2.", "DG2 photo not found in the response."),
        ("Core_NoPkcs11", "Niciun modul PKCS#11 găsit pentru acest sistem. Instalează middleware-ul oficial MAI (IDPlugClassic) sau OpenSC.", "No PKCS#11 module found on this system. Install the official MAI middleware (IDPlugClassic) or OpenSC."),
        ("Core_CeiToken", "Token CEI: {0}", "CEI token: {0}"),
        ("Core_CertsReadFailed", "Certificatele nu au putut fi citite: {0}", "The certificates could not be read: {0}"),
        ("Core_CertsFound", "Certificate găsite: {0}.", "Certificates found: {0}."),
        ("Core_PinOk", "PIN verificat cu succes.", "PIN verified successfully."),
        ("Core_PinCheckWrong", "PIN greșit. Atenție: după mai multe încercări greșite PIN-ul se blochează.", "Wrong PIN. Careful: the PIN locks after several wrong attempts."),
        ("Core_PinCheckLocked", "PIN-ul este blocat. Deblocarea se face cu PUK, din aplicația MAI.", "The PIN is locked. Unlock it with the PUK in the MAI application."),
        ("Core_PinCheckFailed", "PIN-ul nu a putut fi verificat: {0}", "The PIN could not be verified: {0}"),
        ("Core_PinNoCeiToken", "Nu am găsit pe card aplicația de autentificare CEI („PKI Application”); PIN-ul nu a fost încercat.", "The CEI authentication application (\"PKI Application\") was not found on the card; the PIN was not tried."),
        ("Core_Timeout", "timeout după {0}s", "timed out after {0}s"),
    };

    // Update notification and dialog.
    static (string Key, string Ro, string En)[] Update => new[]
    {
        ("Update_ToastTitle", "Versiune nouă disponibilă", "A new version is available"),
        ("Update_ViewNotes", "VEZI NOUTĂȚILE", "SEE WHAT'S NEW"),
        ("Update_Install", "ACTUALIZEAZĂ", "UPDATE"),
        ("Update_WhatsNewTitle", "Noutăți în ReadCI", "What's new in ReadCI"),
        ("Update_Later", "MAI TÂRZIU", "LATER"),
        ("Update_InstallNow", "ACTUALIZEAZĂ ACUM", "UPDATE NOW"),
        ("Update_FromTo", "Versiunea ta: {0}  →  nouă: {1}", "Your version: {0}  →  new: {1}"),
        ("Update_Released", "Publicată pe {0}", "Released on {0}"),
        ("Update_NoNotes", "Îmbunătățiri și remedieri.", "Improvements and fixes."),
    };

    // ── Verify-a-signature window ─────────────────────────────────────────────
    static (string Key, string Ro, string En)[] Verify => new[]
    {
        ("Verify_Title", "Verifică o semnătură", "Verify a signature"),
        ("Verify_Help", "Alege un PDF semnat, un fișier .p7s sau documentul care are un .p7s alături.", "Choose a signed PDF, a .p7s file, or a document that has a .p7s next to it."),
        ("Verify_Pick", "ALEGE FIȘIER…", "CHOOSE FILE…"),
        ("Verify_NoSigs", "PDF-ul nu conține semnături.", "The PDF contains no signatures."),
        ("Verify_NoP7s", "Nu am găsit fișierul .p7s alături.", "No .p7s file found next to it."),
        ("Verify_MissingDoc", "Lipsește documentul semnat: {0}", "The signed document is missing: {0}"),
        ("Verify_Error", "Eroare: {0}", "Error: {0}"),
        ("Verify_ChainHint", "Lanțul MAI nu poate fi verificat încă: semnează o dată cu cardul ca aplicația să-și salveze certificatele CA.", "The MAI chain cannot be checked yet: sign once with the card so the app can save the CA certificates."),
        ("Verify_Invalid", "✗ Semnătură INVALIDĂ", "✗ INVALID signature"),
        ("Verify_Appended", "⚠ Validă, dar documentul a fost completat după semnare", "⚠ Valid, but the document was changed after signing"),
        ("Verify_ValidMai", "✓ Semnătură validă · emisă de MAI", "✓ Valid signature · issued by MAI"),
        ("Verify_ValidUnknown", "✓ Semnătură validă · emitent neverificat", "✓ Valid signature · issuer not verified"),
        ("Verify_Signer", "Semnatar: {0}", "Signer: {0}"),
        ("Verify_Issuer", "Emitent: {0}", "Issuer: {0}"),
        ("Verify_SignedAt", "Semnat la: {0}", "Signed on: {0}"),
        ("Verify_PickTitle", "Alege documentul semnat", "Choose the signed document"),
    };

    // ── The main window ────────────────────────
    static (string Key, string Ro, string En)[] Main => new[]
    {
        ("Lang_Ro", "RO", "RO"),
        ("Lang_En", "EN", "EN"),
        ("Main_Subtitle", "Cititor de carte electronică de identitate", "Electronic identity card reader"),
        ("Main_About", "ⓘ DESPRE", "ⓘ ABOUT"),
        ("Main_TabRead", "CITIRE", "READ"),
        ("Main_TabSign", "SEMNARE", "SIGN"),
        ("Main_TabVerify", "VERIFICĂ", "VERIFY"),
        ("Main_Can", "Cod CAN", "CAN code"),
        ("Main_CanHint", "6 cifre de pe card", "6 digits printed on the card"),
        ("Main_ReadPublic", "CITEȘTE DATELE PUBLICE", "READ PUBLIC DATA"),
        ("Main_Optional", "opțional", "optional"),
        ("Main_Certs", "CERTIFICATE", "CERTIFICATES"),
        ("Main_Log", "Jurnal tehnic", "Technical log"),
        ("Main_CardHeader", "ROMÂNIA · CARTE DE IDENTITATE", "ROMANIA · IDENTITY CARD"),
        ("Main_NoPhoto", "Fără poză", "No photo"),
        ("Main_SavePhoto", "⬇  SALVEAZĂ POZA", "⬇  SAVE PHOTO"),
        ("Main_DocData", "Date din document", "Document data"),
        ("Main_DocType", "TIP DOCUMENT", "DOCUMENT TYPE"),
        ("Main_DocNumber", "SERIE / NUMĂR", "SERIES / NUMBER"),
        ("Main_Nationality", "CETĂȚENIE", "NATIONALITY"),
        ("Main_Cnp", "CNP", "PERSONAL NO. (CNP)"),
        ("Main_Sex", "SEX", "SEX"),
        ("Main_Birth", "DATA NAȘTERII", "DATE OF BIRTH"),
        ("Main_Expiry", "EXPIRĂ LA", "EXPIRES ON"),
        ("Main_CertsCaption", "CERTIFICATE", "CERTIFICATES"),
        ("Main_Searching", "Se caută cititorul…", "Looking for the reader…"),
        ("Main_NoDevice", "Conectați dispozitivul", "Connect the reader"),
        ("Main_NoDeviceInfo", "Nu este conectat niciun cititor de carduri. Conectați dispozitivul la un port USB.", "No card reader is connected. Plug the reader into a USB port."),
        ("Main_DeviceNotResponding", "Dispozitivul nu răspunde", "The reader is not responding"),
        ("Main_DeviceNotRespondingInfo", "Cititorul de carduri nu răspunde. Scoateți-l din USB, așteptați câteva secunde și conectați-l din nou (eventual în alt port USB).", "The card reader is not responding. Unplug it, wait a few seconds and plug it in again (possibly into another USB port)."),
        ("Main_NoCei", "Aplicați/introduceți CEI", "Place/insert the ID card"),
        ("Main_NoCeiInfo", "Dispozitiv detectat. Aplicați cartea electronică de identitate (CEI) pe dispozitiv sau introduceți-o în fantă, cu cipul în sus. Dacă este deja pusă: ridicați/scoateți CEI de pe/din dispozitiv, așteptați câteva secunde și repuneți/reintroduceți CEI.", "Reader detected. Place the electronic ID card on the reader or insert it into the slot, chip facing up. If it is already there: lift/remove the card, wait a few seconds and put it back / insert it again."),
        ("Main_CeiBlocked", "Ridicați și repuneți CEI", "Lift and replace the ID card"),
        ("Main_CeiBlockedInfo", "CEI este ținută ocupată de alt program (middleware-ul MAI). Ridicați/scoateți CEI de pe/din dispozitiv, așteptați câteva secunde și repuneți/reintroduceți CEI.", "The ID card is held by another program (the MAI middleware). Lift/remove the card, wait a few seconds and put it back / insert it again."),
        ("Main_PinVerified", "PIN verificat", "PIN verified"),
        ("Main_PinWrongShort", "PIN respins", "PIN rejected"),
        ("Main_FormCleared", "CEI a fost scoasă: datele din formular au fost șterse.", "The ID card was removed: the form data was cleared."),
        ("Main_CeiContactless", "CEI detectată (fără contact)", "ID card detected (contactless)"),
        ("Main_CeiContact", "CEI detectată (în fantă)", "ID card detected (contact slot)"),
        ("Main_Reading", "Se citește…", "Reading…"),
        ("Main_DataRead", "Date citite", "Data read"),
        ("Main_DataFailed", "Datele nu au putut fi citite", "The data could not be read"),
        ("Main_ReadError", "Eroare la citire", "Read error"),
        ("Main_ValidUntil", "  · valabil până {0}", "  · valid until {0}"),
        ("Main_NoCerts", "Niciun certificat citit. Apăsați din nou „Certificate”; dacă se repetă, verificați că middleware-ul MAI (IDPlugClassic) e instalat — detalii în jurnalul tehnic.", "No certificate read. Press \"Certificates\" again; if it happens again, check that the MAI middleware (IDPlugClassic) is installed — details in the technical log."),
        ("Main_WindowTitle", "ReadCI {0}", "ReadCI {0}"),
        ("Main_UpdateButton", "⬆ ACTUALIZARE", "⬆ UPDATE"),
        ("Main_UpdateTip", "Versiune nouă: {0}. Click pentru instalare și repornire.", "New version: {0}. Click to install and restart."),
        ("Main_Updating", "Se actualizează… {0}%", "Updating… {0}%"),
        ("Main_UpdateFailed", "Actualizarea a eșuat: {0}", "Update failed: {0}"),
        ("Main_UpdateNoWrite", "Nu am drept de scriere în {0}. Reinstalează cu scriptul de pe ci.example.", "Cannot write to {0}. Reinstall with the script from ci.example."),
        ("Main_UpdateDevBuild", "Actualizarea merge doar pentru aplicația instalată.", "Updating only works for the installed app."),
        ("Main_ReadingAttempt", "Se citește… (încercarea {0}/{1})", "Reading… (attempt {0}/{1})"),
        ("Main_PhotoShowFailed", "Poza nu a putut fi afișată (format {0}): {1}", "The photo could not be shown (format {0}): {1}"),
        ("Main_CertsError", "Eroare la citirea certificatelor: {0}", "Error reading the certificates: {0}"),
        ("Main_PrintSheet", "🖨  TIPĂREȘTE FIȘA", "🖨  PRINT SHEET"),
        ("Main_PrintError", "Eroare la generarea fișei: {0}", "Error creating the sheet: {0}"),
        ("Sheet_Title", "Fișă date de identitate", "Identity data sheet"),
        ("Sheet_Printed", "Generată la {0}", "Generated on {0}"),
        ("Sheet_Surname", "NUME", "SURNAME"),
        ("Sheet_GivenNames", "PRENUME", "GIVEN NAMES"),
        ("Sheet_IssuingState", "STAT EMITENT", "ISSUING STATE"),
        ("Sheet_Mrz", "ZONA MRZ", "MRZ"),
        ("Sheet_Footer", "Generat de ReadCI {0} din cipul cărții de identitate", "Generated by ReadCI {0} from the identity card chip"),
        ("Print_Title", "Tipărire fișă", "Print sheet"),
        ("Print_Printer", "Imprimantă", "Printer"),
        ("Print_Print", "TIPĂREȘTE", "PRINT"),
        ("Print_Close", "ÎNCHIDE", "CLOSE"),
        ("Print_NoPrinters", "Nu am găsit nicio imprimantă instalată.", "No installed printer was found."),
        ("Print_Sending", "Se trimite la imprimantă…", "Sending to the printer…"),
        ("Print_Sent", "Trimis la {0}.", "Sent to {0}."),
        ("Print_Failed", "Tipărirea a eșuat: {0}", "Printing failed: {0}"),
        ("Main_PhotoSaveError", "Eroare la salvarea pozei: {0}", "Error saving the photo: {0}"),
    };

    // ── The signing tab ───────────────────────────────────────────────────────
    static (string Key, string Ro, string En)[] Sign => new[]
    {
        ("Sign_Documents", "Documente", "Documents"),
        ("Sign_Add", "ADAUGĂ…", "ADD…"),
        ("Sign_Remove", "ELIMINĂ", "REMOVE"),
        ("Sign_Help", "PDF: semnătură în document (click pe pagină pentru casetă). Alte fișiere: semnătură .p7s alături.", "PDF: signature inside the document (click the page to place the box). Other files: a .p7s signature next to them."),
        ("Sign_SamePos", "Aceeași poziție pentru toate PDF-urile", "Same position for all PDFs"),
        ("Sign_NoBox", "FĂRĂ CASETĂ", "NO BOX"),
        ("Sign_BoxLabel", "Semnătură", "Signature"),
        ("Sign_Pin", "PIN de semnătură (6–12 cifre)", "Signature PIN (6–12 digits)"),
        ("Sign_Sign", "SEMNEAZĂ", "SIGN"),
        ("Sign_CertLater", "Certificatul se citește la semnare.", "The certificate is read when signing."),
        ("Sign_OpenFolder", "DESCHIDE FOLDERUL", "OPEN FOLDER"),
        ("Sign_NoPreview", "Fără previzualizare (.p7s)", "No preview (.p7s)"),
        ("Sign_CannotShow", "PDF-ul nu poate fi afișat: {0}", "The PDF cannot be displayed: {0}"),
        ("Sign_AddOne", "Adaugă cel puțin un document.", "Add at least one document."),
        ("Sign_PinLen", "PIN-ul de semnătură are 6–12 cifre.", "The signature PIN has 6–12 digits."),
        ("Sign_CertInfo", "{0} · valabil până {1}", "{0} · valid until {1}"),
        ("Sign_Error", "Eroare: {0}", "Error: {0}"),
        ("Sign_Stopped", "Semnarea s-a oprit: {0}", "Signing stopped: {0}"),
        ("Sign_Page", "Pagina {0} / {1}", "Page {0} / {1}"),
        ("Sign_PickTitle", "Alege documentele de semnat", "Choose the documents to sign"),
    };
}

using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ReadCI.Core.Update;

namespace ReadCI.Core;

/// <summary>
/// Installs the ID-Plug middleware (IDEMIA, v4.5.0).
///
/// ReadCI only talks to the card; the card needs this middleware. Its MSI is
/// downloaded and run directly.
/// </summary>
public static class IdPlugInstaller
{
    /// <summary>Direct link to the MSI.</summary>
    public const string MsiUrl = "https://hub.mai.gov.ro/cei/info/descarca-middleware?versiune=450win";

    public const string Publisher = "IDEMIA";

    /// <summary>ERROR_CANCELLED — the user clicked No on the UAC prompt.</summary>
    private const int ErrorCancelled = 1223;

    public enum Result
    {
        Installed,
        RebootRequired,
        /// <summary>UAC denied or the user cancelled the MSI.</summary>
        Declined,
        Failed
    }

    public static bool IsInstalled => PlatformPaths.IdPlugModule() != null;

    /// <summary>MSI installers need Windows.</summary>
    public static bool CanInstall => OperatingSystem.IsWindows();

    public static Task DownloadAsync(HttpClient http, string target,
        IProgress<double>? progress = null, CancellationToken ct = default) =>
        Updater.DownloadAsync(http, new Uri(MsiUrl), target, 0, progress, ct);

    /// <summary>
    /// Runs the MSI elevated: passive UI with a progress bar, no forced restart.
    /// </summary>
    public static async Task<(Result Result, int ExitCode)> InstallAsync(string msi, CancellationToken ct = default)
    {
        // Passive shows progress without questions; norestart and REBOOT=ReallySuppress keep the
        // MSI from rebooting, which it then reports as 3010.
        var start = new ProcessStartInfo("msiexec.exe",
            $"/i \"{msi}\" /passive /norestart REBOOT=ReallySuppress")
        {
            UseShellExecute = true,
            Verb = "runas"
        };

        Process? p;
        try
        {
            p = Process.Start(start);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return (Result.Declined, ErrorCancelled);
        }
        // Process.Start can return null with shell execute, when no new process is created.
        if (p == null)
            return (Result.Failed, -1);

        using (p)
        {
            // Cancelling stops only the wait and throws; msiexec keeps running.
            await p.WaitForExitAsync(ct);
            return (FromExitCode(p.ExitCode), p.ExitCode);
        }
    }

    /// <summary>
    /// 1602 is the user cancelling inside the MSI UI, grouped with a refused UAC prompt as
    /// Declined.
    /// </summary>
    public static Result FromExitCode(int code) => code switch
    {
        // 3010: a reboot is needed. 1641: the MSI already started the reboot.
        0 => Result.Installed,
        3010 or 1641 => Result.RebootRequired,
        ErrorCancelled or 1602 => Result.Declined,
        _ => Result.Failed
    };

    /// <summary>
    /// The installer's signature must be valid and its signer the publisher.
    /// </summary>
    public static bool IsSignedByPublisher(string path)
    {
        // Authenticode is checked first; the signer name alone is not enough.
        if (!OperatingSystem.IsWindows() || !VerifyAuthenticode(path))
            return false;
        try
        {
            using var cert = new X509Certificate2(X509Certificate2.CreateFromSignedFile(path));
            return IsPublisherName(cert.GetNameInfo(X509NameType.SimpleName, false));
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Prefix match, case-insensitive: any signer name beginning with the publisher passes.
    /// </summary>
    public static bool IsPublisherName(string? cn) =>
        cn != null && cn.StartsWith(Publisher, StringComparison.OrdinalIgnoreCase);

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2 over the file's signature.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

    private static bool VerifyAuthenticode(string path)
    {
        // Both unmanaged buffers must outlive WinVerifyTrust, hence the finally block frees them.
        nint pathBuffer = Marshal.StringToHGlobalUni(path);
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = pathBuffer
        };
        nint fileInfoBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoBuffer, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,            // WTD_UI_NONE
                fdwRevocationChecks = 0,   // WTD_REVOKE_NONE — offline is fine
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = fileInfoBuffer
            };
            var action = GenericVerifyV2;
            // Zero is the only success result; every non-zero code counts as unsigned.
            return WinVerifyTrust(nint.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoBuffer);
            Marshal.FreeHGlobal(pathBuffer);
        }
    }

    /// <summary>
    /// Field order and sizes must match the native WINTRUST_DATA layout, or the call reads garbage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData; public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData; public nint pwszURLReference;
        public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
}

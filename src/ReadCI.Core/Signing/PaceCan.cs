using System.Runtime.InteropServices;
using Serilog;

namespace ReadCI.Core.Signing;

/// <summary>
/// Hands a six-digit CAN to the PKCS#11 module for PACE through its C_SetPaceCredential
/// export, if the module has one.
/// </summary>
/// <remarks>
/// This is best-effort: a module without the export is left alone, and any failure is only logged.
/// </remarks>
public static class PaceCan
{
    const string Export = "C_SetPaceCredential";

    /// <summary>Slot argument passed to the export.</summary>
    const uint AllSlots = 0;

    /// <summary>Credential type for a CAN.</summary>
    const uint TypeCan = 2;

    /// <summary>The CAN to give the module for PACE. Six digits, or null for none.</summary>
    public static string? Current { get; set; }

    // CK_ULONG is 32-bit on Windows and pointer-sized elsewhere.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate uint SetPaceCredentialWin(uint slot, uint type, byte[] value, uint len, byte flag);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nuint SetPaceCredentialUnix(nuint slot, nuint type, byte[] value, nuint len, byte flag);

    public static bool IsValid(string? can) => can is { Length: 6 } && can.All(char.IsAsciiDigit);

    internal static void ApplyTo(string? modulePath)
    {
        var can = Current;
        // Nothing happens unless a valid CAN is set and the module can be loaded by path.
        if (!IsValid(can) || !NativeLibrary.TryLoad(modulePath, out var module))
        {
            return;
        }

        var logger = Log.ForContext(typeof(PaceCan));
        try
        {
            if (!NativeLibrary.TryGetExport(module, Export, out var export))
            {
                logger.Debug("{Module} has no {Export}", modulePath, Export);
                return;
            }

            // IsValid has passed, so the CAN is exactly six ASCII digits and gives six bytes.
            var bytes = System.Text.Encoding.ASCII.GetBytes(can!);
            var rv = OperatingSystem.IsWindows()
                ? Marshal.GetDelegateForFunctionPointer<SetPaceCredentialWin>(export)(AllSlots, TypeCan, bytes, (uint)bytes.Length, 0)
                : Marshal.GetDelegateForFunctionPointer<SetPaceCredentialUnix>(export)(AllSlots, TypeCan, bytes, (nuint)bytes.Length, 0);
            // Zero is CKR_OK; any other value is only logged, as a hex number.
            if (rv == 0)
            {
                logger.Information("CAN given to the PKCS#11 module for PACE");
            }
            else
            {
                logger.Warning("{Export} returned {Rv:X}", Export, rv);
            }
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "{Export} failed", Export);
        }
        finally
        {
            // This only releases the handle taken by TryLoad, which was added to the module load
            // already made by the caller.
            NativeLibrary.Free(module);
        }
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TellaLor.Services.Activation;

/// <summary>
/// Where the sign-in token lives between runs. Encrypted with the Windows account key, so a copied
/// file - or another account on the same machine - cannot read it.
/// </summary>
internal static class TokenStore
{
    /// <summary>
    /// Different from the Scope used by the licence and saved-login stores, so one store's bytes
    /// never decrypt as another's.
    /// </summary>
    static readonly byte[] Scope = Encoding.UTF8.GetBytes("TellaLor.Activation.v1");

    /// <summary>Tests only - the store normally lives in the portable folder.</summary>
    internal static string? PathOverride { get; set; }
    private static string Path => PathOverride ?? TellaLor.Data.PortablePaths.TokenPath;
    /// <summary>
    /// Marker file with no contents; only its existence is checked.
    /// </summary>
    private static string Seen => Path + ".seen";

    /// <summary>False when this looks like the very first run of the portable copy on THIS
    /// computer. On an installed copy this is always true.</summary>
    internal static bool MachineHasSignedInBefore =>
        !TellaLor.Data.PortablePaths.IsPortable || File.Exists(Seen);

    /// <summary>
    /// Null covers a missing, corrupt or foreign-user file alike.
    /// </summary>
    public static string? Read()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var cipher = File.ReadAllBytes(Path);
            var plain = ProtectedData.Unprotect(cipher, Scope, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            // Unreadable or corrupt - treated as signed out, never as an error the
            // shop has to deal with.
            return null;
        }
    }

    /// <summary>
    /// Unlike Read and Clear, this lets exceptions through, so a failed save reaches the caller.
    /// </summary>
    public static void Write(string token)
    {
        var info = new FileInfo(Path);
        info.Directory?.Create();
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Scope, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path, cipher);
        // Set only after the token was written, so a failed write leaves no marker. Clear never
        // removes it, so this computer counts as seen even after signing out.
        if (TellaLor.Data.PortablePaths.IsPortable) File.WriteAllText(Seen, "");
    }

    public static void Clear()
    {
        try
        {
            // Deleting only the token leaves the saved login in place.
            if (File.Exists(Path)) File.Delete(Path);
        }
        catch (IOException)
        {
        }
    }
}

using System.Security.Cryptography;
using System.Text;

namespace TellaLor.Shop.Auth;

/// <summary>
/// How an account's password is kept: PBKDF2-HMAC-SHA256 with a random salt and a
/// work factor stored beside the hash. Never stored as plain text, never logged,
/// never shown.
///
/// Older stored passwords are moved to this format quietly, at the next login each
/// account makes.
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const string Prefix = "pbkdf2-sha256";

    /// <summary>A password as it is stored: the format, the work factor, the salt and the hash.</summary>
    public static string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(password, salt, Iterations);

        // The four parts are joined with '$'. Base64 never contains '$', so Verify's split always
        // yields exactly four parts.
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// Whether a typed password is the right one for a stored hash.
    ///
    /// The comparison is over every byte rather than stopping at the first wrong one,
    /// so how long a wrong password takes does not say how much of it was right.
    /// </summary>
    public static bool Verify(string password, string stored)
    {
        // Empty input returns false here, so Hash's throw on an empty password is never reached
        // through Verify.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(stored)) return false;

        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != Prefix) return false;

        // The work factor is read from the stored string, so hashes made with a lower count still
        // verify until NeedsRehash replaces them.
        if (!int.TryParse(parts[1], out var iterations) || iterations <= 0) return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // The hash is derived at the stored length, so both arrays match in size before the
        // fixed-time comparison.
        var actual = Derive(password, salt, iterations, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Whether a hash was made under an older or weaker rule.
    ///
    /// An account whose next login checks out gets <see cref="Hash"/> over it - which is
    /// how a shop that was set up before this format moves onto it without anybody
    /// being asked for a new password.
    /// </summary>
    public static bool NeedsRehash(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;

        var parts = stored.Split('$');
        // Anything not in this format, such as an older scheme, always counts as needing a rehash.
        if (parts.Length != 4 || parts[0] != Prefix) return true;
        // For example, a hash stored at 100000 iterations is below 210000, so it is rewritten at
        // the next good login.
        return !int.TryParse(parts[1], out var iterations) || iterations < Iterations;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations, int length = HashBytes) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations,
            HashAlgorithmName.SHA256, length);
}

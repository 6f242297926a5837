using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TellaLor.Data;

namespace TellaLor.Services.Activation;

/// <summary>
/// The server's view of the plan. Status is matched as plain strings here, so a renamed status
/// falls through to the default cases below.
/// </summary>
public sealed record Entitlement(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("endsAt")] DateTime? EndsAt,
    [property: JsonPropertyName("daysLeft")] int? DaysLeft,
    [property: JsonPropertyName("message")] string? Message)
{
    [JsonPropertyName("storeLimit")]
    public int? StoreLimit { get; init; }

    /// <summary>
    /// Unknown still allows billing, because CanBill only blocks the named statuses; Allowed is
    /// false all the same.
    /// </summary>
    public static Entitlement Unknown => new(false, "Unknown", null, null, null);
    /// <summary>
    /// DaysLeft is 0 rather than null, so anything reading days left sees "none" instead of "not
    /// given".
    /// </summary>
    public static Entitlement Ended(string why) => new(false, "Expired", null, 0, why);
    public static Entitlement SignedOut(string why) => new(false, "SignedOut", null, null, why);

    public bool IsTrial => Status == "Trialing";
    /// <summary>
    /// Only these three statuses block billing; GracePeriod, AwaitingPayment, Unknown and any
    /// status this switch doesn't list still allow it.
    /// </summary>
    public bool CanBill => Status is not ("Expired" or "Cancelled" or "SignedOut");

    /// <summary>
    /// Null for statuses that need no banner, including Trialing and Active.
    /// </summary>
    public string? Warning => Status switch
    {
        "GracePeriod" => DaysLeft is { } d
            ? $"Your plan has ended. Billing stops in {Days(d)} - please settle the payment. You can still open everything you have."
            : "Your plan has ended. Please settle the payment to carry on billing. You can still open everything you have.",
        "Expired" => "Your plan has ended. You can still open everything you have - renew on valvidor.com to start billing again.",
        "Cancelled" => "This plan has been stopped. You can still open everything you have - please contact us.",
        "SignedOut" => "This computer is not signed in to the plan any more. You can still open everything you have - sign in again to start billing.",
        _ => null
    };

    public string Summary => Status switch
    {
        "Trialing" when DaysLeft is > 0 => $"Free trial - {Days(DaysLeft.Value)} left",
        "Trialing" => "Free trial - ends today",
        "Active" when DaysLeft is { } d => $"Active - renews in {Days(d)}",
        "Active" => "Active",
        "GracePeriod" when DaysLeft is { } d => $"Plan ended - billing stops in {Days(d)}",
        "GracePeriod" => "Plan ended - please settle the payment",
        "AwaitingPayment" => "Waiting for your payment",
        "Expired" => "Ended - renew on our website to carry on",
        "Cancelled" => "Stopped - please contact us",
        "SignedOut" => "Not signed in on this computer",
        _ => "Signed in"
    };

    /// <summary>
    /// Gives "1 day" for 1 and "0 days", "2 days" and so on for anything else.
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";
}

public sealed record LoginResult(bool Ok, Entitlement? Entitlement, string? Message)
{
    /// <summary>Set when the account is a company-staff login rather than a subscriber.</summary>
    public StaffSignIn? Staff { get; init; }
}

/// <summary>What a company-staff sign-in carries.</summary>
public sealed record StaffSignIn(
    string Role, string Name, IReadOnlyList<string> Permissions, string? BranchId);

/// <summary>
/// The subscription as last confirmed, plus when. This is what makes "stops billing
/// after X days" survive being offline: without it the app could only ever know the
/// state from the moment a payment failed, which might be years ago. Kept encrypted -
/// a shop should not be able to edit its own date back to keep billing for free.
/// </summary>
internal sealed record LicenceState(
    Entitlement Entitlement, DateTime CheckedAt, UpdatePolicy? Update = null)
{
    // The updates rule isn't entitlement, but it travels with it. Licences cached
    // before it existed simply have no policy yet.
    static readonly byte[] Scope = Encoding.UTF8.GetBytes("TellaLor.Licence.v1");

    /// <summary>
    /// Null means nothing usable is stored: never written, cleared, or unreadable.
    /// </summary>
    public static LicenceState? Read(AppDatabase db)
    {
        var saved = db.GetSetting("licence_state");
        if (string.IsNullOrWhiteSpace(saved)) return null;
        try
        {
            // Only the same Windows user and the same Scope bytes can decrypt this, so data copied
            // from another user or machine fails here and falls into the catch.
            var json = ProtectedData.Unprotect(Convert.FromBase64String(saved), Scope, DataProtectionScope.CurrentUser);
            // A stored "null" also deserializes to null.
            return JsonSerializer.Deserialize<LicenceState>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            // Unreadable - treated as no licence. That errs on the side of billing the
            // customer, never the other way round.
            return null;
        }
    }

    /// <summary>
    /// The stored text is the base64 of the DPAPI ciphertext of the JSON.
    /// </summary>
    public static void Write(AppDatabase db, LicenceState state)
    {
        try
        {
            var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), Scope, DataProtectionScope.CurrentUser);
            db.SetSetting("licence_state", Convert.ToBase64String(protectedBytes));
        }
        catch (CryptographicException)
        {
            // DPAPI down - keep the in-memory state and carry on.
        }
    }

    /// <summary>
    /// Stored as an empty string, which Read takes as no licence.
    /// </summary>
    public static void Clear(AppDatabase db) => db.SetSetting("licence_state", string.Empty);
}

/// <summary>
/// The shop's email and password, protected for this machine - what lets "keep me signed
/// in" sign you back in by itself when the token runs out.
///
/// Kept in the app folder rather than the database: Login needs it before the database
/// has even been opened. Not the password itself but only a *ciphertext* of it, readable
/// only inside this user's Windows session.
/// </summary>
internal static class SavedLogin
{
    static readonly byte[] Scope = Encoding.UTF8.GetBytes("TellaLor.SavedLogin.v1");

    /// <summary>Tests only - the store normally lives in the app folder.</summary>
    internal static string? PathOverride { get; set; }
    /// <summary>
    /// Sits beside the token file with ".login" appended, so both move with the portable folder.
    /// </summary>
    private static string Path => PathOverride ?? PortablePaths.TokenPath + ".login";

    public static (string Email, string Password)? Read()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var plain = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(Path), Scope, DataProtectionScope.CurrentUser));
            // The email is everything before the first newline. Write trims the email, so a line
            // break can only end up inside the password part.
            var line = plain.IndexOf('\n');
            // No newline, or an empty email, counts as no saved login.
            if (line <= 0) return null;
            return (plain[..line], plain[(line + 1)..]);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        { return null; }
    }

    public static void Write(string email, string password)
    {
        try
        {
            var info = new FileInfo(Path);
            info.Directory?.Create();
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(email.Trim() + "\n" + password), Scope, DataProtectionScope.CurrentUser);
            // Replaces any earlier saved login in full.
            File.WriteAllBytes(Path, bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        { }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(Path)) File.Delete(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }
}

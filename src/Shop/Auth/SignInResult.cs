using TellaLor.Shop.Models;

namespace TellaLor.Shop.Auth;

/// <summary>
/// The result of trying to sign in.
///
/// A failure never says WHICH of the username and the password was wrong: that would
/// tell somebody guessing at a shop's logins that a username is real, and leave them to
/// work on only the password half of it. One message covers both.
/// </summary>
public sealed class SignInResult
{
    /// <summary>
    /// On success Message stays empty and Reason stays null. On refusal User stays null.
    /// </summary>
    public bool Ok { get; private init; }

    /// <summary>The account, when <see cref="Ok"/> is true.</summary>
    public ShopUser? User { get; private init; }

    /// <summary>True when the account must change its password before it goes on.</summary>
    public bool MustChangePassword { get; private init; }

    /// <summary>
    /// The kind of failure a caller can act on, or null for anything else.
    ///
    /// "locked" is the one that matters: it is the only answer that is worth waiting
    /// out, so the screen says how long is left instead of that it was wrong.
    /// </summary>
    public string? Reason { get; private init; }

    public string Message { get; private init; } = "";

    internal static SignInResult Allowed(ShopUser user, bool mustChangePassword) =>
        new() { Ok = true, User = user, MustChangePassword = mustChangePassword };

    /// <summary>
    /// Reason is optional, so a refusal for empty input carries only a message.
    /// </summary>
    internal static SignInResult Refused(string message, string? reason = null) =>
        new() { Ok = false, Message = message, Reason = reason };
}

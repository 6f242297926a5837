namespace TellaLor.Shop.Auth;

/// <summary>
/// The answer to "can this account do that", returned by <see cref="AuthService.Authorise"/>.
///
/// A refusal carries a message, so the screen can explain it instead of leaving a
/// command dead with nothing said.
/// </summary>
public sealed class AccessResult
{
    public bool Ok { get; private init; }

    /// <summary>True when the refusal is not a rank problem but a login that must set a new password first.</summary>
    public bool MustChangePassword { get; private init; }

    public string Message { get; private init; } = "";

    internal static AccessResult Allowed() => new() { Ok = true };

    /// <summary>
    /// MustChangePassword is set only by the refusal that Authorise gives for a pending password
    /// change.
    /// </summary>
    internal static AccessResult Refused(string message, bool mustChangePassword = false) =>
        new() { Ok = false, Message = message, MustChangePassword = mustChangePassword };
}

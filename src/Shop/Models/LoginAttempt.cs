namespace TellaLor.Shop.Models;

/// One try at signing in, kept whether or not it went through.
public sealed class LoginAttempt
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    /// Null when the username matched no account.
    public string? UserId { get; set; }
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Device { get; set; }
    public string CreatedAt { get; set; } = "";
}

namespace TellaLor.Shop.Models;

/// A counter account as the account screens see it: the user row with its password-change and
/// last-login fields.
public sealed class ShopUserDetail
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string Role { get; set; } = "";
    public bool Active { get; set; }
    public string Last { get; set; } = "";
    public List<string> Can { get; set; } = [];
    public List<string> Branches { get; set; } = [];
    /// Set on an issued password, until the person picks their own.
    public bool MustChangePassword { get; set; }
    public string? LastLoginAt { get; set; }
}

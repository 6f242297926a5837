namespace TellaLor.Shop.Models;

/// A person who signs in at the counter.
public sealed class ShopUser
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string Role { get; set; } = "";   // see Roles
    public bool Active { get; set; }
    public string Last { get; set; } = "";
    /// <summary>
    /// The permission keys granted; empty means the role's preset (see Permissions.For).
    /// </summary>
    public List<string> Can { get; set; } = [];
    /// The godowns this person may work in.
    public List<string> Branches { get; set; } = [];
}

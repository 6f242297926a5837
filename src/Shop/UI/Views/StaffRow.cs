namespace TellaLor.Shop.UI.Views;

/// <summary>One staff login in the Settings page's staff list.</summary>
public sealed class StaffRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Username { get; init; } = "";
    public string Role { get; init; } = "";
    /// <summary>"Active" or "Inactive".</summary>
    public string Status { get; init; } = "";
    /// <summary>Last sign-in, "—" for never.</summary>
    public string Last { get; init; } = "";
    public bool Owner { get; init; }
    public bool Cashier { get; init; }
    public bool Active { get; init; }
}

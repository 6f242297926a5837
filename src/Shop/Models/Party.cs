namespace TellaLor.Shop.Models;

/// A customer or a supplier, with the running balance of their khata.
public sealed class Party
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";   // customer | supplier
    public string Name { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Pin { get; set; } = "";
    public string State { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string Gstin { get; set; } = "";
    public double Opening { get; set; }
    public double Balance { get; set; }
    /// <summary>
    /// Zero means no limit.
    /// </summary>
    public double CreditLimit { get; set; }
    public bool WalkIn { get; set; }
    /// Made on the fly at the counter and not yet filled in.
    public bool Draft { get; set; }
}

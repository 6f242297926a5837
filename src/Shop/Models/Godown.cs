namespace TellaLor.Shop.Models;

/// A place stock is kept. A branch is a godown that also bills, under its own address and GSTIN;
/// its blank fields fall back to the company's.
public sealed class Godown
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public bool Active { get; set; } = true;
    public bool IsBranch { get; set; }
    /// The branch's bill series.
    public string Code { get; set; } = "";
    public string Legal { get; set; } = "";
    public string City { get; set; } = "";
    public string District { get; set; } = "";
    public string State { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
}

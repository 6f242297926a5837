/*
 * Holds the shop's identity, tax, bank and bill-text details as plain string properties, each
 * starting as an empty string so an absent field reads as blank rather than null.
 */
namespace TellaLor.Shop.Models;

/// The shop's own details, printed on every bill. Persisted as JSON.
/// Unknown keys round-trip via Extra.
public sealed class Company
{
    public string Name { get; set; } = "";
    public string Legal { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Pin { get; set; } = "";
    public string District { get; set; } = "";
    public string State { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Pan { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Jurisdiction { get; set; } = "";
    public string Bank { get; set; } = "";
    public string AcNo { get; set; } = "";
    public string Ifsc { get; set; } = "";
    public string Upi { get; set; } = "";
    public string Logo { get; set; } = "";          // base64 image
    public string Terms { get; set; } = "";         // one term a line
    public string Declaration { get; set; } = "";
    public string Strip { get; set; } = "";         // "—"-separated
    /// <summary>
    /// System.Text.Json fills this with every key that matches no property above and writes those
    /// keys back out on save, so they survive a load and save through this class; it stays null
    /// when there are none.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

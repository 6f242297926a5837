namespace TellaLor.Shop;

/// <summary>
/// The shop's name and address as the sign-in window shows them, taken from the company details
/// (see <see cref="ShopRepository.Branding"/>).
/// </summary>
public sealed class Branding
{
    public string Name { get; init; } = "";
    public string Legal { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string Address { get; init; } = "";
    public string City { get; init; } = "";
    public string District { get; init; } = "";
    public string State { get; init; } = "";
    public string Pin { get; init; } = "";
    public string Gstin { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Email { get; init; } = "";
    public string Strip { get; init; } = "";
    /// <summary>The name shown large: the settings' shop name, or else the company name.</summary>
    public string ShopName { get; init; } = "";
}

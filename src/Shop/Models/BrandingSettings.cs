namespace TellaLor.Shop.Models;

public sealed class BrandingSettings
{
    /// <summary>
    /// Blank means the company name is shown.
    /// </summary>
    public string ShopName { get; set; } = "";
    public bool WhiteLabel { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

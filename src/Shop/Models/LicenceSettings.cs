namespace TellaLor.Shop.Models;

/// What the settings screen shows of this installation's licence. Only the key is entered here;
/// the rest is kept as it was recorded.
public sealed class LicenceSettings
{
    public string Key { get; set; } = "";
    public string Edition { get; set; } = "";
    public string ActivatedAt { get; set; } = "";
    public string RegisteredTo { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string SupportPhone { get; set; } = "";
    public string SupportEmail { get; set; } = "";
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

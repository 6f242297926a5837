namespace TellaLor.Shop.Models;

public sealed class TaxSettings
{
    public string Scheme { get; set; } = "";
    /// <summary>
    /// Blank is read as QRMP.
    /// </summary>
    public string Filing { get; set; } = "";
    /// Zero means no HSN length is asked for.
    public int HsnDigits { get; set; }
    public bool RoundOff { get; set; }
    public int BackdateDays { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

/*
 * Holds the shop's settings as one root object made of per-area sections. System.Text.Json maps it
 * to and from JSON. The root and the Tally section keep any property they do not declare in Extra,
 * so that property is written back out on save. A section missing from the JSON keeps its default
 * instance.
 */
namespace TellaLor.Shop.Models;

/// Shop-only settings, persisted as JSON.
/// Unknown keys round-trip via Extra.
public sealed class AppSettings
{
    public BrandingSettings Branding { get; set; } = new();
    public ThemeSettings Theme { get; set; } = new();
    public InvoiceSettings Invoice { get; set; } = new();
    public TaxSettings Tax { get; set; } = new();
    public PosSettings Pos { get; set; } = new();
    public FeatureSettings Features { get; set; } = new();
    public BackupSettings Backup { get; set; } = new();
    /// Send-to-email delivery config.
    public EmailSettings Email { get; set; } = new();
    /// <summary>
    /// Unlike the sections above, these two have no initializer. They stay null when the JSON omits
    /// them, so readers must null-check.
    /// </summary>
    public LicenceSettings? Licence { get; set; }
    public TallySettings? Tally { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

public sealed class TallySettings
{
    public string Company { get; set; } = "";
    /// null = leave Tally's default; true/false = explicit CreateLedgers attribute.
    public bool? CreateLedgers { get; set; }
    public string SalesVoucherType { get; set; } = "";
    public string PurchaseVoucherType { get; set; } = "";
    public Dictionary<string, string> Ledgers { get; set; } = [];
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

/*
 * Invoice numbering and print options, stored as one settings section. Properties not declared
 * here survive a load and save through Extra.
 */
namespace TellaLor.Shop.Models;
public sealed class InvoiceSettings {
    // Named print layout: "plain" or "premium".
    public string Template { get; set; } = "";
    // Bill design: "masonry" or "classic". Independent of Template.
    public string Design { get; set; } = "";
    public string Series { get; set; } = "";
    /// <summary>
    /// NumberPrefix, NumberPad and StartAt are nullable. An absent key stays null rather than
    /// becoming an empty prefix, zero padding or an empty map.
    /// </summary>
    public string? NumberPrefix { get; set; }
    public int? NumberPad { get; set; }
    public Dictionary<string, int>? StartAt { get; set; }
    public int Next { get; set; }
    public bool ShowLogo { get; set; }
    public bool ShowBrandStrip { get; set; }
    public bool ShowUpiQr { get; set; }
    public bool ShowBank { get; set; }
    public bool ShowSignature { get; set; }
    public bool ShowWarranty { get; set; }
    public bool ShowSalesperson { get; set; }
    public bool ShowPaymentBlock { get; set; }
    public bool ShowFinance { get; set; }
    /// <summary>
    /// FinanceBand is the only nullable flag in this class, so it alone can tell an absent key from
    /// false. Every Show flag reads absence as false.
    /// </summary>
    public bool? FinanceBand { get; set; }
    public bool ShowExchange { get; set; }
    public bool ShowRateWiseTax { get; set; }
    public bool UseThemeColors { get; set; }
    public int Copies { get; set; }
    public bool PrePrinted { get; set; }
    public int PrePrintedTop { get; set; }
    public int PrePrintedLeft { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

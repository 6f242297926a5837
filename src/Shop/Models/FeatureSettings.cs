/*
 * Feature switches stored as one settings section, with undeclared JSON keys kept in Extra.
 */
namespace TellaLor.Shop.Models;
public sealed class FeatureSettings {
    /// <summary>
    /// A bool? flag stays null when its key is absent, so an unset switch can be told apart from an
    /// explicit false. A plain bool flag reads an absent key as false.
    /// </summary>
    public bool? ImeiScreen { get; set; }
    public bool Exchange { get; set; }
    public bool Label { get; set; }
    public bool? SalespersonOnBill { get; set; }
    public bool Scanner { get; set; }
    public bool MultiUser { get; set; }
    public bool? SaleReturn { get; set; }
    public bool? Reports { get; set; }
    public bool? CreditSale { get; set; }
    public bool? EmiSale { get; set; }
    public bool? SerialTracking { get; set; }
    public bool? MultiGodown { get; set; }
    public bool? MultiBranch { get; set; }
    public bool? ChequeSale { get; set; }
    public bool MarkDamaged { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

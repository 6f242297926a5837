namespace TellaLor.Shop.UI.Views;

/// <summary>One item in the Items master grid; Id finds the item again for editing.</summary>
public sealed class ItemRow
{
    public string Id { get; init; } = "";
    public string Index { get; init; } = "";
    public string Name { get; init; } = "";
    public string Variant { get; init; } = "";
    public string Category { get; init; } = "";
    public string Brand { get; init; } = "";
    public string TrackingLabel { get; init; } = "";
    /// <summary>HSN and tax rate together, e.g. "8517 · 18%".</summary>
    public string Hsn { get; init; } = "";
    public string PurchaseRate { get; init; } = "";
    public string SaleRate { get; init; } = "";
    public string Mrp { get; init; } = "";
}

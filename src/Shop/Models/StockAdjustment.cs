namespace TellaLor.Shop.Models;

/// Stock put right by hand: found, lost, damaged. It has no id of its own.
public sealed class StockAdjustment
{
    public string Date { get; set; } = "";
    public string GodownId { get; set; } = "";
    public string ItemId { get; set; } = "";
    /// The unit, for serial-tracked items; blank for qty-tracked ones.
    public string UnitId { get; set; } = "";
    public string Type { get; set; } = "";   // add | less (see AdjustmentTypes)
    public int Qty { get; set; }
    public string Reason { get; set; } = "";
    public string Note { get; set; } = "";
    public string By { get; set; } = "";
}

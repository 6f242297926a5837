namespace TellaLor.Shop.Models;

/// <summary>
/// A move of stock from one godown to another.
/// </summary>
public sealed class StockTransfer
{
    public string Id { get; set; } = "";
    public string Date { get; set; } = "";
    public string GodownId { get; set; } = "";
    /// <summary>
    /// Source is GodownId and destination is ToGodownId.
    /// </summary>
    public string ToGodownId { get; set; } = "";
    public List<TransferLine> Lines { get; set; } = [];
    public string Note { get; set; } = "";
    public string By { get; set; } = "";
}

public sealed class TransferLine
{
    public string ItemId { get; set; } = "";
    /// <summary>
    /// Serial-tracked lines list unit ids; Qty counts the units moved and should match the list
    /// length when units are given.
    /// </summary>
    public List<string> UnitIds { get; set; } = [];
    public int Qty { get; set; }
}

public sealed class BrandMark
{
    public string Brand { get; set; } = "";
    public string Logo { get; set; } = "";     // data URL
    public bool Hidden { get; set; }
}

/// One physical item. Lifecycle: supplier purchase → godown (+/−) → sold via bill → returned → damaged.
public sealed class StockUnit
{
    public string Id { get; set; } = "";
    public string ItemId { get; set; } = "";
    /// <summary>
    /// Moved by a stock transfer, so it always reflects where the unit sits now rather than where
    /// it was bought.
    /// </summary>
    public string GodownId { get; set; } = "";   // current godown
    public string Imei1 { get; set; } = "";
    public string Imei2 { get; set; } = "";
    public string Serial { get; set; } = "";
    /// <summary>
    /// Per-unit cost, which can differ from the item's weighted average in StockLevel.
    /// </summary>
    public double Cost { get; set; }              // actual unit cost (from purchase)
    /// <summary>
    /// Tracks how the unit entered stock; the default assumes a supplier purchase.
    /// </summary>
    public string Source { get; set; } = "purchase"; // purchase | opening | add | customerReturn
    public string PurchaseId { get; set; } = "";
    public string Status { get; set; } = "in_stock"; // in_stock | sold | damaged
    public double SaleRate { get; set; }
    public string InDate { get; set; } = "";
    public string InvoiceNo { get; set; } = "";   // selling invoice when sold
    public string SoldDate { get; set; } = "";
    public string? PartyId { get; set; }           // repair-job unit: the customer device
    public string? Note { get; set; }              // repair-job unit: the fault / issue
    public string? LabelPrinted { get; set; }      // product unit: label-printed mark

    /// <summary>
    /// IMEI 1 wins over the serial whenever it is non-empty; a unit with neither shows "Number
    /// pending".
    /// </summary>
    public string Number => Imei1.Length > 0 ? Imei1 : Serial;
    public bool HasNumber => Number.Length > 0;
    public string NumberOrPending => HasNumber ? Number : "Number pending";
}

/// Current qty + weighted-avg cost for an (item, godown) pair.
public sealed class StockLevel
{
    public int Qty { get; set; }
    public double AvgCost { get; set; }
}

public sealed class StockQtyRow
{
    public string ItemId { get; set; } = "";
    public string GodownId { get; set; } = "";
    public int Qty { get; set; }
    public double AvgCost { get; set; }
}

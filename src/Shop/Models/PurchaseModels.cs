/*
 * Models a supplier purchase, its lines and a return against it. None of these classes has
 * extension data, so JSON keys they do not declare are not kept. All amounts are stored as given
 * rather than computed here.
 */
namespace TellaLor.Shop.Models;

public sealed class PurchaseLine
{
    public string ItemId { get; set; } = "";
    /// <summary>
    /// Qty and Units are stored independently. Nothing in this class keeps Qty equal to
    /// Units.Count.
    /// </summary>
    public int Qty { get; set; }
    public double Rate { get; set; }
    public double Taxable { get; set; }
    public double TaxRate { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    /// <summary>
    /// Total is a stored value, not derived from Taxable and the tax fields, so whoever builds a
    /// line must set it.
    /// </summary>
    public double Total { get; set; }
    public List<string> Units { get; set; } = [];
}

public sealed class Purchase
{
    public string Id { get; set; } = "";
    public string GodownId { get; set; } = "";
    public string BillNo { get; set; } = "";
    public string Date { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public List<PurchaseLine> Items { get; set; } = [];
    public double Taxable { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    /// <summary>
    /// Freight is a separate header amount next to the tax totals. The header Total is also stored
    /// rather than summed here.
    /// </summary>
    public double Freight { get; set; }
    public double Total { get; set; }
    public string Notes { get; set; } = "";
    public string By { get; set; } = "";
    /// Optional per-purchase GST override: true = subject to GST, false = non-GST.
    public bool? Gst { get; set; }
}

public sealed class PurchaseReturn
{
    public string No { get; set; } = "";
    public string GodownId { get; set; } = "";
    public string Date { get; set; } = "";
    public string PurchaseId { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public List<string> Units { get; set; } = [];
    public double Taxable { get; set; }   // value of returned units (negative stock impact)
    public string Reason { get; set; } = "";
    public string By { get; set; } = "";
}

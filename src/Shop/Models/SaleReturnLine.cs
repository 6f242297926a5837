namespace TellaLor.Shop.Models;

/// One returned line of a credit note, copied from the bill's line.
public sealed class SaleReturnLine
{
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public double Taxable { get; set; }
    public double TaxRate { get; set; }      // percent (%)
    public double Total { get; set; }
}

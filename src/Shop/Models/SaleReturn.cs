namespace TellaLor.Shop.Models;

/// A credit note: goods a customer brought back against one of their bills.
public sealed class SaleReturn
{
    public string No { get; set; } = "";
    public string GodownId { get; set; } = "";
    public string Date { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string PartyId { get; set; } = "";
    public List<SaleReturnLine> Lines { get; set; } = [];
    public double Taxable { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    public double Total { get; set; }
    public string RefundMode { get; set; } = "";   // see RefundModes
    public string Reason { get; set; } = "";
    public string By { get; set; } = "";
}

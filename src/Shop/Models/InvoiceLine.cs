namespace TellaLor.Shop.Models;

/// One line of a bill. Serial-tracked lines list the units sold.
public sealed class InvoiceLine
{
    /// <summary>
    /// The line's place on the saved invoice; null until it is first saved.
    /// </summary>
    public int? Idx { get; set; }
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Hsn { get; set; } = "";
    public double TaxRate { get; set; }      // percent (%)
    public int Qty { get; set; }
    public double Rate { get; set; }
    public double Disc { get; set; }
    public List<string> UnitIds { get; set; } = [];
    public int Warranty { get; set; }        // months
    public double Taxable { get; set; }
    public double Tax { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    public double Total { get; set; }
}

namespace TellaLor.Shop.Models;

/// The tax of one bill at one GST rate, as printed in the bill's tax table.
public sealed class TaxSummaryRow
{
    public double Rate { get; set; }         // percent (%)
    public double Taxable { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
}

namespace TellaLor.Shop.Models;

/// One catalogue entry: what is sold, how its stock is counted and what it costs.
public sealed class Item
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Category { get; set; } = "";
    public string Model { get; set; } = "";
    public string Variant { get; set; } = "";
    /// imei | serial | qty (see <see cref="Tracking"/>); the item screens start a new item on imei.
    public string Tracking { get; set; } = "imei";
    public string Hsn { get; set; } = "";
    public double TaxRate { get; set; }      // percent (%)
    public double Mrp { get; set; }
    public double PurchaseRate { get; set; }
    public double SaleRate { get; set; }
    /// The lowest rate a bill may go to; zero means no floor.
    public double MinRate { get; set; }
    public int Warranty { get; set; }        // months
    public int Reorder { get; set; }
    public string Unit { get; set; } = "Pcs";
    public string Barcode { get; set; } = "";
    /// A new item is on sale until switched off; a sheet row with a blank Active keeps it so.
    public bool Active { get; set; } = true;
}

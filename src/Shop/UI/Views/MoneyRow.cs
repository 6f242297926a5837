namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One row of the Payments page's lists. A, B and C are the three text columns whose headings
/// change with the tab (ColumnA/B/C); Action names what the row's button does, blank for none.
/// </summary>
public sealed class MoneyRow
{
    /// <summary>What the action works on: a bill number, a supplier id or a payment id.</summary>
    public string Key { get; init; } = "";
    public string InvoiceNo { get; init; } = "";
    /// <summary>yyyy-MM-dd, so the date range can compare it as text.</summary>
    public string Date { get; init; } = "";
    public string A { get; init; } = "";
    public string B { get; init; } = "";
    public string C { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Note { get; init; } = "";
    public string Action { get; init; } = "";
    /// <summary>The cheque number or finance company the action needs beside Key.</summary>
    public string Extra { get; init; } = "";
    /// <summary>The row number, running on across pages; set once the page is cut.</summary>
    public string Index { get; set; } = "";
    /// <summary>Overdue or past its date.</summary>
    public bool Alarm { get; init; }
    public bool Incoming { get; init; }
    public bool Outgoing { get; init; }
}

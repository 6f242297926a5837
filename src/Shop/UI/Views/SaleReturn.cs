/*
 * Holds display rows for a sale-return screen. Bill and credit-note rows carry ready-formatted
 * text. Each return line row keeps the SaleReturnViewModel it was built with and asks it to
 * recount whenever its Coming flag changes, so every line row must be constructed with its screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;


namespace TellaLor.Shop.UI.Views;

public sealed class ReturnBillRow
{
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Total { get; init; } = "";
    public string Lines { get; init; } = "";
}

public sealed partial class ReturnLineRow : ObservableObject
{
    private SaleReturnViewModel _screen;
    public ReturnLineRow(SaleReturnViewModel screen){ _screen = screen; Name=""; Detail=""; Amount=""; }
    public int Index { get; init; }
    public string Name { get; init; }
    public string Detail { get; init; }
    public string Amount { get; init; }
    public double Value { get; init; }
    [ObservableProperty] private bool coming;
    /// <summary>
    /// The toolkit's generated Coming setter calls this only when the value actually changes, so
    /// setting the same value again does not trigger Recount.
    /// </summary>
    partial void OnComingChanged(bool value) => _screen.Recount();
}

public sealed class CreditNoteRow
{
    public string Index { get; init; } = "";
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Against { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string RefundMode { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Total { get; init; } = "";
}

/*
 * Holds the row shapes the purchase screens display: plain init-only text records for register
 * entries, debit notes and sheet lines, all defaulting to empty strings, and one observable unit
 * row. Ticking or unticking that unit row reports straight back to the PurchaseViewModel it was
 * built with.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Views;

/// <summary>One bill-or-credit-note row of the purchase register.</summary>
public sealed class RegisterEntry
{
    public string Index { get; init; } = "";
    public string Id { get; init; } = "";
    public string BillNo { get; init; } = "";
    public string Date { get; init; } = "";
    public string Supplier { get; init; } = "";
    public string Where { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Tax { get; init; } = "";
    public string Total { get; init; } = "";
}

/// <summary>One debit note, readable without opening it.</summary>
public sealed class DebitNoteRow
{
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Against { get; init; } = "";
    public string Supplier { get; init; } = "";
    public string Units { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Reason { get; init; } = "";
}

/// <summary>One tracked unit a debit note can send back - ticked if it is coming back.</summary>
public sealed partial class DebitUnitRow : ObservableObject
{
    /// <summary>
    /// The owning screen, told whenever this unit's tick changes; set once in the constructor.
    /// </summary>
    private readonly PurchaseViewModel _screen;

    public DebitUnitRow(PurchaseViewModel screen)
    {
        _screen = screen;
        // Starting these as empty strings keeps the text non-null when an object initializer
        // leaves any of them out.
        UnitId = ""; Name = ""; Number = ""; Cost = "";
    }

    public string UnitId { get; init; }
    public string Name { get; init; }
    public string Number { get; init; }

    /// <summary>What the unit came in at.</summary>
    public string Cost { get; init; }

    [ObservableProperty] private bool _coming;

    /// <summary>
    /// The generated Coming setter calls this only when the value really changes, so ticking an
    /// already ticked unit does not notify the screen.
    /// </summary>
    partial void OnComingChanged(bool value) => _screen.DebitPickedChanged();
}

public sealed class SheetRow
{
    public string ItemId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Rate { get; init; } = "";
    public string Identifiers { get; init; } = "";
}

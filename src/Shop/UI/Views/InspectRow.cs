using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Views;

/// <summary>One unit in the inspection grid. NumberLabel names the unit's
/// number (IMEI by default).</summary>
public sealed partial class InspectRow : ObservableObject
{
    /// <summary>
    /// Called whenever Chosen changes, so the owner can recount ticked rows.
    /// </summary>
    private readonly Action onTicked;

    /// <summary>
    /// The callback must not be null: every change to Chosen invokes it.
    /// </summary>
    public InspectRow(Action ticked) => onTicked = ticked;

    public string UnitId { get; init; } = "";
    public string Status { get; init; } = "";
    public bool InStock { get; init; }
    public bool Sold { get; init; }
    public bool CameOff { get; init; }
    public string Number { get; init; } = "";
    /// <summary>No number on the unit yet — the typing cell offers one.</summary>
    public bool NeedsNumber { get; init; }
    public string NumberLabel { get; init; } = "IMEI";
    /// <summary>
    /// With the default label this reads "Add IMEI".
    /// </summary>
    public string AddNumberLabel => "Add " + NumberLabel;

    /// <summary>The number cell is being typed into.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OffersNumber))]
    private bool typing;

    /// <summary>The in-flight text of the typing cell.</summary>
    [ObservableProperty]
    private string typedNumber = "";

    /// <summary>NeedsNumber and not Typing — the resting state of the
    /// add-number cell.</summary>
    public bool OffersNumber => NeedsNumber && !Typing;
    public string Imei2 { get; init; } = "";
    public string InDate { get; init; } = "";
    /// <summary>Empty when the unit isn't sitting in stock.</summary>
    public string Age { get; init; } = "";
    /// <summary>
    /// Sitting relies on Age being empty, not null, for units out of stock.
    /// </summary>
    public bool Sitting => Age.Length > 0;
    public string Cost { get; init; } = "";
    public string Where { get; init; } = "";
    /// <summary>
    /// Only units in stock may be chosen for picking.
    /// </summary>
    public bool CanPick => InStock;

    [ObservableProperty]
    private bool chosen;

    /// <summary>
    /// Fires only on a real change, since the generated setter skips equal values.
    /// </summary>
    partial void OnChosenChanged(bool value) => onTicked();
}

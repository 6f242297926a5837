using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One row in what you're sending. A tracked unit has a UnitId; an untracked
/// line (Counted) carries a qty instead.
/// </summary>
public sealed partial class TransferDraftLine : ObservableObject
{
    public string ItemId { get; init; } = "";
    public string UnitId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// Qty notifies so a bound count box updates; for a tracked unit it is not the count carried.
    /// </summary>
    [ObservableProperty] private int qty;
    /// <summary>
    /// An empty UnitId marks the line as counted; a tracked line must carry a non-empty UnitId.
    /// </summary>
    public bool Counted => UnitId.Length == 0;
}

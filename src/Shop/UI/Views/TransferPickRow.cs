using System.Collections.Generic;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One row in the transfer pick list. A tracked item picks specific pieces —
/// Pieces is the grid, Avail how many are there, Picked how many are ticked.
/// An untracked item (Counted) picks a count instead.
/// </summary>
public sealed class TransferPickRow
{
    public string ItemId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Meta { get; init; } = "";
    public int Avail { get; init; }
    public int Picked { get; init; }
    public bool Tracked { get; init; }
    public bool Counted => !Tracked;
    public bool Open { get; init; }
    public string AvailLabel => Avail.ToString();
    public string PickedLabel => Picked.ToString();
    /// <summary>
    /// CanLess and CanMore keep Picked within 0 to Avail; with Avail 3 and Picked 3, CanMore is
    /// false.
    /// </summary>
    public bool CanLess => Picked > 0;
    public bool CanMore => Picked < Avail;
    public bool AnyPicked => Picked > 0;
    /// <summary>
    /// With Picked 2 this reads "2 picked"; at zero it prompts to pick.
    /// </summary>
    public string PiecesLabel => Picked > 0 ? $"{Picked} picked" : "Pick pieces";
    public List<TransferPiece> Pieces { get; } = new();
}

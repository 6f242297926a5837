namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One piece in the transfer pick list, named by its number.
/// </summary>
public sealed record TransferPiece(string UnitId, string ItemId, string Number, string Label, bool On);

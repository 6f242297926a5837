namespace TellaLor.Shop.UI.Views;

/// <summary>One line on a transfer slip: the model, its detail, and its
/// quantity and value.</summary>
public sealed record SlipLine(string ItemId, string Name, string Detail, string Qty, string Value);

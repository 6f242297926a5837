namespace TellaLor.Cloud;

/// A movement of goods: a change in an item's quantity at a godown, with its average cost.
internal sealed record StockMove(string ItemId, string? GodownId, int Delta, double AvgCost);

/// <summary>
/// A movement of money into or out of a payment account.
/// </summary>
internal sealed record AccountMove(string AccountId, double Delta);

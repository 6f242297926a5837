/*
 * Holds one stock grid row as init-only values, mostly preformatted strings, so the grid shows
 * them as given and does no formatting or arithmetic of its own.
 */
using System.Collections.Generic;

namespace TellaLor.Shop.UI.Views;

/// <summary>One item in the stock grid; Places holds its per-place cells.</summary>
public sealed class StockRow
{
    public string ItemId { get; init; } = "";
    public string Index { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Category { get; init; } = "";
    public string TrackingLabel { get; init; } = "";
    public string Count { get; init; } = "";
    public string ReorderNote { get; init; } = "";
    public string PurchaseRate { get; init; } = "";
    public string SaleRate { get; init; } = "";
    public string Value { get; init; } = "";
    public string Meta { get; init; } = "";
    /// <summary>
    /// These flags are set by whoever builds the row; nothing here derives Low from Count.
    /// </summary>
    public bool Low { get; init; }
    public bool Tracked { get; init; }
    public bool CanTransfer { get; init; }
    /// <summary>
    /// Starts as an empty list, so a row built without places has no place cells, not null.
    /// </summary>
    public List<PlaceCell> Places { get; init; } = new();
    public string PurchaseRs { get; init; } = "";
    public string SaleRs { get; init; } = "";
}

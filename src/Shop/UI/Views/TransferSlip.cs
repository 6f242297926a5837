using System.Collections.Generic;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// A transfer's slip — what was sent and what was received, with its lines.
/// </summary>
public sealed class TransferSlip
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Sub { get; init; } = "";
    public string Sent { get; init; } = "";
    public string SentWhen { get; init; } = "";
    public string Received { get; init; } = "";
    public string ReceivedWhen { get; init; } = "";
    /// <summary>
    /// Lines has an init accessor, so an initializer may replace the whole list, unlike the
    /// read-only Pieces on a pick row.
    /// </summary>
    public List<SlipLine> Lines { get; init; } = new();
}

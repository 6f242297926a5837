/*
 * Holds one transfer history row as init-only display strings, with no logic beyond a constant
 * status.
 */
namespace TellaLor.Shop.UI.Views;

public sealed class TransferRow
{
    public string Id { get; init; } = "";
    public string Date { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Pieces { get; init; } = "";
    public string What { get; init; } = "";
    public string By { get; init; } = "";
    public string Note { get; init; } = "";
    public string Value { get; init; } = "";
    public string Carrier { get; init; } = "";
    /// <summary>
    /// Fixed value: every row reports Received, whatever its other fields hold.
    /// </summary>
    public string Status => "Received";
}

namespace TellaLor.Shop.UI.Views;

/// <summary>A model offered for a transfer, with how many are left on the
/// shelf.</summary>
public sealed record TransferModelChoice(string ItemId, string Name, int Left)
{
    /// <summary>
    /// Two spaces surround the dot; with Left 4 this ends "4 on the shelf".
    /// </summary>
    public string Label => $"{Name}  ·  {Left} on the shelf";
}

namespace TellaLor.Shop.UI.Views;

/// <summary>One place cell in a stock grid row.</summary>
public sealed record PlaceCell(string Count, bool Low, bool Dim, string Note)
{
    /// <summary>
    /// Note must not be null; an empty Note means no note is shown.
    /// </summary>
    public bool HasNote => Note.Length > 0;
}

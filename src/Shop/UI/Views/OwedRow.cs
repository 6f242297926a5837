namespace TellaLor.Shop.UI.Views;

/// <summary>One unpaid bill in the Reports page's overdue list.</summary>
public sealed class OwedRow
{
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Customer { get; init; } = "";
    /// <summary>"n days overdue" or "due today".</summary>
    public string Status { get; init; } = "";
    public string Due { get; init; } = "";
    /// <summary>More than 30 days overdue.</summary>
    public bool Late { get; init; }
}

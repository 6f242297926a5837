namespace TellaLor.Shop.UI.Views;

/// <summary>One entry of the audit trail as the Reports page shows it.</summary>
public sealed class AuditRow
{
    public string Date { get; init; } = "";
    public string User { get; init; } = "";
    public string Module { get; init; } = "";
    public string Action { get; init; } = "";
    /// <summary>"—" when no reason was given.</summary>
    public string Reason { get; init; } = "";
}

namespace TellaLor.Shop.Models;

/// One line of the audit log: who did what, where, and why.
public sealed class AuditEntry
{
    public string Date { get; set; } = "";
    public string User { get; set; } = "";
    public string Module { get; set; } = "";
    public string Action { get; set; } = "";
    public string Reason { get; set; } = "";
}

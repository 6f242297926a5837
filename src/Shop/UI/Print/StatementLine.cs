namespace TellaLor.Shop.UI.Print;

/// <summary>
/// Every field is display text; Debit or Credit is blank when that side of the row is empty.
/// </summary>
public sealed class StatementLine
{
    // ------------------------------------------------------- one formatted row of a statement
    // Debit and Credit are already money; blank when the side is empty.
    public string Index { get; init; } = "";
    public string Date { get; init; } = "";
    public string Ref { get; init; } = "";
    public string What { get; init; } = "";
    public string Debit { get; init; } = "";
    public string Credit { get; init; } = "";
    public string Running { get; init; } = "";
}

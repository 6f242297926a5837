namespace TellaLor.Shop.UI.Views;

/// <summary>One line of a party's statement of account (khata), with its running balance.</summary>
public sealed class KhataRow
{
    public string Date { get; init; } = "";
    /// <summary>The entry's word and colour, from Ledger.Meta.</summary>
    public string Kind { get; init; } = "";
    public string Tone { get; init; } = "";
    public string Ref { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Debit and Credit are blank when the entry has none.</summary>
    public string Debit { get; init; } = "";
    public string Credit { get; init; } = "";
    public string Running { get; init; } = "";
    /// <summary>The running balance is owed to the shop (Dr).</summary>
    public bool RunningOwing { get; init; }
}

using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Modals;

/// <summary>One ledger, in the list the mapping screen shows it in.</summary>
public sealed partial class TallyMapRow : ObservableObject
{
    public TallyMapRow(TallyLedger ledger, string name)
    {
        Ledger = ledger;
        Name = name;
    }

    /// <summary>The ledger itself — <see cref="TallyLedger"/>'s What, Gstin, Bills, Amount.</summary>
    public TallyLedger Ledger { get; }

    /// <summary>Which part of the books this ledger is.</summary>
    public string What => Ledger.What;

    /// <summary>"GSTIN · 14 bills · ₹1,23,450.00" — with whatever we know about it.</summary>
    public string Meta
    {
        get
        {
            var parts = new List<string>();
            // A ledger with no GSTIN leaves it out entirely instead of showing an empty part
            // before the first separator.
            if (Ledger.Gstin.Length > 0) parts.Add(Ledger.Gstin);
            parts.Add(Ledger.Bills == 1 ? "1 bill" : $"{Ledger.Bills} bills");
            // The amount always comes last, after the bill count.
            parts.Add(Engine.Rs(Ledger.Amount, true));
            return string.Join(" · ", parts);
        }
    }

    public string Parent => Ledger.Parent;

    /// <summary>
    /// The name we would have given it without any mapping — shown back to the operator,
    /// so they can see how far they have moved.
    /// </summary>
    public string Default => Ledger.Default;

    /// <summary>What the operator has typed — what the import will be given, on Apply.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Changed))]
    private string name;

    /// <summary>
    /// Blank is not a rename — it is the same as leaving it alone, so it does not count
    /// towards a single keystroke having changed anything.
    /// </summary>
    public bool Changed => Name.Trim().Length > 0 && Name.Trim() != Ledger.Default;
}

/// <summary>
/// One type of ledger on the mapping screen — every supplier together, then every
/// customer, and so on down the chart of accounts the import will write.
/// </summary>
public sealed class TallyMapSection
{
    /// <summary>
    /// The rows list is kept as given rather than copied, so anything added to it later shows up in
    /// this section.
    /// </summary>
    public TallyMapSection(string title, string note, List<TallyMapRow> rows)
    {
        Title = title;
        Note = note;
        Rows = rows;
    }

    public string Title { get; }

    /// <summary>What these ledgers are used for — said once, over the list.</summary>
    public string Note { get; }

    public List<TallyMapRow> Rows { get; }
}

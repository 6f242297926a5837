namespace TellaLor.Shop;

/// <summary>
/// A Tally ledger that an export voucher may route a line, a duty or a deduction to.
///
/// Each ledger belongs to one section, and a picker offers only its own section, so a voucher cannot be
/// saved naming a ledger of the wrong kind.
///
/// <see cref="Bills"/> and <see cref="Amount"/> are per-open state for one month and are set while a row is
/// being looked at.
/// </summary>
public sealed class TallyLedger
{
    /// <summary>The key a picker stores.</summary>
    public string Key { get; init; } = "";

    /// <summary>Which picker the ledger is offered by.</summary>
    public string Section { get; init; } = "";

    /// <summary>The row's title in the register.</summary>
    public string What { get; init; } = "";

    /// <summary>What the exporter creates with nothing recorded, and so what the name falls back to.</summary>
    public string Default { get; init; } = "";

    /// <summary>The group a ledger is recorded under.</summary>
    public string Parent { get; init; } = "";

    /// <summary>The GSTIN the import carries on a ledger.</summary>
    public string Gstin { get; init; } = "";

    /// <summary>The state the import carries on a ledger.</summary>
    public string State { get; init; } = "";

    /// <summary>The duty head a duty ledger is posted under; empty on every other section.</summary>
    public string DutyHead { get; init; } = "";

    /// <summary>The rate the ledger carries in Tally, shown under its name.</summary>
    public double TaxRate { get; init; }

    /// <summary>Bills in the month the row was opened on.</summary>
    public int Bills { get; set; }

    /// <summary>The month's amount in that same state. Zero where there is no amount.</summary>
    public double Amount { get; set; }
}

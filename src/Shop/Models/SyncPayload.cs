using System.Collections.Generic;
using System.Linq;

namespace TellaLor.Shop.Models;

/// <summary>
/// The shop's whole replicated picture, sent as one unit.
/// </summary>
public sealed class SyncPayload
{
    public Company Company { get; set; }
    public AppSettings Settings { get; set; }
    public SeqCounters Seq { get; set; }

    public IReadOnlyList<string> Brands { get; set; }
    public IReadOnlyList<string> Categories { get; set; }
    public IReadOnlyList<string> Units { get; set; }

    /// <summary>
    /// Each table travels as a Delta, so a receiver applies upserts and deletes per table rather
    /// than replacing the table.
    /// </summary>
    public Delta<ShopUser> Users { get; set; }
    public Delta<BrandMark> BrandMarks { get; set; }
    public Delta<Salesperson> Salespersons { get; set; }
    public Delta<FinanceCompany> Finance { get; set; }
    public Delta<Godown> Godowns { get; set; }
    public Delta<PaymentAccount> Accounts { get; set; }
    public Delta<Item> Items { get; set; }
    public Delta<Party> Parties { get; set; }
    public Delta<StockUnit> StockUnits { get; set; }
    public Delta<StockQtyRow> StockQty { get; set; }
    public Delta<PaymentTransaction> Payments { get; set; }
    public Delta<SaleReturn> SaleReturns { get; set; }
    public Delta<PurchaseReturn> PurchaseReturns { get; set; }
    public Delta<Purchase> Purchases { get; set; }
    public Delta<Invoice> Invoices { get; set; }
    public Delta<StockTransfer> Transfers { get; set; }

    /// <summary>
    /// Adjustments are a plain list with no delete side, unlike the tables above.
    /// </summary>
    public IReadOnlyList<StockAdjustment> Adjustments { get; set; }

    /// <summary>The audit trail, if this payload carries it.</summary>
    public IReadOnlyList<AuditEntry> Audit { get; set; }
}

/// <summary>
/// One table's changes: rows that were added or altered, and ids that no
/// longer exist.
/// </summary>
public sealed class Delta<T>
{
    /// <summary>
    /// Both lists start empty, so a Delta that was never filled applies as no change rather than
    /// failing on null.
    /// </summary>
    public List<T> Upsert { get; set; } = [];
    public List<string> Delete { get; set; } = [];

    /// <summary>
    /// Of and Removing each fill one side only; a Delta needing both sides is built with an
    /// initializer.
    /// </summary>
    public static Delta<T> Of(params T[] rows) => new() { Upsert = rows.ToList() };
    public static Delta<T> Removing(params string[] keys) => new() { Delete = keys.ToList() };
}

/// <summary>Row counts from a sync, for the screen that reports it.</summary>
public sealed class SyncCounts : Dictionary<string, int>
{
    /// <summary>
    /// A zero count adds no key, so the report lists only tables that changed; negative counts are
    /// still added.
    /// </summary>
    internal void Bump(string key, int n)
    {
        if (n == 0)
        {
            return;
        }

        // Repeated bumps accumulate: Bump("Items", 3) then Bump("Items", 2) stores 5.
        this[key] = TryGetValue(key, out var existing) ? existing + n : n;
    }

    public int Total => Values.Sum();
}

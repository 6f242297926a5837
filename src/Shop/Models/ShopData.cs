namespace TellaLor.Shop.Models;

using System.Collections.Generic;

/// <summary>
/// Everything in one branch's shop, as one document.
/// </summary>
public sealed class ShopData
{
    /// <summary>
    /// null! because Company, Settings and DevicePrefix are expected to be set on load; a new
    /// instance holds null here despite the non-nullable type.
    /// </summary>
    public Company Company { get; set; } = null!;
    public AppSettings Settings { get; set; } = null!;
    public SeqCounters Seq { get; set; } = new();
    public List<ShopUser> Users { get; set; } = new();

    public List<string> Brands { get; set; } = new();
    public List<string> Categories { get; set; } = new();
    public List<string> Units { get; set; } = new();
    public List<BrandMark> BrandMarks { get; set; } = new();
    public List<Salesperson> Salespersons { get; set; } = new();
    public List<FinanceCompany> Finance { get; set; } = new();
    public List<Godown> Godowns { get; set; } = new();
    public List<PaymentAccount> Accounts { get; set; } = new();

    public List<Item> Items { get; set; } = new();
    public List<Party> Parties { get; set; } = new();

    public List<StockUnit> StockUnits { get; set; } = new();

    /// <summary>Stock level per item id, for this shop.</summary>
    public Dictionary<string, StockLevel> StockQty { get; set; } = new();

    /// <summary>Stock <b>per branch</b>. <see cref="StockQty"/> is always this
    /// one shop's; this is for the screens that are about the business as
    /// a whole.</summary>
    public List<StockQtyRow> StockQtyAll { get; set; } = new();

    /// <summary>The branch this shop is. «MAIN» until one has been assigned.</summary>
    public string Branch { get; set; } = "MAIN";

    /// <summary>Stock moved between branches.</summary>
    public List<StockTransfer> Transfers { get; set; } = new();

    /// <summary>Purchases from suppliers.</summary>
    public List<Purchase> Purchases { get; set; } = new();

    public List<Invoice> Invoices { get; set; } = new();
    public List<PaymentTransaction> Payments { get; set; } = new();
    public List<StockAdjustment> Adjustments { get; set; } = new();

    public List<SaleReturn> SaleReturns { get; set; } = new();
    public List<PurchaseReturn> PurchaseReturns { get; set; } = new();

    /// <summary>The audit trail.</summary>
    public List<AuditEntry> Audit { get; set; } = new();

    public string DevicePrefix { get; set; } = null!;
    public bool JoinedToServer { get; set; }

    /// <summary>Keeps this branch's row in <see cref="StockQtyAll"/> equal to its level in
    /// <see cref="StockQty"/> once that has changed, so the per-place screens and a transfer read
    /// the new count at once.</summary>
    public void KeepBranchRow(string itemId, StockLevel level)
    {
        StockQtyRow? row = StockQtyAll.FirstOrDefault(r => r.ItemId == itemId && r.GodownId == Branch);
        if (row is null) StockQtyAll.Add(row = new StockQtyRow { ItemId = itemId, GodownId = Branch });
        row.Qty = level.Qty;
        row.AvgCost = level.AvgCost;
    }

    /// <summary>Takes over every value of <paramref name="fresh"/>, so that
    /// whoever holds this instance sees the new data. Only references are
    /// copied, never the rows themselves.</summary>
    public void TakeFrom(ShopData fresh)
    {
        System.ArgumentNullException.ThrowIfNull(fresh);
        // Every property, by reflection: a new collection added to ShopData
        // is copied without anyone editing this method.
        foreach (var p in typeof(ShopData).GetProperties())
            if (p.CanRead && p.CanWrite) p.SetValue(this, p.GetValue(fresh));
    }
}

/// <summary>A page of the audit log, with the total number of rows.</summary>
public sealed class AuditPage
{
    public List<AuditEntry> Rows { get; set; } = new();
    public int Total { get; set; }
}

/// <summary>A page of sign-in attempts, with the total number of rows.</summary>
public sealed class LoginHistoryPage
{
    public System.Collections.Generic.List<LoginAttempt> Rows { get; set; } = new();
    public int Total { get; set; }
}

/// <summary>What the server handed out for an offline queue.</summary>
public sealed class SeqAllocation
{
    /// <summary>Where each allocated lot starts, by its prefix.</summary>
    public Dictionary<string, int> Allocated { get; set; } = new();

    public SeqCounters Seq { get; set; } = new();
}

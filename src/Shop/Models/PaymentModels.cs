namespace TellaLor.Shop.Models;

/// Receipt / Payment voucher. Receipt = customer pays us; Payment = we pay supplier.
public sealed class PaymentTransaction
{
    public string Id { get; set; } = "";
    public string GodownId { get; set; } = "";
    public string Type { get; set; } = "receipt";
    public string Date { get; set; } = "";
    public string PartyId { get; set; } = "";
    public double Amount { get; set; }
    // Mode is optional: omitted for an on-account receipt (e.g. a just-in-time
    // walk-in credit customer settling later, one cheque/cash covering many bills).
    public string? Mode { get; set; } // cash | upi | bank | card | credit | cheque
    public string AccountId { get; set; } = "";
    public string Ref { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// Each allocation applies part of Amount to one invoice number; together they should not
    /// exceed Amount.
    /// </summary>
    public List<PaymentAllocation> Allocations { get; set; } = [];
    // Cheque receipts are post-dated: they settle the due, but the money sits
    // as "Cheques Pending" until cleared. Others carry no status.
    public string? Status { get; set; }      // pending | cleared (cheque only)
    public string? Bank { get; set; }        // bank name on the cheque
    public string? ChequeDate { get; set; }  // YYYY-MM-DD (post-dated date on the cheque)
}

public sealed class PaymentAllocation
{
    public string InvoiceNo { get; set; } = "";
    public double Amount { get; set; }
}

/// Per-series serial counters for the Shop.
public sealed class SeqCounters
{
    public int Inv { get; set; } = 1;
    public int Pur { get; set; } = 1;
    public int Cn { get; set; } = 1;
    public int Dn { get; set; } = 1;
    public int Pay { get; set; } = 1;
    public int Unit { get; set; } = 1;
}

/// Hierarchy: SuperAdmin ⊃ Owner ⊃ Cashier ⊃ Store.
public static class Roles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string Owner = "Owner";
    public const string Cashier = "Cashier";
    public const string Store = "Store";

    /// <summary>
    /// Order matters because the array runs from highest to lowest privilege, and HasAtLeast
    /// compares positions.
    /// </summary>
    public static readonly string[] All = [SuperAdmin, Owner, Cashier, Store];

    /// User's role has at least the privilege of `needed` (higher roles include lower ones).
    public static bool HasAtLeast(string role, string needed)
    {
        // An unknown role or need gives -1, so the check fails rather than granting access.
        int a = Array.IndexOf(All, role), b = Array.IndexOf(All, needed);
        // A lower index means a higher role, e.g. Owner (1) passes for Cashier (2).
        return a >= 0 && b >= 0 && a <= b;
    }
}

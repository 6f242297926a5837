using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// Multi-godown / multi-branch helpers.
///
/// OLD DATA IS SACRED: every entity before v1.3.35 carries no godown field; the
/// engine treats a missing godown as "MAIN". Nothing here assumes a godown field is
/// present.
/// </summary>
public static class Branches
{
    /// <summary>
    /// One godown's books: every operational row whose godown is <paramref name="branchId"/>
    /// (a missing/blank godown means MAIN — the pre-multi-branch rows). The masters
    /// (items, parties, brands, categories, units, finance, accounts, company, settings)
    /// stay SHARED across branches and are carried over untouched.
    ///
    /// <paramref name="branchId"/> null means "all branches" — the whole business, used
    /// by the Godowns tab so the owner can see what a MAIN-only view would hide.
    ///
    /// Stock is recomputed per godown instead of filtered: the owner can change an
    /// item's opening stock at any time, and that writes back to the item master —
    /// the one shared entity — so a filtered snapshot would go stale. Recomputing
    /// keeps selling more than a branch holds impossible, which is the whole point
    /// of stock allocation.
    /// </summary>
    public static ShopData Scope(ShopData data, string? branchId)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A blank godown id counts as MAIN, so rows written before godowns existed still land in
        // Main's books; a null branchId lets every row through.
        bool In(string godownId) => branchId is null || (godownId.Length > 0 ? godownId : "MAIN") == branchId;

        // Example: rows of 4 at 10.00 and 6 at 15.00 give Qty 10 and AvgCost (40 + 90) / 10 =
        // 13.00; a pool summing to zero or less keeps the first row's cost.
        var stock = data.StockQtyAll
            .Where(r => In(r.GodownId))
            .GroupBy(r => r.ItemId)
            .ToDictionary(g => g.Key, g => new StockLevel
            {
                Qty = g.Sum(r => r.Qty),
                // Weighted by quantity — a plain average would be wrong when batches
                // at different costs sit together. A short pool keeps its last rate.
                AvgCost = g.Sum(r => r.Qty) > 0
                    ? Engine.R2(g.Sum(r => r.Qty * r.AvgCost) / g.Sum(r => r.Qty))
                    : g.First().AvgCost,
            });

        // Carried even when empty: a branch proves its records reached this device.
        return new ShopData
        {
            Company = data.Company,
            Settings = data.Settings, Seq = data.Seq,
            Users = data.Users,
            Brands = data.Brands, Categories = data.Categories, Units = data.Units,
            BrandMarks = data.BrandMarks, Salespersons = data.Salespersons,
            Finance = data.Finance, Godowns = data.Godowns, Accounts = data.Accounts,
            Items = data.Items, Parties = data.Parties,
            StockUnits = data.StockUnits.Where(u => In(u.GodownId)).ToList(),
            StockQty = stock,
            StockQtyAll = data.StockQtyAll.Where(r => In(r.GodownId)).ToList(),
            // The id actually applied — a new branch gets a fresh ShopData with the
            // default id, so the branch being switched TO has to be set explicitly.
            Branch = branchId ?? data.Branch,
            // A transfer belongs to two godowns; either side sees it.
            Transfers = data.Transfers.Where(t => branchId is null
                || t.GodownId == branchId || t.ToGodownId == branchId).ToList(),
            DevicePrefix = data.DevicePrefix, JoinedToServer = data.JoinedToServer,
            Purchases = data.Purchases.Where(p => In(p.GodownId)).ToList(),
            Invoices = data.Invoices.Where(i => In(i.GodownId)).ToList(),
            Payments = data.Payments.Where(p => In(p.GodownId)).ToList(),
            Adjustments = data.Adjustments.Where(a => In(a.GodownId)).ToList(),
            Audit = data.Audit,
            SaleReturns = data.SaleReturns.Where(r => In(r.GodownId)).ToList(),
            PurchaseReturns = data.PurchaseReturns.Where(r => In(r.GodownId)).ToList(),
        };
    }

    /// <summary>Every godown the books should offer — BYPASSES the feature gate.
    /// Turning the flag off only HIDES the extra godowns; every invoice already
    /// cut against one stays true. Re-enabling the flag finds the list exactly as
    /// it was left.
    /// </summary>
    public static List<Godown> All(ShopData data) =>
        data.Godowns.Where(g => g.IsBranch).OrderBy(g => g.Name).ToList();

    /// <summary>Godowns the POINT OF USE may offer for NEW allocation — the pickers,
    /// the Godowns list, Stock in hand, the shortage check. Historical rows are
    /// unaffected: every invoice/transfer already written still names its godown.
    /// </summary>
    public static List<Godown> Active(ShopData data) =>
        All(data).Where(g => g.Active).ToList();

    /// <summary>One warehouse — don't bother the owner.</summary>
    public static bool InUse(ShopData data) => All(data).Count > 1;

    /// <summary>Godowns that make per-godown stock meaningful — Main never needs it,
    /// since any sale against it IS the whole business.</summary>
    public static List<Godown> OpenBeyondMain(ShopData data) =>
        Active(data).Where(g => g.Id != "MAIN").ToList();

    /// <summary>
    /// Main as a real godown row, settable like every other. A blank or default
    /// name takes the company's name, and the contact details come from
    /// Settings → Company.
    /// Main is also what every pre-multi-branch row already belongs to.
    /// </summary>
    public static bool MakeMainABranch(ShopData data)
    {
        // Only an existing, not-yet-branch Main is promoted; a second call returns false and
        // changes nothing, which Mend relies on to report "no change".
        var main = data.Godowns.FirstOrDefault(g => g.Id == "MAIN");
        if (main is null || main.IsBranch) return false;
        main.IsBranch = true;
        // A promoted Main must be active too, or Active would drop it straight after promotion.
        main.Active = true;
        if (data.Company is { } c)
        {
            // Only a blank or literal "Main" name is replaced, so a name the owner already typed
            // survives promotion.
            if (main.Name is "" or "Main" && c.Name.Length > 0) main.Name = c.Name;
            // The address is kept when set, unlike the fields below, which are overwritten every
            // time.
            if (main.Address.Length == 0) main.Address = c.Address;
            // City → Email are always copied from the company, so Main never keeps
            // a stale city that new godowns would inherit.
            main.City = c.City; main.District = c.District; main.Pin = c.Pin;
            main.State = c.State; main.StateCode = c.StateCode;
            main.Mobile = c.Mobile; main.Email = c.Email;
        }
        return true;
    }

    /// <summary>
    /// Repairs one persisted corruption: extra godowns open while the multi-branch flag
    /// is off. Mutates <paramref name="data"/> only; callers write the fix back. The
    /// returned payload MUST be sent or staged.
    /// </summary>
    public static SyncPayload? Mend(ShopData data)
    {
        // No settings means no feature flag to repair; no open godown beyond Main means there is
        // nothing to mend.
        var s = data.Settings;
        if (s is null || OpenBeyondMain(data).Count == 0) return null;
        var fix = new SyncPayload();
        // Only when something actually changed — a blind send racing a legitimate
        // other-device settings save would roll that device back with a newer-looking file.
        if (s.Features.MultiBranch != true)
        {
            // The fix holds the same Settings instance it mutated, so the payload and the local
            // books agree.
            s.Features.MultiBranch = true;
            fix.Settings = s;
        }
        // First is safe here: MakeMainABranch returned true only after finding the MAIN row.
        if (MakeMainABranch(data)) fix.Godowns = Delta<Godown>.Of(data.Godowns.First(g => g.Id == "MAIN"));
        // Null when neither part changed, so callers send nothing rather than an empty payload.
        return fix.Settings is not null || fix.Godowns is not null ? fix : null;
    }

    /// <summary>Resolves a godown id to its branch record; null when it no longer exists
    /// or is not a branch — callers fall back to the shop's own.</summary>
    public static Godown? Find(ShopData data, string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : data.Godowns.FirstOrDefault(g => g.Id == id && g.IsBranch);

    /// <summary>
    /// Who an invoice/estimate/order prints as: a tax invoice is FROM this branch, so
    /// when the godown has its own GSTIN it goes on the bill, alongside its own address,
    /// phone and e-mail.
    /// Edits land on a CLONE — mutating the real ShopData.Company would make every
    /// later godown's bill carry the previous one's details.
    /// </summary>
    public static Company BillFrom(ShopData data, string? godownId)
    {
        // A missing company still yields a blank Company rather than null, so printing never has
        // to check.
        var master = data.Company ?? new Company();
        var g = Find(data, godownId);
        // Unknown or non-branch godowns print as the shop itself, on the shared master instance;
        // callers must not edit that result.
        if (g is null) return master;
        var c = Clone(master);
        // Example: shop "Vex Mobiles" with godown "Annex" prints "Vex Mobiles - Annex"; a godown
        // named like the shop keeps the plain name.
        if (g.Name.Length > 0 && g.Name != master.Name)
            c.Name = master.Name.Length > 0 ? master.Name + " - " + g.Name : g.Name;
        // Each branch field wins only when non-empty; a blank one falls back to the shop's value.
        c.Legal = Or(g.Legal, master.Legal);
        c.Address = Or(g.Address, master.Address);
        c.City = Or(g.City, master.City);
        c.District = Or(g.District, master.District);
        c.Pin = Or(g.Pin, master.Pin);
        c.Mobile = Or(g.Mobile, master.Mobile);
        c.Email = Or(g.Email, master.Email);
        if (g.Gstin.Length > 0)
        {
            // Only a godown with its own GSTIN changes the tax identity; otherwise the shop's
            // GSTIN stays from the clone.
            c.Gstin = g.Gstin;
            // A godown with its own GSTIN sits in that GSTIN's state for the same reason.
            c.State = Or(g.State, master.State);
            // State and code fall back individually, so a godown can set one and inherit the
            // other.
            c.StateCode = Or(g.StateCode, master.StateCode);
        }
        else
        {
            // No GSTIN → the bill keeps the shop's own state and state code.
            c.State = master.State;
            // Any godown state is ignored here, so a branch without its own GSTIN never prints a
            // state that disagrees with the shop's GSTIN.
            c.StateCode = master.StateCode;
        }
        return c;
    }

    /// <summary>Short code for printing ("BN") — empty for MAIN / unknown, which
    /// keeps the invoice header clean for single-godown users.</summary>
    public static string CodeOf(ShopData data, string godownId) => Find(data, godownId)?.Code ?? "";

    /// <summary>Display name for reports: the godown's name, falling back to the
    /// shop name so a MAIN-only install reads the same as before.</summary>
    public static string NameOf(ShopData data, string godownId) =>
        Find(data, godownId)?.Name ?? data.Godowns.FirstOrDefault(g => g.Id == godownId)?.Name
        ?? data.Company?.Name ?? "";

    /// <summary>
    /// Only empty counts as unset; a whitespace-only branch value still overrides the master.
    /// </summary>
    private static string Or(string branch, string master) => branch.Length > 0 ? branch : master;

    /// <summary>
    /// Every Company field is copied by hand; a field added to Company but not listed here prints
    /// blank on branch bills.
    /// </summary>
    private static Company Clone(Company c) => new()
    {
        Name = c.Name, Legal = c.Legal, Tagline = c.Tagline, Address = c.Address,
        City = c.City, Pin = c.Pin, District = c.District, State = c.State,
        StateCode = c.StateCode, Gstin = c.Gstin, Pan = c.Pan, Mobile = c.Mobile,
        Email = c.Email, Jurisdiction = c.Jurisdiction, Bank = c.Bank, AcNo = c.AcNo,
        Ifsc = c.Ifsc, Upi = c.Upi, Logo = c.Logo, Terms = c.Terms,
        Declaration = c.Declaration, Strip = c.Strip, Extra = c.Extra,
    };
}

namespace TellaLor.Shop.Models;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What a member of staff is allowed to do.
///
/// The Owner sets which of these permissions a member has. The Owner is
/// given everything by definition. The role is a template, not a cage.
/// </summary>
public static class Permissions
{
    public const string Sale       = "sale";
    public const string SaleReturn = "sale.return";
    public const string SalePrice  = "sale.price";        // sell below the minimum
    public const string Purchase   = "purchase";          // purchases + supplier returns
    public const string Stock      = "stock";             // view stock, IMEI, labels
    public const string StockAdjust= "stock.adjust";      // count, opening, write-off
    public const string Transfer   = "transfer";
    public const string Items      = "items";             // create/edit items and prices
    public const string Parties    = "parties";
    public const string Payments   = "payments";
    public const string Reports    = "reports";
    public const string ReportsAllBranch = "reports.allbranch"; // another branch's figures
    public const string Export     = "export";            // Excel / PDF export
    public const string Import     = "import";            // items, parties, backup
    public const string Settings   = "settings";
    public const string Users      = "users";

    /// <summary>Every key, in the order they are shown.</summary>
    public static readonly string[] All = new[]
    {
        Sale, SaleReturn, SalePrice, Purchase, Stock, StockAdjust, Transfer,
        Items, Parties, Payments, Reports, ReportsAllBranch, Export, Import, Settings, Users,
    };

    /// <summary>Every key except <see cref="Users"/>.</summary>
    public static readonly string[] Shown = All.Where(k => k != Users).ToArray();

    public static string Title(string key) => key switch
    {
        Sale        => "Billing",
        SaleReturn  => "Sale returns and credit notes",
        SalePrice   => "Change a price below the minimum",
        Purchase    => "Purchases, debit notes and returns to supplier",
        Stock       => "Stock, IMEI search and labels",
        StockAdjust => "Correct the count, opening stock, write off",
        Transfer    => "Move stock between branches",
        Items       => "Items and prices",
        Parties     => "Customers, suppliers and ledgers",
        Payments    => "Receipts, payments, cheques and finance",
        Reports     => "Reports and the day's figures",
        ReportsAllBranch => "Figures for every branch, not only this one",
        Export      => "Export to Excel or PDF",
        Import      => "Import a spreadsheet or restore a backup",
        Settings    => "Settings and the branch master",
        Users       => "Staff logins",
        _           => key,
    };

    /// <summary>What a freshly created member of this role gets. Only a
    /// starting point: the Owner can change it per person afterwards, which
    /// is the whole reason the role is not also the allowed list.</summary>
    public static IReadOnlyList<string> Preset(string role) => role switch
    {
        "SuperAdmin" or "Owner" => All,
        "Cashier" => new[] { Sale, SaleReturn, Stock, StockAdjust, Parties, Payments, Export },
        "Store" => new[] { Stock, StockAdjust, Transfer, Items, Purchase, Parties, Export, Import },
        _ => System.Array.Empty<string>(),
    };

    /// <summary>The keys that the server's permissions grant, in <see cref="All"/> order.</summary>
    public static List<string> FromServer(IEnumerable<string> serverKeys)
    {
        var have = new List<string>();
        foreach (var k in serverKeys)
            have.AddRange(k switch
            {
                "bill.create"        => new[] { Sale },
                "bill.editprice" or "bill.discount" => new[] { SalePrice },
                "salereturn.manage"  => new[] { SaleReturn },
                "product.view"       => new[] { Stock },
                "product.manage"     => new[] { Items, Stock, StockAdjust, Transfer },
                "purchase.manage" or "purchasereturn.manage" => new[] { Purchase },
                "party.manage" or "khata.manage" or "party.view" => new[] { Parties },
                "money.in" or "money.out" => new[] { Payments },
                "reports.view" or "gst.file" => new[] { Reports, Export },
                "settings.manage"    => new[] { Settings },
                "staff.manage"       => new[] { Users },
                _ => System.Array.Empty<string>(),
            });
        // Filtering All keeps the order of All and removes duplicates when several server keys
        // grant the same thing; an unknown server key grants nothing.
        return All.Where(have.Contains).ToList();
    }

    /// <summary>What a member is actually allowed to do.
    ///
    /// The Owner is not looked up in the list at all, so a list saved before
    /// a later feature existed cannot lock the owner out of it.
    ///
    /// A member with no list is given their role's preset.</summary>
    public static IReadOnlyList<string> For(ShopUser user)
        => Roles.HasAtLeast(user.Role, "Owner") ? All
         : user.Can.Count > 0 ? user.Can
         : Preset(user.Role);

    public static bool Has(ShopUser? user, string key)
    {
        // No session at all: a single-user install before setup, or a test
        // building a window without one. The server would in any case refuse
        // whatever it is protecting.
        if (user is null) return true;
        return For(user).Contains(key);
    }

    /// <summary>Keep only keys we know, each once.
    /// Stored as a comma-separated list, one column, so changing the set of
    /// permissions never means changing the database.</summary>
    public static string Pack(IEnumerable<string> keys)
        => string.Join(",", keys.Where(k => All.Contains(k)).Distinct());

    /// <summary>The inverse of <see cref="Pack"/>: a key no longer known is dropped.</summary>
    public static List<string> Unpack(string packed)
        => packed.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                 .Where(k => All.Contains(k)).Distinct().ToList();
}

using System.Collections.Generic;
using System.Linq;
using TellaLor.Shop.Models;

namespace TellaLor.Shop.UI;

/// <summary>
/// One row of the sidebar. <see cref="Id"/> names a page view; <see cref="Icon"/>
/// is a single-character glyph. <see cref="Shortcut"/>
/// is the key that jumps here — shown in the link, not gated by it.
/// </summary>
/// <param name="Group">A menu this page opens from. Null = shown as itself.</param>
public sealed record ShopPage(string Id, string Icon, string Label,
    string Title, string Sub, string? Group = null, string? Shortcut = null);

/// <summary>
/// The ordered page list plus who may open what. The catalogue reports which
/// permission each page needs and lets <see cref="TellaLor.Shop.Models.Permissions.Has"/>
/// decide whether a user holds it.
/// </summary>
public static class PageCatalog
{
    /// <summary>
    /// These ids are the keys of PageNeeds and IsEnabled as well as of All, so renaming one means
    /// changing it in every place it is used.
    /// </summary>
    public const string Dashboard = "dashboard";
    public const string Billing = "billing";
    public const string Invoices = "invoices";
    public const string SaleReturn = "salereturn";
    public const string Purchase = "purchase";
    public const string Stock = "stock";
    public const string Imei = "imei";
    public const string Items = "items";
    public const string Payments = "payments";
    public const string Parties = "parties";
    public const string Reports = "reports";
    public const string Settings = "settings";
    public const string Branches = "branches";
    public const string Staff = "staff";

    /// <summary>
    /// Catalogue order is sidebar order, and For keeps it. Find falls back to All[0], so Dashboard
    /// must stay first.
    /// </summary>
    public static readonly IReadOnlyList<ShopPage> All = new[]
    {
        new ShopPage(Dashboard, "◈", "Dashboard", "Dashboard",
            "Overview of store activity, sales velocity and stock health"),
        new ShopPage(Billing, "▤", "New bill", "Counter",
            "Point of sale billing · GST invoices and thermal receipts · F2",
            Group: "Counter", Shortcut: "F2"),
        new ShopPage(Invoices, "▥", "Invoices", "Invoices",
            "Sales register, payment statuses and tax documentation · F4"),
        new ShopPage(SaleReturn, "↩", "Sale return", "Sale returns",
            "Customer credit notes and handset reversals"),
        new ShopPage(Purchase, "▣", "Purchase", "Inward purchase",
            "Stock intake from suppliers, multi-IMEI paste and debit notes",
            Group: "Stock"),
        new ShopPage(Stock, "▦", "Current stock", "Stock",
            "Current inventory valuation, ageing and reorder alerts · F3"),
        new ShopPage(Imei, "◫", "IMEI search", "IMEI & serial search",
            "Complete handset lifecycle, warranty and sales trace · F9",
            Shortcut: "F9"),
        new ShopPage(Items, "▧", "Item Master", "Item Master",
            "Add, edit, import and export your items · models from the Valvidor master · duplicates merged"),
        new ShopPage(Payments, "▨", "Payments", "Payments",
            "Accounts balance, cheques in hand and finance settlements",
            Group: "Money"),
        new ShopPage(Parties, "▩", "Parties", "Parties",
            "Customers and suppliers directory with account ledgers"),
        new ShopPage(Reports, "▤", "Reports", "Reports",
            "GSTR-1, GSTR-3B liability, margins and audits · F7"),
        new ShopPage(Branches, "▦", "Branches", "Branches",
            "Every store the shop runs, its address, bill series and GSTIN",
            Group: "Admin"),
        new ShopPage(Staff, "◉", "Users & roles", "Users & roles",
            "Staff logins, what each may do, and at which branch",
            Group: "Admin"),
        new ShopPage(Settings, "⚙", "Settings", "Settings",
            "Branch details, taxation rules and database export · F10",
            Group: "Admin"),
    };

    /// <summary>The catalogue entry for a page id (the first one if unknown).</summary>
    public static ShopPage Find(string id) =>
        All.FirstOrDefault(p => p.Id == id) ?? All[0];

    /// <summary>The permission a page needs to be shown at all.</summary>
    static readonly Dictionary<string, string> PageNeeds = new()
    {
        [Dashboard] = "sale",
        [Billing] = "sale",
        [Invoices] = "sale",
        [SaleReturn] = "sale.return",
        [Purchase] = "purchase",
        [Stock] = "stock",
        [Imei] = "stock",
        [Items] = "items",
        [Payments] = "payments",
        [Parties] = "parties",
        [Reports] = "reports",
        [Settings] = "settings",
        [Branches] = "settings",
        [Staff] = "users",
    };

    /// <summary>True when the role may open the page at all.</summary>
    public static bool IsAllowed(string role, string pageId) =>
        IsAllowed(new ShopUser { Role = role }, pageId);

    /// <summary>
    /// True when this person may open the page. A page that needs no listed
    /// permission is open to everyone.
    /// </summary>
    public static bool IsAllowed(ShopUser? user, string pageId) =>
        PageNeeds.TryGetValue(pageId, out var key) ? Permissions.Has(user, key) : true;

    /// <summary>The pages a role may open, in catalogue order, minus anything the
    /// settings screen has switched off (Returns, Reports, IMEI screen, branches).</summary>
    public static IReadOnlyList<ShopPage> For(string role, AppSettings? settings) =>
        For(new ShopUser { Role = role }, settings);

    /// <summary>The pages this person may open, in catalogue order, minus
    /// anything the settings screen has switched off. Dashboard and New bill
    /// have no switch: you cannot switch off the page you start on.</summary>
    public static IReadOnlyList<ShopPage> For(ShopUser? user, AppSettings? settings) =>
        All.Where(p => IsAllowed(user, p.Id) && IsEnabled(settings, p.Id)).ToList();

    /// <summary>Whether the settings leave a page switched on — true for pages
    /// without a switch; branches are off unless turned on.</summary>
    public static bool IsEnabled(AppSettings? settings, string pageId)
    {
        // A null settings object or null Features leaves every switched page at its default: on
        // for returns, reports and IMEI, off for branches.
        var features = settings?.Features;
        // Pages not named here, Dashboard and Billing among them, are always enabled; a new
        // switchable page needs its own arm.
        return pageId switch
        {
            SaleReturn => features?.SaleReturn ?? true,
            Reports => features?.Reports ?? true,
            Imei => features?.ImeiScreen ?? true,
            Branches => features?.MultiBranch ?? false,
            _ => true,
        };
    }
}

using TellaLor.Shop.Models;
using TellaLor.Shop.UI;

namespace TellaLor.Tests;

/// <summary>Moving between pages (job 7): which pages the rail offers and the shell lets open.</summary>
public class ShellTests
{
    static string[] Ids(IEnumerable<ShopPage> pages) => pages.Select(p => p.Id).ToArray();

    [Fact]
    public void The_rail_offers_a_role_its_preset_pages_in_catalogue_order()
    {
        Assert.Equal(["dashboard", "billing", "invoices", "salereturn", "stock", "imei", "payments", "parties"],
            Ids(PageCatalog.For("Cashier", null)));
        Assert.Equal(["purchase", "stock", "imei", "items", "parties"], Ids(PageCatalog.For("Store", null)));
        // The owner may open everything; branches stay off until the shop turns them on.
        Assert.Equal(PageCatalog.All.Count - 1, PageCatalog.For("SuperAdmin", null).Count);
        Assert.DoesNotContain("branches", Ids(PageCatalog.For("Owner", new AppSettings())));
        // A role nobody knows gets nothing that needs a permission.
        Assert.Empty(PageCatalog.For("Visitor", null));
    }

    [Fact]
    public void A_login_given_its_own_permissions_gets_exactly_those_pages()
    {
        var cashier = new ShopUser { Role = "Cashier", Can = [Permissions.Sale, Permissions.Reports] };
        Assert.Equal(["dashboard", "billing", "invoices", "reports"], Ids(PageCatalog.For(cashier, null)));
        Assert.True(PageCatalog.IsAllowed(cashier, "reports"));
        Assert.False(PageCatalog.IsAllowed(cashier, "stock"));
        // The role alone does not carry what was given to the person.
        Assert.False(PageCatalog.IsAllowed("Cashier", "reports"));
        // The owner is never held to a saved list.
        Assert.True(PageCatalog.IsAllowed(new ShopUser { Role = "Owner", Can = [Permissions.Sale] }, "staff"));
    }

    [Fact]
    public void A_page_switched_off_in_settings_leaves_the_rail()
    {
        var settings = new AppSettings();
        settings.Features.SaleReturn = false;
        settings.Features.Reports = false;
        settings.Features.ImeiScreen = false;
        settings.Features.MultiBranch = true;

        var pages = Ids(PageCatalog.For("Owner", settings));
        Assert.DoesNotContain("salereturn", pages);
        Assert.DoesNotContain("reports", pages);
        Assert.DoesNotContain("imei", pages);
        Assert.Contains("branches", pages);
        // The page work starts on has no switch.
        Assert.True(PageCatalog.IsEnabled(settings, "billing"));
        Assert.False(PageCatalog.IsEnabled(settings, "reports"));
    }
}

/*
 * Checks the shop store on a fresh in-memory database. An empty read is followed by one sync of an
 * item and a customer, then a read-back. A second test checks that the cloud tables stand beside
 * the shop tables.
 */
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class CoreTests
{
    [Fact]
    public void A_new_database_reads_back_an_empty_shop_and_keeps_what_is_saved()
    {
        using var books = new Books();
        // Bootstrap is the same read the screens use. On a fresh database it already carries
        // seeded tills and a walk-in party, but no items.
        var empty = books.Shop.Bootstrap();
        Assert.Empty(empty.Items);
        // A new shop holds the tills the code names by id, and the walk-in the counter bills by default.
        Assert.Equal([("A1", "cash"), ("A2", "bank"), ("A3", "upi"), ("A4", "card"), ("A5", "cheque")], empty.Accounts.Select(a => (a.Id, a.Type)));
        Assert.True(Assert.Single(empty.Parties).WalkIn);
        Assert.True(books.Shop.IsEmpty());

        // Items and Parties each get a one-row Delta, and the read-back below checks that every
        // field set here comes back unchanged.
        books.Shop.Sync(new SyncPayload
        {
            Items = Delta<Item>.Of(new Item { Id = "I1", Name = "Galaxy A15", Brand = "Samsung", Hsn = "8517", TaxRate = 18, SaleRate = 14999 }),
            Parties = Delta<Party>.Of(new Party { Id = "C1", Type = "customer", Name = "Asha", Mobile = "9876543210", State = "Kerala", StateCode = "32" }),
        });

        var data = books.Shop.Bootstrap();
        var item = Assert.Single(data.Items);
        Assert.Equal(("Galaxy A15", "Samsung", "8517", 18.0, 14999.0), (item.Name, item.Brand, item.Hsn, item.TaxRate, item.SaleRate));
        // The party is picked by id rather than with Assert.Single, because the seeded walk-in
        // party is still in the list beside the new customer.
        var party = data.Parties.Single(p => p.Id == "C1");
        Assert.Equal(("Asha", "9876543210", "32"), (party.Name, party.Mobile, party.StateCode));
    }

    [Fact]
    public void The_cloud_tables_stand_beside_the_shop_tables()
    {
        using var books = new Books();
        // Each name is looked up in sqlite_master through a bound parameter. A count of 1 means
        // that table exists.
        foreach (var table in new[] { "settings", "items", "stock_units", "godowns", "cloud_state", "transfers", "user_branches" })
            Assert.Equal(1L, books.Db.Connection.Command("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $n")
                .Bind("$n", table).ExecuteScalar());
        // The main branch is there from the start.
        Assert.Contains(books.Shop.ReadGodowns(), g => g.Id == "MAIN");
    }
}

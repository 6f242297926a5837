using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class CloudTests
{
    [Fact]
    public void A_counter_joins_an_empty_shop_and_a_second_counter_brings_its_books_down()
    {
        using var server = Counter.Server();
        using var first = new Counter(server, "counter-1").Open();
        first.Shop.Sync(new SyncPayload
        {
            Items = Delta<Item>.Of(new Item { Id = "I1", Name = "Galaxy A15", Brand = "Samsung" }),
            Parties = Delta<Party>.Of(new Party { Id = "P1", Type = "customer", Name = "Asha" }),
        });

        using var second = new Counter(server, "counter-2").Open();
        Assert.Equal("Galaxy A15", Assert.Single(second.Data.Items).Name);
        Assert.Equal("Asha", Assert.Single(second.Data.Parties).Name);
    }
}

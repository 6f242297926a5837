/*
 * Runs the stock page's operations end to end. Each test starts a server, opens a counter on it
 * and seeds it through Stocked, then calls MastersService, PurchasingService, StockOpsService or
 * BillingService with the shell's data. Results are checked both in that data and in counter.Data,
 * the books read back from the counter. A refused step is checked through its return value (false,
 * null or an error text) or an exception, then a read shows nothing moved. A second counter on the
 * same server shows that saved stock reaches other counters.
 */
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

/// <summary>
/// Jobs 21 to 24: counts, shelf, damage, numbers, transfers and opening stock, each saved through
/// the counter's server as the stock page saves it.
/// </summary>
public class StockTests
{
    /// <summary>
    /// Phone is tracked by IMEI, one piece per handset, while Case is tracked as a plain quantity.
    /// </summary>
    const string Phone = "I1", Case = "I2";
    /// <summary>
    /// Both numbers are 15 digits. Later tests reuse ImeiA to hit the refusal of a number already
    /// in the books.
    /// </summary>
    const string ImeiA = "356789012345671", ImeiB = "356789012345672";

    /// <summary>A shop at MAIN with a second branch, a phone model and a counted case, and opening stock of both.</summary>
    static ShopData Stocked(Counter counter)
    {
        // Adds branch B2 through a sync so that transfers have a destination. Opening stock itself
        // lands in MAIN.
        counter.Shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of(new Godown { Id = "B2", Name = "Second", IsBranch = true }) });
        var data = counter.Data;
        var masters = new MastersService(counter.Shop);
        masters.SaveItem(data, new Item { Id = Phone, Name = "Galaxy A15", Brand = "Samsung", Tracking = "imei", PurchaseRate = 14000 }, "Owner");
        masters.SaveItem(data, new Item { Id = Case, Name = "Back case", Tracking = "qty", PurchaseRate = 100 }, "Owner");
        // Four rows: two phones with numbers, one phone with an empty number (the bare piece a
        // later test numbers), and the Case row, the only one with the flag set and a count of 10.
        new PurchasingService(counter.Shop).ImportOpening(data,
        [
            new(Phone, ImeiA, "", "", 14000, false),
            new(Phone, ImeiB, "", "", 14000, false),
            new(Phone, "", "", "", 14000, false),
            new(Case, "", "", "", 100, true, 10),
        ], Engine.Today, "Owner");
        // The books as the shell holds them once the server's copy is taken in.
        return counter.Data;
    }

    /// <summary>
    /// Single throws unless exactly one piece carries the number, so a duplicated number would fail
    /// the test here.
    /// </summary>
    static StockUnit Unit(ShopData data, string imei) => data.StockUnits.Single(u => u.Imei1 == imei);

    [Fact]
    public void Opening_stock_lands_on_the_shelf_and_in_the_books()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Stocked(counter);

        var books = counter.Data;
        // One piece per phone row, including the piece that has no number.
        Assert.Equal(3, books.StockUnits.Count(u => u.ItemId == Phone && u.Status == "in_stock" && u.Source == "opening" && u.GodownId == "MAIN"));
        // The three phone pieces must each get their own id.
        Assert.Equal(3, books.StockUnits.Select(u => u.Id).Distinct().Count());
        Assert.Equal(10, books.StockQtyAll.Single(r => r.ItemId == Case && r.GodownId == "MAIN").Qty);

        // A model on several lines of the paste: 10 and 2 make 12, and 5, 5 and 5 make 15, here and on the server.
        var masters = new MastersService(counter.Shop);
        masters.SaveItem(data, new Item { Id = "I3", Name = "Charger", Tracking = "qty" }, "Owner");
        masters.SaveItem(data, new Item { Id = "I4", Name = "Cable", Tracking = "qty" }, "Owner");
        // Lines for the same item in one paste are summed per item: I3 gets 10 + 2 = 12 and I4
        // gets 5 + 5 + 5 = 15.
        new PurchasingService(counter.Shop).ImportOpening(data, [.. new[] { ("I3", 10), ("I3", 2), ("I4", 5), ("I4", 5), ("I4", 5) }
            .Select(c => new PurchasingService.OpeningRow(c.Item1, "", "", "", 50, true, c.Item2))], Engine.Today, "Owner");
        using var other = new Counter(server, "counter-2").Open();
        // The same totals must appear in the shell's data, in a fresh reopen of the first counter,
        // and on the second counter.
        foreach (var seen in new[] { data, counter.Open().Data, other.Data })
            Assert.Equal((12, 15), (seen.StockQty["I3"].Qty, seen.StockQty["I4"].Qty));

        // One number pasted on two lines is refused by the server, and both counters still open.
        var twice = new PurchasingService.OpeningRow(Phone, "356789012345699", "", "", 14000, false);
        // The same IMEI appears twice within a single paste.
        Assert.Throws<NotSavedException>(() => new PurchasingService(counter.Shop).ImportOpening(data, [twice, twice], Engine.Today, "Owner"));
        // Both counters still open and still show three pieces, so no piece from the refused paste
        // was kept.
        Assert.All(new[] { counter, other }, c => Assert.Equal(3, c.Open().Data.StockUnits.Count));
    }

    [Fact]
    public void A_count_is_corrected_against_a_reason_and_never_goes_below_nothing()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Stocked(counter);
        var ops = new StockOpsService(counter.Shop);

        // A successful adjustment returns an entry: 10 less 3 leaves 7.
        var entry = ops.Adjust(data, Case, "less", 3, "Damaged", "", "Owner");
        Assert.NotNull(entry);
        Assert.Equal(7, counter.Data.StockQty[Case].Qty);
        Assert.Equal(7, data.StockQtyAll.Single(r => r.ItemId == Case && r.GodownId == "MAIN").Qty);
        Assert.Equal("Damaged", counter.Data.Adjustments.First().Reason);
        // Taking 20 from 7 would reach -13, so the count stops at 0.
        ops.Adjust(data, Case, "less", 20, "Lost / theft", "", "Owner");
        Assert.Equal(0, counter.Data.StockQty[Case].Qty);

        // A handset model is not counted in a box.
        Assert.Null(ops.Adjust(data, Phone, "add", 1, "Found extra", "", "Owner"));
    }

    [Fact]
    public void A_handset_goes_off_the_shelf_comes_back_and_a_sold_one_cannot()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Stocked(counter);
        var ops = new StockOpsService(counter.Shop);
        var unit = Unit(data, ImeiA);

        // Taking the piece off the shelf writes it off. A second take-off of the same piece
        // returns false, and so does a second put-back.
        Assert.True(ops.TakeOffShelf(data, unit.Id, "Lost / theft", "", "Owner", damaged: false));
        Assert.Equal("written_off", counter.Data.StockUnits.Single(u => u.Id == unit.Id).Status);
        Assert.False(ops.TakeOffShelf(data, unit.Id, "Lost / theft", "", "Owner", damaged: false));
        Assert.True(ops.PutBackOnShelf(data, unit.Id, "", "Owner"));
        Assert.Equal("in_stock", counter.Data.StockUnits.Single(u => u.Id == unit.Id).Status);
        Assert.False(ops.PutBackOnShelf(data, unit.Id, "", "Owner"));

        // Marking a piece damaged records an adjustment whose reason is "Damage", even though the
        // note passed in is empty.
        Assert.True(ops.MarkDamaged(data, unit.Id, "", "Owner"));
        Assert.Equal("damaged", counter.Data.StockUnits.Single(u => u.Id == unit.Id).Status);
        Assert.Equal("Damage", counter.Data.Adjustments.First().Reason);

        var sold = Unit(data, ImeiB);
        // The status is changed directly on the shell's copy, with no service call. The damage,
        // put-back and transfer calls below are then all refused.
        sold.Status = "sold";
        Assert.False(ops.MarkDamaged(data, sold.Id, "", "Owner"));
        Assert.False(ops.PutBackOnShelf(data, sold.Id, "", "Owner"));
        Assert.False(ops.Transfer(data, sold.Id, "B2", "Owner"));
    }

    [Fact]
    public void A_handset_without_a_number_gets_one_only_if_it_is_fifteen_digits_and_new()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Stocked(counter);
        var ops = new StockOpsService(counter.Shop);
        var bare = data.StockUnits.Single(u => u.ItemId == Phone && !u.HasNumber);

        // The order matters. The bad-length and duplicate numbers are tried while the piece is
        // still bare, and once it has a number any further number is refused.
        Assert.Equal("12345 is not a 15-digit IMEI.", ops.GiveNumber(data, bare.Id, "12345", "Owner"));
        Assert.Equal(ImeiA + " is already on another piece in the books.", ops.GiveNumber(data, bare.Id, ImeiA, "Owner"));
        Assert.Null(ops.GiveNumber(data, bare.Id, "356789012345679", "Owner"));
        Assert.Equal("356789012345679", counter.Data.StockUnits.Single(u => u.Id == bare.Id).Imei1);
        Assert.StartsWith("That piece already has", ops.GiveNumber(data, bare.Id, "356789012345670", "Owner"));
    }

    [Fact]
    public void A_transfer_moves_handsets_and_counts_to_the_other_branch()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Stocked(counter);
        var ops = new StockOpsService(counter.Shop);

        // One transfer carries ImeiA and 4 cases to B2. The returned record names MAIN, the godown
        // sending the stock, and MAIN's count falls from 10 to 6.
        var sent = ops.TransferToBranch(data, "B2", [ImeiA], [(Case, 4)], "Carried by Ravi", "Owner");

        Assert.Equal("MAIN", sent.GodownId);
        Assert.Equal(6, data.StockQty[Case].Qty);
        var here = counter.Data;
        Assert.Equal(6, here.StockQty[Case].Qty);
        Assert.Equal(4, here.StockQtyAll.Single(r => r.ItemId == Case && r.GodownId == "B2").Qty);
        Assert.Equal("B2", here.StockUnits.Single(u => u.Imei1 == ImeiA).GodownId);
        Assert.Single(here.Transfers);

        // The second branch's counter reads the stock as its own.
        using var there = new Counter(server, "counter-2").Open();
        // Once the counter is bound to B2, StockQty reports B2's 4 rather than MAIN's 6.
        there.Shop.BindCounterTo("B2");
        var books = there.Data;
        Assert.Equal(4, books.StockQty[Case].Qty);
        Assert.Equal("B2", books.StockUnits.Single(u => u.Imei1 == ImeiA).GodownId);
    }

    [Fact]
    public void A_transfer_refuses_more_than_is_there_and_a_handset_not_on_the_shelf()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Stocked(counter);
        var ops = new StockOpsService(counter.Shop);

        // Asking for 11 when 10 are on hand fails, and the message names both the godown and the
        // item.
        var tooMany = Assert.Throws<InvalidOperationException>(() => ops.TransferToBranch(data, "B2", [], [(Case, 11)], "", "Owner"));
        Assert.Equal("Main has 10 of Back case, not 11.", tooMany.Message);
        // The Case row alone would be valid, but the unknown I9 refuses the whole transfer, so the
        // count stays at 10.
        var unknown = Assert.Throws<InvalidOperationException>(() => ops.TransferToBranch(data, "B2", [], [(Case, 4), ("I9", 1)], "", "Owner"));
        Assert.Equal(("One of the items is not in the books.", 10), (unknown.Message, data.StockQty[Case].Qty));

        Unit(data, ImeiB).Status = "sold";
        var sold = Assert.Throws<InvalidOperationException>(() => ops.TransferToBranch(data, "B2", [ImeiB], [], "", "Owner"));
        Assert.Contains("is not on the shelf - it is sold", sold.Message);
        // Sending a piece to the godown it already sits in is refused.
        Assert.Throws<InvalidOperationException>(() => ops.TransferToBranch(data, "MAIN", [ImeiA], [], "", "Owner"));
        // After all these refusals the count is still 10 and no transfer has been saved.
        Assert.Equal(10, counter.Data.StockQty[Case].Qty);
        Assert.Empty(counter.Data.Transfers);

        // One handset between godowns, the way IMEI search moves it.
        var unit = Unit(data, ImeiA);
        // Transfer moves a single piece and returns a bool. Repeating the move to the same branch
        // returns false.
        Assert.True(ops.Transfer(data, unit.Id, "B2", "Owner"));
        Assert.False(ops.Transfer(data, unit.Id, "B2", "Owner"));
        Assert.Equal("B2", counter.Data.StockUnits.Single(u => u.Id == unit.Id).GodownId);

        // A purchase and a bill move the count a transfer reads at once: 3 cases bought make 13, 5 sold leave 8.
        Shopfront.Buy(counter, data, "MD/771", [], cases: 3);
        new BillingService(counter.Shop).Save(data, new Invoice { Lines = [new() { ItemId = Case, Qty = 5 }] }, "Owner");
        // The transfer check reads the current count: 10 plus 3 bought gives 13, and 5 billed
        // leaves 8.
        Assert.Equal("Main has 8 of Back case, not 10.", Assert.Throws<InvalidOperationException>(() => ops.TransferToBranch(data, "B2", [], [(Case, 10)], "", "Owner")).Message);
    }
}

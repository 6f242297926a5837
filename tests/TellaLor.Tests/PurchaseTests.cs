/*
 * Shopfront opens a shop in Kerala through the server with an IMEI handset, a counted case and one
 * supplier in the same state. Buy builds a tax-inclusive GST purchase the way the purchase screen
 * hands it over and saves it with PurchasingService. The tests check stock units, average cost and
 * supplier balances after purchases, that repeated handset numbers are refused with nothing kept,
 * and corrections made through Update. They also check pasted sheets and unit lists read by
 * BulkImport, and purchase drafts kept in a JSON file. Most server tests then open a second
 * counter to confirm the server holds the same books.
 */
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

/// <summary>A new shop in Kerala (its own tills), a handset and a counted case in its catalogue, and one supplier.</summary>
internal static class Shopfront
{
    public static ShopData Open(Counter counter)
    {
        // The company goes first, so the shop's state code, 32, matches the supplier's and the
        // purchases are taxed as local.
        counter.Shop.Sync(new SyncPayload
        {
            Company = new Company { Name = "Asha Mobiles", State = "Kerala", StateCode = "32" },
        });
        var data = counter.Data;
        var masters = new MastersService(counter.Shop);
        masters.SaveItem(data, new Item { Id = "I1", Name = "Galaxy A15", Brand = "Samsung", Hsn = "8517", TaxRate = 18, Tracking = "imei", PurchaseRate = 11800, SaleRate = 14999 }, "Owner");
        masters.SaveItem(data, new Item { Id = "I2", Name = "Clear case", Hsn = "3926", TaxRate = 18, Tracking = "qty", PurchaseRate = 118, SaleRate = 299 }, "Owner");
        masters.SaveParty(data, new Party { Id = "P01", Type = "supplier", Name = "Metro Distributors", Mobile = "9847000000",
            Email = "orders@metro.example", State = "Kerala", StateCode = "32" }, "Owner");
        return data;
    }

    /// <summary>Handsets at 11,800 and cases at 118 (tax included), and more cases on lines of their own, handed over as
    /// the purchase screen hands them.</summary>
    public static Purchase Buy(Counter counter, ShopData data, string billNo, string[] imeis, int cases, params (int Qty, double Rate)[] moreCases)
    {
        // The incoming lines are kept apart from the bill's lines because Save needs both: the
        // units ride only on the incoming lines.
        var lines = new List<PurchasingService.IncomingLine>();
        if (imeis.Length > 0)
            lines.Add(new() { ItemId = "I1", Qty = imeis.Length, Rate = 11800, Units = [.. imeis.Select(i => new PurchasingService.IncomingUnit(i))] });
        // The case line is added only for a positive count.
        if (cases > 0) lines.Add(new() { ItemId = "I2", Qty = cases, Rate = 118 });
        // Each extra case line keeps its own quantity and rate.
        lines.AddRange(moreCases.Select(c => new PurchasingService.IncomingLine { ItemId = "I2", Qty = c.Qty, Rate = c.Rate }));
        // Rates include 18% tax. Two handsets come to 23,600 with a taxable value of 23,600 / 1.18
        // = 20,000.
        var bill = new Purchase
        {
            BillNo = billNo, Date = Engine.Today, SupplierId = "P01", Gst = true,
            Items = [.. lines.Select(l => new PurchaseLine { ItemId = l.ItemId, Qty = l.Qty, Rate = l.Rate, TaxRate = 18,
                Taxable = Engine.R2(l.Rate * l.Qty / 1.18), Total = Engine.R2(l.Rate * l.Qty) })],
        };
        bill.Taxable = Engine.R2(bill.Items.Sum(l => l.Taxable));
        // The tax is split evenly between CGST and SGST. Two handsets and ten cases give taxable
        // 21,000 and a total of 24,780, so each half is 1,890.
        bill.Cgst = bill.Sgst = Engine.R2((bill.Items.Sum(l => l.Total) - bill.Taxable) / 2);
        bill.Total = Engine.R2(bill.Taxable + bill.Cgst + bill.Sgst);
        return new PurchasingService(counter.Shop).Save(data, bill, lines, "Owner");
    }
}

public class PurchaseTests
{
    [Fact]
    public void A_purchase_puts_each_handset_and_the_counted_goods_in_stock_and_the_supplier_is_owed_on_every_counter()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        // Branch B2 exists so the last step can transfer cases to it.
        counter.Shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of(new Godown { Id = "B2", Name = "Kochi", IsBranch = true }) });
        var data = Shopfront.Open(counter);

        var saved = Shopfront.Buy(counter, data, "MD/771", ["356789012345671", "356789012345689"], cases: 10);

        // The first purchase id is P001, marked for this counter.
        Assert.Equal(DeviceIds.Mark(data, "P001"), saved.Id);
        Assert.Equal(24780, saved.Total);
        var units = data.StockUnits.Where(u => u.PurchaseId == saved.Id).ToList();
        Assert.Equal(saved.Items[0].Units, units.Select(u => u.Id));
        Assert.Empty(saved.Items[1].Units);
        // Each handset's cost is the pre-tax rate, 11,800 / 1.18 = 10,000, and each sits in the
        // MAIN godown.
        Assert.All(units, u => Assert.Equal(("in_stock", 10000.0, "MAIN"), (u.Status, u.Cost, u.GodownId)));
        // Ten cases at 118 / 1.18 = 100 each.
        Assert.Equal((10, 100.0), (data.StockQty["I2"].Qty, data.StockQty["I2"].AvgCost));
        // One counted item on two lines at two costs (100 and 110): the second line starts from the first.
        Shopfront.Buy(counter, data, "MD/772", [], cases: 5, (5, 129.8));
        // 15 × 100 + 5 × 110 = 2,050 over 20 pieces gives an average of 102.5.
        Assert.Equal((20, 102.5), (data.StockQty["I2"].Qty, data.StockQty["I2"].AvgCost));

        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        Assert.Equal(["MD/771", "MD/772"], books.Purchases.Select(p => p.BillNo).Order());
        Assert.Equal(["356789012345671", "356789012345689"], books.StockUnits.Select(u => u.Imei1).Order());
        Assert.Equal((20, 102.5), (books.StockQty["I2"].Qty, books.StockQty["I2"].AvgCost));
        var supplier = books.Parties.Single(p => p.Type == "supplier");
        // The purchase raises the supplier's balance and leaves the rest of the supplier as it was.
        Assert.Equal((26019.0, "orders@metro.example"), (supplier.Balance, supplier.Email));
        // The cases bought can be sent on to a branch at once.
        Assert.Equal("B2", new StockOpsService(counter.Shop).TransferToBranch(data, "B2", [], [("I2", 4)], "", "Owner").ToGodownId);
    }

    [Fact]
    public void A_handset_number_already_in_stock_is_refused_at_save_and_the_counter_keeps_nothing_of_that_bill()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Shopfront.Open(counter);
        Shopfront.Buy(counter, data, "MD/771", ["356789012345671"], cases: 0);

        // A number already in stock is refused with NotSavedException.
        var held = Assert.Throws<NotSavedException>(() => Shopfront.Buy(counter, data, "MD/772", ["356789012345671"], cases: 0));
        // A number beeped twice onto one bill is refused the same way.
        var twice = Assert.Throws<NotSavedException>(() => Shopfront.Buy(counter, data, "MD/773", ["356789012345689", "356789012345689"], cases: 0));

        Assert.Equal("356789012345689 is already on another handset in the shop's books.", twice.Message);
        // Nothing of either refused bill stayed: one purchase, one unit, and the supplier owed
        // only the first handset's 11,800.
        Assert.Single(data.Purchases);
        Assert.Single(data.StockUnits);
        Assert.Equal(11800, data.Parties.Single(p => p.Type == "supplier").Balance);
        // After a refresh, and on a second counter, the server also holds just the first bill.
        Assert.True(counter.Sync.RunAsync().GetAwaiter().GetResult().Ok);
        Assert.Single(counter.Data.StockUnits);
        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        Assert.Single(books.Purchases);
        Assert.Single(books.StockUnits);

        // Taken once, the number is saved.
        Shopfront.Buy(counter, data, "MD/773", ["356789012345689"], cases: 0);
        // The same number taken once saves, giving two units.
        Assert.Equal(2, counter.Data.StockUnits.Count);
    }

    [Fact]
    public void A_correction_recosts_the_handsets_still_on_the_shelf_moves_the_counted_stock_and_the_supplier_by_the_difference()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Shopfront.Open(counter);
        // The bill totals 23,600 + 1,180 + 590 = 25,370.
        var saved = Shopfront.Buy(counter, data, "MD/771", ["356789012345671", "356789012345689"], cases: 10, (5, 118));
        var (first, second) = (saved.Items[0].Units[0], saved.Items[0].Units[1]);
        // The second handset is marked sold in memory, so the correction must leave its cost
        // alone.
        data.StockUnits.Single(u => u.Id == second).Status = "sold";

        var done = new PurchasingService(counter.Shop).Update(data, saved.Id, new PurchasingService.Correction
        {
            BillNo = "MD/771", Date = saved.Date, SupplierId = "P01",
            Rates = { [0] = 11210 },
            Qtys = { [1] = 8, [2] = 4 },
            Units = { [first] = new() { Imei1 = "356789012345697" } },
        }, "Owner");

        Assert.True(done.Ok, done.Message);
        // 2 × 11,210 + 12 × 118 = 23,836: the supplier is owed 1,534 less than the 25,370 recorded.
        Assert.Equal(23836, saved.Total);
        // This is the supplier's only bill, so the balance falls from 25,370 to 23,836.
        Assert.Equal(23836, data.Parties.Single(p => p.Type == "supplier").Balance);
        var onShelf = data.StockUnits.Single(u => u.Id == first);
        // The unsold unit takes the new number and is recosted to 11,210 / 1.18 = 9,500.
        Assert.Equal(("356789012345697", 9500.0), (onShelf.Imei1, onShelf.Cost));
        // The sold unit keeps its old cost of 10,000.
        Assert.Equal(10000, data.StockUnits.Single(u => u.Id == second).Cost);
        // Cases go from 15 to 12 in both the per-item stock and the all-godown rows.
        Assert.Equal((12, 12), (data.StockQty["I2"].Qty, data.StockQtyAll.Single(r => r.ItemId == "I2").Qty));
        // With the shop's own state not set every supplier's bill is local, as on the purchase screen.
        data.Company!.StateCode = "";
        // A correction that changes nothing still recomputes the tax.
        Assert.True(new PurchasingService(counter.Shop).Update(data, saved.Id, new() { BillNo = "MD/771", Date = saved.Date, SupplierId = "P01" }, "Owner").Ok);
        // The taxable value is 19,000 + 1,200 = 20,200, so the tax is 3,636, split 1,818 each with
        // no IGST.
        Assert.Equal((1818.0, 1818.0, 0.0), (saved.Cgst, saved.Sgst, saved.Igst));

        // This counter after a refresh, and a second counter, read the same from the server.
        Assert.True(counter.Sync.RunAsync().GetAwaiter().GetResult().Ok);
        using var other = new Counter(server, "counter-2").Open();
        foreach (var books in new[] { counter.Data, other.Data })
        {
            Assert.Equal(23836, books.Purchases.Single().Total);
            Assert.Equal(9500, books.StockUnits.Single(u => u.Id == first).Cost);
            Assert.Equal(12, books.StockQty["I2"].Qty);
        }
    }

    [Fact]
    public void A_correction_is_refused_for_a_blank_or_repeated_bill_number_a_number_on_another_handset_or_a_zero_rate()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Shopfront.Open(counter);
        // An earlier bill for five cases, worth 590, whose number the test tries to reuse below.
        var earlier = Shopfront.Buy(counter, data, "MD/770", [], cases: 5);
        var saved = Shopfront.Buy(counter, data, "MD/771", ["356789012345671", "356789012345689"], cases: 10);
        var buying = new PurchasingService(counter.Shop);
        // A correction that changes nothing but the bill number.
        PurchasingService.Correction Fix(string billNo = "MD/771") => new() { BillNo = billNo, Date = saved.Date, SupplierId = "P01" };

        var blank = buying.Update(data, saved.Id, Fix("  "), "Owner");
        // The lowercase form of an existing number is still refused, so the check ignores case.
        var repeated = buying.Update(data, saved.Id, Fix("md/770"), "Owner");
        var taken = Fix();
        // The first handset is given the second handset's number.
        taken.Units[saved.Items[0].Units[0]] = new() { Imei1 = "356789012345689" };
        var clash = buying.Update(data, saved.Id, taken, "Owner");
        var free = Fix();
        free.Rates[1] = 0;
        var zero = buying.Update(data, saved.Id, free, "Owner");
        // An unknown purchase id.
        var gone = buying.Update(data, "P999", Fix(), "Owner");

        Assert.Equal([false, false, false, false, false], new[] { blank, repeated, clash, zero, gone }.Select(o => o.Ok));
        Assert.Equal("md/770 is already on file for this supplier", repeated.Message);
        Assert.Equal("356789012345689 is already on another unit", clash.Message);
        // None of the refused corrections changed anything: the total, the supplier's 590 + 24,780
        // and the first IMEI all stand.
        Assert.Equal(24780, saved.Total);
        Assert.Equal(earlier.Total + saved.Total, data.Parties.Single(p => p.Type == "supplier").Balance);
        Assert.Equal("356789012345671", data.StockUnits.Single(u => u.Id == saved.Items[0].Units[0]).Imei1);
    }

    [Fact]
    public void A_pasted_sheet_gives_one_line_an_item_and_names_what_it_could_not_take()
    {
        var items = new List<Item>
        {
            new() { Id = "I1", Name = "Galaxy A15", Tracking = "imei", PurchaseRate = 11800 },
            new() { Id = "I2", Name = "Clear case", Tracking = "qty", PurchaseRate = 118 },
            new() { Id = "I3", Name = "Buds Pro", Tracking = "serial", PurchaseRate = 2360 },
        };
        // A sold unit whose number row 7 repeats.
        var stock = new List<StockUnit> { new() { Id = "U0001", ItemId = "I1", Imei1 = "356789012345697", Status = "sold", InvoiceNo = "INV-0007" } };
        // Tab-separated rows with a header on row 1. The numbers in the trailing notes are sheet
        // rows.
        var sheet = string.Join('\n',
            "Item\tIMEI1\tIMEI2\tRate",
            "Galaxy A15\t356789012345671\t356789012345672\t11210",
            "galaxy a15\t356789012345689\t\t11500",      // 3: another rate, flagged and kept at 11210
            "Galaxy A15\t356789012345671",               // 4: repeated
            "Galaxy A15\t35678901234AB",                 // 5: not digits
            "Galaxy A15\t3567890123456",                 // 6: short, flagged and taken
            "Galaxy A15\t356789012345697",               // 7: sold from this shop once
            "Galaxy A15",                                // 8: no number
            "Clear case\t6\t\t1.2.3",                    // 9: an unreadable rate takes the item's own
            "Clear case",                                // 10: one more piece
            "Buds Pro\tBP-001\t\t2200",
            "Pixel 9\t356789012345705");                 // 12: not in the catalogue

        var read = BulkImport.ParsePurchaseSheet(sheet, items, stock);

        // One line per item. The handset line takes the first rate, 11,210, from rows 2, 3 and 6.
        // Cases are 6 + 1 = 7 at the item's own 118.
        Assert.Equal(
            [("I1", 11210.0, 3), ("I2", 118.0, 7), ("I3", 2200.0, 1)],
            read.Lines.Select(l => (l.ItemId, l.Rate, l.Qty)));
        Assert.Equal(["356789012345671", "356789012345689", "3567890123456"], read.Lines[0].Units.Select(u => u.Imei1));
        Assert.Equal("356789012345672", read.Lines[0].Units[0].Imei2);
        // For a serial-tracked item the second column is read as a serial.
        Assert.Equal("BP-001", read.Lines[2].Units.Single().Serial);
        Assert.Equal(["Pixel 9"], read.UnknownItems);
        // Warnings are non-fatal and refusals fatal. The clash with stock on row 7 comes last,
        // after the sheet's own issues.
        Assert.Equal(
            [(3, false), (4, true), (5, true), (6, false), (8, true), (12, true), (7, true)],
            read.Issues.Select(i => (i.Line, i.Fatal)));
        Assert.Equal("Already recorded (sold on INV-0007)", read.Issues[^1].Problem);
    }

    [Fact]
    public void A_list_of_numbers_reads_one_unit_a_line_and_flags_repeats_bad_digits_and_what_the_shop_already_holds()
    {
        // Comma-separated with a header. Counting that header, the blank line still takes a line
        // number.
        var imeis = BulkImport.ParseUnitList("IMEI 1,IMEI 2\n356789012345671,356789012345672\n\n3567890123456\n356789012345672\n35678x\n356789012345689,SN-77", "imei");
        Assert.Equal(["356789012345671", "3567890123456", "356789012345689"], imeis.Units.Select(u => u.Imei1));
        // The second column fills Imei2 and leaves Serial empty.
        Assert.Equal(("356789012345672", ""), (imeis.Units[0].Imei2, imeis.Units[0].Serial));
        // A second value that is not digits is kept as the serial.
        Assert.Equal("SN-77", imeis.Units[2].Serial);
        Assert.Equal([(4, false), (5, true), (6, true)], imeis.Issues.Select(i => (i.Line, i.Fatal)));

        // "SQTY" holds the column word "qty" inside it, and is still the first unit.
        var serials = BulkImport.ParseUnitList("SQTY-001\nsqty-001\nBP-002", "serial");
        // A repeat is caught ignoring case, and the later one is dropped.
        Assert.Equal(["SQTY-001", "BP-002"], serials.Units.Select(u => u.Serial));
        Assert.Equal("Repeated in this list (already on line 1)", serials.Issues.Single().Problem);

        // Only the number already in stock clashes, reported on its list line, 7.
        var clashes = BulkImport.FindExistingClashes(imeis.Units, [new StockUnit { Imei1 = "356789012345689", Status = "in_stock" }]);
        Assert.Equal((7, "Already in stock"), (clashes.Single().Line, clashes.Single().Problem));
        // Ready is the unit count, rejected counts the fatal issues, and "to check" counts the
        // rest.
        Assert.Equal("3 units ready · 3 rejected · 1 to check", BulkImport.Summarise(imeis.Units.Count, [.. imeis.Issues, .. clashes]));
    }

    [Fact]
    public void A_draft_is_kept_on_disk_reopened_replaced_under_its_id_and_deleted()
    {
        // The drafts file lives in a folder of its own, deleted in finally.
        var folder = Directory.CreateTempSubdirectory("drafts-");
        try
        {
            var path = Path.Combine(folder.FullName, "purchase-drafts.json");
            var drafts = new PurchaseDrafts(path);
            Assert.True(drafts.Save(new PurchaseDraft { Id = "D1", SupplierName = "Metro Distributors", BillNo = "MD/771",
                Lines = [new() { ItemId = "I1", Qty = 2, Rate = 11800, Numbers = "356789012345671\n356789012345689" }] }));
            Assert.True(drafts.Save(new PurchaseDraft { Id = "D2", BillNo = "MD/772", GstBill = false }));
            // Saving an id that already exists replaces that draft.
            Assert.True(drafts.Save(new PurchaseDraft { Id = "D1", SupplierName = "Metro Distributors", BillNo = "MD/771A" }));

            var reopened = new PurchaseDrafts(path).All;
            // A new instance reads from disk. The replaced D1 comes after D2, and GstBill reads
            // true where it was not set.
            Assert.Equal([("D2", "MD/772", false), ("D1", "MD/771A", true)], reopened.Select(d => (d.Id, d.BillNo, d.GstBill)));

            // The deletion is on disk, as the fresh read shows.
            drafts.Delete("D2");
            Assert.Equal(["D1"], new PurchaseDrafts(path).All.Select(d => d.Id));

            File.WriteAllText(path, "{ not a list");
            // An unreadable file reads as no drafts rather than throwing.
            Assert.Empty(new PurchaseDrafts(path).All);
        }
        finally { folder.Delete(recursive: true); }
    }
}

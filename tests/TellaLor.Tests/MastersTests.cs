/*
 * Exercises the item and party masters through counters joined to a replacement cloud server
 * started for each test. Saves on one counter are read by a second counter opened afterwards, and
 * the test checks items, parties, brands, categories and audit entries there. The other tests are
 * pure checks of the duplicate-model rule and of the item sheet parser, including its issue list
 * and summary line.
 */
using TellaLor.Cloud;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class MastersTests
{
    static Item Phone(string id, string name, string variant, bool active = true) =>
        new() { Id = id, Name = name, Variant = variant, Brand = "Samsung", Category = "Mobile", Active = active };

    [Fact]
    public async Task An_item_saved_from_the_form_reaches_the_next_counter_and_its_model_is_shared_to_the_master()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        Counter? second = null;
        // The program's ModelMasters.For falls through to CloudSync.For; here that is each counter's own sync.
        CloudSync.Factory = shop => shop == counter.Shop ? counter.Sync : second!.Sync;
        try
        {
            var data = counter.Data;
            // The name has extra spaces inside and at both ends. The second counter reads back
            // "Galaxy A15 5G", so SaveItem trims the name and collapses the inner spaces.
            var item = new Item { Id = MastersService.NextItemId(data), Name = "  Galaxy   A15 5G ", Brand = "Samsung", Model = "SM-A156B",
                                  Variant = "128 GB", Category = "Mobile", Hsn = "8517", TaxRate = 18, SaleRate = 14999 };
            new MastersService(counter.Shop).SaveItem(data, item, "Ravi");

            // This counter is opened only after the save, so its Open has to bring down what the
            // first counter wrote.
            second = new Counter(server, "counter-2").Open();
            var books = second.Data;
            Assert.Equal("Galaxy A15 5G", Assert.Single(books.Items).Name);
            Assert.Equal(new[] { "Samsung" }, books.Brands);
            Assert.Equal(new[] { "Mobile" }, books.Categories);
            Assert.Contains(books.Audit, a => a.Action == "Saved item Galaxy A15 5G" && a.User == "Ravi");

            // The share runs in the background; the other counter finds it in the master once it lands.
            IModelMaster master = ModelMasters.For(second.Shop);
            List<ModelRow> found = [];
            // Polls up to 50 times, 100 ms apart, giving the background share about five seconds
            // to land.
            for (var tries = 0; tries < 50 && found.Count == 0; tries++)
            {
                found = await master.SearchAsync("a15");
                if (found.Count == 0) await Task.Delay(100);
            }
            var model = Assert.Single(found);
            Assert.Equal(("SM-A156B", "128 GB", "8517"), (model.Model, model.Variant, model.Hsn));
        }
        finally { CloudSync.Factory = null; second?.Dispose(); }
    }

    [Fact]
    public void The_duplicate_model_rule_matches_name_and_variant_by_letters_and_digits_and_leaves_the_item_itself_out()
    {
        var data = new ShopData
        {
            Items = [Phone("I01", "Galaxy A15 5G", "128 GB", active: false), Phone("I02", "Galaxy A15 5G", "128GB"), Phone("I03", "Redmi 13C", "—")],
        };

        // An active twin is preferred over a switched-off one.
        Assert.Equal("I02", MastersService.SameModel(data, "galaxy a15-5g", "128 gb")?.Id);
        // The item being edited is not its own twin.
        Assert.Equal("I01", MastersService.SameModel(data, "Galaxy A15 5G", "128 GB", exceptId: "I02")?.Id);
        // A lone dash is no variant at all.
        Assert.Equal("I03", MastersService.SameModel(data, "Redmi 13C", "")?.Id);
        // A matching name with a different variant is not a twin.
        Assert.Null(MastersService.SameModel(data, "Galaxy A15 5G", "256 GB"));
        // A name made only of punctuation leaves no letters or digits, so it matches no item.
        Assert.Null(MastersService.SameModel(data, " - . ", ""));
    }

    [Fact]
    public void A_second_save_under_the_same_id_replaces_the_item_and_a_brand_known_in_another_case_is_not_added_again()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = counter.Data;
        var masters = new MastersService(counter.Shop);

        masters.SaveItem(data, new Item { Id = "I01", Name = "Redmi 13C", Brand = "Xiaomi", Category = "Mobile", SaleRate = 8999 }, "Ravi");
        // This brand differs from "Xiaomi" only in case and spaces. The asserts show that Brands
        // keeps the first spelling and adds nothing.
        masters.SaveItem(data, new Item { Id = "I01", Name = "Redmi 13C", Brand = " xiaomi ", Category = "Mobile", SaleRate = 8499 }, "Ravi");

        // data is the same ShopData passed to SaveItem, and it is updated in place: one item, now
        // at the second rate.
        Assert.Equal(8499, Assert.Single(data.Items).SaleRate);
        Assert.Equal(new[] { "Xiaomi" }, data.Brands);
        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        Assert.Equal(8499, Assert.Single(books.Items).SaleRate);
        Assert.Equal(new[] { "Xiaomi" }, books.Brands);
    }

    [Fact]
    public void A_customer_and_a_supplier_saved_through_the_server_get_their_own_kind_of_id_and_reach_the_next_counter()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = counter.Data;
        var masters = new MastersService(counter.Shop);

        // NextPartyId takes the party type, and the id prefix follows it: "C" for a customer, "P"
        // for a supplier, as asserted below.
        var asha = new Party { Id = MastersService.NextPartyId(data, "customer"), Type = "customer", Name = "Asha", Mobile = "9876543210", Opening = 500, Balance = 500 };
        masters.SaveParty(data, asha, "Ravi");
        var supplier = new Party { Id = MastersService.NextPartyId(data, "supplier"), Type = "supplier", Name = "Metro Distributors" };
        masters.SaveParty(data, supplier, "Ravi");
        // Saving asha again after an edit must update her record rather than add one, so two
        // non-walk-in parties remain.
        asha.City = "Pune";
        masters.SaveParty(data, asha, "Ravi");

        Assert.StartsWith("C", asha.Id);
        Assert.StartsWith("P", supplier.Id);
        Assert.Equal(2, data.Parties.Count(p => !p.WalkIn));
        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        // The Balance of 500 set when asha was created survives the later edit that only changed
        // City.
        Assert.Equal(("Pune", 500.0), books.Parties.Where(p => p.Id == asha.Id).Select(p => (p.City, p.Balance)).Single());
        Assert.Equal("supplier", books.Parties.Single(p => p.Id == supplier.Id).Type);
        Assert.Contains(books.Audit, a => a.Action == "Saved supplier Metro Distributors");
    }

    [Fact]
    public void The_sample_sheet_reads_back_as_three_new_items_and_imports_through_the_server()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = counter.Data;

        // Parsing the sample sheet against the current items finds no issues, and all three rows
        // are new.
        var sheet = ItemSheet.Parse(ItemSheet.Sample(), data.Items);
        Assert.Empty(sheet.Issues);
        Assert.Equal(3, sheet.NewCount);

        var made = new MastersService(counter.Shop).SaveItems(data, sheet.Rows.Select(r => r.Item), "Ravi");

        // Only the part of each id before the first dash is compared, so a suffix after a dash
        // does not affect the check.
        Assert.Equal(new[] { "I01", "I02", "I03" }, made.Select(i => i.Id.Split('-')[0]));
        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        Assert.Equal(new[] { "Samsung Galaxy A15 5G", "boAt Airdopes 141", "USB-C Charging Cable 1m" }, books.Items.OrderBy(i => i.Id).Select(i => i.Name));
        Assert.Equal(new[] { "Samsung", "boAt", "Generic" }, books.Brands);
        Assert.Contains(books.Audit, a => a.Action == "Imported 3 items from a sheet");
    }

    [Fact]
    public void A_sheet_row_with_a_slip_is_reported_and_only_the_bad_rows_are_dropped()
    {
        var catalogue = new List<Item>
        {
            new() { Id = "I01", Name = "Galaxy A15 5G", Variant = "128 GB", Brand = "Samsung", Tracking = "imei", SaleRate = 14999, PurchaseRate = 12000 },
        };
        var text = string.Join("\n",
            "Sale price,Product,Variant,Code,GST,Track by",     // any order, the sheet's own names
            "13999,Galaxy A15 5G,128 GB,,18,qty",                // matched by name: tracking kept, rate changed
            "1299,Airdopes 141,White,X99,7,",                    // unknown code and an unusual GST rate
            "abc,Cable,,,18,",                                   // not a number: dropped
            ",,,,,",                                             // blank: skipped
            "999,airdopes-141,white,,18,");                      // the same new item twice: dropped

        var sheet = ItemSheet.Parse(text, catalogue);

        // Only two rows survive. The row matched by name keeps I01 and is not new, while the new
        // row has an empty id. The non-number row, the blank row and the repeated row are all
        // absent.
        Assert.Equal(new[] { ("I01", false), ("", true) }, sheet.Rows.Select(r => (r.Item.Id, r.IsNew)));
        var updated = sheet.Rows[0].Item;
        Assert.Equal((13999.0, 12000.0, "imei"), (updated.SaleRate, updated.PurchaseRate, updated.Tracking));
        // The catalogue item still holds 14999, so the parser changes a copy rather than the item
        // passed in.
        Assert.Equal(14999, catalogue[0].SaleRate);
        Assert.Equal(
            new[] { (2, false, "already tracked"), (3, false, "No item has code X99"), (3, false, "usual GST"), (4, true, "Sale rate is not a number"), (6, true, "line 3") },
            sheet.Issues.Select(i => (i.Line, i.Fatal, Key(i.Problem))));
        Assert.Equal("1 new · 1 changed · 2 rejected · 3 to check", ItemSheet.Summarise(sheet));
        // A "Rs. " prefix in the price cell is stripped before the number is read.
        Assert.Equal(1299, ItemSheet.Parse("Sale price,Product\nRs. 1299,Cable", catalogue).Rows.Single().Item.SaleRate);

        // Maps each problem to the first known phrase it contains, so the assertion does not
        // depend on the full wording of a message.
        static string Key(string problem) => new[] { "already tracked", "No item has code X99", "usual GST", "Sale rate is not a number", "line 3" }
            .FirstOrDefault(problem.Contains) ?? problem;
    }
}

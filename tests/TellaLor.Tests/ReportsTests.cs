using System.Text;
using System.Xml.Linq;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class ReportsTests
{
    const string Today = "2026-03-20";

    /// <summary>
    /// A shop in Karnataka with a month of trade made through the services as the screens call
    /// them: a local supplier's bill for two phones and ten covers on 1 February, a phone sold on
    /// credit on 3 February, a phone sold for cash on 18 March and three covers sold across the
    /// state line to a registered dealer, part on credit, on 19 March.
    /// </summary>
    static void Trade(Counter counter)
    {
        var data = counter.Data;
        var masters = new MastersService(counter.Shop);
        masters.SaveItem(data, new Item { Id = "I01", Name = "Galaxy A15", Brand = "Samsung", Category = "Mobile", Tracking = "imei", TaxRate = 18, SaleRate = 14160 }, "Owner");
        masters.SaveItem(data, new Item { Id = "I02", Name = "Clear cover", Brand = "Generic", Category = "Accessories", Tracking = "qty", TaxRate = 12, SaleRate = 224, Reorder = 10 }, "Owner");
        var asha = new Party { Id = "C01", Type = "customer", Name = "Asha", State = "Karnataka", StateCode = "29" };
        var ravi = new Party { Id = "C02", Type = "customer", Name = "Ravi Traders", State = "Maharashtra", StateCode = "27", Gstin = "27AAAPL1234C1Z5" };
        var hub = new Party { Id = "P01", Type = "supplier", Name = "Mobile Hub", State = "Karnataka", StateCode = "29", Gstin = "29ABCDE1234F1Z5" };
        foreach (var p in new[] { asha, ravi, hub }) masters.SaveParty(data, p, "Owner");

        // The purchase screen's totals: rates include tax, split in two within the state.
        new PurchasingService(counter.Shop).Save(data, new Purchase
        {
            BillNo = "MH-77", Date = "2026-02-01", SupplierId = hub.Id, Gst = true,
            Taxable = 21000, Cgst = 1860, Sgst = 1860, Total = 24720,
            Items =
            [
                new PurchaseLine { ItemId = "I01", Qty = 2, Rate = 11800, TaxRate = 18, Taxable = 20000, Total = 23600 },
                new PurchaseLine { ItemId = "I02", Qty = 10, Rate = 112, TaxRate = 12, Taxable = 1000, Total = 1120 },
            ],
        }, [
            new() { ItemId = "I01", Qty = 2, Rate = 11800, Units = [new("350000000000011"), new("350000000000029")] },
            new() { ItemId = "I02", Qty = 10, Rate = 112 },
        ], "Owner");

        Sell(counter, data, asha, "2026-02-03", false, "credit", cart => cart.Lines[0].Rate = 11800, "I01");
        Sell(counter, data, asha, "2026-03-18", false, "cash", _ => { }, "I01");
        Sell(counter, data, ravi, "2026-03-19", true, "credit", cart => cart.Now = 272, "I02", "I02", "I02");
    }

    /// <summary>A bill as the billing screen builds and saves it.</summary>
    static void Sell(Counter counter, ShopData data, Party buyer, string date, bool interState, string pill, Action<Cart> typed, params string[] picks)
    {
        var rules = new CartRules(data);
        var cart = new Cart { PartyId = buyer.Id, Date = date, Salesperson = "Owner" };
        foreach (var id in picks) Assert.True(rules.AddItem(cart, id).Ok);
        var totals = Engine.Calc(rules.ToDraft(cart, interState));
        if (pill == "credit") { Assert.True(rules.SetSettle(cart, "partial", buyer, totals.NetPayable).Ok); cart.Mode = "cash"; }
        typed(cart);
        totals = Engine.Calc(rules.ToDraft(cart, interState));
        rules.SyncPayments(cart, totals.NetPayable);
        new BillingService(counter.Shop).Save(data, rules.ToInvoice(cart, buyer, totals, interState), "Owner");
    }

    [Fact]
    public void A_months_trade_gives_the_dashboard_and_report_figures()
    {
        using var server = Counter.Server();
        using (var till = new Counter(server).Open()) Trade(till);
        // The books as another counter reads them once they come down from the server.
        using var counter = new Counter(server, "counter-2").Open();
        var f = new Analytics(counter.Data, Today);

        Assert.Equal(14160, f.SalesOn("2026-03-18"));
        Assert.Equal(14832, f.MonthToDate());

        // GSTR-1 / 3B for March: one local B2C bill at 18%, one inter-state B2B bill at 12%.
        var march = f.Gst("2026-03");
        Assert.Equal((12600.0, 1080.0, 1080.0, 72.0, 2232.0), (march.Taxable, march.Cgst, march.Sgst, march.Igst, march.Output));
        Assert.Equal((1, 1), (march.B2B, march.B2C));
        Assert.Equal([(12.0, 600.0, 0.0, 72.0), (18.0, 12000.0, 1080.0, 0.0)], march.Rates.Select(r => (r.Rate, r.Taxable, r.Cgst, r.Igst)));
        Assert.Equal((0.0, 2232.0), (march.Input, march.Net));
        // February's input credit is more than its output tax: nothing to pay, never a negative.
        var february = f.Gst("2026-02");
        Assert.Equal((1800.0, 3720.0, 0.0), (february.Output, february.Input, february.Net));

        // Profit is the taxable value less each handset's own cost, or the covers' average cost.
        var bills = counter.Data.Invoices.OrderBy(i => i.Date).ToList();
        Assert.Equal([0.0, 2000.0, 300.0], bills.Select(f.Profit));
        Assert.Equal(2300, f.MarginMonthToDate());

        // Dues: 400 left on the cover bill yesterday, the whole February phone 45 days ago.
        Assert.Equal(new Analytics.Ageing(400, 11800, 0, 0, 12200), f.GetAgeing());
        Assert.Equal("2026-02-03", Assert.Single(f.Overdue()).Date);

        var low = Assert.Single(f.LowStock());
        Assert.Equal(("I02", 7, 10), (low.Item.Id, low.Have, low.Reorder));
        Assert.Equal((0, 700.0), (f.AgeingUnits(60).Count, f.StockValue()));
        Assert.Equal(["I01", "I02"], f.TopSellers("2026-02-19", Today).Select(t => t.ItemId));
    }

    /// <summary>The entries of each voucher in a Tally file, by ledger name.</summary>
    static List<Dictionary<string, decimal>> Vouchers(XDocument xml) => xml.Descendants("VOUCHER")
        .Select(v => v.Elements("ALLLEDGERENTRIES.LIST").GroupBy(e => (string)e.Element("LEDGERNAME")!)
            .ToDictionary(g => g.Key, g => g.Sum(e => decimal.Parse((string)e.Element("AMOUNT")!, System.Globalization.CultureInfo.InvariantCulture))))
        .ToList();

    [Fact]
    public void Tally_files_for_sales_and_purchases_balance_and_use_the_mapping_the_shop_kept()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        Trade(counter);

        // The mapping screen keeps its names on the shop's settings through the one write path.
        var settings = counter.Data.Settings ?? new AppSettings();
        settings.Tally = new TallySettings
        {
            Company = "Shop & Co",
            PurchaseVoucherType = "GST Purchase",
            Ledgers = new() { ["tax:out:cgst:9"] = "Output GST", ["tax:out:sgst:9"] = "Output GST", ["party:C02"] = "Ravi Traders (Pune)" },
        };
        counter.Shop.Sync(new SyncPayload { Settings = settings });
        var data = counter.Data;
        var map = data.Settings!.Tally;

        var sales = XDocument.Parse(TallyExport.Xml(data, data.Invoices, map));
        Assert.Equal("Shop & Co", (string)sales.Descendants("SVCURRENTCOMPANY").Single());
        var vouchers = Vouchers(sales);
        Assert.Equal(3, vouchers.Count);
        Assert.All(vouchers, v => Assert.Equal(0m, v.Values.Sum()));
        // CGST and SGST at 9% were given one name, so they post to one ledger written once.
        Assert.Equal(2160m, vouchers[1]["Output GST"]);
        Assert.Single(sales.Descendants("LEDGER"), l => (string)l.Attribute("NAME")! == "Output GST");
        // The inter-state dealer under its mapped name, with its own registration.
        Assert.Equal(new Dictionary<string, decimal> { ["Ravi Traders (Pune)"] = -672m, ["Interstate Sales @ 12%"] = 600m, ["Output IGST @ 12%"] = 72m }, vouchers[2]);
        var dealer = sales.Descendants("LEDGER").Single(l => (string)l.Attribute("NAME")! == "Ravi Traders (Pune)");
        Assert.Equal(("Sundry Debtors", "27AAAPL1234C1Z5"), ((string)dealer.Element("PARENT")!, (string)dealer.Element("PARTYGSTIN")!));

        var purchases = XDocument.Parse(TallyExport.Xml(data, data.Purchases, map));
        Assert.Equal("GST Purchase", (string)purchases.Descendants("VOUCHERTYPENAME").Single());
        var bill = Assert.Single(Vouchers(purchases));
        Assert.Equal(new Dictionary<string, decimal>
        {
            ["Local Purchase @ 12%"] = -1000m, ["Input CGST @ 6%"] = -60m, ["Input SGST @ 6%"] = -60m,
            ["Local Purchase @ 18%"] = -20000m, ["Input CGST @ 9%"] = -1800m, ["Input SGST @ 9%"] = -1800m,
            ["Mobile Hub"] = 24720m,
        }, bill);

        // Trusting the ledgers Tally already has writes vouchers only.
        map.CreateLedgers = false;
        Assert.Empty(XDocument.Parse(TallyExport.Xml(data, data.Purchases, map)).Descendants("LEDGER"));
    }

    [Fact]
    public void The_item_register_exported_to_csv_reads_back_as_the_same_items()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = counter.Data;
        var masters = new MastersService(counter.Shop);
        masters.SaveItem(data, new Item { Id = "I01", Name = "Galaxy A15, 5G", Brand = "Samsung", Variant = "8\" screen", Category = "Mobile", Hsn = "8517", TaxRate = 18, PurchaseRate = 10000, SaleRate = 12499.5, Warranty = 12, Reorder = 3 }, "Owner");
        masters.SaveItem(data, new Item { Id = "I02", Name = "Clear cover", Tracking = "qty", TaxRate = 12, SaleRate = 224, Active = false }, "Owner");

        // Written as the Items page writes its export: UTF-8 with a byte order mark.
        var folder = Directory.CreateTempSubdirectory("reports-");
        try
        {
            var path = Path.Combine(folder.FullName, "items.csv");
            File.WriteAllText(path, ItemSheet.Csv(counter.Data.Items), new UTF8Encoding(true));
            var read = ItemSheet.Parse(File.ReadAllText(path), counter.Data.Items);

            Assert.DoesNotContain(read.Issues, i => i.Fatal);
            Assert.Equal(0, read.NewCount);
            Assert.Equal(ShopJson.Write(counter.Data.Items), ShopJson.Write(read.Rows.Select(r => r.Item).ToList()));
        }
        finally { folder.Delete(true); }
    }
}

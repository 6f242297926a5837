/*
 * Tests the till's billing rules and the saving of bills. CartRules is checked against in-memory
 * books built from one sample shop: scanning, discount caps, cheque and finance details, credit
 * limits and the GST split. BillingService tests push the same shop through a test server from one
 * counter, then open a second counter on that server to read back what was stored: invoices, stock
 * units, quantities, party balances and till accounts. Bill runs the till's steps in order (scan,
 * total, settle, spread the payments, build the invoice) so the service tests start from an
 * invoice like the one the save receives.
 */
using TellaLor.Cloud;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class BillingTests
{
    /// <summary>
    /// Imei1 and Imei1b are the two IMEIs of unit U1, Imei2 belongs to unit U2, and Charger is the
    /// barcode of item I2.
    /// </summary>
    internal const string Imei1 = "356000000000011", Imei1b = "356000000000029", Imei2 = "356000000000037", Charger = "8901000000017";

    /// <summary>
    /// The two roles drive the role-dependent rules: the cashier's discount cap and who may change
    /// a saved bill.
    /// </summary>
    static readonly ShopUser Owner = new() { Id = "U-OWN", Name = "Ravi", Role = Roles.Owner, Active = true };
    static readonly ShopUser Cashier = new() { Id = "U-CSH", Name = "Meena", Role = Roles.Cashier, Active = true };

    /// <summary>A phone shop in Maharashtra: two handsets of one model, a laptop by serial, chargers by count, a sold
    /// handset, a customer and a walk-in. The bill's money goes to the shop's own five tills.</summary>
    internal static SyncPayload Shop() => new()
    {
        Company = new Company { Name = "Galaxy Mobiles", State = "Maharashtra", StateCode = "27" },
        Items = Delta<Item>.Of(
            new() { Id = "I1", Name = "Galaxy A15", Brand = "Samsung", Tracking = "imei", TaxRate = 18, SaleRate = 11800, MinRate = 11000 },
            new() { Id = "I2", Name = "25W charger", Brand = "Samsung", Tracking = "qty", TaxRate = 18, SaleRate = 590, Barcode = Charger },
            new() { Id = "I3", Name = "IdeaPad", Brand = "Lenovo", Tracking = "serial", TaxRate = 18, SaleRate = 47200 }),
        StockUnits = Delta<StockUnit>.Of(
            new() { Id = "U1", ItemId = "I1", Imei1 = Imei1, Imei2 = Imei1b, Cost = 9000, InDate = "2026-12-01" },
            new() { Id = "U2", ItemId = "I1", Imei1 = Imei2, Cost = 9000, InDate = "2026-12-01" },
            new() { Id = "U3", ItemId = "I3", Serial = "PF-4Q7Z", Cost = 40000, InDate = "2026-12-01" },
            new() { Id = "U4", ItemId = "I1", Imei1 = "356000000000045", Status = "sold", InvoiceNo = "INV-0003", Cost = 9000 }),
        StockQty = Delta<StockQtyRow>.Of(new StockQtyRow { ItemId = "I2", Qty = 5, AvgCost = 300 }),
        Parties = Delta<Party>.Of(
            new() { Id = "P1", Type = "customer", Name = "Asha", Mobile = "9876543210", State = "Maharashtra", StateCode = "27", CreditLimit = 5000 },
            new() { Id = "W1", Type = "customer", Name = "Walk-in", WalkIn = true }),
    };

    /// <summary>The same shop in memory, for the rules that read the books and write nothing.</summary>
    static ShopData Books()
    {
        // Builds books from the payload's upserted rows, keying quantity stock by item id.
        // Settings start at their defaults, and tests change them in place.
        var s = Shop();
        return new ShopData
        {
            Company = s.Company, Settings = new AppSettings(), Items = s.Items.Upsert,
            StockUnits = s.StockUnits.Upsert, Parties = s.Parties.Upsert,
            StockQty = s.StockQty.Upsert.ToDictionary(r => r.ItemId, r => new StockLevel { Qty = r.Qty, AvgCost = r.AvgCost }),
        };
    }

    /// <summary>A cart as the till starts one: the salesperson's first name, and no finance company yet.</summary>
    static Cart Fresh(string? partyId = null, string mode = "cash") => new() { PartyId = partyId, Mode = mode, Salesperson = "Meena", FinanceId = "", FinanceCo = "" };

    /// <summary>Scans the codes, settles the bill as the till's pills do, and makes the invoice the save gets.</summary>
    internal static Invoice Bill(ShopData data, string partyId, string settle, double now, params string[] codes)
    {
        var rules = new CartRules(data);
        var cart = Fresh(partyId);
        foreach (var code in codes) Assert.True(rules.Scan(cart, code).Ok, code);
        var buyer = data.Parties.Single(p => p.Id == partyId);
        // Totals are worked out before settling because SetSettle needs the net payable; the draft
        // is always intra-state here.
        var totals = Engine.Calc(rules.ToDraft(cart, false));
        rules.SetSettle(cart, settle, buyer, totals.NetPayable);
        // Now is the amount paid at the counter; SyncPayments then places the rest of the net
        // payable on the settle mode, for example 5000 of 12390 in cash leaves 7390 on credit.
        cart.Now = now;
        rules.SyncPayments(cart, totals.NetPayable);
        return rules.ToInvoice(cart, buyer, totals, false);
    }

    // ------------------------------------------------------------------ CartRules

    [Fact]
    public void Scanning_finds_a_handset_by_either_IMEI_a_laptop_by_serial_and_a_charger_by_barcode_and_refuses_the_rest()
    {
        var data = Books();
        // With only one charger in stock, a second scan hits the negative-stock block.
        data.StockQty["I2"].Qty = 1;
        var rules = new CartRules(data);
        var cart = Fresh();

        // Surrounding spaces are trimmed before the lookup.
        Assert.True(rules.Scan(cart, " " + Imei1 + " ").Ok);
        // The handset's second IMEI resolves to the same unit U1, which is already on the bill.
        var again = rules.Scan(cart, Imei1b);
        Assert.Equal((false, Imei1b + " is already on this bill"), (again.Ok, again.Message));
        Assert.True(rules.Scan(cart, "PF-4Q7Z").Ok);
        Assert.True(rules.Scan(cart, Charger).Ok);
        Assert.Equal(["I1", "I3", "I2"], cart.Lines.Select(l => l.ItemId));
        Assert.Equal(["U1"], cart.Lines[0].UnitIds);
        // The laptop line takes the item's sale rate.
        Assert.Equal(47200, cart.Lines[1].Rate);

        Assert.Equal("356000000000045 was already sold on INV-0003", rules.Scan(cart, "356000000000045").Message);
        Assert.Equal("Only 1 left in stock. Negative stock is blocked.", rules.Scan(cart, Charger).Message);
        Assert.Equal("12345 is not in stock", rules.Scan(cart, "12345").Message);
        // The refused charger scan left the line's quantity unchanged.
        Assert.Equal(1, cart.Lines[2].Qty);

        // Where the shop sells below zero, the second charger goes on the same line.
        data.Settings.Pos.NegativeStock = true;
        // Once negative stock is allowed, the repeat scan adds to the existing line instead of
        // making a new one.
        Assert.True(rules.Scan(cart, Charger).Ok);
        Assert.Equal(2, cart.Lines[2].Qty);
    }

    [Fact]
    public void A_cashiers_line_discount_is_held_to_the_cap_the_owners_is_not_and_a_rate_under_the_minimum_is_named()
    {
        var data = Books();
        // A cap of 5 on an 11800 handset allows 590, which is where the cashier's 1000 ends up.
        data.Settings.Pos.CashierDiscountMax = 5;
        var rules = new CartRules(data);
        var cart = Fresh();
        rules.Scan(cart, Imei1);

        var capped = rules.SetLineDiscount(cart, 0, 1000, Cashier);
        Assert.False(capped.Ok);
        Assert.Equal(590, cart.Lines[0].Disc);
        // 11800 minus 590 is 11210, still above the 11000 minimum rate.
        Assert.Empty(rules.BelowMinimum(cart));

        Assert.True(rules.SetLineDiscount(cart, 0, 1000, Owner).Ok);
        Assert.Equal(1000, cart.Lines[0].Disc);
        // The owner's 1000 brings the rate to 10800, under the 11000 minimum, so the line is named
        // but not blocked.
        Assert.Equal(["I1"], rules.BelowMinimum(cart).Select(l => l.ItemId));

        // A negative discount is clamped to zero.
        rules.SetLineDiscount(cart, 0, -50, Owner);
        Assert.Equal(0, cart.Lines[0].Disc);
    }

    [Fact]
    public void Cheque_and_finance_bills_need_their_details_and_credit_or_finance_needs_a_named_customer()
    {
        var data = Books();
        var rules = new CartRules(data);
        var cart = Fresh(mode: "cheque");
        rules.Scan(cart, Imei1);
        rules.SyncPayments(cart, 11800);

        Assert.Equal("Type the cheque number before saving.", rules.ChequeDetails(cart).Message);
        cart.Ref.ChequeNo = "004471";
        // A day/month/year date is refused; the ISO form below is accepted.
        cart.Ref.ChequeDate = "20/09/2026";
        Assert.False(rules.ChequeDetails(cart).Ok);
        cart.Ref.ChequeDate = "2026-09-20";
        Assert.True(rules.ChequeDetails(cart).Ok);
        var cheque = Assert.Single(rules.BuildPayments(cart));
        // A cheque goes into account A5 as pending, with the cheque number as its reference.
        Assert.Equal(("cheque", 11800.0, "A5", "pending", "004471"), (cheque.Mode, cheque.Amount, cheque.AccountId, cheque.Status, cheque.Ref));
        data.Settings.Features.ChequeSale = false;
        Assert.Equal("Cheque payment is disabled in settings", rules.ChequeAllowed("cheque").Message);

        var walkIn = data.Parties.Single(p => p.WalkIn);
        var asha = data.Parties.Single(p => p.Id == "P1");
        // EMI and part-credit both need a named customer, so the walk-in is refused.
        Assert.False(rules.SetSettle(cart, "emi", walkIn, 11800).Ok);
        Assert.False(rules.SetSettle(cart, "partial", walkIn, 11800).Ok);
        // Asha's limit is 5,000: the whole bill on credit goes through with a warning.
        var credit = rules.SetSettle(cart, "partial", asha, 11800);
        Assert.True(credit.Ok);
        Assert.Equal(CartRules.ToastLevel.Warn, credit.Level);

        // The down payment follows the cart's mode, so cash sends it to A1.
        cart.Mode = "cash";
        Assert.True(rules.SetSettle(cart, "emi", asha, 11800).Ok);
        Assert.StartsWith("No finance company is set up yet", rules.FinanceChosen(cart).Message);
        data.Finance.Add(new FinanceCompany { Id = "F1", Name = "Bajaj Finance", SettleDays = 4, Tenures = [6, 9] });
        cart.FinanceId = "F1";
        cart.FinanceCo = "Bajaj Finance";
        // Choosing the company is not enough; a tenure between 1 and 120 months is also needed.
        Assert.Equal("Type the tenure in months, from 1 to 120.", rules.FinanceChosen(cart).Message);
        cart.EmiMonths = 6;
        Assert.True(rules.FinanceChosen(cart).Ok);

        cart.Now = 1800;
        rules.SyncPayments(cart, 11800);
        cart.Date = "2026-12-10";
        var legs = rules.BuildPayments(cart);
        Assert.Equal(("cash", 1800.0, "A1"), (legs[0].Mode, legs[0].Amount, legs[0].AccountId));
        // 1800 down leaves 10000 for the finance company, due by the bill date plus its 4 settle
        // days: 2026-12-10 plus 4 is 2026-12-14.
        Assert.Equal(("finance", 10000.0, "Bajaj Finance", "2026-12-14"), (legs[1].Mode, legs[1].Amount, legs[1].Finance, legs[1].SettleBy));
    }

    [Fact]
    public void A_bill_to_a_buyer_in_the_shops_state_splits_the_GST_in_half_and_one_across_the_state_line_is_all_IGST()
    {
        var data = Books();
        var rules = new CartRules(data);
        var cart = Fresh(mode: "upi");
        rules.Scan(cart, Imei1);
        rules.Scan(cart, Charger);
        rules.Scan(cart, Charger);
        var buyer = new Party { Id = "P9", Name = "Karim", State = "Karnataka", StateCode = "29", Gstin = "29ABCDE1234F1Z5" };

        var local = Engine.Calc(rules.ToDraft(cart, interState: false));
        // Rates include tax at 18%: the handset is 11800 (taxable 10000) and two chargers are 1180
        // (taxable 1000), giving 11000 taxable and 1980 tax, split 990 and 990.
        Assert.Equal((11000.0, 990.0, 990.0, 0.0, 12980.0), (local.Taxable, local.Cgst, local.Sgst, local.Igst, local.NetPayable));

        var across = Engine.Calc(rules.ToDraft(cart, interState: true));
        // The same 1980 goes entirely to IGST, and the net payable does not change.
        Assert.Equal((11000.0, 0.0, 0.0, 1980.0, 12980.0), (across.Taxable, across.Cgst, across.Sgst, across.Igst, across.NetPayable));

        rules.SyncPayments(cart, across.NetPayable);
        var invoice = rules.ToInvoice(cart, buyer, across, interState: true);
        // The buyer carries a GSTIN and a state code of 29, and nothing is left due because the
        // whole amount went to UPI.
        Assert.Equal(("Karnataka (29)", true, true, 0.0), (invoice.PlaceOfSupply, invoice.InterState, invoice.B2b, invoice.Due));
        var upi = Assert.Single(invoice.Payments);
        // A UPI payment lands in account A3.
        Assert.Equal(("upi", 12980.0, "A3"), (upi.Mode, upi.Amount, upi.AccountId));
        Assert.Equal(1980.0, Assert.Single(invoice.TaxSummary).Igst);
    }

    // ------------------------------------------------------------------ BillingService through the server

    [Fact]
    public void A_bill_is_saved_through_the_server_under_the_number_it_gives_with_stock_party_and_till_moved()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        counter.Shop.Sync(Shop());
        var data = counter.Data;

        // A handset and a charger, 5,000 now in cash and the rest on Asha's account.
        var saved = new BillingService(counter.Shop).Save(data, Bill(data, "P1", "partial", 5000, Imei1, Charger), "Meena");

        // The saved number is the final one, not one still waiting on the server.
        Assert.False(BillNumbers.Waiting(saved.No));
        Assert.StartsWith("INV-", saved.No);
        // A second counter on the same server reads the books back, which proves the save reached
        // the server and not just local memory.
        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        var bill = Assert.Single(books.Invoices);
        Assert.Equal((saved.No, 12390.0, 7390.0), (bill.No, bill.NetPayable, bill.Due));
        Assert.Equal(["cash", "credit"], bill.Payments.Select(p => p.Mode));
        var u1 = books.StockUnits.Single(u => u.Id == "U1");
        Assert.Equal(("sold", saved.No, "P1"), (u1.Status, u1.InvoiceNo, u1.PartyId));
        // One charger was sold, so the count falls from 5 to 4.
        Assert.Equal(4, books.StockQty["I2"].Qty);
        Assert.Equal(7390, books.Parties.Single(p => p.Id == "P1").Balance);
        Assert.Equal(5000, books.Accounts.Single(a => a.Id == "A1").Balance);
        Assert.Contains(books.Audit, a => a.Action == "Saved " + saved.No + " · " + Engine.Rs(12390));
    }

    [Fact]
    public void A_new_shop_bills_a_nameless_buyer_to_its_own_walk_in_and_takes_the_cash_into_its_own_till()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        // Only items and charger stock are synced, with no parties or company, yet a walk-in party
        // is still there to bill.
        counter.Shop.Sync(new SyncPayload { Items = Shop().Items, StockQty = Shop().StockQty });
        var data = counter.Data;
        var walkIn = data.Parties.Single(p => p.WalkIn).Id;
        var billing = new BillingService(counter.Shop);

        billing.Save(data, Bill(data, walkIn, "full", 0, Charger, Charger), "Meena");
        // Two chargers at 590 put 1180 in the cash till.
        Assert.Equal(1180, data.Accounts.Single(a => a.Id == "A1").Balance);
        var no = billing.Save(data, Bill(data, walkIn, "full", 0, Charger), "Meena").No;
        // Corrected to a customer first typed on it, added as the till adds one, and still paid in full.
        var ravi = new Party { Id = MastersService.NextPartyId(data, "customer"), Type = "customer", Name = "Ravi Kumar", Mobile = "9900011122" };
        data.Parties.Add(ravi);
        // The correction keeps the amount at 590, so the till ends at 1180 plus 590, which is
        // 1770, with no double count.
        billing.Correct(data, no, Bill(data, ravi.Id, "full", 0, Charger), "Ravi", Owner);

        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        Assert.Equal(1770, books.Accounts.Single(a => a.Id == "A1").Balance);
        // The new customer is listed ahead of the walk-in.
        Assert.Equal([ravi.Id, walkIn], books.Parties.Select(p => p.Id));
    }

    [Fact]
    public void A_corrected_bill_keeps_its_number_and_the_old_bill_is_taken_off_stock_party_and_till()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        counter.Shop.Sync(Shop());
        var data = counter.Data;
        var billing = new BillingService(counter.Shop);
        var no = billing.Save(data, Bill(data, "P1", "partial", 5000, Imei1, Charger), "Meena").No;

        Assert.Equal("Only the shop owner can change a bill that is already saved. Ask the owner, or take the goods back with a credit note.",
            BillingService.WhyItCannotBeCorrected(data, no, Cashier));
        // The owner is refused too, once the bill is 31 days old.
        Assert.StartsWith("This bill is 31 days old.", BillingService.WhyItCannotBeCorrected(data, no, Owner, Engine.AddDays(Engine.Today, 31)));

        // The other handset of the model instead, no charger, all paid by UPI.
        var rules = new CartRules(data);
        // CartFor rebuilds the cart from the saved invoice, including how it was split between
        // cash and credit.
        var cart = rules.CartFor(data.Invoices.Single());
        Assert.Equal(("partial", 5000.0, 7390.0), (cart.Settle, cart.Pay["cash"], cart.Pay["credit"]));
        // A part-credit bill with nothing paid now puts the whole 590 on credit.
        var onCredit = rules.CartFor(Bill(data, "P1", "partial", 0, Charger));
        rules.SyncPayments(onCredit, 590);
        Assert.Equal(("partial", 0.0, 590.0), (onCredit.Settle, onCredit.Pay["cash"], onCredit.Pay["credit"]));
        // This drops the charger line and swaps the handset to unit U2.
        cart.Lines.RemoveAt(1);
        cart.Lines[0].UnitIds = ["U2"];
        var asha = data.Parties.Single(p => p.Id == "P1");
        var totals = Engine.Calc(rules.ToDraft(cart, false));
        rules.SetSettle(cart, "full", asha, totals.NetPayable);
        cart.Mode = "upi";
        rules.SyncPayments(cart, totals.NetPayable);
        var corrected = billing.Correct(data, no, rules.ToInvoice(cart, asha, totals, false), "Ravi", Owner);

        Assert.Equal(no, corrected.No);
        // The charger taken off the bill goes back, so stock returns to 5.
        Assert.Equal(5, data.StockQtyAll.Single(r => r.ItemId == "I2").Qty);
        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        var bill = Assert.Single(books.Invoices);
        Assert.Equal((no, 11800.0, 0.0, "active"), (bill.No, bill.NetPayable, bill.Due, bill.Status));
        // The old unit goes back in stock with its invoice number cleared.
        Assert.Equal(("in_stock", ""), (books.StockUnits.Single(u => u.Id == "U1").Status, books.StockUnits.Single(u => u.Id == "U1").InvoiceNo));
        Assert.Equal(("sold", no), (books.StockUnits.Single(u => u.Id == "U2").Status, books.StockUnits.Single(u => u.Id == "U2").InvoiceNo));
        Assert.Equal(5, books.StockQty["I2"].Qty);
        Assert.Equal(0, books.Parties.Single(p => p.Id == "P1").Balance);
        // The 5000 of cash from the old bill is reversed out of A1, and the new 11800 goes into
        // the UPI account A3.
        Assert.Equal((0.0, 11800.0), (books.Accounts.Single(a => a.Id == "A1").Balance, books.Accounts.Single(a => a.Id == "A3").Balance));
    }

    [Fact]
    public void A_cancelled_bill_puts_its_units_back_and_reverses_the_party_and_the_till_once()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        counter.Shop.Sync(Shop());
        var data = counter.Data;
        var billing = new BillingService(counter.Shop);
        var no = billing.Save(data, Bill(data, "P1", "partial", 5000, Imei1, Charger), "Meena").No;
        // 390 is received in cash against the bill, so A1 holds 5390 and Asha owes 7000.
        new MoneyService(counter.Shop).Receive(data, "P1", 390, "A1", "cash", "Ravi", againstInvoiceNo: no);

        Assert.True(billing.Cancel(data, no, "Customer changed her mind", "Ravi"));
        // A second cancel is refused, so the reversal happens only once.
        Assert.False(billing.Cancel(data, no, "again", "Ravi"));
        Assert.Equal(5, data.StockQtyAll.Single(r => r.ItemId == "I2").Qty);
        // The 390 received against the bill is now owed back to her, on her balance as on her statement.
        var asha = data.Parties.Single(p => p.Id == "P1");
        // The cancel removes the 7390 the bill put on her account; only the 390 payment remains,
        // which is now owed to her.
        Assert.Equal((-390.0, -390.0), (asha.Balance, Ledger.Balance(data, asha)));
        Assert.Equal(no + " is cancelled, so there is nothing to change.", BillingService.WhyItCannotBeCorrected(data, no, Owner));

        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        var bill = Assert.Single(books.Invoices);
        Assert.Equal(("cancelled", "Customer changed her mind", "Ravi"), (bill.Status, bill.CancelReason, bill.CancelledBy));
        Assert.Equal("in_stock", books.StockUnits.Single(u => u.Id == "U1").Status);
        Assert.Equal(5, books.StockQty["I2"].Qty);
        Assert.Equal(-390, books.Parties.Single(p => p.Id == "P1").Balance);
        // The bill's 5000 of cash comes out of A1, and the 390 received stays.
        Assert.Equal(390, books.Accounts.Single(a => a.Id == "A1").Balance);
    }

    [Fact]
    public void A_counter_that_has_not_heard_its_numbering_from_the_server_bills_nothing_and_goods_taken_back_stop_a_cancel()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        counter.Shop.Sync(Shop());
        var data = counter.Data;
        var billing = new BillingService(counter.Shop);

        Assert.True(data.JoinedToServer);
        var prefix = data.DevicePrefix;
        // Without a device prefix the counter cannot number a bill, so saving must refuse.
        data.DevicePrefix = null!;
        var draft = Bill(data, "W1", "full", 0, Imei1);
        Assert.Equal(BillingService.RefusalBeforeBilling(data), Assert.Throws<InvalidOperationException>(() => billing.Save(data, draft, "Meena")).Message);
        Assert.Empty(counter.Data.Invoices);
        // Nothing was written by the refused save: no invoice, and the handset is still in stock.
        Assert.Equal("in_stock", counter.Data.StockUnits.Single(u => u.Id == "U1").Status);

        data.DevicePrefix = prefix;
        var no = billing.Save(data, draft, "Meena").No;
        // A credit note against the bill blocks its cancellation.
        data.SaleReturns.Add(new SaleReturn { No = "CN-0001", InvoiceNo = no });
        Assert.False(billing.Cancel(data, no, "Wrong model", "Ravi"));
        Assert.StartsWith(no + " cannot be cancelled: credit note CN-0001", BillingService.WhyItCannotBeCancelled(data, no));
        Assert.Equal("active", counter.Data.Invoices.Single().Status);
    }
}

/*
 * These tests check that money taken from customers and paid to suppliers leaves three figures in
 * agreement: the ledger rebuilt by Ledger.For, the party's stored Balance, and the till accounts.
 * Each test seeds two items and two parties with Open and raises bills with Sell. It then calls
 * MoneyService, ReturnsService or PurchasingService on the same ShopData, which those services
 * change in place. Most tests finish by opening a second counter on the same server, to confirm
 * the entries were pushed and read back with the same balances.
 */
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class MoneyTests
{
    /// <summary>A new shop's own five tills, a customer and a supplier who each start with an opening balance, and two counted items.</summary>
    static ShopData Open(Counter counter)
    {
        // Opening and Balance are set to the same figure, so a party's first ledger row and its
        // stored balance start out agreeing.
        counter.Shop.Sync(new SyncPayload
        {
            Items = Delta<Item>.Of(new() { Id = "I1", Name = "25W charger", Tracking = "qty", TaxRate = 18 },
                                   new() { Id = "I2", Name = "Back cover", Tracking = "qty", TaxRate = 18 }),
            Parties = Delta<Party>.Of(new() { Id = "C1", Type = "customer", Name = "Asha", Opening = 1000, Balance = 1000 },
                                      new() { Id = "P1", Type = "supplier", Name = "Metro Distributors", Opening = 2000, Balance = 2000 }),
        });
        // The tests and the services all work on this one object, so every assertion reads changes
        // as soon as a service makes them.
        return counter.Data;
    }

    /// <summary>A bill as the till hands it to BillingService: two counted lines and how it was paid.</summary>
    static Invoice Sell(Counter counter, ShopData data, string date, double charger, double cover, params InvoicePayment[] paid)
    {
        // No tax is split out, so GrandTotal and NetPayable are both just the sum of the two line
        // rates.
        var net = charger + cover;
        // Due is the net less every payment that is not on credit, rounded by Engine.R2. For
        // example, 20000 paid with 5000 cash and 15000 credit gives Due 15000.
        var draft = new Invoice
        {
            Date = date, PartyId = "C1", GrandTotal = net, NetPayable = net, Payments = [.. paid],
            Due = Engine.R2(net - paid.Where(p => p.Mode != "credit").Sum(p => p.Amount)),
            Lines = [new() { ItemId = "I1", Name = "25W charger", Qty = 1, Rate = charger, Total = charger },
                     new() { ItemId = "I2", Name = "Back cover", Qty = 1, Rate = cover, Total = cover }],
        };
        // The tests read Due and Payments off this returned invoice after later receipts and
        // returns, so they expect it to be the invoice that data holds.
        return new BillingService(counter.Shop).Save(data, draft, "Ravi");
    }

    /// <summary>
    /// Single throws if no account, or more than one account, has the id.
    /// </summary>
    static double Balance(ShopData data, string id) => data.Accounts.Single(a => a.Id == id).Balance;

    [Fact]
    public void The_ledger_over_sales_receipts_returns_and_purchases_closes_on_the_balance_the_books_keep()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Open(counter);
        var money = new MoneyService(counter.Shop);

        // The 5000 cash goes into A1. The 15000 on credit is the bill's due and shows as Asha's
        // debit.
        var bill = Sell(counter, data, "2026-01-05", 2000, 18000, new() { Mode = "cash", AccountId = "A1", Amount = 5000 }, new() { Mode = "credit", Amount = 15000 });
        money.Receive(data, "C1", 4000, "A1", "cash", "Ravi");
        // Index 0 is the charger line, worth 2000. The Ledger mode takes it off Asha's balance and
        // pays no cash out.
        new ReturnsService(counter.Shop).CreditNote(data, bill.No, [0], "Wrong model", ReturnsService.RefundModes.Ledger, "Ravi");
        var purchase = new Purchase { BillNo = "MD-7", Date = "2026-01-03", SupplierId = "P1", Total = 50000,
                                      Items = [new() { ItemId = "I1", Qty = 100, Rate = 500, Total = 50000 }] };
        // The purchase is dated before the sale. It passes both the bill's Items and a separate
        // list of received lines.
        new PurchasingService(counter.Shop).Save(data, purchase, [new() { ItemId = "I1", Qty = 100, Rate = 500 }], "Ravi");
        // A3 is the account the payment leaves from. The ledger row describes it as paid via upi,
        // and A3 goes to -30000.
        money.PaySupplier(data, "P1", 30000, "A3", "Ravi", "UTR-1");

        var asha = data.Parties.Single(p => p.Id == "C1");
        // Asha's running balance: 1000 opening, plus 20000 sale, gives 21000. Less the 5000 paid
        // on the bill gives 16000, less the 2000 return gives 14000, and less the 4000 receipt
        // gives 10000.
        Assert.Equal(
            new[] { (Ledger.Kind.Opening, 1000.0, 0.0, 1000.0), (Ledger.Kind.Sale, 20000, 0, 21000), (Ledger.Kind.Received, 0, 5000, 16000),
                    (Ledger.Kind.ReturnIn, 0, 2000, 14000), (Ledger.Kind.Received, 0, 4000, 10000) },
            Ledger.For(data, asha).Select(r => (r.Kind, r.Debit, r.Credit, r.Running)));
        // The balance rebuilt from the ledger must equal the balance stored on the party.
        Assert.Equal((10000.0, 10000.0), (Ledger.Balance(data, asha), asha.Balance));

        // The supplier's opening is owed by the shop, as its balance says.
        var metro = data.Parties.Single(p => p.Id == "P1");
        Assert.Equal(
            new[] { (Ledger.Kind.Opening, 0.0, 2000.0, 2000.0), (Ledger.Kind.Purchase, 0, 50000, 52000), (Ledger.Kind.Paid, 30000, 0, 22000) },
            Ledger.For(data, metro).Select(r => (r.Kind, r.Debit, r.Credit, r.Running)));
        // For the supplier, 2000 plus 50000 less 30000 gives 22000.
        Assert.Equal((22000.0, 22000.0, -30000.0), (Ledger.Balance(data, metro), metro.Balance, Balance(data, "A3")));
        Assert.Equal("Paid to supplier via upi", Ledger.For(data, metro)[^1].Description);
        // A1 holds 9000: the bill's 5000 cash plus the 4000 receipt. The Ledger-mode return did
        // not touch it.
        Assert.Equal(9000, Balance(data, "A1"));

        // A second counter with its own name opens on the same server and sees only what was
        // pushed there.
        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        // The shop's own tills, which the server first hears of in these saves, stand the same there.
        Assert.Equal(data.Accounts.Select(a => (a.Id, a.Balance)), books.Accounts.Select(a => (a.Id, a.Balance)));
        Assert.Equal(new[] { 10000.0, 22000.0 }, new[] { "C1", "P1" }.Select(id => books.Parties.Single(p => p.Id == id)).Select(p => Ledger.Balance(books, p)));
        Assert.Equal(new[] { 10000.0, 22000.0 }, new[] { "C1", "P1" }.Select(id => books.Parties.Single(p => p.Id == id).Balance));
    }

    [Fact]
    public void Money_received_clears_the_oldest_active_dues_first_or_only_the_named_bill_and_a_cheque_waits_in_cheques_in_hand()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Open(counter);
        var money = new MoneyService(counter.Shop);
        // All three bills are fully on credit (300, 500 and 400). The first is cancelled before
        // any money comes in.
        var cancelled = Sell(counter, data, "2026-01-01", 100, 200, new InvoicePayment { Mode = "credit", Amount = 300 });
        var older = Sell(counter, data, "2026-01-05", 200, 300, new InvoicePayment { Mode = "credit", Amount = 500 });
        var newer = Sell(counter, data, "2026-02-10", 100, 300, new InvoicePayment { Mode = "credit", Amount = 400 });
        Assert.True(new BillingService(counter.Shop).Cancel(data, cancelled.No, "Typed twice", "Ravi"));

        // No bill is named, so the 700 is spread over the open bills, oldest date first, and the
        // cancelled one is skipped.
        var receipt = money.Receive(data, "C1", 700, "A1", "cash", "Ravi");

        Assert.Equal(new[] { (older.No, 500.0), (newer.No, 200.0) }, receipt.Allocations.Select(a => (a.InvoiceNo, a.Amount)));
        Assert.Equal((0.0, 200.0, 300.0), (older.Due, newer.Due, cancelled.Due));
        // 1000 opening plus 500 and 400 billed, less 700 received, gives 1200. The cancelled 300
        // no longer counts.
        Assert.Equal((700.0, 1200.0), (Balance(data, "A1"), data.Parties.Single(p => p.Id == "C1").Balance));

        // Naming a bill sends the whole 150 to it alone, taking newer from 200 due to 50.
        var named = money.Receive(data, "C1", 150, "A1", "upi", "Ravi", "UPI-9", againstInvoiceNo: newer.No);
        Assert.Equal(newer.No, Assert.Single(named.Allocations).InvoiceNo);
        Assert.Equal(50, newer.Due);

        // A cheque lands in A5, not in the named A1, and stays pending. It still clears the last
        // 50 of newer's due and brings Asha's balance down to 1000.
        var cheque = money.Receive(data, "C1", 50, "A1", "cheque", "Ravi", "CHQ-77", bank: "SBI", chequeDate: "2026-03-01");
        Assert.Equal(("A5", "pending", 0.0), (cheque.AccountId, cheque.Status, newer.Due));
        Assert.Equal((850.0, 50.0), (Balance(data, "A1"), Balance(data, "A5")));
        Assert.Equal(1000, data.Parties.Single(p => p.Id == "C1").Balance);

        using var second = new Counter(server, "counter-2").Open();
        // Three receipts are expected: the automatic one, the named one and the cheque.
        Assert.Equal(3, second.Data.Payments.Count(p => p.Type == "receipt" && p.PartyId == "C1"));
    }

    [Fact]
    public void A_cleared_cheque_moves_from_cheques_in_hand_to_the_bank_and_a_bounced_one_is_owed_again_with_its_charge()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Open(counter);
        var money = new MoneyService(counter.Shop);
        // Both bills are paid entirely by pending cheques into A5, so A5 reaches 11000 and nothing
        // is due.
        var first = Sell(counter, data, "2026-01-05", 2000, 8000, new InvoicePayment { Mode = "cheque", AccountId = "A5", Amount = 10000, Ref = "CHQ-1", Status = "pending" });
        var second = Sell(counter, data, "2026-01-06", 400, 600, new InvoicePayment { Mode = "cheque", AccountId = "A5", Amount = 1000, Ref = "CHQ-2", Status = "pending" });
        Assert.Equal(11000, Balance(data, "A5"));

        // Clearing moves the 10000 from A5 to A2. A second call on the same cheque returns false
        // and moves nothing.
        Assert.True(money.ClearCheque(data, first.No, "CHQ-1", "A2", "2026-01-09", "Ravi"));
        Assert.False(money.ClearCheque(data, first.No, "CHQ-1", "A2", "2026-01-09", "Ravi"));
        Assert.Equal((1000.0, 10000.0, "cleared"), (Balance(data, "A5"), Balance(data, "A2"), first.Payments[0].Status));

        // A bounce puts the 1000 back on the bill and adds the 150 charge, so Due becomes 1150.
        // Repeating the bounce is refused.
        Assert.True(money.BounceCheque(data, second.No, "CHQ-2", "Funds insufficient", 150, "Ravi"));
        Assert.False(money.BounceCheque(data, second.No, "CHQ-2", "Funds insufficient", 150, "Ravi"));
        Assert.Equal(1150, second.Due);
        var asha = data.Parties.Single(p => p.Id == "C1");
        Assert.Equal(new[] { (Ledger.Kind.Bounced, 1000.0), (Ledger.Kind.Charge, 150.0) },
            Ledger.For(data, asha).Where(r => r.Kind is Ledger.Kind.Bounced or Ledger.Kind.Charge).Select(r => (r.Kind, r.Debit)));
        // 1000 opening plus 11000 billed, less 11000 paid by cheque, plus 1000 bounced and 150
        // charge, gives 2150.
        Assert.Equal((2150.0, 2150.0), (asha.Balance, Ledger.Balance(data, asha)));

        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        // On the other counter A5 reads 0, because the bounced cheque has left it as well as the
        // cleared one.
        Assert.Equal((0.0, 10000.0), (Balance(books, "A5"), Balance(books, "A2")));
        Assert.Equal("bounced", books.Invoices.Single(i => i.No == second.No).Payments[0].Status);
    }

    [Fact]
    public void A_finance_company_settles_once_into_the_named_account()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Open(counter);
        var money = new MoneyService(counter.Shop);
        // A finance payment is not on credit, so the bill has no due and Asha's balance stays at
        // its opening 1000.
        var bill = Sell(counter, data, "2026-01-05", 1000, 7000, new InvoicePayment { Mode = "finance", Amount = 8000, Finance = "Bajaj", SettleStatus = "pending" });

        // The bill's payment names a different company, so nothing is settled and null comes back.
        Assert.Null(money.SettleFinance(data, bill.No, "HDFC", 7800, "A2", "Ravi"));
        var settled = money.SettleFinance(data, bill.No, "Bajaj", 7800, "A2", "Ravi");

        Assert.NotNull(settled);
        Assert.StartsWith("FIN-", settled.Id);
        // The settled amount may be less than the 8000 financed. Only the 7800 actually received
        // goes into A2.
        Assert.Equal(("settled", 7800.0, 7800.0), (bill.Payments[0].SettleStatus, bill.Payments[0].SettledAmount ?? 0, Balance(data, "A2")));
        // Once settled, a repeat call finds nothing pending and returns null.
        Assert.Null(money.SettleFinance(data, bill.No, "Bajaj", 7800, "A2", "Ravi"));
        Assert.Equal(1000, data.Parties.Single(p => p.Id == "C1").Balance);
    }
}

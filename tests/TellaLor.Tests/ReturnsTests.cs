/*
 * These tests check credit notes on sales and debit notes on purchases made through
 * ReturnsService. For each note they check what happens to stock units and counted quantities, to
 * till and party balances, and to the bill's due. Each test sets up through Shopfront.Open and
 * Shopfront.Buy, takes a handset unit id from the purchase, and sells it with Sell. The first and
 * last tests also open a second counter on the same server, to check that the note and its effects
 * were pushed.
 */
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class ReturnsTests
{
    /// <summary>The shop's handset and two cases sold to one customer for 15,597, <paramref name="cash"/> of it paid in cash and the rest on credit.</summary>
    static Invoice Sell(Counter counter, ShopData data, string unitId, double cash, bool interState = false)
    {
        // The customer C01 is saved here, so Sell must run only once per test.
        new MastersService(counter.Shop).SaveParty(data, new Party { Id = "C01", Type = "customer", Name = "Ravi", Mobile = "9847111111" }, "Owner");
        // 14999 plus 598 makes 15597. Each Taxable is its Total divided by 1.18, for example 14999
        // / 1.18 = 12711.02.
        var bill = new Invoice
        {
            Date = Engine.Today, PartyId = "C01", GrandTotal = 15597, NetPayable = 15597, Due = 15597 - cash, InterState = interState,
            Lines = [new() { ItemId = "I1", Name = "Galaxy A15", TaxRate = 18, Qty = 1, Rate = 14999, UnitIds = [unitId], Taxable = 12711.02, Total = 14999 },
                     new() { ItemId = "I2", Name = "Clear case", TaxRate = 18, Qty = 2, Rate = 299, Taxable = 506.78, Total = 598 }],
            Payments = [new() { Mode = "cash", AccountId = "A1", Amount = cash }],
        };
        // A credit payment is added only for the part not paid in cash. For example, 500 cash
        // leaves 15097 on credit.
        if (cash < 15597) bill.Payments.Add(new() { Mode = "credit", Amount = 15597 - cash });
        return new BillingService(counter.Shop).Save(data, bill, "Owner");
    }

    [Fact]
    public void A_credit_note_takes_the_goods_back_pays_the_cash_back_from_the_till_and_every_counter_sees_it()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Shopfront.Open(counter);
        var unit = Shopfront.Buy(counter, data, "MD/771", ["356789012345671"], cases: 10).Items[0].Units[0];
        var bill = Sell(counter, data, unit, cash: 15597);

        // Indexes 0 and 1 return both lines. The refund goes back by cash, out of A1, which
        // received the whole 15597.
        var note = new ReturnsService(counter.Shop).CreditNote(data, bill.No, [0, 1], "Screen dead on arrival",
            ReturnsService.RefundModes.Cash, "Owner", "cash");

        Assert.NotNull(note);
        Assert.Equal(DeviceIds.Mark(data, "CN-101"), note.No);
        Assert.Equal((15597.0, ReturnsService.RefundModes.Cash), (note.Total, note.RefundMode));
        Assert.Equal(15597, ReturnsService.RefundOf(data, note));
        var back = data.StockUnits.Single(u => u.Id == unit);
        // The returned unit is back in stock, with its invoice number cleared and a note naming
        // the credit note.
        Assert.Equal(("in_stock", "", "Returned on " + note.No), (back.Status, back.InvoiceNo, back.Note));
        // The ten cases bought, less the two sold, plus the two returned, make 10 again. The test
        // reads this from both StockQty and StockQtyAll.
        Assert.Equal((10, 10), (data.StockQty["I2"].Qty, data.StockQtyAll.Single(r => r.ItemId == "I2").Qty));
        Assert.Equal(0, data.Accounts.Single(a => a.Id == "A1").Balance);
        Assert.Equal(0, data.Parties.Single(p => p.Id == "C01").Balance);

        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        Assert.Equal(note.No, Assert.Single(books.SaleReturns).No);
        // The refund is recorded as a negative payment on A1, with the note's number as its
        // reference.
        Assert.Equal((-15597.0, "A1"), books.Payments.Where(p => p.Ref == note.No).Select(p => (p.Amount, p.AccountId)).Single());
        Assert.Equal(0, books.Accounts.Single(a => a.Id == "A1").Balance);
        Assert.Equal("in_stock", books.StockUnits.Single(u => u.Id == unit).Status);
        Assert.Equal(10, books.StockQty["I2"].Qty);
    }

    [Fact]
    public void A_return_on_a_credit_bill_comes_off_its_due_first_and_pays_back_no_more_cash_than_the_bill_took()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Shopfront.Open(counter);
        var unit = Shopfront.Buy(counter, data, "MD/771", ["356789012345671"], cases: 10).Items[0].Units[0];
        var bill = Sell(counter, data, unit, cash: 500, interState: true);
        var returns = new ReturnsService(counter.Shop);

        // An unknown bill, or no line of this one, raises no note.
        Assert.Null(returns.CreditNote(data, "INV-9999", [0], "Wrong bill", ReturnsService.RefundModes.Cash, "Owner"));
        // Both indexes are out of range for a two-line bill, so no line is picked.
        Assert.Null(returns.CreditNote(data, bill.No, [2, -1], "No such line", ReturnsService.RefundModes.Cash, "Owner"));
        Assert.Empty(data.SaleReturns);

        // The cases are worth less than the 15,097 still due: it all comes off the due, nothing is paid back.
        var cases = returns.CreditNote(data, bill.No, [1], "Wrong colour", ReturnsService.RefundModes.Cash, "Owner", "upi")!;
        // A Cash refund was asked for, but the note was switched to Ledger because the whole 598
        // came off the due.
        Assert.Equal(ReturnsService.RefundModes.Ledger, cases.RefundMode);
        // The bill went across the state line: the cases' own taxable, and the rest of their 598 all IGST.
        Assert.Equal((506.78, 0.0, 0.0, 91.22), (cases.Taxable, cases.Cgst, cases.Sgst, cases.Igst));
        Assert.Equal(0, ReturnsService.RefundOf(data, cases));
        // 15097 due less 598 leaves 14499.
        Assert.Equal(14499, bill.Due);

        // The handset clears the rest of the due, and only the 500 the bill took in cash goes back, by UPI.
        var phone = returns.CreditNote(data, bill.No, [0], "Screen dead on arrival", ReturnsService.RefundModes.Cash, "Owner", "upi")!;
        Assert.Equal(500, ReturnsService.RefundOf(data, phone));
        Assert.Equal(0, bill.Due);
        // The UPI refund leaves from A3.
        Assert.Equal(-500, data.Accounts.Single(a => a.Id == "A3").Balance);
        Assert.Equal(0, data.Parties.Single(p => p.Id == "C01").Balance);

        // This reads the same counter's data again, not a second counter.
        var books = counter.Data;
        Assert.Equal(0, books.Invoices.Single().Due);
        Assert.Equal(2, books.SaleReturns.Count);
        Assert.Equal(0, books.Parties.Single(p => p.Id == "C01").Balance);
    }

    [Fact]
    public void A_debit_note_sends_the_picked_handsets_back_and_the_supplier_is_owed_their_cost_less()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var data = Shopfront.Open(counter);
        var bought = Shopfront.Buy(counter, data, "MD/771", ["356789012345671", "356789012345689"], cases: 10);
        var returns = new ReturnsService(counter.Shop);

        // An empty list of units is refused, as is an unknown purchase id.
        Assert.Null(returns.DebitNote(data, bought.Id, [], "Nothing picked", "Owner"));
        Assert.Null(returns.DebitNote(data, "P999", [bought.Items[0].Units[0]], "No such purchase", "Owner"));
        var note = returns.DebitNote(data, bought.Id, [bought.Items[0].Units[0]], "Dead on arrival", "Owner");

        Assert.NotNull(note);
        // The refused notes took no number.
        Assert.Equal(DeviceIds.Mark(data, "DN-101"), note.No);
        // The note's taxable is the cost of the one returned handset.
        Assert.Equal(10000, note.Taxable);
        var gone = data.StockUnits.Single(u => u.Id == bought.Items[0].Units[0]);
        Assert.Equal(("returned", "Returned to supplier"), (gone.Status, gone.Note));
        // The supplier's balance after the returned handset's cost is taken off.
        Assert.Equal(14780, data.Parties.Single(p => p.Type == "supplier").Balance);

        using var other = new Counter(server, "counter-2").Open();
        var books = other.Data;
        Assert.Equal([bought.Items[0].Units[0]], Assert.Single(books.PurchaseReturns).Units);
        // Only the picked handset is marked returned. The other unit from the same purchase stays
        // in stock.
        Assert.Equal(["returned", "in_stock"], bought.Items[0].Units.Select(id => books.StockUnits.Single(u => u.Id == id).Status));
        Assert.Equal(14780, books.Parties.Single(p => p.Type == "supplier").Balance);
    }
}

using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// One way money moves under a bill: the note that clears against the bill, the
/// party's running tab, and the account that holds the money, applied as one step
/// together with the audit line, then synced.
/// </summary>
public sealed class MoneyService 
{
    private ShopRepository _shop;

    public MoneyService(ShopRepository shop)
    {
        _shop = shop;
    }
    /// <summary>
    /// A receipt of money, applied — the bills it clears, the tab that falls, the
    /// account that fills — and recorded in the trail, named by whoever took it.
    /// A cheque goes to the cheques-in-hand account and stays pending.
    /// </summary>
    public PaymentTransaction Receive(ShopData data, string partyId, double amount, string accountId, string mode, string by, string reference = "", string? againstInvoiceNo = null, string bank = "", string chequeDate = "")
    {
        // A serial is taken even when the receipt clears no bill, so receipt numbers follow the
        // shared "pay" sequence.
        var serialized = _shop.AllocateSeq("pay", 1);
        var cheque = mode == "cheque";
        // A cheque always goes to the cheques-in-hand account, whatever account is passed in.
        var account = cheque ? ChequeAccount : accountId;
        // The note clears against the named bill, or — when none is named — against
        // the party's outstanding bills in turn.
        var owed = amount;
        var clears = new System.Collections.Generic.List<PaymentAllocation>();
        var cleared = new System.Collections.Generic.List<Invoice>();
        // Bills are taken in list order, and only active ones still due. With no bill named, 700
        // against bills due 500 and 400 clears 500 and 200 and leaves 200 due on the second.
        foreach (var invoice in data.Invoices.Where(i => i.PartyId == partyId && i.Status == "active" && i.Due > 0 && (againstInvoiceNo == null || i.No == againstInvoiceNo)))
        {
            // Money left after every due bill is cleared stays unallocated, but the full amount
            // still lowers the tab and fills the account.
            if (owed <= 0) break;
            var paid = Math.Min(owed, invoice.Due);
            // Rounding each step to two places keeps the running sums from drifting with
            // floating-point error.
            owed = Engine.R2(owed - paid);
            invoice.Due = Engine.R2(invoice.Due - paid);
            clears.Add(new PaymentAllocation { InvoiceNo = invoice.No, Amount = paid });
            cleared.Add(invoice);
        }
        var transaction = new PaymentTransaction
        {
            Id = DeviceIds.Mark(data, "RCP-" + (100 + serialized)), Type = "receipt", Date = Engine.Today,
            PartyId = partyId, AccountId = account, Amount = amount, Ref = reference,
            Mode = mode, Bank = bank, ChequeDate = chequeDate, Status = cheque ? "pending" : "cleared",
            Note = clears.Count > 0 ? string.Join(", ", clears.Select(a => a.InvoiceNo)) : "",
            Allocations = clears,
        };
        // The tab falls by the whole amount, even for a cheque still pending, and even when no
        // bill was cleared.
        var party = Owe(data, partyId, -amount);
        var places = Move(data, account, amount);
        return Write(data, transaction, by,
            "Recorded receipt of " + Engine.Rs(amount, false), reference, cleared, party, places);
    }

    /// <summary>A pending cheque has cleared: the money reaches the account.</summary>
    public bool ClearCheque(ShopData data, string invoiceNo, string reference, string accountId, string? on, string by)
    {
        var invoice = data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        // Only a pending cheque that matches both mode and reference qualifies, so clearing or
        // bouncing the same cheque twice returns false and changes nothing.
        var leg = invoice?.Payments.FirstOrDefault(p => p.Mode == "cheque" && p.Ref == reference && p.Status == "pending");
        if (invoice == null || leg == null) return false;
        // The cheque leaves the account it was held in (cheques in hand) for the account given here.
        var held = Move(data, leg.AccountId, -leg.Amount);
        leg.Status = "cleared";
        leg.AccountId = accountId;
        leg.ClearedOn = on;
        var places = Move(data, accountId, leg.Amount);
        Write(data, null, by, "Cheque " + reference + " cleared for " + invoiceNo, "", 
              new System.Collections.Generic.List<Models.Invoice> { invoice }, null, places, held);
        return true;
    }

    /// <summary>
    /// A cheque bounced: the amount and the bounce charges are due on the bill again,
    /// and the party owes them.
    /// </summary>
    public bool BounceCheque(ShopData data, string invoiceNo, string reference, string reason, double charges, string by)
    {
        var invoice = data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        var leg = invoice?.Payments.FirstOrDefault(p => p.Mode == "cheque" && p.Ref == reference && p.Status == "pending");
        if (invoice == null || leg == null) return false;
        // The cheque leaves the account it was held in (cheques in hand), as a cleared one does, and
        // the leg then names no account, so a cancel does not take it out a second time.
        var held = Move(data, leg.AccountId, -leg.Amount);
        leg.Status = "bounced";
        leg.AccountId = "";
        leg.BounceReason = reason;
        leg.BouncedOn = Engine.Today;
        leg.BounceCharges = charges;
        // Bill and tab both rise by the cheque plus the charges: a 1000 cheque with 150 charges
        // puts 1150 back.
        var returned = Engine.R2(leg.Amount + charges);
        invoice.Due = Engine.R2(invoice.Due + returned);
        var party = Owe(data, invoice.PartyId, returned);
        Write(data, null, by, "Cheque " + reference + " bounced for " + invoiceNo, reason,
              new System.Collections.Generic.List<Models.Invoice> { invoice }, party, held);
        return true;
    }

    /// <summary>
    /// A finance company has paid the shop and that payout has gone to the given
    /// account: the note is settled, and the trail carries what came back and from whom.
    /// </summary>
    public PaymentTransaction? SettleFinance(ShopData data, string invoiceNo, string company, double amount, string accountId, string by)
    {
        var invoice = data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        var leg = invoice?.Payments.FirstOrDefault(p => p.Mode == "finance" && p.Finance == company && p.SettleStatus == "pending");
        if (invoice == null || leg == null) return null;
        // The serial is taken only after a matching payout is found, so a failed lookup takes no
        // serial.
        var serial = _shop.AllocateSeq("pay", 1);
        leg.SettleStatus = "settled";
        leg.SettledOn = Engine.Today;
        leg.SettledAmount = amount;
        leg.AccountId = accountId;
        var transaction = new PaymentTransaction
        {
            Id = DeviceIds.Mark(data, "FIN-" + (100 + serial)), Type = "receipt", Date = Engine.Today,
            PartyId = "", AccountId = accountId, Amount = amount, Ref = invoiceNo, Mode = "bank",
            Status = "cleared", Note = company + " settlement for " + invoiceNo,
        };
        var places = Move(data, accountId, amount);
        return Write(data, transaction, by, $"{company} settled {Engine.Rs(amount, false)} for {invoiceNo}", "",
                     new System.Collections.Generic.List<Models.Invoice> { invoice }, null, places);
    }

    public PaymentTransaction PaySupplier(ShopData data, string supplierId, double amount, string accountId, string by, string reference = "")
    {
        var serialized = _shop.AllocateSeq("pay", 1);
        var transaction = new PaymentTransaction
        {
            Id = DeviceIds.Mark(data, "PAY-" + (100 + serialized)), Type = "payment", Date = Engine.Today,
            PartyId = supplierId, AccountId = accountId, Amount = amount, Ref = reference,
            Mode = data.Accounts.FirstOrDefault(a => a.Id == accountId)?.Type ?? "bank", Status = "cleared", Note = "Payment to supplier",
        };
        var party = Owe(data, supplierId, -amount);
        // A supplier payment takes money out of the account and lowers the supplier balance by the
        // same amount.
        var places = Move(data, accountId, -amount);
        return Write(data, transaction, by, "Paid " + Engine.Rs(amount, false) + " to supplier", reference,
                     new System.Collections.Generic.List<Models.Invoice>(), party, places);
    }

    private static Models.Party? Owe(Models.ShopData data, string partyId, double by)
    {
        var party = data.Parties.FirstOrDefault(p => p.Id == partyId);
        // An unknown party or account changes nothing and returns null; Write then syncs an empty
        // upsert for it.
        if (party == null) return null;
        party.Balance = Engine.R2(party.Balance + by);
        return party;
    }

    private static Models.PaymentAccount? Move(Models.ShopData data, string accountId, double by)
    {
        var place = data.Accounts.FirstOrDefault(a => a.Id == accountId);
        if (place == null) return null;
        place.Balance = Engine.R2(place.Balance + by);
        return place;
    }

    private PaymentTransaction Write(ShopData data, PaymentTransaction? transaction, string by, string action, string reason, System.Collections.Generic.List<Models.Invoice> invoices, Models.Party? party, Models.PaymentAccount? account, Models.PaymentAccount? from = null)
    {
        if (transaction != null) data.Payments.Insert(0, transaction);
        var entry = new Models.AuditEntry { Date = Engine.Today, User = by, Module = "Payment", Action = action, Reason = reason };
        data.Audit.Insert(0, entry);
        _shop.Sync(new SyncPayload
        {
            Invoices = new Delta<Invoice> { Upsert = invoices },
            Parties = new Delta<Party> { Upsert = party != null ? [party] : [] },
            Accounts = new Delta<PaymentAccount> { Upsert = [.. new[] { from, account }.OfType<PaymentAccount>().Distinct()] },
            Payments = new Delta<PaymentTransaction> { Upsert = transaction != null ? [transaction] : [] },
            Audit = [entry],
        });
        // A call with no transaction gets back an empty one, never null.
        return transaction ?? new PaymentTransaction();
    }

    /// <summary>
    /// The account a received cheque is posted to while it waits to clear.
    /// </summary>
    private const string ChequeAccount = "A5"; // cheques in hand
}

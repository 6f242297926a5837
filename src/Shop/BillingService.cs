namespace TellaLor.Shop;

using TellaLor.Cloud;
using TellaLor.Shop.Models;

/// <summary>
/// Numbers and writes a bill. Every figure that touches stock, what a party owes and what
/// a till holds is set together with it.
/// </summary>
public sealed class BillingService
{
    private readonly ShopRepository _shop;
    public BillingService(ShopRepository shop) { _shop = shop; }

    /// <summary>The part exchange stock item.</summary>
    public const string ExchangeItemId = "I16";

    /// <summary>Where typing into the bill number box is counting up.</summary>
    public readonly record struct NumberStart(string Prefix, int Next, int Pad);

    /// <summary>
    /// Splits a typed bill number into its prefix and the figure at its end, or null where
    /// it does not end in a figure of one to nine digits above zero.
    /// </summary>
    public static NumberStart? Start(string typed)
    {
        string t = (typed ?? "").Trim();
        if (t.Length == 0 || !char.IsAsciiDigit(t[t.Length - 1])) return null;
        int at = t.Length;
        while (at > 0 && char.IsAsciiDigit(t[at - 1])) at--;
        string digits = t.Substring(at);
        // Nine digits always parse into an int, so the length check keeps TryParse from
        // overflowing; a figure of zero is refused so counting up never starts at nothing.
        // "INV007" gives prefix "INV", Next 7, Pad 3.
        if (digits.Length > 9 || !int.TryParse(digits, out int n) || n < 1) return null;
        return new NumberStart(t.Substring(0, at), n, digits.Length);
    }

    /// <summary>A bill number for figure n in this counter's series.</summary>
    public static string NumberFor(ShopData data, int n)
    {
        ArgumentNullException.ThrowIfNull(data);
        var (prefix, digits) = SeriesSplit(data, n);
        return prefix + digits;
    }

    /// <summary>
    /// One place that decides, from the branch this counter is at and the printing settings,
    /// what a bill number is made of: its series and the figure.
    ///
    /// A branch with a code uses that code as its series. A shop with no branch code uses its
    /// own prefix, exactly as written and padded, or else its series name with a dash.
    /// </summary>
    private static (string Prefix, string Digits) SeriesSplit(ShopData data, int n)
    {
        var inv = data.Settings?.Invoice;
        // The padding is held to one to nine zeros, so a missing or zero setting still yields a
        // valid format string. A pad of 3 turns 7 into "007".
        var digits = new string('\u0030', Math.Clamp(inv?.NumberPad ?? 1, 1, 9));
        var code = Branches.CodeOf(data, data.Branch);
        // With a branch code, padding applies only when a prefix is also set, though the prefix
        // text itself is not used. Branch "B2", pad 4 and any prefix gives "B2-0042" for 42; with
        // no prefix it gives "B2-42".
        if (code is { Length: > 0 }) return (code + "-", inv?.NumberPrefix is not null ? n.ToString(digits) : n.ToString());
        var prefix = inv?.NumberPrefix;
        if (prefix is not null) return (prefix, n.ToString(digits));
        var series = inv?.Series;
        return ((string.IsNullOrEmpty(series) ? "INV" : series) + "-", n.ToString());
    }

    /// <summary>What every bill number from this counter begins with, however many digits it has.</summary>
    public static string SeriesLead(ShopData data) => SeriesSplit(data, 1).Prefix;

    /// <summary>
    /// The next bill number in the series on this counter: one above the highest already
    /// used under its lead, and no lower than an opening number set for that lead.
    /// </summary>
    public static string NextServerNumber(ShopData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var lead = SeriesLead(data);
        var next = HighestUnder(data, lead) + 1;
        // An opening number can only lift the series, never lower it. With 40 used and an opening
        // of 100 the next is 100; with 120 used it is 121.
        if (data.Settings?.Invoice?.StartAt?.TryGetValue(lead, out var opening) == true)
        {
            next = Math.Max(next, opening);
        }
        return NumberFor(data, next);
    }

    /// <summary>
    /// The bill number this counter prints while the server hands the figures out, made from
    /// this counter's series and padding.
    /// </summary>
    public static string ServerNumberFor(ShopData data)
    {
        var (prefix, digits) = SeriesSplit(data, 1);
        return BillNumbers.For(prefix, digits.Length);
    }

    /// <summary>
    /// Why this counter cannot bill yet, or null where it can. A counter joined to the server
    /// that has not heard from it yet does not know its numbering.
    /// </summary>
    public static string? RefusalBeforeBilling(ShopData data)
    {
        if (data.JoinedToServer && data.DevicePrefix is null)
        {
            return "This counter has not heard from the server yet. Check the internet, then close and open the counter.";
        }
        return null;
    }

    /// <summary>Highest number already used under a prefix, by this counter's numbering.</summary>
    public static int HighestUnder(ShopData data, string prefix)
    {
        ArgumentNullException.ThrowIfNull(data);
        var top = 0;
        foreach (var inv in data.Invoices)
        {
            var no = inv.No ?? "";
            // The prefix check alone is not enough: under lead "INV-", a number such as "INV-A12"
            // also starts with it. Only a number whose split prefix equals the lead counts, so
            // numbers from other series never raise the top.
            if (!no.StartsWith(prefix ?? "", StringComparison.OrdinalIgnoreCase)) continue;
            var start = Start(no);
            if (start is { } s && s.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                top = Math.Max(top, s.Next);
        }
        return top;
    }

    /// <summary>Write the bill and its delta, attributed to who is at the till.</summary>
    public Invoice Save(ShopData data, Invoice draft, string by, string reason = "")
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(draft);
        if (!Engine.IsDate(draft.Date)) draft.Date = Engine.Today;
        var needsUnit = draft.Exchange > 0;
        var refusal = RefusalBeforeBilling(data);
        if (refusal is not null) throw new InvalidOperationException(refusal);

        // Where the bill number and the part-exchange handset ID come from. The server
        // mints the bill number; otherwise the local sequence on the shop file is used.
        bool fromServer = _shop.NumbersFromServer;
        // The inv figure is taken from the local sequence only when the server does not number
        // bills, so local figures are not spent while the server hands them out. A unit figure is
        // taken only when a handset comes in part-exchange.
        var seqs = _shop.AllocateSeq(new Dictionary<string, int>
        {
            ["inv"] = fromServer ? 0 : 1,
            ["unit"] = needsUnit ? 1 : 0,
        });
        var invNo = fromServer ? ServerNumberFor(data) : NumberFor(data, seqs.Allocated["inv"]);

        draft.Id = invNo;
        draft.No = invNo;
        draft.Status = "active";
        draft.By = by;

        var changedUnits = new List<StockUnit>();
        var changedQty = new List<StockQtyRow>();

        // The handsets that just became this bill's stock, matched by id.
        var soldBy = draft.Lines
            .SelectMany(l => l.UnitIds.Select(id => (Id: id, Line: l)))
            .ToDictionary(x => x.Id, x => x.Line);
        foreach (var u in data.StockUnits.Where(u => soldBy.ContainsKey(u.Id)))
        {
            var line = soldBy[u.Id];
            u.Status = "sold";
            u.InvoiceNo = draft.No;
            u.SoldDate = draft.Date;
            u.SaleRate = line.Rate;
            u.PartyId = draft.PartyId;
            changedUnits.Add(u);
        }
        // A part-exchange handset comes in at the rate it was taken in at.
        if (needsUnit)
        {
            // The part-exchange handset is stocked at the exchange amount as its cost. Its serial
            // is tied to the bill number so it can be traced back to the bill.
            var taken = new StockUnit
            {
                Id = DeviceIds.Mark(data, "U" + seqs.Allocated["unit"].ToString("0000")),
                ItemId = ExchangeItemId, Serial = "EX-" + draft.No, Source = "exchange",
                Cost = draft.Exchange, Status = "in_stock", InDate = draft.Date,
                Note = string.IsNullOrEmpty(draft.Note) ? "Taken against " + draft.No : draft.Note,
            };
            data.StockUnits.Add(taken);
            changedUnits.Add(taken);
        }

        // Quantity stock, then what the party owes and what each account took.
        foreach (var l in draft.Lines.Where(l => l.UnitIds.Count == 0))
        {
            // An item with no stock row gets one, so quantity can go below zero rather than the
            // sale failing.
            var lvl = data.StockQty.TryGetValue(l.ItemId, out var x) ? x : data.StockQty[l.ItemId] = new StockLevel();
            lvl.Qty -= l.Qty;
            data.KeepBranchRow(l.ItemId, lvl);
            changedQty.Add(new StockQtyRow { ItemId = l.ItemId, Qty = lvl.Qty, AvgCost = lvl.AvgCost });
        }
        var changedParties = new List<Party>();
        var party = data.Parties.FirstOrDefault(p => p.Id == draft.PartyId);
        // The party's balance goes up by what is still due on this bill, rounded to two places.
        if (party is not null) { party.Balance = Engine.R2(party.Balance + draft.Due); changedParties.Add(party); }

        var changedAccounts = new List<PaymentAccount>();
        foreach (var account in data.Accounts)
        {
            // Payments are summed per account, so two payments into one account make one balance
            // change and one row sent. Accounts not shown in the data are skipped.
            double net = draft.Payments.Where(p => p.AccountId == account.Id).Sum(p => p.Amount);
            if (net != 0)
            {
                account.Balance = Engine.R2(account.Balance + net);
                changedAccounts.Add(account);
            }
        }

        data.Invoices.Add(draft);
        // The shop file's sequence is moved on only after every change is applied, and the same
        // value goes to the server with the bill.
        data.Seq = seqs.Seq;

        var entry = new AuditEntry
        {
            Date = Engine.Today, User = by, Module = "Invoice",
            Action = "Saved " + draft.No + " · " + Engine.Rs(draft.NetPayable), Reason = reason,
        };
        data.Audit.Insert(0, entry);
        _shop.Sync(new SyncPayload
        {
            Invoices = Delta<Invoice>.Of(draft),
            StockUnits = new() { Upsert = changedUnits }, StockQty = new() { Upsert = changedQty },
            Parties = new() { Upsert = changedParties }, Accounts = new() { Upsert = changedAccounts },
            Audit = [entry], Seq = seqs.Seq,
        });
        return draft;
    }

    // ---- Correcting a bill, and cancelling one ------------------------------------

    /// <summary>
    /// Why this bill may not be corrected, or null where it may: it must be in the books,
    /// allowed for this user on its date, active, billed at this branch, with no goods back,
    /// no money collected against it, no cheque or finance settled, no part-exchange, and
    /// every handset on it still sold on it.
    /// </summary>
    public static string? WhyItCannotBeCorrected(ShopData data, string invoiceNo, ShopUser? user = null, string? today = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        var invoice = data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        if (invoice is null) return invoiceNo + " is not in the books.";
        // The date rule runs before the status check, so a bill outside the allowed window is
        // refused for its date even when it is cancelled.
        var withDate = Corrections.WhyNot(invoice.Date, "bill", user, today);
        if (withDate is not null) return withDate;
        if (invoice.Status != "active")
        {
            return invoiceNo + " is cancelled, so there is nothing to change.";
        }
        // An empty godown is not tied to any branch, so it passes this check.
        if (invoice.GodownId.Length > 0 && invoice.GodownId != data.Branch)
        {
            return invoiceNo + " was billed at " + Branches.NameOf(data, invoice.GodownId) + ". Change it from that counter.";
        }
        var returned = data.SaleReturns.Where(r => r.InvoiceNo == invoiceNo)
            .Select(r => r.No).ToList();
        if (returned is { Count: > 0 })
        {
            return invoiceNo + " has goods back against it (" + string.Join(", ", returned)
                 + "), so it cannot be changed. Raise a credit note for anything else coming back.";
        }
        // Any allocation of a payment to this bill blocks the change, whatever its amount.
        if (data.Payments.Any(p => p.Allocations.Any(a => a.InvoiceNo == invoiceNo)))
        {
            return "Money has been collected against " + invoiceNo + " since it was billed. Cancel it and bill it again instead.";
        }
        foreach (var pay in invoice.Payments)
        {
            // A cheque or finance payment with no status set counts as pending.
            if (pay.Mode == "cheque" && !string.IsNullOrEmpty(pay.Status) && pay.Status != "pending")
            {
                return $"The cheque on {invoiceNo} is already {pay.Status}. Cancel the bill and bill it again instead.";
            }
            if (pay.Mode == "finance" && !string.IsNullOrEmpty(pay.SettleStatus) && pay.SettleStatus != "pending")
            {
                return "The finance company has already settled " + invoiceNo + ". Cancel the bill and bill it again instead.";
            }
        }
        // Undoing the bill would not remove the part-exchange handset, which is now separate
        // stock, so a bill with part-exchange cannot be corrected.
        if (invoice.Exchange > 0)
        {
            return invoiceNo + " took a handset in part-exchange, which is now a piece of stock of its own. Cancel the bill and bill it again instead.";
        }
        // Every handset on the bill must still be in the books and sold on this bill.
        foreach (var id in invoice.Lines.SelectMany(l => l.UnitIds))
        {
            var unit = data.StockUnits.FirstOrDefault(u => u.Id == id);
            if (unit is null)
            {
                return "A handset on " + invoiceNo + " is no longer in the books, so it cannot be changed.";
            }
            // The unit's id shows when its first IMEI is empty.
            if (unit.Status != "sold" || unit.InvoiceNo != invoiceNo)
            {
                return (unit.Imei1.Length > 0 ? unit.Imei1 : unit.Id)
                    + " has moved since " + invoiceNo + " was billed, so the bill cannot be changed. Cancel it and bill it again instead.";
            }
        }
        return null;
    }

    /// <summary>
    /// Change a bill under the same number: the old bill is taken off stock, the party's
    /// balance and the accounts, and the corrected one is put on in its place, keeping the
    /// original number, date, maker, time, reprints and godown.
    /// </summary>
    public Invoice Correct(ShopData data, string invoiceNo, Invoice draft, string by, ShopUser? user = null, string reason = "")
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(draft);
        var refusal = WhyItCannotBeCorrected(data, invoiceNo, user);
        if (refusal is not null) throw new InvalidOperationException(refusal);

        var had = data.Invoices.First(i => i.No == invoiceNo);

        // Each row that moves is collected once, by its key, so two effects on one row
        // settle into one write.
        var changedUnits = new Dictionary<string, StockUnit>();
        var changedQty = new Dictionary<string, StockQtyRow>();
        var changedParties = new Dictionary<string, Party>();
        var changedAccounts = new Dictionary<string, PaymentAccount>();
        void QtyChanged(string itemId, int change)
        {
            var lvl = data.StockQty.TryGetValue(itemId, out var x) ? x : data.StockQty[itemId] = new StockLevel();
            lvl.Qty += change;
            data.KeepBranchRow(itemId, lvl);
            changedQty[itemId] = new StockQtyRow { ItemId = itemId, Qty = lvl.Qty, AvgCost = lvl.AvgCost };
        }
        void AccountChanged(string accountId, double amount)
        {
            var a = data.Accounts.FirstOrDefault(a => a.Id == accountId);
            if (a is null || amount == 0) return;
            a.Balance = Engine.R2(a.Balance + amount);
            changedAccounts[a.Id] = a;
        }
        void PartyChanged(string? partyId, double amount)
        {
            if (partyId is null || amount == 0) return;
            var p = data.Parties.FirstOrDefault(p => p.Id == partyId);
            if (p is null) return;
            p.Balance = Engine.R2(p.Balance + amount);
            changedParties[p.Id] = p;
        }

        // 1. Take the old bill off the books, by what it was: every handset it sold back
        //    onto the shelf, the goods on it back onto the count, and the money it owed
        //    and every account it took back out of the records.
        foreach (var u in data.StockUnits.Where(u => had.Lines.SelectMany(l => l.UnitIds).Contains(u.Id)))
        {
            u.Status = "in_stock";
            u.InvoiceNo = "";
            u.SoldDate = "";
            u.SaleRate = 0;
            u.PartyId = null;
            changedUnits[u.Id] = u;
        }
        foreach (var l in had.Lines.Where(l => l.UnitIds.Count == 0)) QtyChanged(l.ItemId, l.Qty);
        // Reversing through PartyChanged skips a zero amount or a party that cannot be found. The
        // old and new amounts may fall on two different parties.
        PartyChanged(had.PartyId, -had.Due);
        foreach (var p in had.Payments.Where(p => p.AccountId.Length > 0)) AccountChanged(p.AccountId, -p.Amount);

        // 2. Put the corrected bill on, under the same number, in the same place, with the
        //    same things left over from it that nothing in a person's hands changes.
        var d = draft;
        // The number, date, maker, time, reprints and godown all come from the old bill, so a
        // correction can never renumber or re-date a bill.
        d.Id = had.Id;
        d.No = had.No;
        d.Date = had.Date;
        d.Status = "active";
        d.By = had.By;
        d.Time = had.Time;
        d.Reprints = had.Reprints;
        d.GodownId = had.GodownId;

        var soldBy = d.Lines
            .SelectMany(l => l.UnitIds.Select(id => (Id: id, Line: l)))
            .ToDictionary(x => x.Id, x => x.Line);
        foreach (var u in data.StockUnits.Where(u => soldBy.ContainsKey(u.Id)))
        {
            u.Status = "sold";
            u.InvoiceNo = d.No;
            u.SoldDate = d.Date;
            u.SaleRate = soldBy[u.Id].Rate;
            u.PartyId = d.PartyId;
            changedUnits[u.Id] = u;
        }
        // Goods counted by quantity leave the shelf again as the corrected bill says.
        foreach (var l in d.Lines.Where(l => l.UnitIds.Count == 0)) QtyChanged(l.ItemId, -l.Qty);
        PartyChanged(d.PartyId, d.Due);
        // The bill's party is always sent, as Save sends it, so a customer first typed on the
        // correction reaches the server even with nothing left due.
        if (data.Parties.FirstOrDefault(p => p.Id == d.PartyId) is { } billed) changedParties[billed.Id] = billed;
        foreach (var p in d.Payments.Where(p => p.AccountId.Length > 0)) AccountChanged(p.AccountId, p.Amount);

        // The same number again, in the same place.
        var i = data.Invoices.FindIndex(i => i.No == invoiceNo);
        data.Invoices[i] = d;

        var entry = new AuditEntry
        {
            Date = Engine.Today, User = by, Module = "Invoice",
            Action = "Changed " + d.No + " · " + Engine.Rs(d.NetPayable), Reason = reason,
        };
        data.Audit.Insert(0, entry);
        // No Seq is sent, since a correction uses no new figure.
        _shop.Sync(new SyncPayload
        {
            Invoices = Delta<Invoice>.Of(d),
            StockUnits = new() { Upsert = changedUnits.Values.ToList() },
            StockQty = new() { Upsert = changedQty.Values.ToList() },
            Parties = new() { Upsert = changedParties.Values.ToList() },
            Accounts = new() { Upsert = changedAccounts.Values.ToList() },
            Audit = [entry],
        });
        return d;
    }

    /// <summary>
    /// Why this bill cannot be cancelled, or null where it can: goods already taken back
    /// against it under a credit note block the cancellation.
    /// </summary>
    public static string? WhyItCannotBeCancelled(ShopData data, string invoiceNo)
    {
        ArgumentNullException.ThrowIfNull(data);
        var returns = data.SaleReturns.Where(r => r.InvoiceNo == invoiceNo)
            .Select(r => r.No).ToList();
        // Only credit notes block a cancellation. Payments, cheques and part-exchange do not.
        if (returns.Count == 0) return null;
        var which = returns.Count == 1 ? "credit note " + returns[0] : "credit notes " + string.Join(", ", returns);
        return invoiceNo + " cannot be cancelled: " + which + " already took goods back against it. "
             + "Cancelling it too would return the same goods and money twice. Raise a credit note for anything else coming back.";
    }

    /// <summary>Cancel a bill: stock back on the shelf, the party's balance and accounts reversed.</summary>
    public bool Cancel(ShopData data, string invoiceNo, string reason, string by)
    {
        var invoice = data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        // A second cancel returns false rather than reversing stock and money twice.
        if (invoice is null || invoice.Status == "cancelled") return false;
        if (WhyItCannotBeCancelled(data, invoiceNo) is not null) return false;
        invoice.Status = "cancelled";
        invoice.CancelReason = reason;
        invoice.CancelledBy = by;
        invoice.CancelledAt = Engine.Today;

        var changedUnits = new List<StockUnit>();
        var changedQty = new List<StockQtyRow>();
        var soldOnThis = invoice.Lines.SelectMany(l => l.UnitIds).ToHashSet();
        foreach (var u in data.StockUnits.Where(u => soldOnThis.Contains(u.Id)))
        {
            u.Status = "in_stock";
            u.InvoiceNo = "";
            u.SoldDate = "";
            u.SaleRate = 0;
            u.PartyId = null;
            changedUnits.Add(u);
        }
        foreach (var l in invoice.Lines.Where(l => l.UnitIds.Count == 0))
        {
            // Unlike saving, no stock row is created here: a line whose item has no row is not put
            // back on the count.
            if (data.StockQty.TryGetValue(l.ItemId, out var lvl))
            {
                lvl.Qty += l.Qty;
                data.KeepBranchRow(l.ItemId, lvl);
                changedQty.Add(new StockQtyRow { ItemId = l.ItemId, Qty = lvl.Qty, AvgCost = lvl.AvgCost });
            }
        }
        var changedParties = new List<Party>();
        var party = data.Parties.FirstOrDefault(p => p.Id == invoice.PartyId);
        // The balance falls by all the bill put on it: what is still due and what was received
        // against it since, so it agrees with the ledger, which drops the bill but keeps the
        // receipts. A zero amount leaves the party's row unchanged and unsent.
        var owed = Engine.R2(invoice.Due + data.Payments.SelectMany(p => p.Allocations).Where(a => a.InvoiceNo == invoiceNo).Sum(a => a.Amount));
        if (party is not null && owed != 0)
        {
            party.Balance = Engine.R2(party.Balance - owed);
            changedParties.Add(party);
        }
        var changedAccounts = new List<PaymentAccount>();
        foreach (var account in data.Accounts)
        {
            // Each account is reversed by the net of this bill's payments into it, mirroring Save.
            double net = invoice.Payments.Where(p => p.AccountId == account.Id).Sum(p => p.Amount);
            if (net != 0)
            {
                account.Balance = Engine.R2(account.Balance - net);
                changedAccounts.Add(account);
            }
        }
        var entry = new AuditEntry
        {
            Date = Engine.Today, User = by, Module = "Invoice",
            Action = "Cancelled " + invoice.No, Reason = reason,
        };
        data.Audit.Insert(0, entry);
        _shop.Sync(new SyncPayload
        {
            Invoices = Delta<Invoice>.Of(invoice),
            StockUnits = new() { Upsert = changedUnits }, StockQty = new() { Upsert = changedQty },
            Parties = new() { Upsert = changedParties }, Accounts = new() { Upsert = changedAccounts },
            Audit = [entry],
        });
        return true;
    }
}

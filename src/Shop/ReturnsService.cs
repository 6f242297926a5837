namespace TellaLor.Shop;

using Models;

/// <summary>
/// Sales and purchase returns — stock returns to stock, the ledgers net off,
/// and (CA-defensible) the original invoice is never rewritten.
/// </summary>
public sealed class ReturnsService
{
    private readonly ShopRepository _shop;
    public ReturnsService(ShopRepository shop) => _shop = shop;

    /// <summary>
    /// The customer sent the goods back against INVOICE, <paramref name="lineIndexes"/> are the original bill's line positions (stable, so the note can name the exact line).
    /// </summary>
    public SaleReturn? CreditNote(ShopData data, string invoiceNo, IEnumerable<int> lineIndexes, string reason, string refundMode,
        string by, string refundVia = "cash")
    {
        var invoice = data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        if (invoice == null) return null;

        // Note numbers come from 100 plus the sequence, so sequence 1 gives CN-101 before the
        // device mark is applied.
        var seq = _shop.AllocateSeq("cn");
        var lines = new List<SaleReturnLine>();
        var unitIds = new List<string>();
        double subtotal = 0;
        foreach (var idx in lineIndexes)
        {
            // Positions outside the bill are skipped silently. If every position is invalid, no
            // lines are collected and no note is produced.
            if (idx < 0 || idx >= invoice.Lines.Count) continue;
            var l = invoice.Lines[idx];
            lines.Add(new SaleReturnLine { ItemId = l.ItemId, Name = l.Name, Qty = l.Qty, Taxable = l.Taxable, TaxRate = l.TaxRate, Total = l.Total });
            subtotal = Engine.R2(subtotal + l.Total);
            unitIds.AddRange(l.UnitIds);
        }
        // The sequence number has already been allocated at this point. Returning here leaves a
        // gap in note numbers.
        if (lines.Count == 0) return null;

        // The note's taxable is its bill lines' own, and the rest of the total is tax: IGST on an
        // inter-state bill, else halved into CGST and SGST.
        var taxable = Engine.R2(lines.Sum(l => l.Taxable));
        var tax = Engine.R2(subtotal - taxable);
        var cgst = invoice.InterState ? 0 : Engine.R2(tax / 2);

        var note = new SaleReturn
        {
            No = DeviceIds.Mark(data, "CN-" + (100 + seq)),
            Date = Engine.Today,
            InvoiceNo = invoice.No,
            PartyId = invoice.PartyId,
            Lines = lines,
            Taxable = taxable,
            Cgst = cgst,
            Sgst = invoice.InterState ? 0 : Engine.R2(tax - cgst),
            Igst = invoice.InterState ? tax : 0,
            Total = subtotal,
            RefundMode = refundMode,
            Reason = reason,
            By = by,
        };

        // The units come back: into stock, out of the return register's obligation.
        var units = new List<StockUnit>();
        var returning = unitIds.ToHashSet();
        foreach (var u in data.StockUnits.Where(u => returning.Contains(u.Id)))
        {
            u.Status = "in_stock";
            u.InvoiceNo = ""; u.SoldDate = "";
            u.Note = $"Returned on {note.No}";
            units.Add(u);
        }

        var qty = new List<StockQtyRow>();
        foreach (var line in lines)
            if (!data.StockUnits.Any(u => returning.Contains(u.Id) && u.ItemId == line.ItemId))
            {
                // An item with no stock row yet gets a fresh one, so the quantity add has
                // somewhere to go.
                var s = data.StockQty.TryGetValue(line.ItemId, out var x) ? x : data.StockQty[line.ItemId] = new StockLevel();
                s.Qty += line.Qty;
                data.KeepBranchRow(line.ItemId, s);
                qty.Add(new StockQtyRow { ItemId = line.ItemId, Qty = s.Qty, AvgCost = s.AvgCost });
            }

        // The ledgers: the customer owes us that much less. If the bill was never
        // fully collected, the due comes off the bill first and the rest is the client's credit.
        var parties = new List<Party>();
        var accounts = new List<PaymentAccount>();
        var payments = new List<PaymentTransaction>();
        var invoices = new List<Invoice>();

        // The due is only taken off a bill raised at this branch, and never by more than the
        // return is worth. Whatever the due does not absorb becomes walletCredit.
        var dueCredit = Engine.R2(Math.Min(OwnBill(data, invoice) && invoice.Due > 0 ? invoice.Due : 0, subtotal));
        var walletCredit = Engine.R2(subtotal - dueCredit);

        // A cash refund comes out of what the bill actually PAID, less what earlier notes
        // on it already refunded, and never more than the part not taken off the due.
        double refund = 0;
        if (refundMode == RefundModes.Cash && walletCredit > 0)
        {
            // The cash still held on the bill is what was paid in, less refunds from earlier
            // notes. For example, 1,000 paid with 300 already refunded leaves 700. The refund is
            // capped at both this and walletCredit, and never drops below zero.
            double heldGain = Engine.R2(PaidOnBill(data, invoice) - RefundedOnBill(data, invoice));
            refund = Engine.R2(Math.Max(0, Math.Min(heldGain, walletCredit)));
        }
        // A refund that could not be paid back comes off the client's own account instead, and the
        // credit note says so: a note whose mode and ledger disagree is the start of a dispute.
        note.RefundMode = refund > 0 ? RefundModes.Cash : RefundModes.Ledger;
        if (dueCredit > 0)
        {
            invoice.Due = Engine.R2(invoice.Due - dueCredit);
            invoices.Add(invoice);
        }
        if (refund > 0)
        {
            var payment = new PaymentTransaction
            {
                Id = NextRefundId(data),
                Type = "receipt",   // money goes OUT, on a receipt row
                Date = Engine.Today,
                PartyId = invoice.PartyId,
                AccountId = refundVia == "upi" ? "A3" : refundVia == "bank" ? "A2" : "A1",
                Amount = -refund,
                Ref = note.No,
                Mode = refundVia,
                Status = "cleared",
                Note = $"Refund on {note.No} against {invoice.No}",
            };
            // Inserted at the front so it sits with the newest entries, in the same way as the
            // audit log.
            data.Payments.Insert(0, payment);
            payments.Add(payment);
            var account = data.Accounts.FirstOrDefault(a => a.Id == payment.AccountId);
            if (account != null)
            {
                account.Balance = Engine.R2(account.Balance - refund);
                accounts.Add(account);
            }
        }
        var party = data.Parties.FirstOrDefault(p => p.Id == invoice.PartyId);
        if (party != null)
        {
            // Lowers the customer's balance by the full return, then adds back whatever went out
            // as cash. So 1,180 returned with 400 refunded leaves a net 780 credit split between
            // the due and the client's account.
            party.Balance = Engine.R2(party.Balance - subtotal + refund);
            parties.Add(party);
        }

        data.SaleReturns.Add(note);
        var audit = new AuditEntry
        {
            Date = Engine.Today, User = by, Module = "Sale return",
            Action = refund > 0 ? $"Created credit note against {invoice.No} · {Engine.Rs(refund, false)} refunded"
                                : $"Created credit note against {invoice.No}",
            Reason = reason,
        };
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            SaleReturns = Delta<SaleReturn>.Of(note),
            Invoices = new Delta<Invoice> { Upsert = invoices },
            StockUnits = new Delta<StockUnit> { Upsert = units },
            StockQty = new Delta<StockQtyRow> { Upsert = qty },
            Parties = new Delta<Party> { Upsert = parties },
            Accounts = new Delta<PaymentAccount> { Upsert = accounts },
            Payments = new Delta<PaymentTransaction> { Upsert = payments },
            Audit = [audit],
        });
        return note;
    }

    /// <summary>Whether the bill belongs to this branch: raised with no godown, or at this branch's own.</summary>
    private static bool OwnBill(ShopData data, Invoice invoice)
        => invoice.GodownId.Length == 0 || invoice.GodownId == data.Branch;

    /// <summary>Every rupee the client ever handed over for this bill. A payment seat on the
    /// bill (<see cref="Invoice.Payments"/>) and a receipt voucher money-link (<see cref="PaymentAllocation"/>)
    /// are two routes to the same cash; credit, finance and bounced cheques never came in.</summary>
    public static double PaidOnBill(ShopData data, Invoice invoice)
    {
        double paid = 0;
        // Credit and finance payments, and cheques that bounced, never brought money into the
        // shop, so they do not count as paid.
        foreach (var p in invoice.Payments)
            if (p.Mode != "credit" && p.Mode != "finance" && !(p.Mode == "cheque" && p.Status == "bounced"))
                paid += p.Amount;
        // Receipt vouchers add their allocations to this bill. Negative receipts are refunds and
        // are left out here.
        foreach (var rv in data.Payments.Where(p => p.Type == "receipt" && p.Amount > 0 && p.Status != "bounced"))
            paid += rv.Allocations.Where(a => a.InvoiceNo == invoice.No).Sum(a => a.Amount);
        return Engine.R2(paid);
    }

    /// <summary>What every past credit note on this bill already paid back; a return can
    /// never owe the client more than their cash in the drawer still holds.</summary>
    public static double RefundedOnBill(ShopData data, Invoice invoice)
        => Engine.R2(data.SaleReturns.Where(r => r.InvoiceNo == invoice.No)
            .Sum(note => RefundOf(data, note)));

    /// <summary>What one credit note handed back, from its refund receipts; a note without
    /// such receipts counts its total if it was a cash refund, and nothing otherwise.</summary>
    public static double RefundOf(ShopData data, SaleReturn note)
    {
        double paid = data.Payments.Where(p => p.Type == "receipt" && p.Amount < 0 && p.Ref == note.No)
            .Sum(p => -p.Amount);
        // A note with no refund receipts still counts as refunded in full when its mode is cash. A
        // ledger-mode note counts as zero.
        return Engine.R2(paid > 0 ? paid : note.RefundMode == RefundModes.Cash ? note.Total : 0);
    }

    private static string NextRefundId(ShopData data)
    {
        var taken = data.Payments.Select(p => p.Id).ToHashSet();
        // Takes the first free number from RFD-101 upward, checked against existing payment ids.
        // If every number is taken, it falls back to a random six-character suffix.
        for (int i = 101; i < 100000; i++)
        {
            var candidate = DeviceIds.Mark(data, "RFD-" + i);
            if (!taken.Contains(candidate)) return candidate;
        }
        return "RFD-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }

    /// <summary>
    /// Goods bought from the supplier went back — the whole purchase or just some
    /// units of it. Leaves the supplier's ledger and the stock at its true level.
    /// </summary>
    public PurchaseReturn? DebitNote(ShopData data, string purchaseId, IEnumerable<string> unitIds, string reason, string by)
    {
        var purchase = data.Purchases.FirstOrDefault(p => p.Id == purchaseId);
        if (purchase == null) return null;

        var going = unitIds.ToHashSet();
        // An empty unit list produces no note, and it returns before a sequence number is used up.
        if (going.Count == 0) return null;
        var seq = _shop.AllocateSeq("dn");

        var units = new List<StockUnit>();
        double value = 0;
        // Ids that match no stock unit still end up on the note. They just add nothing to its
        // value.
        foreach (var u in data.StockUnits.Where(u => going.Contains(u.Id)))
        {
            value = Engine.R2(value + u.Cost);
            u.Status = "returned";
            u.Note = "Returned to supplier";
            units.Add(u);
        }

        var note = new PurchaseReturn
        {
            No = DeviceIds.Mark(data, "DN-" + (100 + seq)),
            Date = Engine.Today,
            PurchaseId = purchase.Id,
            SupplierId = purchase.SupplierId,
            Units = going.ToList(),
            Taxable = value,
            Reason = reason,
            By = by,
        };

        var parties = new List<Party>();
        var party = data.Parties.FirstOrDefault(p => p.Id == purchase.SupplierId);
        if (party != null)
        {
            // The supplier balance drops by the cost of the returned units, with no tax added on
            // top.
            party.Balance = Engine.R2(party.Balance - value);   // we owe them less
            parties.Add(party);
        }

        data.PurchaseReturns.Add(note);
        var audit = new AuditEntry
        {
            Date = Engine.Today, User = by, Module = "Purchase return",
            Action = $"Debit note against {purchase.BillNo}", Reason = reason,
        };
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            PurchaseReturns = Delta<PurchaseReturn>.Of(note),
            StockUnits = new Delta<StockUnit> { Upsert = units },
            Parties = new Delta<Party> { Upsert = parties },
            Audit = [audit],
        });
        return note;
    }

    public static class RefundModes
    {
        public const string Cash = "Cash refund";
        public const string Ledger = "Adjust against ledger";
    }
}

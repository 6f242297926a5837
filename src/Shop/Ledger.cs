using System;
using System.Collections.Generic;
using System.Linq;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// One account ledger — a chronological running statement shared by every
/// place that shows money owed. Built here once so the numbers cannot
/// disagree between screens.
///
/// The ledger is ALWAYS derived from the live documents (invoices, bills,
/// receipts…), never stored — so editing, cancelling or restoring a bill
/// simply recalculates every balance that depends on it.
/// </summary>
public static class Ledger
{
    /// <summary>One movement on an account.</summary>
    public enum Kind
    {
        Opening, Sale, Received, ReturnIn, Purchase, Paid, ReturnOut,
        Bounced, Charge
    }

    /// <summary>
    /// A movement as shown on screen: the display name of the kind and the
    /// CSS class that colours it. The one place this mapping lives.
    /// </summary>
    public static (string Name, string Css) Meta(Kind kind) => kind switch
    {
        Kind.Opening => ("Opening", "line"),
        Kind.Sale => ("Sale bill", "neg"),
        Kind.Received => ("Money in", "pos"),
        Kind.ReturnIn => ("Return", "warn"),
        Kind.Purchase => ("Purchase bill", "neg"),
        Kind.Paid => ("Money out", "pos"),
        Kind.Bounced => ("Cheque returned", "neg"),
        Kind.Charge => ("Bank charge", "neg"),
        _ => ("Return", "warn"),
    };

    public sealed record Line(string Name, int Qty, double Rate, double Total, List<string> Units);

    public sealed record Row(string Date, string Ref, string Description, Kind Kind,
                             double Debit, double Credit, double Running, List<Line> Items);

    /// <summary>
    /// The running account for one party (customer or supplier), oldest
    /// first. For customers debit = sales, credit = receipts, and the
    /// running figure is what the customer owes the shop; for suppliers
    /// credit = purchases, debit = payments, and the running figure is what
    /// the shop owes the supplier.
    /// </summary>
    public static List<Row> For(ShopData data, Party party)
    {
        // Grouping by Id keeps the first record of each id, so duplicate ids never throw when the
        // dictionary is built.
        var items = data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        var units = data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        // Each entry: date, ref, description, kind, debit, credit, items.
        var raw = new List<(string Date, string Ref, string Description, Kind Kind,
                            double Debit, double Credit, List<Line> Items)>();
        static List<string> UnitsOf(IEnumerable<string> ids, Dictionary<string, StockUnit> units)
            => ids.Select(id =>
                   units.GetValueOrDefault(id) is { } u ? u.Imei1.Length > 0 ? u.Imei1 : u.Serial.Length > 0 ? u.Serial : u.Id : id)
                .ToList();

        string NameOf(string id) => items.GetValueOrDefault(id)?.Name ?? id;

        // A positive opening is owed on the account: a debit for a customer (owes the shop), a
        // credit for a supplier (the shop owes it); a negative one goes on the other side.
        var owedSide = party.Type == "customer" ? party.Opening : -party.Opening;
        if (party.Opening != 0) raw.Add((party.Date(data), "OPENING", "Opening balance brought forward", Kind.Opening,
            owedSide > 0 ? owedSide : 0, owedSide < 0 ? Math.Abs(owedSide) : 0, new List<Line>()));

        if (party.Type == "customer")
        {
            // Only active invoices count, so a cancelled bill drops out of every balance, and
            // restoring it brings it back.
            foreach (var i in data.Invoices.Where(i => i.PartyId == party.Id && i.Status == "active"))
            {
                raw.Add((i.Date, i.No, $"Invoice #{i.No}", Kind.Sale, i.NetPayable, 0,
                    i.Lines.Select(l => new Line(l.Name, l.Qty, l.Rate, l.Total, UnitsOf(l.UnitIds, units))).ToList()));
                // Money received at the counter on the bill itself. Anything
                // still outstanding is the invoice balance, shown elsewhere.
                // A cheque that came back unpaid shows up further down.
                var collected = i.Payments.Where(p => p.Mode != "credit").Sum(p => p.Amount);
                // Half a cent is the threshold, so rounding residue from split payments never
                // makes an empty "paid at counter" line.
                if (Math.Abs(collected) > 0.005)
                {
                    // Lists every mode on the bill, including credit, even though credit is left
                    // out of the amount collected.
                    var via = string.Join(" + ", i.Payments.Select(p => p.Mode));
                    raw.Add((i.Date, $"PAY-{i.No}", $"Paid at counter ({via})", Kind.Received, 0, collected, new List<Line>()));
                }
                // A cheque that bounced is a fresh charge on the account, dated
                // and referenced to the security cheque that came back — so it
                // shows on the statement it belongs to rather than vanishing.
                foreach (var c in i.Payments.Where(p => p.Mode == "cheque" && p.Status == "bounced"))
                {
                    // A bounce without its own date falls back to the invoice date, and one
                    // without a cheque reference falls back to the invoice number, so the entry
                    // always has a date and a reference.
                    var when = c.BouncedOn?.Length > 0 ? c.BouncedOn : i.Date;
                    var chq = c.Ref?.Length > 0 ? c.Ref : i.No;
                    var ref1 = c.Ref?.Length > 0 ? $" {c.Ref}" : "";
                    var why = c.BounceReason?.Length > 0 ? $" — {c.BounceReason}" : "";
                    raw.Add((when, chq, $"Cheque{ref1} returned unpaid{why}", Kind.Bounced, c.Amount, 0, new List<Line>()));
                    // A missing bank charge counts as zero, and anything under half a cent adds no
                    // line.
                    var fee = c.BounceCharges ?? 0;
                    if (Math.Abs(fee) > 0.005)
                        raw.Add((when, chq, $"Bank charge on returned cheque{ref1}", Kind.Charge, fee, 0, new List<Line>()));
                }
            }
            foreach (var s in data.SaleReturns.Where(s => s.PartyId == party.Id))
                raw.Add((s.Date, s.No, $"Credit note #{s.No} — returned against {s.InvoiceNo}", Kind.ReturnIn, 0, s.Total,
                    s.Lines.Select(l => new Line(l.Name.Length > 0 ? l.Name : NameOf(l.ItemId), l.Qty,
                                                 l.Qty != 0 ? Engine.R2(l.Total / l.Qty) : l.Total, l.Total, new List<string>())).ToList()));
            foreach (var r in data.Payments.Where(p => p.PartyId == party.Id && p.Type == "receipt"))
                raw.Add((r.Date, r.Id, $"Receipt via {r.Mode ?? "cash"}" + (r.Ref.Length > 0 ? $" {r.Ref}" : ""), Kind.Received, 0, r.Amount, new List<Line>()));
        }
        else
        {
            foreach (var b in data.Purchases.Where(p => p.SupplierId == party.Id))
                raw.Add((b.Date, b.BillNo, $"Purchase bill #{b.BillNo}", Kind.Purchase, 0, b.Total,
                    b.Items.Select(l => new Line(NameOf(l.ItemId), l.Qty, l.Rate, l.Total, UnitsOf(l.Units, units))).ToList()));
            foreach (var c in data.PurchaseReturns.Where(p => p.SupplierId == party.Id))
                raw.Add((c.Date, c.No, $"Debit note #{c.No} — sent back to supplier", Kind.ReturnOut, c.Taxable, 0,
                    c.Units.Select(id => new Line(UnitsOf(new[] { id }, units).FirstOrDefault() ?? id, 1, 0, 0, new List<string>())).ToList()));
            foreach (var p in data.Payments.Where(p => p.PartyId == party.Id && p.Type == "payment"))
                raw.Add((p.Date, p.Id, $"Paid to supplier via {p.Mode ?? "cash"}", Kind.Paid, p.Amount, 0, new List<Line>()));
        }
        // Chronological order, so the running figure is the real position of
        // the account as it stood on each date. Ties break by the nature of
        // the movement the same way a page reads: stock in before the sale it
        // fed, sale before the money received against it.
        static int Order(Kind kind) => kind switch
        {
            Kind.Opening => 0,
            Kind.Purchase or Kind.Sale => 1,
            Kind.ReturnOut or Kind.ReturnIn => 2,
            Kind.Received or Kind.Paid => 3,
            // What the bank did lands after the bill it belongs to.
            Kind.Bounced => 4,
            Kind.Charge => 5,
            _ => 3,
        };
        // List.Sort is not stable, so entries sharing both a date and a kind may come out in any
        // order; only the date and then the kind order are guaranteed. Dates are compared
        // ordinally as text, which is chronological only while every date string uses one
        // fixed-width, year-first form.
        raw.Sort((a, b) =>
        {
            var by = string.CompareOrdinal(a.Date, b.Date);
            return by != 0 ? by : Order(a.Kind).CompareTo(Order(b.Kind));
        });
        var running = 0.0;
        var customer = party.Type == "customer";
        // The running total is carried across the projection, so this must be enumerated exactly
        // once and in sorted order, which the immediate ToList ensures.
        return raw.Select(r =>
        {
            // Money owes in = invoices raise it (debit), receipts lower it
            // (credit). The supplier side is the mirror image.
            running = Engine.R2(running + (customer ? r.Debit - r.Credit : r.Credit - r.Debit));
            return new Row(r.Date, r.Ref, r.Description, r.Kind, r.Debit, r.Credit, running, r.Items);
        }).ToList();
    }

    /// <summary>
    /// The closing balance of an account — positive when money owes it,
    /// negative when it owes money. Zero for an account with no activity
    /// (the opening balance is part of the ledger it opens).
    /// </summary>
    public static double Balance(ShopData data, Party party)
    {
        var ledger = For(data, party);
        // Reached only when the ledger is empty, which in turn means the opening was zero, so this
        // yields 0.
        return ledger.Count > 0 ? ledger[^1].Running : Engine.R2(party.Opening);
    }

    private static string Date(this Party party, ShopData data) => "";
}

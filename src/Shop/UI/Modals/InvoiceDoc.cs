/*
 * Builds a print-ready snapshot of one sale from ShopData, with every figure already turned into
 * display text. Build finds the invoice by number and looks up its party, items and stock units by
 * id. It turns each stored line into a DocLine with DocUnit rows for the numbers sold on it, and
 * each payment into a DocLeg. It then composes the header, tax and settlement strings. The
 * constructor is private and every property is init-only, so a document is filled once inside
 * Build and never changes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Modals;

/// <summary>
/// Everything the View-a-bill page prints for one sale. A credit bill carries
/// <see cref="Owing"/>; a cancelled one carries <see cref="Cancelled"/> and its reason.
/// </summary>
public sealed partial class InvoiceDoc : ObservableObject
{
    /// <summary>
    /// Called by both Close and Print; the constructor takes it without a null check.
    /// </summary>
    private readonly Action _close;
    /// <summary>
    /// When this is null, CanPrint is false and Print only closes.
    /// </summary>
    private readonly Action<string>? _print;

    /// <summary>
    /// This invoice number is what Print hands to the print callback.
    /// </summary>
    public string No { get; private init; } = "";
    public string Title { get; private init; } = "";
    public string Sub { get; private init; } = "";
    public bool Cancelled { get; private init; }
    public string CancelNote { get; private init; } = "";
    public string Goods { get; private init; } = "";
    public string GoodsNote { get; private init; } = "";
    public string Tax { get; private init; } = "";
    public string TaxNote { get; private init; } = "";
    public string Paid { get; private init; } = "";
    public string PaidNote { get; private init; } = "";
    public string OutstandingLabel { get; private init; } = "";
    public string Outstanding { get; private init; } = "";
    public string OutstandingNote { get; private init; } = "";
    /// <summary>
    /// True only when due is positive, and Build sets due to 0 for a cancelled bill.
    /// </summary>
    public bool Owing { get; private init; }
    public List<DocLine> Lines { get; private init; } = new();
    public List<DocLeg> Legs { get; private init; } = new();
    public string LegsNote { get; private init; } = "";
    public string LegsTotal { get; private init; } = "";

    public bool AnyLegs => Legs.Count > 0;
    public bool CanPrint => _print is not null;

    /// <summary>
    /// Private, so Build is the only way to create a document and to set the private init
    /// properties.
    /// </summary>
    private InvoiceDoc(Action close, Action<string>? print)
    {
        _close = close;
        _print = print;
    }

    [RelayCommand] public void Close() => _close();
    [RelayCommand] public void Print()
    {
        // The sheet is closed before the print callback runs, and the callback then receives the
        // invoice number.
        _close();
        _print?.Invoke(No);
    }

    /// <summary>Build the document for one invoice, or null when it isn't on file.</summary>
    public static InvoiceDoc? Build(string no, ShopData data, Action close, Action<string>? print = null)
    {
        // Takes the first invoice whose number matches exactly; with no match Build returns null.
        var invoice = data.Invoices.FirstOrDefault(i => i.No == no);
        if (invoice is null) return null;
        // The party may not be found; the header then falls back to the raw PartyId and leaves the
        // mobile out.
        var party = data.Parties.FirstOrDefault(p => p.Id == invoice.PartyId);
        // Grouping by Id and taking each group's First keeps one record per id, so a duplicate id
        // doesn't make ToDictionary throw.
        var items = data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        var units = data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        // The paid figure is derived from the invoice rather than summed from the legs. For
        // example, NetPayable 1000 and Due 250 give 750. It uses the stored Due even on a
        // cancelled bill.
        var paid = Engine.R2(invoice.NetPayable - invoice.Due);
        var totalTax = Engine.R2(invoice.Cgst + invoice.Sgst + invoice.Igst);

        // The sheet prints the stored lines as they are: each one, how many of what, what
        // each number went out at, and what the customer paid for it.
        var docLines = new List<DocLine>();
        for (var n = 0; n < invoice.Lines.Count; n++)
        {
            var line = invoice.Lines[n];
            var item = items.GetValueOrDefault(line.ItemId);
            // Blank parts are dropped before joining. For example, a brand "X" with an empty
            // variant, an HSN of "8517" and a 12-month warranty gives "X · HSN 8517 · GST <rate>%
            // · 12 months warranty".
            var meta = string.Join(" · ", new[]
            {
                item?.Brand ?? "",
                item?.Variant ?? "",
                line.Hsn.Length > 0 ? "HSN " + line.Hsn : "",
                "GST " + Engine.Fmt(line.TaxRate) + "%",
                line.Warranty > 0 ? line.Warranty + " months warranty" : "",
            }.Where(s => s.Length > 0));
            var onLine = new List<DocUnit>();
            foreach (var uid in line.UnitIds)
            {
                // Unit ids missing from the stock data are skipped. Index counts only the units
                // that were found, so ids [a, missing, b] are numbered 1 and 2.
                if (!units.TryGetValue(uid, out var u)) continue;
                onLine.Add(new DocUnit
                {
                    Index = (onLine.Count + 1).ToString(),
                    Number = u.Imei1.Length > 0 ? u.Imei1 : u.Serial,
                    Imei2 = u.Imei2.Length > 0 ? u.Imei2 : "—",
                    CameIn = Engine.Dmy(u.InDate),
                    Cost = Engine.Rs(u.Cost),
                    SoldAt = Engine.Rs(u.SaleRate > 0 ? u.SaleRate : line.Rate),
                });
            }
            // LineTotal and Amount both come from line.Total.
            docLines.Add(new DocLine
            {
                Index = (n + 1).ToString(),
                Name = line.Name,
                Meta = meta,
                Qty = line.Qty.ToString(),
                Rate = Engine.Rs(line.Rate),
                Disc = line.Disc > 0 ? Engine.Rs(line.Disc) : "—",
                Taxable = Engine.Rs(line.Taxable),
                Tax = Engine.Rs(line.Tax),
                LineTotal = Engine.Rs(line.Total),
                Amount = Engine.Rs(line.Total),
                Units = onLine,
                UnitsCaption = onLine.Count + " number" + (onLine.Count == 1 ? "" : "s") + " that went out on this line",
            });
        }
        var legs = new List<DocLeg>();
        for (var k = 0; k < invoice.Payments.Count; k++)
        {
            var p = invoice.Payments[k];
            // A null Bank or Ref counts as empty; if both are empty, Reference shows "—".
            var reference = string.Join(" · ", new[] { p.Bank ?? "", p.Ref ?? "" }.Where(s => s.Length > 0));
            legs.Add(new DocLeg
            {
                Index = (k + 1).ToString(),
                Mode = (p.Mode.Length > 0 ? p.Mode : "other").ToUpperInvariant(),
                Reference = reference.Length > 0 ? reference : "—",
                Amount = Engine.Rs(p.Amount),
            });
        }

        // Parts are separated by three spaces, and empty parts such as a missing GSTIN or
        // salesperson are dropped.
        var sub = string.Join("   ", new[]
        {
            Engine.Dmy(invoice.Date),
            party?.Name ?? invoice.PartyId,
            party?.Mobile ?? "",
            invoice.Gstin,
            invoice.Salesperson.Length > 0 ? "Billed by " + invoice.Salesperson : "",
        }.Where(s => s.Length > 0));
        // Only the exact lowercase status "cancelled" counts as cancelled.
        var cancelled = invoice.Status == "cancelled";
        // A cancelled bill has nothing left to collect, so its owing figures take 0, as the
        // register's Due cell reads Nil for it.
        var due = cancelled ? 0 : invoice.Due;
        return new InvoiceDoc(close, print)
        {
            No = invoice.No,
            Title = "Invoice " + invoice.No,
            Sub = sub,
            Cancelled = cancelled,
            CancelNote = cancelled
                ? "This bill was cancelled"
                    + (string.IsNullOrEmpty(invoice.CancelledBy) ? "" : " by " + invoice.CancelledBy)
                    + (string.IsNullOrEmpty(invoice.CancelledAt) ? "" : " on " + Engine.Dmy(invoice.CancelledAt))
                    + (invoice.CancelReason.Length > 0 ? " — " + invoice.CancelReason : "") + "."
                : "",
            Goods = Engine.Rs(invoice.Taxable),
            GoodsNote = $"{docLines.Count} item{(docLines.Count == 1 ? "" : "s")} on this bill",
            Tax = Engine.Rs(totalTax),
            TaxNote = invoice.Igst > 0
                ? "IGST " + Engine.Rs(invoice.Igst)
                : "CGST " + Engine.Rs(invoice.Cgst) + " + SGST " + Engine.Rs(invoice.Sgst),
            Paid = Engine.Rs(paid),
            PaidNote = legs.Count > 0 ? string.Join(" + ", legs.Select(l => l.Mode)) : "Nothing yet",
            OutstandingLabel = due > 0 ? "Still to collect" : "Bill total",
            Outstanding = Engine.Rs(due > 0 ? due : invoice.NetPayable),
            OutstandingNote = due > 0
                ? "Bill total " + Engine.Rs(invoice.NetPayable)
                : "Fully settled",
            Owing = due > 0,
            Lines = docLines,
            Legs = legs,
            LegsNote = due > 0 ? Engine.Rs(due) + " still to collect" : "Nothing outstanding",
            LegsTotal = Engine.Rs(paid),
        };
    }
}

/// <summary>One printed line of the sheet — exactly as stored, nothing recomputed.</summary>
public sealed class DocLine
{
    /// <summary>
    /// Index is 1-based, in stored line order.
    /// </summary>
    public string Index { get; init; } = "";
    public string Name { get; init; } = "";
    public string Meta { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Rate { get; init; } = "";
    public string Disc { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Tax { get; init; } = "";
    public string LineTotal { get; init; } = "";
    public string Amount { get; init; } = "";
    public List<DocUnit> Units { get; init; } = new();
    public string UnitsCaption { get; init; } = "";
    /// <summary>
    /// Lets the view hide the unit table on lines where no units were found.
    /// </summary>
    public bool AnyUnits => Units.Count > 0;
}

/// <summary>One number (IMEI / serial) that went out on a printed line.</summary>
public sealed class DocUnit
{
    public string Index { get; init; } = "";
    public string Number { get; init; } = "";
    public string Imei2 { get; init; } = "";
    public string CameIn { get; init; } = "";
    public string Cost { get; init; } = "";
    public string SoldAt { get; init; } = "";
}

/// <summary>One payment leg of the sale: the mode it came in on and its reference.</summary>
public sealed class DocLeg
{
    /// <summary>
    /// Index is 1-based, in the order the payments are stored.
    /// </summary>
    public string Index { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Reference { get; init; } = "";
    public string Amount { get; init; } = "";
}

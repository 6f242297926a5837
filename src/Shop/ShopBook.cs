/*
 * Turns a ShopData snapshot into a fixed list of named sheets, one per kind of record, and reads
 * such sheets back into a SyncPayload of upserts plus a report of sections, issues and notes.
 * Writing is a row of small sheet builders that format numbers, flags and packed lists in the
 * invariant culture so that the reader can parse them back; the shop details, settings and
 * counters go out as flattened JSON leaves. Reading wraps the sheets in Book, Table and SheetRow,
 * so each column is found by a normalised header and each bad cell lands in one shared issue list
 * with its spreadsheet row number. Each record reader checks ids against what this computer holds
 * through Part, attaches child rows gathered beforehand by Brood, and Unreferenced runs last over
 * the finished payload.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// The spreadsheet that carries the whole shop between computers — every bill, every purchase, every
/// rupee and what every item costs — one sheet per kind of record, and the reader that brings such a
/// workbook back as a set of changes to merge.
/// </summary>
public static class ShopBook
{
    /// <summary>
    /// Separates the values of a list packed into one cell, such as finance tenures, purchase units
    /// or invoice unit ids; SheetRow.Many splits on the same character, so a value that itself
    /// contains it comes back as two values.
    /// </summary>
    private const char Joiner = '|';

    // --------------------------------------------------------------------------------------- writing

    public static List<Sheet> Write(ShopData data)
    {
        // A null snapshot throws at once instead of failing part-way through the sheet builders.
        // The sheets are listed in a fixed order, but Read finds each one by its normalised name,
        // so that order only decides how the workbook looks.
        ArgumentNullException.ThrowIfNull(data);
        // One sheet for the shop itself: its details, its settings and the counters that number bills.
        return [ShopSheet(data), ListsSheet(data), UsersSheet(data), SalespersonsSheet(data),
                FinanceSheet(data), AccountsSheet(data), GodownsSheet(data), ItemsSheet(data),
                PartiesSheet(data), StockUnitsSheet(data), StockQtySheet(data),
                PurchasesSheet(data), PurchaseLinesSheet(data), InvoicesSheet(data),
                InvoiceLinesSheet(data), InvoiceTaxSheet(data), InvoicePaymentsSheet(data),
                PaymentsSheet(data), PaymentAllocationsSheet(data), SaleReturnsSheet(data),
                SaleReturnLinesSheet(data), PurchaseReturnsSheet(data), AdjustmentsSheet(data)];
    }

    /// <summary>
    /// Every sheet is built before Workbook.Write is called, so if a builder throws, Workbook.Write
    /// is never reached.
    /// </summary>
    public static void Save(string path, ShopData data) => Workbook.Write(path, Write(data));

    public static string FileName(ShopData data)
    {
        // Only letters, digits, spaces and dashes of the firm's name go into the filename.
        var firm = new string((data.Company?.Name ?? "").Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-').ToArray()).Trim();
        // The name is cut to 40 characters and trimmed again, because the cut can leave a trailing
        // space: a 45-character name whose 40th character is a space ends up 39 characters long.
        if (firm.Length > 40) firm = firm[..40].Trim();
        // A firm name with no letter, digit, space or dash, or no firm at all, falls back to the
        // fixed name. The date part is the local date in year-month-day order, so files for
        // different days sort by name.
        return firm.Length > 0
            ? $"{firm} - all data - {DateTime.Now:yyyy-MM-dd}.xlsx"
            : $"Valvidor - all data - {DateTime.Now:yyyy-MM-dd}.xlsx";
    }

    // ............................................................. the settings, as text

    /// <summary>
    /// The company, the settings and the counters are written as JSON leaves, so "every setting" stays
    /// every setting the day a new one is added — nothing here has to be told about it. One row per leaf
    /// value, keyed by its path, as in settings.section.name or settings.list[2]. Long values are split
    /// across rows, because a spreadsheet cell holds only so much.
    /// </summary>
    private static Sheet ShopSheet(ShopData data)
    {
        var s = new Sheet { Name = "Shop", Columns = ["Key", "Value"] };
        // Company, settings and counters are flattened under the prefixes company, settings and
        // seq. ReadShop rebuilds each part only from the keys under its own prefix, so the three
        // never mix even though they share one sheet.
        foreach (var part in new[] { Flatten("company", data.Company), Flatten("settings", data.Settings), Flatten("seq", data.Seq) })
        foreach (var (key, value) in part)
        foreach (var piece in Pieces(value))
            s.Add(key, piece);
        return s;
    }

    private static IEnumerable<string> Pieces(string value)
    {
        // A value of up to 30,000 characters takes one row. A longer value is cut into
        // 30,000-character slices, so 65,000 characters become rows of 30,000, 30,000 and 5,000
        // under the same key.
        if (value.Length <= 30_000) { yield return value; yield break; }
        // The slices come out in order. ReadShop joins consecutive rows that share a key in sheet
        // order, so a long value comes back whole only if its rows stay together and in this
        // order.
        for (var at = 0; at < value.Length; at += 30_000)
            yield return value.Substring(at, Math.Min(30_000, value.Length - at));
    }

    private static Sheet ListsSheet(ShopData data)
    {
        // Each brand, category and unit becomes its own row tagged with its list's name. ReadLists
        // matches the tag in the singular or the plural and in any case.
        var s = new Sheet { Name = "Lists", Columns = ["List", "Value"] };
        foreach (var v in data.Brands) s.Add("Brand", v);
        foreach (var v in data.Categories) s.Add("Category", v);
        foreach (var v in data.Units) s.Add("Unit", v);
        return s;
    }

    private static Sheet UsersSheet(ShopData data)
    {
        // Names and roles only — no password is written to this file.
        var s = new Sheet { Name = "Users", Columns = ["Id", "Name", "Username", "Email", "Role", "Active", "Last seen"] };
        // A null email is written as an empty cell. Active becomes Yes or No through YesNo, and
        // those are the words Tri reads back.
        foreach (var u in data.Users)
            s.Add(u.Id, u.Name, u.Username, u.Email ?? "", u.Role, YesNo(u.Active), u.Last);
        return s;
    }

    private static Sheet SalespersonsSheet(ShopData data)
    {
        var s = new Sheet { Name = "Salespersons", Columns = ["Id", "Name"] };
        foreach (var p in data.Salespersons) s.Add(p.Id, p.Name);
        return s;
    }

    private static Sheet FinanceSheet(ShopData data)
    {
        // The logo is not written; on reading, the one already on this computer is kept.
        var s = new Sheet { Name = "Finance", Columns = ["Id", "Name", "Settle days", "MDR %", "Tenures"] };
        // Settle days is written as a plain invariant integer and the tenures are joined with the
        // separator, so 3, 6 and 12 become 3|6|12. ReadFinance splits that cell and keeps only the
        // positive whole numbers.
        foreach (var f in data.Finance)
            s.Add(f.Id, f.Name, f.SettleDays.ToString(Inv), Num(f.Mdr), string.Join(Joiner, f.Tenures));
        return s;
    }

    private static Sheet AccountsSheet(ShopData data)
    {
        var s = new Sheet { Name = "Accounts", Columns = ["Id", "Name", "Type", "Balance"] };
        // The balance goes through Num. The type is written as stored, and ReadAccounts takes it
        // back only if it is one of the five types it accepts.
        foreach (var a in data.Accounts) s.Add(a.Id, a.Name, a.Type, Num(a.Balance));
        return s;
    }

    private static Sheet GodownsSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Godowns",
            Columns = ["Id", "Name", "Address", "Active", "Branch", "Series", "Legal name",
                       "City", "District", "State", "State code", "PIN", "GSTIN", "Mobile", "Email"],
        };
        // Code is written under the Series heading, and ReadGodowns reads it back from that
        // heading, so that column name must stay the same on both sides.
        foreach (var g in data.Godowns)
            s.Add(g.Id, g.Name, g.Address, YesNo(g.Active), YesNo(g.IsBranch), g.Code, g.Legal,
                  g.City, g.District, g.State, g.StateCode, g.Pin, g.Gstin, g.Mobile, g.Email);
        return s;
    }

    private static Sheet ItemsSheet(ShopData data)
    {
        // The headings and each row's cells come from ItemSheet, the same class whose parser
        // ReadItems feeds, so both sides of the round trip share one column layout.
        var s = new Sheet { Name = "Items", Columns = [.. ItemSheet.Columns] };
        // The part-exchange item is infrastructure, not stock for sale: a re-import must not be
        // able to turn it into a sellable item or a second exchange item.
        foreach (var item in data.Items.Where(i => i.Id != BillingService.ExchangeItemId))
            s.Rows.Add(ItemSheet.Cells(item).ToList());
        return s;
    }

    private static Sheet PartiesSheet(ShopData data)
    {
        var s = new Sheet { Name = "Parties",
            Columns = ["Id", "Type", "Name", "Mobile", "Email", "Address", "City", "PIN", "State", "State code", "GSTIN", "Opening", "Balance", "Credit limit", "Walk-in", "Draft"] };
        // Opening, balance and credit limit are written with Num, and Walk-in and Draft as Yes or
        // No, in the forms SheetRow.Num and SheetRow.Bool read back.
        foreach (var p in data.Parties)
            s.Add(p.Id, p.Type, p.Name, p.Mobile, p.Email, p.Address, p.City, p.Pin, p.State, p.StateCode,
                  p.Gstin, Num(p.Opening), Num(p.Balance), Num(p.CreditLimit), YesNo(p.WalkIn), YesNo(p.Draft));
        return s;
    }

    private static Sheet StockUnitsSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Stock Units",
            Columns = ["Id", "Item", "IMEI 1", "IMEI 2", "Serial", "Source", "Purchase", "Cost",
                       "Status", "In date", "Invoice no", "Sold date", "Sale rate", "Party", "Note",
                       "Label printed", "Godown"],
        };
        // A null party, note or label-printed value is written as an empty cell. ReadStockUnits
        // turns an empty cell back into null with Blank, so the null survives the round trip.
        foreach (var u in data.StockUnits)
            s.Add(u.Id, u.ItemId, u.Imei1, u.Imei2, u.Serial, u.Source, u.PurchaseId, Num(u.Cost),
                  u.Status, u.InDate, u.InvoiceNo, u.SoldDate, Num(u.SaleRate), u.PartyId ?? "",
                  u.Note ?? "", u.LabelPrinted ?? "", u.GodownId);
        return s;
    }

    private static Sheet StockQtySheet(ShopData data)
    {
        var s = new Sheet { Name = "Stock Qty", Columns = ["Item", "Godown", "Qty", "Average cost"] };
        // There is one row per item and godown pair. ReadStockQty joins those two cells into the
        // row's key, and Qty is written as an invariant integer.
        foreach (var q in data.StockQtyAll) s.Add(q.ItemId, q.GodownId, q.Qty.ToString(Inv), Num(q.AvgCost));
        return s;
    }

    private static Sheet PurchasesSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Purchases",
            Columns = ["Id", "Bill no", "Date", "Supplier", "Taxable", "CGST", "SGST", "IGST", "Freight", "Total", "GST bill", "Notes", "By", "Godown"],
        };
        // The GST bill flag is nullable. Maybe writes an empty cell when it is unset, and
        // ReadPurchases reads it with Tri, so unset, Yes and No all come back as they were.
        foreach (var p in data.Purchases)
            s.Add(p.Id, p.BillNo, p.Date, p.SupplierId, Num(p.Taxable), Num(p.Cgst), Num(p.Sgst),
                  Num(p.Igst), Num(p.Freight), Num(p.Total), Maybe(p.Gst), p.Notes, p.By, p.GodownId);
        return s;
    }

    private static Sheet PurchaseLinesSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Purchase Lines",
            Columns = ["Purchase", "Line", "Item", "Qty", "Rate", "Taxable", "GST %", "CGST", "SGST", "IGST", "Total", "Units"],
        };
        foreach (var p in data.Purchases)
            for (var i = 0; i < p.Items.Count; i++)
            {
                var l = p.Items[i];
                // Each line carries its purchase's id and a one-based line number. The reader
                // ignores the number and keeps the lines in sheet order.
                s.Add(p.Id, (i + 1).ToString(Inv), l.ItemId, l.Qty.ToString(Inv), Num(l.Rate), Num(l.Taxable),
                      Num(l.TaxRate), Num(l.Cgst), Num(l.Sgst), Num(l.Igst), Num(l.Total), string.Join(Joiner, l.Units));
            }
        return s;
    }

    private static Sheet InvoicesSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Invoices",
            Columns = ["Id", "No", "Date", "Party", "GSTIN", "B2B", "Place of supply", "Inter-state",
                       "Salesperson", "Type", "Status", "Cancel reason", "Cancelled by", "Cancelled at", "Settle", "Taxable",
                       "Discount", "CGST", "SGST", "IGST", "Other charges", "Round off", "Grand total", "Exchange",
                       "Net payable", "Due", "Due date", "Reprints", "By", "Time", "Note", "Godown"],
        };
        // Nullable text fields are written as empty cells with ?? "", and the reader turns those
        // back into null through Blank. Reprints is written as an invariant integer.
        foreach (var i in data.Invoices)
            s.Add(i.Id, i.No, i.Date, i.PartyId, i.Gstin, YesNo(i.B2b), i.PlaceOfSupply, YesNo(i.InterState),
                  i.Salesperson, i.Type, i.Status, i.CancelReason, i.CancelledBy ?? "", i.CancelledAt ?? "", i.Settle ?? "",
                  Num(i.Taxable), Num(i.Discount), Num(i.Cgst), Num(i.Sgst), Num(i.Igst), Num(i.OtherCharges),
                  Num(i.RoundOff), Num(i.GrandTotal), Num(i.Exchange), Num(i.NetPayable), Num(i.Due), i.DueDate ?? "",
                  i.Reprints.ToString(Inv), i.By, i.Time, i.Note ?? "", i.GodownId);
        return s;
    }

    private static Sheet InvoiceLinesSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Invoice Lines",
            Columns = ["Invoice", "Line", "Item", "Name", "HSN", "GST %", "Qty", "Rate", "Discount", "Units", "Warranty",
                       "Taxable", "Tax", "CGST", "SGST", "IGST", "Total"],
        };
        foreach (var i in data.Invoices)
            for (var n = 0; n < i.Lines.Count; n++)
            {
                var l = i.Lines[n];
                // Line is the line's own Idx when it has one and its zero-based position when it
                // does not. ReadInvoices sorts each bill's lines by this value.
                s.Add(i.Id, (l.Idx ?? n).ToString(Inv), l.ItemId, l.Name, l.Hsn, Num(l.TaxRate),
                      l.Qty.ToString(Inv), Num(l.Rate), Num(l.Disc), string.Join(Joiner, l.UnitIds), l.Warranty.ToString(Inv),
                      Num(l.Taxable), Num(l.Tax), Num(l.Cgst), Num(l.Sgst), Num(l.Igst), Num(l.Total));
            }
        return s;
    }

    private static Sheet InvoiceTaxSheet(ShopData data)
    {
        var s = new Sheet { Name = "Invoice Tax", Columns = ["Invoice", "GST %", "Taxable", "CGST", "SGST", "IGST"] };
        // One row is written for each tax-rate summary of each bill. These rows have no key of
        // their own and are put back on their bill by the bill's id.
        foreach (var i in data.Invoices)
            foreach (var t in i.TaxSummary)
                s.Add(i.Id, Num(t.Rate), Num(t.Taxable), Num(t.Cgst), Num(t.Sgst), Num(t.Igst));
        return s;
    }

    private static Sheet InvoicePaymentsSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Invoice Payments",
            Columns = ["Invoice", "Leg", "Mode", "Amount", "Account", "Ref", "Bank", "Cheque date", "Status",
                       "Cleared on", "Bounced on", "Bounce reason", "Bounce charges", "Finance", "Finance id",
                       "EMI months", "EMI amount", "Extra amount", "Settle status", "Settled on", "Settle by", "Settled amount", "Due date",
                       "Card type", "Auth", "Bank mode"],
        };
        foreach (var i in data.Invoices)
            for (var n = 0; n < i.Payments.Count; n++)
            {
                var p = i.Payments[n];
                // Leg numbers a bill's payments from 1 so they can be read by eye. It is not read
                // back; payments return in the order of their rows. Optional amounts and counts go
                // through Maybe, so an unset value stays an empty cell and never turns into 0.
                s.Add(i.Id, (n + 1).ToString(Inv), p.Mode, Num(p.Amount), p.AccountId, p.Ref ?? "", p.Bank ?? "",
                      p.ChequeDate ?? "", p.Status ?? "", p.ClearedOn ?? "", p.BouncedOn ?? "", p.BounceReason ?? "",
                      Maybe(p.BounceCharges), p.Finance ?? "", p.FinanceId ?? "", Maybe(p.EmiMonths), Maybe(p.EmiAmount), Maybe(p.ExtraAmount), p.SettleStatus ?? "",
                      p.SettledOn ?? "", p.SettleBy ?? "", Maybe(p.SettledAmount), p.DueDate ?? "", p.CardType ?? "",
                      p.Auth ?? "", p.BankMode ?? "");
            }
        return s;
    }

    private static Sheet PaymentsSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Payments",
            Columns = ["Id", "Type", "Date", "Party", "Account", "Amount", "Ref", "Mode", "Status", "Bank", "Cheque date", "Note", "Godown"],
        };
        // The type is written as stored. ReadPayments treats any type other than payment as a
        // receipt.
        foreach (var t in data.Payments)
            s.Add(t.Id, t.Type, t.Date, t.PartyId, t.AccountId, Num(t.Amount), t.Ref, t.Mode ?? "", t.Status ?? "",
                  t.Bank ?? "", t.ChequeDate ?? "", t.Note, t.GodownId);
        return s;
    }

    private static Sheet PaymentAllocationsSheet(ShopData data)
    {
        // An allocation names the invoice by its number, not by its id.
        var s = new Sheet { Name = "Payment Allocations", Columns = ["Payment", "Invoice no", "Amount"] };
        // There is one row per allocation of each receipt or payment, keyed by the payment's id.
        // ReadPayments gathers these rows under that id before it reads the payments.
        foreach (var t in data.Payments)
            foreach (var a in t.Allocations)
                s.Add(t.Id, a.InvoiceNo, Num(a.Amount));
        return s;
    }

    private static Sheet SaleReturnsSheet(ShopData data)
    {
        var s = new Sheet
        {
            Name = "Sale Returns",
            Columns = ["No", "Date", "Invoice no", "Party", "Taxable", "CGST", "SGST", "IGST", "Total", "Refund mode", "Reason", "By", "Godown"],
        };
        // A sale return has no separate id; its credit note number is the key, both here and in
        // the Sale Return Lines sheet, whose Credit note column points back at it.
        foreach (var r in data.SaleReturns)
            s.Add(r.No, r.Date, r.InvoiceNo, r.PartyId, Num(r.Taxable), Num(r.Cgst), Num(r.Sgst), Num(r.Igst),
                  Num(r.Total), r.RefundMode, r.Reason, r.By, r.GodownId);
        return s;
    }

    private static Sheet SaleReturnLinesSheet(ShopData data)
    {
        var s = new Sheet { Name = "Sale Return Lines", Columns = ["Credit note", "Item", "Name", "Qty", "Taxable", "GST %", "Total"] };
        foreach (var r in data.SaleReturns)
            foreach (var l in r.Lines)
                s.Add(r.No, l.ItemId, l.Name, l.Qty.ToString(Inv), Num(l.Taxable), Num(l.TaxRate), Num(l.Total));
        return s;
    }

    private static Sheet PurchaseReturnsSheet(ShopData data)
    {
        var s = new Sheet { Name = "Purchase Returns", Columns = ["No", "Date", "Purchase", "Supplier", "Units", "Taxable", "Reason", "By", "Godown"] };
        // The returned units share one cell, joined with the separator, and SheetRow.Many splits
        // them apart again on reading.
        foreach (var d in data.PurchaseReturns)
            s.Add(d.No, d.Date, d.PurchaseId, d.SupplierId, string.Join(Joiner, d.Units), Num(d.Taxable), d.Reason, d.By, d.GodownId);
        return s;
    }

    private static Sheet AdjustmentsSheet(ShopData data)
    {
        var s = new Sheet { Name = "Adjustments", Columns = ["Date", "Item", "Unit", "Type", "Qty", "Reason", "Note", "By", "Godown"] };
        // Adjustments carry no id. ReadAdjustments recognises a repeated adjustment only by its
        // date, item, unit, type, quantity and reason.
        foreach (var a in data.Adjustments)
            s.Add(a.Date, a.ItemId, a.UnitId, a.Type, a.Qty.ToString(Inv), a.Reason, a.Note, a.By, a.GodownId);
        return s;
    }

    // ............................................................. small writers

    private const string BoolYes = "Yes";
    private const string BoolNo = "No";

    /// <summary>
    /// Up to four decimals, in the invariant culture, with no thousands separator and no trailing
    /// zeros: 12.5 stays 12.5, 3.0 becomes 3 and 1234.56789 becomes 1234.5679.
    /// </summary>
    private static string Num(double d) => d.ToString("0.####", Inv);
    private static string YesNo(bool yes) => yes ? BoolYes : BoolNo;
    /// <summary>
    /// Each Maybe writes an empty cell for null. The readers' Amount, Count and Tri turn an empty
    /// cell back into null, so an unset value is never confused with 0 or No.
    /// </summary>
    private static string Maybe(double? d) => d?.ToString("0.####", Inv) ?? "";
    private static string Maybe(int? n) => n?.ToString(Inv) ?? "";
    private static string Maybe(bool? b) => b is null ? "" : YesNo(b.Value);

    // --------------------------------------------------------------------------------------- reading

    /// <summary>
    /// Reads a workbook back as a set of changes. A row that does not apply is skipped and told about;
    /// the rows that do apply are kept. ``withShopDetails`` is off for a firm's own file, which must keep
    /// its own values.
    /// </summary>
    public static ShopBookResult Read(IReadOnlyList<Sheet> sheets, ShopData into, bool withShopDetails = true)
    {
        // Rows are not applied here. Each accepted change is collected in the payload for the
        // caller to merge, and the refused rows end up in the issue list.
        ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(into);

        var issues = new List<ParseIssue>();
        var notes = new List<string>();
        // Built as the sheets are applied, in the order they appear, so a caller can show which
        // part of the workbook brought each change in — rather than one number for everything.
        var sections = new List<ShopBookSection>();
        // Everything merges onto what this computer already has, so a workbook only changes what it lists.
        var payload = new SyncPayload();
        // All the readers share one issue list through the Book, so the issues appear in the order
        // the sheets are read.
        var book = new Book(sheets, into, issues);

        // The order decides the order of the sections. Unreferenced must come last because it
        // checks the finished payload's bills, purchases and stock against the items and parties
        // the payload adds.
        ReadShop(book, into, payload, sections, withShopDetails, notes);
        ReadLists(book, payload, sections);
        ReadUsers(book, sections, notes);
        ReadSalespersons(book, into, payload, sections);
        ReadFinance(book, into, payload, sections);
        ReadAccounts(book, into, payload, sections);
        ReadGodowns(book, into, payload, sections);
        ReadItems(book, into, payload, sections, issues);
        ReadParties(book, into, payload, sections);
        ReadStockUnits(book, into, payload, sections);
        ReadStockQty(book, into, payload, sections);
        ReadPurchases(book, into, payload, sections);
        ReadInvoices(book, into, payload, sections);
        ReadPayments(book, into, payload, sections);
        ReadSaleReturns(book, into, payload, sections);
        ReadPurchaseReturns(book, into, payload, sections);
        ReadAdjustments(book, into, payload, sections);
        Unreferenced(payload, into, issues);

        // Only sections whose Any is true are returned, so a sheet that was read but brought
        // nothing is left out of the report.
        return new ShopBookResult
        {
            Sections = sections.Where(s => s.Any).ToList(),
            Issues = issues,
            Payload = payload,
            Notes = notes,
        };
    }

    // ............................................................. the settings, back from text

    private static void ReadShop(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections, bool withShopDetails, List<string> notes)
    {
        var table = book.Table("Shop");
        // A missing Shop sheet, or one with only headings, leaves the payload's company, settings
        // and counters unset.
        if (!table.Present) return;

        // A long value is split over several rows with the same key; the rows are joined back in the
        // order they were written.
        var parts = new List<(string Key, string Value)>();
        foreach (var row in table.Rows())
        {
            var key = row.Text("Key");
            // A row without a key is passed over, and no issue is recorded for it.
            if (key.Length == 0) continue;
            var value = row.Text("Value");
            // A row is joined on only when its key exactly equals the key of the entry just before
            // it. A key that comes back after a different key starts a new entry, and when the
            // tree is rebuilt the later entry overwrites the earlier leaf.
            if (parts.Count > 0 && parts[^1].Key == key) parts[^1] = (key, parts[^1].Value + value);
            else parts.Add((key, value));
        }
        if (parts.Count == 0) return;

        // The counters are read before withShopDetails is checked, so even a firm's own file moves
        // the bill numbering forward.
        var seq = Rebuild<SeqCounters>(parts, "seq", table, "the numbering counters");
        // Each counter takes the larger of this computer's value and the workbook's. With Inv at
        // 120 here and 95 in the file, 120 is kept; with 150 in the file, 150 is taken.
        if (seq is not null)
            // A counter never goes back below what this computer has already used.
            payload.Seq = new SeqCounters
            {
                Inv = Math.Max(into.Seq.Inv, seq.Inv), Pur = Math.Max(into.Seq.Pur, seq.Pur),
                Cn = Math.Max(into.Seq.Cn, seq.Cn), Dn = Math.Max(into.Seq.Dn, seq.Dn),
                Pay = Math.Max(into.Seq.Pay, seq.Pay), Unit = Math.Max(into.Seq.Unit, seq.Unit),
            };

        // With shop details switched off, only a note is added, and only if the sheet actually
        // holds company or settings keys. The counters read above still apply, and no section is
        // added.
        if (!withShopDetails)
        {
            if (parts.Any(p => p.Key.StartsWith("company.", StringComparison.OrdinalIgnoreCase)
                            || p.Key.StartsWith("settings.", StringComparison.OrdinalIgnoreCase)))
                notes.Add("The shop's own details and settings are in this workbook but were left out, as asked. This machine keeps its own name, GSTIN and every switch.");
            return;
        }

        // done counts how many of the two parts came back, from 0 to 2, and becomes the section's
        // Changed count. If both parts are absent or fail, no section is added.
        var done = 0;
        var company = Rebuild<Company>(parts, "company", table, "the shop's details");
        if (company is not null) { payload.Company = company; done++; }
        var settings = Rebuild<AppSettings>(parts, "settings", table, "the settings");
        if (settings is not null) { payload.Settings = settings; done++; }
        if (done > 0) sections.Add(new ShopBookSection { Name = "Shop details & settings", Changed = done });
    }

    /// <summary>
    /// A part that will not read back says which one rather than failing the lot — every other part of
    /// this file must still apply.
    /// </summary>
    private static T? Rebuild<T>(IReadOnlyList<(string Key, string Value)> flat, string prefix, Table table, string what) where T : class
    {
        try { return Unflatten<T>(flat, prefix); }
        catch (JsonException error)
        {
            table.Reject(1, prefix, what + " could not be read back: " + error.Message);
            return null;
        }
    }

    private static void ReadLists(Book book, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Lists");
        if (!table.Present) return;

        var brands = new List<string>();
        var categories = new List<string>();
        var units = new List<string>();
        var skipped = 0;
        foreach (var row in table.Rows())
        {
            // Key reduces the List cell to lower-case letters and digits, so Brand, BRANDS and
            // brand all land in the first case.
            switch (Key(row.Text("List")))
            {
                // Values are trimmed, and an empty value is dropped without being counted
                // anywhere.
                case "brand" or "brands": if (row.Text("Value").Trim().Length > 0) brands.Add(row.Text("Value").Trim()); break;
                case "category" or "categories": if (row.Text("Value").Trim().Length > 0) categories.Add(row.Text("Value").Trim()); break;
                case "unit" or "units": if (row.Text("Value").Trim().Length > 0) units.Add(row.Text("Value").Trim()); break;
                default:
                    // A row with an unknown list name is refused only when it has a value. A row
                    // with an unknown name and no value is ignored silently.
                    if (row.Text("Value").Trim().Length > 0) { skipped++; row.Reject("'" + row.Text("List") + "' is not Brand, Category or Unit"); }
                    break;
            }
        }

        // What this computer already has is kept; only values it lacks are added.
        var added = 0;
        // Each list is merged on its own, and its payload list is set only when at least one new
        // value was found.
        added += Merge(book.Into.Brands, brands, list => payload.Brands = list);
        added += Merge(book.Into.Categories, categories, list => payload.Categories = list);
        added += Merge(book.Into.Units, units, list => payload.Units = list);
        // The section is added even when all its counts are zero; the filter in Read then drops
        // it.
        sections.Add(new ShopBookSection { Name = "Brands, categories & units", Added = added, Skipped = skipped });
    }

    private static int Merge(IReadOnlyList<string> here, IReadOnlyList<string> theirs, Action<List<string>> set)
    {
        // The result keeps this computer's values first, in their order, and appends new ones in
        // the workbook's order. Matching ignores case, and known grows as values are added, so
        // repeats within the workbook count once: with Samsung here and samsung, Nokia, nokia in
        // the sheet, only Nokia is added and 1 is returned.
        var list = new List<string>(here);
        var known = new HashSet<string>(here, StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var v in theirs)
            if (known.Add(v)) { list.Add(v); added++; }
        if (added > 0) set(list);
        return added;
    }

    /// <summary>
    /// Listed for reference, never imported: a workbook must not be able to hand an account to
    /// someone on the strength of it.
    /// </summary>
    private static void ReadUsers(Book book, List<ShopBookSection> sections, List<string> notes)
    {
        var table = book.Table("Users");
        if (!table.Present) return;
        // A row counts as a person if it has an Id or a Name. They are recorded only as skipped in
        // an informational section, and nothing reaches the payload.
        var people = table.Rows().Count(r => r.Text("Id").Length > 0 || r.Text("Name").Length > 0);
        if (people == 0) return;
        notes.Add($"The Users sheet lists {people} staff {(people == 1 ? "login" : "logins")} for "
                + "reference and is not imported — passwords never leave the machine they were set on. "
                + "Add the people on this computer under Settings → Users & Roles.");
        sections.Add(new ShopBookSection { Name = "Staff logins", Skipped = people, Informational = true });
    }

    private static void ReadSalespersons(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Salespersons");
        if (!table.Present) return;
        // The ids already on this computer decide whether an accepted row counts as changed or as
        // added.
        var judge = new Part("Salespersons", into.Salespersons.Select(s => s.Id));
        var rows = new List<Salesperson>();
        foreach (var row in table.Rows())
        {
            var id = row.Text("Id");
            var name = row.Text("Name");
            // A blank row is passed over before Accept, so it is neither counted nor reported.
            if (row.Blank || !judge.Accept(row, id, "salesperson")) continue;
            // Accept has already counted a nameless salesperson. Undo moves that count from added
            // or changed to skipped and frees the id for a later row.
            if (name.Length == 0) { judge.Undo(row, id, "A salesperson needs a name"); continue; }
            rows.Add(new Salesperson { Id = id, Name = name });
        }
        if (rows.Count > 0) payload.Salespersons = new Delta<Salesperson> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadFinance(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Finance");
        if (!table.Present) return;
        var judge = new Part("Finance companies", into.Finance.Select(f => f.Id));
        var rows = new List<FinanceCompany>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "finance company")) continue;
            // Tenures are split on the separator and each part is read as an invariant integer;
            // anything unreadable or not positive is dropped, so 3|6|x|0 gives 3 and 6.
            rows.Add(new FinanceCompany
            {
                Id = id,
                Name = row.Text("Name"),
                SettleDays = row.Int("Settle days"),
                Mdr = row.Num("MDR %"),
                Tenures = row.Many("Tenures").Select(Whole).Where(t => t > 0).ToList(),
                // The sheet carries no logo, so keep the one already here rather than blanking it.
                Logo = into.Finance.FirstOrDefault(f => f.Id == id)?.Logo ?? "",
            });
        }
        if (rows.Count > 0) payload.Finance = new Delta<FinanceCompany> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadGodowns(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        // The units inside a godown go where units do; these are the places.
        var table = book.Table("Godowns");
        if (!table.Present) return;
        var judge = new Part("Godowns", into.Godowns.Select(g => g.Id));
        var rows = new List<Godown>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "godown")) continue;

            // The id test against MAIN is exact, case included. Apart from that id and a blank
            // cell, only a cell that Tri reads as yes counts as active, so an unreadable word such
            // as maybe switches the godown off.
            rows.Add(new Godown
            {
                Id = id,
                Name = row.Text("Name"),
                Address = row.Text("Address"),
                // A blank Active means active, and the main godown is never switched off.
                Active = id == "MAIN" || row.Text("Active").Length == 0 || row.Bool("Active"),
                IsBranch = row.Bool("Branch"),
                Code = row.Text("Series"),
                Legal = row.Text("Legal name"),
                City = row.Text("City"),
                District = row.Text("District"),
                State = row.Text("State"),
                StateCode = row.Text("State code"),
                Pin = row.Text("PIN"),
                Gstin = row.Text("GSTIN"),
                Mobile = row.Text("Mobile"),
                Email = row.Text("Email"),
            });
        }
        if (rows.Count > 0) payload.Godowns = new Delta<Godown> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadAccounts(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Accounts");
        if (!table.Present) return;
        var judge = new Part("Payment accounts", into.Accounts.Select(a => a.Id));
        var rows = new List<PaymentAccount>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "payment account")) continue;

            // A type this app does not know is refused, not taken as cash.
            var type = Key(row.Text("Type"));
            // Key normalises the type before the check, so UPI or Card match and the stored type
            // is the lower-case form. A value such as Bank Account becomes bankaccount and is
            // refused.
            if (type is not ("cash" or "bank" or "upi" or "card" or "cheque"))
            {
                judge.Undo(row, id, "'" + row.Text("Type") + "' is not cash, bank, upi, card or cheque");
                continue;
            }
            // The balance goes through Num: an empty cell is 0, and text that is not a number is
            // also 0 but with a warning.
            rows.Add(new PaymentAccount { Id = id, Name = row.Text("Name"), Type = type, Balance = row.Num("Balance") });
        }
        if (rows.Count > 0) payload.Accounts = new Delta<PaymentAccount> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadItems(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections, List<ParseIssue> issues)
    {
        var table = book.Table("Items");
        if (!table.Present) return;
        var sheet = table.Sheet!;
        if (sheet.Rows.Count == 0) return;

        // The cells go back to rows in a string, because ItemSheet's reader is the one that
        // knows which cells to read and which of them to trust.
        var flat = new System.Text.StringBuilder();
        // Every heading and cell is wrapped in quotes by Quote, which doubles any quote inside, so
        // a cell holding a comma or a quote stays one field for the item parser.
        flat.AppendLine(string.Join(',', sheet.Columns.Select(Quote)));
        foreach (var cells in sheet.Rows) flat.AppendLine(string.Join(',', cells.Select(Quote)));
        var read = ItemSheet.Parse(flat.ToString(), into.Items, true);

        // Each issue the item parser reports is copied under this sheet's name, keeping its line,
        // value, problem and severity.
        foreach (var issue in read.Issues)
            issues.Add(new ParseIssue { Sheet = sheet.Name, Line = issue.Line, Value = issue.Value, Problem = issue.Problem, Fatal = issue.Fatal });

        var rows = new List<Item>();
        // next starts from the id the app would hand out next. taken holds every id on this
        // computer and in the sheet, compared without case, so a minted id cannot collide with an
        // id that a later row brings.
        var next = MastersService.NextItemId(into);
        var taken = new HashSet<string>(into.Items.Select(i => i.Id).Concat(read.Rows.Select(r => r.Item.Id)), StringComparer.OrdinalIgnoreCase);

        // Ids are minted here for rows that came without one. A generated id never takes an id that
        // this computer or the sheet already uses for something else.
        foreach (var row in read.Rows)
        {
            if (row.Item.Id.Length == 0)
            {
                // The loop steps past taken ids and claims the first free one in taken; next then
                // moves one place further. With next at I05 and I05 taken, the row gets I06 and
                // next becomes I07.
                for (; !taken.Add(next); next = Step(next)) { }
                row.Item.Id = next;
                next = Step(next);
            }
            rows.Add(row.Item);
        }
        if (rows.Count > 0) payload.Items = new Delta<Item> { Upsert = rows };

        // Added and changed come from the item parser's own counts. Skipped is the number of
        // non-blank rows the parser did not return, so 10 filled rows with 8 parsed give 2.
        sections.Add(new ShopBookSection
        {
            Name = "Items",
            Added = read.NewCount,
            Changed = read.ChangedCount,
            // Entirely blank rows are not in anybody's count.
            Skipped = sheet.Rows.Count(r => r.Any(c => c.Length > 0)) - read.Rows.Count,
        });
    }

    /// <summary>
    /// Which id comes after this one. The number after the leading letters is what moves, keeping its
    /// width, and whatever follows it stays; an id with no number gets "1" added.
    /// </summary>
    private static string Step(string id)
    {
        // An id with no digits has the whole id as its prefix and an empty digits part, and the
        // failed parse below appends "1".
        var prefix = new string(id.TakeWhile(c => !char.IsDigit(c)).ToArray());
        // Only the first run of digits is the number; the rest, such as the counter's mark in
        // "I01-D1", stays as it is, so "I01-D1" steps to "I02-D1" as MastersService.NextItemId
        // numbers them, and "A1B2" to "A2B2".
        var digits = new string(id[prefix.Length..].TakeWhile(char.IsDigit).ToArray());
        // The number keeps its width through a zero-padded format of the same length, so I09
        // becomes I10. The format only sets a minimum width, so I99 becomes I100. An id with no
        // digits, such as Z, becomes Z1, and so does any run of digits too large for an int, which
        // gets 1 appended to the whole id.
        return int.TryParse(digits, NumberStyles.Integer, Inv, out var n)
            ? prefix + (n + 1).ToString(new string('0', digits.Length), Inv) + id[(prefix.Length + digits.Length)..]
            : id + "1";
    }

    /// <summary>
    /// A null value becomes an empty quoted field, so every row keeps the same number of fields as
    /// the heading row.
    /// </summary>
    private static string Quote(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    private static void ReadParties(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Parties");
        if (!table.Present) return;
        var judge = new Part("Parties", into.Parties.Select(p => p.Id));
        var rows = new List<Party>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "party")) continue;

            // A missing or unknown type is a customer — and a party with no name is refused.
            var name = row.Text("Name");
            if (name.Length == 0) { judge.Undo(row, id, "A customer or supplier needs a name"); continue; }
            // Key normalises the Type cell, so Supplier and SUPPLIER both make a supplier.
            var type = Key(row.Text("Type")) == "supplier" ? "supplier" : "customer";
            rows.Add(new Party
            {
                Id = id,
                Type = type,
                Name = name,
                Mobile = row.Text("Mobile"),
                Email = row.Text("Email"),
                Address = row.Text("Address"),
                City = row.Text("City"),
                Pin = row.Text("PIN"),
                State = row.Text("State"),
                StateCode = row.Text("State code"),
                Gstin = row.Text("GSTIN"),
                Opening = row.Num("Opening"),
                Balance = row.Num("Balance"),
                CreditLimit = row.Num("Credit limit"),
                WalkIn = row.Bool("Walk-in"),
                Draft = row.Bool("Draft"),
            });
        }
        if (rows.Count > 0) payload.Parties = new Delta<Party> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadStockUnits(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Stock Units");
        if (!table.Present) return;
        var judge = new Part("Stock units", into.StockUnits.Select(u => u.Id));

        // An IMEI or serial already held by a different unit is refused; a unit naming its own
        // codes again is fine.
        var heldBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // heldBy starts with every IMEI and serial already on this computer, keyed without case
        // and mapped to the id of the unit that holds it.
        foreach (var u in into.StockUnits)
            foreach (var code in new[] { u.Imei1, u.Imei2, u.Serial })
                if (code.Length > 0) heldBy[code] = u.Id;

        var rows = new List<StockUnit>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "stock unit")) continue;

            var imei1 = row.Text("IMEI 1"); var imei2 = row.Text("IMEI 2"); var serial = row.Text("Serial");
            // A code counts as a conflict only when it belongs to a different unit id, and that id
            // comparison is exact, case included. The first conflicting code among IMEI 1, IMEI 2
            // and serial is the one reported.
            var owned = new[] { imei1, imei2, serial }.FirstOrDefault(n => n.Length > 0 && heldBy.TryGetValue(n, out var o) && o != id);
            if (owned is not null) { judge.Undo(row, id, owned + " is already on this computer as unit " + heldBy[owned]); continue; }
            // The codes of each accepted row are recorded, so two rows of this sheet that share an
            // IMEI cannot both come in: the second is refused as held by the first.
            foreach (var n in new[] { imei1, imei2, serial }) if (n.Length > 0) heldBy[n] = id;

            // Source and Status go through One, so In Stock or IN-STOCK is stored as in_stock, and
            // an unknown word falls back to purchase or in_stock.
            rows.Add(new StockUnit
            {
                Id = id,
                ItemId = row.Text("Item"),
                Imei1 = imei1,
                Imei2 = imei2,
                Serial = serial,
                Source = One(row.Text("Source"), "purchase", "purchase", "opening", "exchange"),
                PurchaseId = row.Text("Purchase"),
                Cost = row.Num("Cost"),
                Status = One(row.Text("Status"), "in_stock", "in_stock", "sold", "returned", "damaged", "written_off"),
                InDate = row.Date("In date"),
                InvoiceNo = row.Text("Invoice no"),
                SoldDate = row.Date("Sold date"),
                SaleRate = row.Num("Sale rate"),
                PartyId = Blank(row.Text("Party")),
                Note = Blank(row.Text("Note")),
                LabelPrinted = Blank(row.Text("Label printed")),
                GodownId = row.Text("Godown"),
            });
        }
        if (rows.Count > 0) payload.StockUnits = new Delta<StockUnit> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadStockQty(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Stock Qty");
        if (!table.Present) return;
        // Stock levels are keyed by item and godown joined with a bar, because one item has a row
        // for each godown.
        var judge = new Part("Counted stock", into.StockQtyAll.Select(q => q.ItemId + "|" + q.GodownId));
        var rows = new List<StockQtyRow>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var item = row.Text("Item");
            var gd = row.Text("Godown");
            // A row with no item is passed to Accept only so that Accept refuses it and counts it
            // as skipped.
            if (item.Length == 0) { judge.Accept(row, item, "stock level"); continue; }
            // A blank godown is matched under into.Branch for the id check, while the row keeps
            // the Godown cell as it was written.
            if (!judge.Accept(row, item + "|" + (gd.Length > 0 ? gd : into.Branch), "stock level")) continue;

            rows.Add(new StockQtyRow { ItemId = item, GodownId = gd, Qty = row.Int("Qty"), AvgCost = row.Num("Average cost") });
        }
        if (rows.Count > 0) payload.StockQty = new Delta<StockQtyRow> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadPurchases(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Purchases");
        if (!table.Present) return;
        // The lines are gathered before the purchases are read, so each purchase can take its own
        // lines by id as it is built.
        var lines = Children(book, "Purchase Lines", "Purchase", row => new PurchaseLine
        {
            ItemId = row.Text("Item"), Qty = row.Int("Qty"), Rate = row.Num("Rate"), Taxable = row.Num("Taxable"),
            TaxRate = row.Num("GST %"), Cgst = row.Num("CGST"), Sgst = row.Num("SGST"), Igst = row.Num("IGST"),
            Total = row.Num("Total"), Units = row.Many("Units"),
        });
        var judge = new Part("Purchases", into.Purchases.Select(p => p.Id));
        var rows = new List<Purchase>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "purchase")) continue;
            rows.Add(new Purchase
            {
                Id = id, BillNo = row.Text("Bill no"), Date = row.Date("Date"), SupplierId = row.Text("Supplier"),
                Items = lines.Taken(id),
                Taxable = row.Num("Taxable"), Cgst = row.Num("CGST"), Sgst = row.Num("SGST"), Igst = row.Num("IGST"),
                Freight = row.Num("Freight"), Total = row.Num("Total"), Notes = row.Text("Notes"), By = row.Text("By"),
                GodownId = row.Text("Godown"),
                // A blank cell leaves this unset; Yes or No says whether the supplier gave a GST bill.
                Gst = row.Tri("GST bill"),
            });
        }
        if (rows.Count > 0) payload.Purchases = new Delta<Purchase> { Upsert = rows };
        // Lines whose purchase id matched no accepted purchase are still waiting in the brood and
        // are reported here. The brood matches parent ids exactly, case included, whereas Part
        // ignores case.
        lines.Orphans("purchase");
        sections.Add(judge.Section);
    }

    private static void ReadPurchaseReturns(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Purchase Returns");
        if (!table.Present) return;
        // Purchase returns are keyed by their debit note number, both for the duplicate check and
        // for added versus changed.
        var judge = new Part("Purchase returns", into.PurchaseReturns.Select(r => r.No));
        var rows = new List<PurchaseReturn>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var no = row.Text("No");
            if (!judge.Accept(row, no, "debit note")) continue;
            rows.Add(new PurchaseReturn
            {
                No = no, Date = row.Date("Date"), PurchaseId = row.Text("Purchase"), SupplierId = row.Text("Supplier"),
                Units = row.Many("Units"), Taxable = row.Num("Taxable"), Reason = row.Text("Reason"), By = row.Text("By"),
                GodownId = row.Text("Godown"),
            });
        }
        if (rows.Count > 0) payload.PurchaseReturns = new Delta<PurchaseReturn> { Upsert = rows };
        sections.Add(judge.Section);
    }

    private static void ReadInvoices(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Invoices");
        if (!table.Present) return;

        // A line with a blank Line cell gets a null Idx; such lines sort as 0 when the bill is
        // built below.
        var lines = Children(book, "Invoice Lines", "Invoice", row => new InvoiceLine
        {
            Idx = row.Has("Line") ? row.Int("Line") : null,
            ItemId = row.Text("Item"), Name = row.Text("Name"), Hsn = row.Text("HSN"), TaxRate = row.Num("GST %"),
            Qty = row.Int("Qty"), Rate = row.Num("Rate"), Disc = row.Num("Discount"), UnitIds = row.Many("Units"),
            Warranty = row.Int("Warranty"), Taxable = row.Num("Taxable"), Tax = row.Num("Tax"),
            Cgst = row.Num("CGST"), Sgst = row.Num("SGST"), Igst = row.Num("IGST"), Total = row.Num("Total"),
        });
        var tax = Children(book, "Invoice Tax", "Invoice", row => new TaxSummaryRow
        {
            Rate = row.Num("GST %"), Taxable = row.Num("Taxable"), Cgst = row.Num("CGST"), Sgst = row.Num("SGST"), Igst = row.Num("IGST"),
        });
        // Optional amounts and counts are read with Amount and Count, so an empty cell comes back
        // as null rather than 0, matching what Maybe wrote.
        var payments = Children(book, "Invoice Payments", "Invoice", row => new InvoicePayment
        {
            Mode = row.Text("Mode"), Amount = row.Num("Amount"), AccountId = row.Text("Account"),
            Ref = Blank(row.Text("Ref")), Bank = Blank(row.Text("Bank")), ChequeDate = Blank(row.Date("Cheque date")),
            Status = Blank(row.Text("Status")), ClearedOn = Blank(row.Date("Cleared on")), BouncedOn = Blank(row.Date("Bounced on")),
            BounceReason = Blank(row.Text("Bounce reason")), BounceCharges = row.Amount("Bounce charges"),
            Finance = Blank(row.Text("Finance")), FinanceId = Blank(row.Text("Finance id")), EmiMonths = row.Count("EMI months"),
            EmiAmount = row.Amount("EMI amount"), ExtraAmount = row.Amount("Extra amount"),
            SettleStatus = Blank(row.Text("Settle status")), SettledOn = Blank(row.Date("Settled on")),
            SettleBy = Blank(row.Text("Settle by")), SettledAmount = row.Amount("Settled amount"), DueDate = Blank(row.Date("Due date")),
            CardType = Blank(row.Text("Card type")), Auth = Blank(row.Text("Auth")), BankMode = Blank(row.Text("Bank mode")),
        });

        var judge = new Part("Invoices", into.Invoices.Select(i => i.Id));
        // The bill number is what is printed on paper; one number may belong to only one bill.
        var byNo = into.Invoices.GroupBy(i => i.No, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var rows = new List<Invoice>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "invoice")) continue;

            var no = row.Text("No");
            if (no.Length == 0) { judge.Undo(row, id, "A bill needs the number that was printed on it"); continue; }
            // A number is refused only when it belongs to a different id, so reading the same bill
            // again passes.
            if (byNo.TryGetValue(no, out var holder) && holder != id)
            { judge.Undo(row, id, $"Bill {no} is already on this computer as a different bill ({holder})"); continue; }
            // Recording the number here makes a later row of this sheet that has the same number
            // and another id fail the same check.
            byNo[no] = id;

            // Any status other than cancelled, blank included, comes in as active. OrderBy is
            // stable, so lines with equal Idx keep their sheet order.
            rows.Add(new Invoice
            {
                Id = id, No = no, Date = row.Date("Date"), PartyId = row.Text("Party"), Gstin = row.Text("GSTIN"),
                B2b = row.Bool("B2B"), PlaceOfSupply = row.Text("Place of supply"), InterState = row.Bool("Inter-state"),
                Salesperson = row.Text("Salesperson"), Type = row.Text("Type"), Status = Key(row.Text("Status")) == "cancelled" ? "cancelled" : "active",
                CancelReason = row.Text("Cancel reason"), CancelledBy = Blank(row.Text("Cancelled by")), CancelledAt = Blank(row.Text("Cancelled at")),
                Settle = Blank(row.Text("Settle")),
                Lines = lines.Taken(id).OrderBy(l => l.Idx ?? 0).ToList(),
                Taxable = row.Num("Taxable"), Discount = row.Num("Discount"),
                Cgst = row.Num("CGST"), Sgst = row.Num("SGST"), Igst = row.Num("IGST"), OtherCharges = row.Num("Other charges"),
                RoundOff = row.Num("Round off"), GrandTotal = row.Num("Grand total"), Exchange = row.Num("Exchange"), NetPayable = row.Num("Net payable"),
                TaxSummary = tax.Taken(id), Payments = payments.Taken(id),
                Due = row.Num("Due"), DueDate = Blank(row.Date("Due date")), Reprints = row.Int("Reprints"),
                By = row.Text("By"), Time = row.Text("Time"), Note = Blank(row.Text("Note")), GodownId = row.Text("Godown"),
            });
        }
        if (rows.Count > 0) payload.Invoices = new Delta<Invoice> { Upsert = rows };
        // The lines, tax rows and payments of a bill that was refused, or that the sheet never
        // lists, are never taken, so each such bill is reported here as missing from the workbook.
        lines.Orphans("bill");
        tax.Orphans("bill");
        payments.Orphans("bill");
        sections.Add(judge.Section);
    }
    private static void ReadSaleReturns(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Sale Returns");
        if (!table.Present) return;
        // Credit note lines are gathered under the Credit note column, which must hold the
        // return's No exactly, case included.
        var lines = Children(book, "Sale Return Lines", "Credit note", row => new SaleReturnLine
        {
            ItemId = row.Text("Item"), Name = row.Text("Name"), Qty = row.Int("Qty"),
            Taxable = row.Num("Taxable"), TaxRate = row.Num("GST %"), Total = row.Num("Total"),
        });
        var judge = new Part("Credit notes", into.SaleReturns.Select(r => r.No));
        var rows = new List<SaleReturn>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            // The credit note number is kept as written.
            var no = row.Text("No");
            if (!judge.Accept(row, no, "credit note")) continue;
            rows.Add(new SaleReturn
            {
                No = no, Date = row.Date("Date"), InvoiceNo = row.Text("Invoice no"), PartyId = row.Text("Party"),
                Lines = lines.Taken(no),
                Taxable = row.Num("Taxable"), Cgst = row.Num("CGST"), Sgst = row.Num("SGST"), Igst = row.Num("IGST"),
                Total = row.Num("Total"), RefundMode = row.Text("Refund mode"), Reason = row.Text("Reason"), By = row.Text("By"),
                GodownId = row.Text("Godown"),
            });
        }
        if (rows.Count > 0) payload.SaleReturns = new Delta<SaleReturn> { Upsert = rows };
        lines.Orphans("credit note");
        sections.Add(judge.Section);
    }

    private static void ReadPayments(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Payments");
        if (!table.Present) return;
        var allocations = Children(book, "Payment Allocations", "Payment", row => new PaymentAllocation
        {
            InvoiceNo = row.Text("Invoice no"), Amount = row.Num("Amount"),
        });
        var judge = new Part("Receipts & payments", into.Payments.Select(p => p.Id));
        var rows = new List<PaymentTransaction>();
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            var id = row.Text("Id");
            if (!judge.Accept(row, id, "payment")) continue;
            // Only the word payment, in any case, makes a payment; every other type, blank
            // included, is a receipt.
            rows.Add(new PaymentTransaction
            {
                Id = id, Type = Key(row.Text("Type")) == "payment" ? "payment" : "receipt",
                Date = row.Date("Date"), PartyId = row.Text("Party"), AccountId = row.Text("Account"),
                Amount = row.Num("Amount"), Ref = row.Text("Ref"), Mode = Blank(row.Text("Mode")), Status = Blank(row.Text("Status")),
                Bank = Blank(row.Text("Bank")), ChequeDate = Blank(row.Date("Cheque date")), Note = row.Text("Note"),
                GodownId = row.Text("Godown"), Allocations = allocations.Taken(id),
            });
        }
        if (rows.Count > 0) payload.Payments = new Delta<PaymentTransaction> { Upsert = rows };
        // Allocations whose payment id matched no accepted row are reported as orphans, one issue
        // per missing id.
        allocations.Orphans("receipt or payment");
        sections.Add(judge.Section);
    }

    private static void ReadAdjustments(Book book, ShopData into, SyncPayload payload, List<ShopBookSection> sections)
    {
        var table = book.Table("Adjustments");
        if (!table.Present) return;

        // Exact-match dedupe, so reading the same workbook twice adds nothing — stock is the one
        // number a repeat must not change.
        var existing = new HashSet<string>(into.Adjustments.Select(Fingerprint));
        var rows = new List<StockAdjustment>();
        var duplicates = 0;
        foreach (var row in table.Rows())
        {
            if (row.Blank) continue;
            // Any type other than less is stored as add. The quantity goes through Int, so an
            // empty cell gives 0.
            var a = new StockAdjustment
            {
                Date = row.Date("Date"), ItemId = row.Text("Item"), UnitId = row.Text("Unit"),
                Type = Key(row.Text("Type")) == "less" ? "less" : "add",
                Qty = row.Int("Qty"), Reason = row.Text("Reason"), Note = row.Text("Note"), By = row.Text("By"),
                GodownId = row.Text("Godown"),
            };
            // existing also takes each new fingerprint, so two identical rows in one sheet add a
            // single adjustment. The fingerprint leaves out note, by and godown, so rows that
            // differ only there count as the same.
            if (!existing.Add(Fingerprint(a))) { duplicates++; continue; }
            rows.Add(a);
        }
        if (rows.Count > 0) payload.Adjustments = rows;
        // Repeats are reported through the Changed count; this section sets no Skipped count.
        sections.Add(new ShopBookSection { Name = "Stock adjustments", Added = rows.Count, Changed = duplicates });
    }

    /// <summary>
    /// The quantity is written in the invariant culture, so a fingerprint does not depend on the
    /// culture of the machine reading the file.
    /// </summary>
    private static string Fingerprint(StockAdjustment a)
        => string.Join('|', a.Date, a.ItemId, a.UnitId, a.Type, a.Qty.ToString(Inv), a.Reason);

    // ............................................................. what nothing here names

    /// <summary>
    /// Warns about items and parties that the bills, purchases or stock name but that neither this
    /// workbook nor this computer has. These are warnings only; the rows are still taken.
    /// </summary>
    private static void Unreferenced(SyncPayload payload, ShopData into, List<ParseIssue> issues)
    {
        // Ids this workbook is about to add count as known.
        var items = new HashSet<string>(into.Items.Select(i => i.Id));
        // Items and parties the payload upserts count as known, so a bill that names an item
        // defined in the same workbook is not flagged.
        foreach (var i in payload.Items?.Upsert ?? []) items.Add(i.Id);
        var parties = new HashSet<string>(into.Parties.Select(p => p.Id));
        foreach (var p in payload.Parties?.Upsert ?? []) parties.Add(p.Id);

        // SortedSet removes repeats and gives the sample a stable order. The id sets built above
        // compare case included.
        var badItems = new SortedSet<string>();
        var badParties = new SortedSet<string>();

        // Bills are checked for their party and for each line's item, purchases for their
        // supplier, and stock units for their item. An empty id is never flagged.
        foreach (var inv in payload.Invoices?.Upsert ?? [])
        {
            if (inv.PartyId.Length > 0 && !parties.Contains(inv.PartyId)) badParties.Add(inv.PartyId);
            foreach (var l in inv.Lines) if (l.ItemId.Length > 0 && !items.Contains(l.ItemId)) badItems.Add(l.ItemId);
        }
        foreach (var p in payload.Purchases?.Upsert ?? [])
            if (p.SupplierId.Length > 0 && !parties.Contains(p.SupplierId)) badParties.Add(p.SupplierId);
        foreach (var u in payload.StockUnits?.Upsert ?? [])
            if (u.ItemId.Length > 0 && !items.Contains(u.ItemId)) badItems.Add(u.ItemId);

        if (badItems.Count > 0) issues.Add(new ParseIssue
        {
            Sheet = "Items", Line = 1, Value = string.Join(", ", badItems.Take(6)),
            Problem = $"{badItems.Count} item {(badItems.Count == 1 ? "code is" : "codes are")} used by the bills or stock but are not in this workbook or on this computer — those lines will show a code where a name should be",
            Fatal = false,
        });
        if (badParties.Count > 0) issues.Add(new ParseIssue
        {
            Sheet = "Parties", Line = 1, Value = string.Join(", ", badParties.Take(6)),
            Problem = $"{badParties.Count} {(badParties.Count == 1 ? "party is" : "parties are")} named by the bills but are not in this workbook or on this computer",
            Fatal = false,
        });
    }

    // ............................................................. small readers

    /// <summary>A header or value as lower-case letters and digits only, for matching.</summary>
    private static string Key(string header) => new string(header.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Turns an empty cell into null for optional fields, so an absent value is not stored as an
    /// empty string.
    /// </summary>
    private static string? Blank(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// Only a plain invariant integer is read; 6.0 or 6 months give 0, which ReadFinance then
    /// drops.
    /// </summary>
    private static int Whole(string value) => int.TryParse(value, NumberStyles.Integer, Inv, out var n) ? n : 0;

    /// <summary>The allowed value this one matches, or the fallback.</summary>
    private static string One(string value, string fallback, params string[] allowed)
    {
        // The first allowed value whose key matches wins, and it is returned in the allowed list's
        // own spelling. The fallback is also passed in the list, so it can be matched directly as
        // well.
        var key = Key(value);
        return allowed.FirstOrDefault(a => Key(a) == key) ?? fallback;
    }

    /// <summary>
    /// The child sheet is read at once, before the caller reads the parents, so issues from child
    /// rows come ahead of the parent sheet's. A missing child sheet gives an empty brood.
    /// </summary>
    private static Brood<T> Children<T>(Book book, string sheet, string parentColumn, Func<SheetRow, T> read)
    {
        var brood = new Brood<T>(book.Table(sheet), parentColumn);
        brood.Gather(read);
        return brood;
    }

    // ............................................................. settings as leaves

    private static List<(string Key, string Value)> Flatten(string prefix, object? value)
    {
        // A null part writes no rows, and on reading Unflatten then finds no key, so that part
        // stays unset.
        if (value is null) return [];
        var flat = new List<(string Key, string Value)>();
        // Serializing with object as the declared type uses the value's runtime type and the app's
        // JSON options, so every property those options write becomes a leaf.
        Walk(prefix, JsonSerializer.SerializeToElement<object>(value, ShopJson.Options), flat);
        return flat;
    }

    private static void Walk(string path, JsonElement at, List<(string Key, string Value)> into)
    {
        // Objects add .name and arrays add [index] to the path, so each leaf's key is its full
        // path, as in settings.list[2].name.
        switch (at.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in at.EnumerateObject())
                    Walk(path + "." + property.Name, property.Value, into);
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var element in at.EnumerateArray())
                    Walk($"{path}[{index++}]", element, into);
                break;
            case JsonValueKind.String:
                into.Add((path, at.GetString() ?? ""));
                break;
            case JsonValueKind.Number:
                // Numbers keep their raw JSON text, so no digits are lost. They come back as
                // strings, and the AllowReadingFromString option reads them.
                into.Add((path, at.GetRawText()));
                break;
            case JsonValueKind.True:
                // Booleans are written as Yes or No and read back by YesNoBool. A JSON null and an
                // empty object or array produce no row, so they are simply absent when the part is
                // rebuilt.
                into.Add((path, "Yes"));
                break;
            case JsonValueKind.False:
                into.Add((path, "No"));
                break;
        }
    }

    private static T? Unflatten<T>(IReadOnlyList<(string Key, string Value)> flat, string prefix) where T : class
    {
        var root = new Node();
        var found = false;
        foreach (var (key, value) in flat)
        {
            var steps = Steps(key);
            // A key needs at least one step after its prefix, and its first step must equal the
            // prefix exactly, case included; the bare prefix and other prefixes' keys are ignored.
            if (steps.Count < 2 || steps[0] as string != prefix) continue;
            found = true;
            var node = root;
            // A name walks into a field and an integer into an array item, creating nodes as
            // needed.
            for (var i = 1; i < steps.Count; i++)
                node = steps[i] switch
                {
                    string name => node.Field(name),
                    int position => node.Item(position),
                    _ => node,
                };
            // A later key for the same path overwrites this leaf.
            node.Leaf = value;
        }
        // With no key under the prefix the result is null rather than an empty object, so the
        // caller leaves an absent part unset.
        if (!found) return null;

        var stream = new MemoryStream();
        // Disposing the writer flushes its buffered output into the stream; the bytes are read
        // only after the using block has closed it.
        using (var writer = new Utf8JsonWriter(stream))
            Emit(writer, root);
        // Every leaf was written as a JSON string, so Loose is needed to read numbers and booleans
        // from strings.
        return JsonSerializer.Deserialize<T>(stream.ToArray(), Loose);
    }

    /// <summary>A key such as settings.list[2].name as its steps: names and array positions.</summary>
    private static List<object> Steps(string key)
    {
        // A key such as settings.list[2].name gives the steps settings, list, 2 and name.
        var steps = new List<object>();
        var word = new StringBuilder();

        void Flush()
        {
            if (word.Length == 0) return;
            steps.Add(word.ToString());
            word.Clear();
        }

        for (var i = 0; i < key.Length; i++)
        {
            switch (key[i])
            {
                case '.':
                    Flush();
                    continue;
                case '[':
                {
                    Flush();
                    var close = key.IndexOf(']', i);
                    // An opening bracket with no closing one ends the parse, and the steps found
                    // so far are kept.
                    if (close < 0) return steps;
                    // A bracket whose content is not an integer adds no step, so list[x].name
                    // reads as list.name.
                    if (int.TryParse(key.Substring(i + 1, close - i - 1), NumberStyles.Integer, Inv, out var position))
                        steps.Add(position);
                    i = close;
                    continue;
                }
            }
            // Every other character, a stray closing bracket included, joins the current name.
            word.Append(key[i]);
        }
        Flush();
        return steps;
    }

    private static void Emit(Utf8JsonWriter writer, Node node)
    {
        // A leaf is always written as a string, whatever the type of the property it fills; a node
        // that has a leaf writes none of its children.
        if (node.Leaf is not null)
        {
            writer.WriteStringValue(node.Leaf);
            return;
        }
        // A node with any array items is written as an array, and any named fields it also has are
        // not written.
        if (node.IsList)
        {
            writer.WriteStartArray();
            // Items come out in index order and the gaps close up, so leaves at indexes 0 and 2
            // become a two-element array.
            foreach (var item in node.Items) Emit(writer, item);
            writer.WriteEndArray();
            return;
        }
        // A node with neither a leaf nor items becomes an object, an empty one if it has no
        // fields.
        writer.WriteStartObject();
        foreach (var (name, child) in node.Fields)
        {
            writer.WritePropertyName(name);
            Emit(writer, child);
        }
        writer.WriteEndObject();
    }

    /// <summary>Every leaf comes back as text, so numbers are read from strings and Yes/No are booleans.</summary>
    private static JsonSerializerOptions Reader() => new(ShopJson.Options)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new YesNoBool() },
    };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Loose is built once from Reader, which copies ShopJson.Options, so the app's shared options
    /// are not changed.
    /// </summary>
    private static readonly JsonSerializerOptions Loose = Reader();

    // --------------------------------------------------------------------------------------- sheets

    private sealed class Book(IReadOnlyList<Sheet> sheets, ShopData into, List<ParseIssue> issues)
    {
        private readonly Dictionary<string, Sheet> _sheets = BuildIndex(sheets);
        private readonly List<ParseIssue> _issues = issues;

        public ShopData Into { get; } = into;

        private static Dictionary<string, Sheet> BuildIndex(IReadOnlyList<Sheet> sheets)
        {
            // Two sheets of one workbook cannot share a name, but a caller can hand in a list that
            // repeats one; the first one wins.
            var index = new Dictionary<string, Sheet>();
            // Sheets are indexed by Key, so a sheet named stock-units or StockUnits is found when
            // Stock Units is asked for.
            foreach (var s in sheets) index.TryAdd(Key(s.Name), s);
            return index;
        }

        /// <summary>
        /// A name with no matching sheet still gives a Table, one whose Present is false and whose
        /// Rows yield nothing, so the readers need no null checks.
        /// </summary>
        public Table Table(string name) => new(name, _sheets.GetValueOrDefault(Key(name)), _issues);
    }

    private sealed class Table
    {
        private readonly Dictionary<string, int> _map = [];
        private readonly List<ParseIssue> _issues;

        public Table(string name, Sheet? sheet, List<ParseIssue> issues)
        {
            Name = name;
            Sheet = sheet;
            _issues = issues;
            if (sheet is null) return;
            // Headings are indexed by Key, and when two headings share a key the first column
            // wins.
            for (var i = 0; i < sheet.Columns.Count; i++)
                _map.TryAdd(Key(sheet.Columns[i]), i);
        }

        public string Name { get; }
        public Sheet? Sheet { get; }
        /// <summary>
        /// A sheet with only a heading row counts as absent.
        /// </summary>
        public bool Present => Sheet is not null && Sheet.Rows.Count > 0;

        public IEnumerable<SheetRow> Rows()
        {
            if (Sheet is null) yield break;
            // The line is the row's position in the spreadsheet: the heading is row 1, so the
            // first data row is 2.
            for (int i = 0; i < Sheet.Rows.Count; i++)
                yield return new SheetRow(Sheet.Name, i + 2, Sheet.Rows[i], _map, _issues);
        }

        /// <summary>
        /// Table-level issues are fatal. They carry the sheet's own name, or the name asked for
        /// when no sheet was found.
        /// </summary>
        public void Reject(int line, string value, string problem)
            => _issues.Add(new ParseIssue { Sheet = Sheet?.Name ?? Name, Line = line, Value = value, Problem = problem, Fatal = true });
    }

    private sealed class SheetRow
    {
        private string sheet;
        private int line;
        private IReadOnlyList<string> cells;
        private IReadOnlyDictionary<string, int> map;
        private List<ParseIssue> issues;
        public SheetRow(string sheet, int line, IReadOnlyList<string> cells, IReadOnlyDictionary<string, int> map, List<ParseIssue> issues)
        { this.sheet = sheet; this.line = line; this.cells = cells; this.map = map; this.issues = issues; }

        public int Line => line;
        /// <summary>
        /// Blank looks at the untrimmed cells, so a row of spaces is not blank even though Text
        /// reads each of its cells as empty.
        /// </summary>
        public bool Blank => cells.All(c => c.Length == 0);

        public bool Has(string column) => Text(column).Length > 0;

        /// <summary>
        /// An unknown column, or a row shorter than the headings, reads as an empty string rather
        /// than throwing.
        /// </summary>
        public string Text(string column)
            => map.TryGetValue(Key(column), out var i) && i < cells.Count ? cells[i].Trim() : "";

        /// <summary>
        /// An empty cell reads as 0 with no issue. Unreadable text also gives 0 but adds a warning
        /// naming the column. A readable value is passed through Engine.R2 before it is returned.
        /// </summary>
        public double Num(string column)
        {
            var raw = Text(column);
            if (raw.Length == 0) return 0;
            var n = Read(raw);
            if (n is null) { Warn(column + " is not a number — taken as 0"); return 0; }
            return Engine.R2(n.Value);
        }

        /// <summary>
        /// Math.Round with no mode given rounds a value exactly halfway to the even neighbour.
        /// </summary>
        public int Int(string column) => (int)Math.Round(Num(column));

        /// <summary>
        /// Amount and Count keep an empty cell as null, for optional fields that must not turn into
        /// 0.
        /// </summary>
        public double? Amount(string column) => Text(column).Length == 0 ? null : Num(column);
        public int? Count(string column) => Text(column).Length == 0 ? null : Int(column);

        /// <summary>
        /// A blank cell, No, or an unknown word all give false.
        /// </summary>
        public bool Bool(string column) => Tri(column) == true;

        public bool? Tri(string column)
        {
            // Key lets YES, Y or Active. match. Anything else, blank included, is null, which lets
            // a caller tell an unset flag from No.
            return Key(Text(column)) switch
            {
                "yes" or "true" or "on" or "active" or "1" or "y" => true,
                "off" or "no" or "false" or "inactive" or "0" or "n" => false,
                _ => null,
            };
        }

        public string Date(string column)
        {
            var raw = Text(column);
            // Tried in order. First, a value that starts with a valid year-month-day date keeps
            // only its first ten characters, so any time after it is dropped. Next, a number
            // strictly between 60 and 100,000 is taken as a spreadsheet serial. Then the day-first
            // formats below are tried, and unreadable text is kept as written, with a warning.
            if (raw.Length == 0) return "";
            // Already in the app's own format; the value is read out rather than parsed, so there is
            // no date arithmetic to get wrong.
            if (raw.Length >= 10 && raw[4] == '-' && raw[7] == '-' && DateTime.TryParseExact(raw[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out _))
                return raw[..10];
            // A date cell can hold a spreadsheet serial number.
            if (double.TryParse(raw, NumberStyles.Float, Inv, out var serial) && serial is > 60 and < 100_000)
                return DateTime.FromOADate(serial).ToString("yyyy-MM-dd", Inv);
            // The formats are tried in order, and each one puts the day before the month. Month
            // names are matched in the invariant culture's English abbreviations.
            foreach (var fmt in new[] { "dd-MM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "d-M-yyyy", "yyyy/MM/dd", "dd-MMM-yyyy", "dd MMM yyyy" })
                if (DateTime.TryParseExact(raw, fmt, Inv, DateTimeStyles.None, out var d))
                    return d.ToString("yyyy-MM-dd", Inv);
            Warn(column + " '" + raw + "' is not a date this can read — left as it was written");
            return raw;
        }

        public List<string> Many(string column)
        {
            var raw = Text(column);
            // The parts are trimmed and empty ones dropped, so a| |b gives a and b.
            return raw.Length == 0 ? [] : [.. raw.Split(Joiner).Select(v => v.Trim()).Where(v => v.Length > 0)];
        }

        public void Reject(string problem) => Add(problem, fatal: true);

        private void Warn(string problem) => Add(problem, fatal: false);

        /// <summary>
        /// Value is the row's first non-empty cell, usually its id, so each issue can be traced
        /// back to its row.
        /// </summary>
        private void Add(string problem, bool fatal)
            => issues.Add(new ParseIssue { Sheet = sheet, Line = line, Value = cells.FirstOrDefault(c => c.Length > 0) ?? "", Problem = problem, Fatal = fatal });

        /// <summary>
        /// A number with its punctuation on it: only the digits, the point and the minus are kept, so
        /// "12,500" and "₹4500" read as numbers. A lone dash is 0; anything else unreadable is null.
        /// </summary>
        /// <remarks>The item sheet's rule, so a rate reads the same in either import.</remarks>
        private static double? Read(string raw) => ItemSheet.ReadNumber(raw);
    }

    /// <summary>
    /// The tally for one sheet of records keyed by id: how many were added, changed and skipped.
    /// </summary>
    private sealed class Part(string name, IEnumerable<string> here)
    {
        private readonly string _name = name;
        private int added, changed, skipped;
        /// <summary>
        /// Ids on this computer are compared without case, so ABC in the sheet counts as changing
        /// abc here.
        /// </summary>
        private readonly HashSet<string> _here = new(here, StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether a row with this id is to be taken in. The verdict owns its own tally.</summary>
        public bool Accept(SheetRow row, string id, string what)
        {
            // A row without an id is refused and counted as skipped.
            if (id.Length == 0) { skipped++; row.Reject("A " + what + " needs its id — it is what everything else points at"); return false; }
            // The first row with a given id wins, and later rows with that id, in any case, are
            // refused as duplicates.
            if (!_seen.Add(id)) { skipped++; row.Reject(id + " is on this sheet more than once"); return false; }
            // An accepted id counts as changed when this computer already has it and as added
            // otherwise, so a sheet of 5 rows with 2 known ids gives 2 changed and 3 added.
            if (_here.Contains(id)) changed++; else added++;
            return true;
        }

        /// <summary>
        /// Takes back a row that Accept already counted, once it proves unusable: it is counted as
        /// skipped instead.
        /// </summary>
        public void Undo(SheetRow row, string id, string why)
        {
            // Undo reverses the count that Accept made for this same id and drops the id from the
            // seen set, so a later row with that id can still be taken.
            if (_here.Contains(id)) changed--; else added--;
            _seen.Remove(id);
            skipped++;
            row.Reject(why);
        }

        public ShopBookSection Section => new() { Name = _name, Added = added, Changed = changed, Skipped = skipped };
    }

    /// <summary>
    /// The rows of a child sheet, gathered by the parent each one names.
    /// </summary>
    private sealed class Brood<T>
    {
        private Table table;
        private string parentColumn;
        private readonly Dictionary<string, List<T>> _under;
        /// <summary>
        /// This remembers the line of each parent's first child row, so an orphan report can point
        /// at a real row.
        /// </summary>
        private readonly Dictionary<string, int> _line;

        public Brood(Table table, string parentColumn)
        {
            this.table = table; this.parentColumn = parentColumn;
            _under = new Dictionary<string, List<T>>();
            _line = new Dictionary<string, int>();
        }

        public void Gather(Func<SheetRow, T> read)
        {
            foreach (var row in table.Rows())
            {
                if (row.Blank) continue;
                var parent = row.Text(parentColumn);
                // A child row with no parent id is dropped without an issue.
                if (parent.Length == 0) continue;
                // Parent ids are matched exactly, case included, since the dictionaries use the
                // default comparer.
                if (!_under.TryGetValue(parent, out var list)) { _under[parent] = list = []; _line[parent] = row.Line; }
                list.Add(read(row));
            }
        }

        public List<T> Taken(string parent)
        {
            // Taking removes the parent's rows, so a second call for the same id gets an empty
            // list and whatever is left afterwards is exactly the orphans.
            if (!_under.Remove(parent, out var list)) return [];
            _line.Remove(parent);
            return list;
        }

        /// <summary>Reports the rows whose parent was never taken.</summary>
        public void Orphans(string what)
        {
            // One fatal issue is added for each orphaned parent, at the line of its first child
            // row, with the number of rows that name it.
            foreach (var (parent, list) in _under)
                table.Reject(_line.GetValueOrDefault(parent, 2), parent,
                    $"{list.Count} {(list.Count == 1 ? "row names" : "rows name")} a {what} ({parent}) that is not in this workbook");
        }
    }

    /// <summary>
    /// One value of a flattened setting while it is put back together: a leaf, an object's named
    /// fields, or an array's numbered items.
    /// </summary>
    private sealed class Node
    {
        public string? Leaf { get; set; }

        private readonly Dictionary<string, Node> _fields = [];
        /// <summary>
        /// SortedDictionary keeps array items in index order, whatever order their keys arrived in.
        /// </summary>
        private readonly SortedDictionary<int, Node> _items = [];

        /// <summary>A named child, made on first use.</summary>
        public Node Field(string name) => _fields.TryGetValue(name, out var child) ? child : (_fields[name] = new Node());

        /// <summary>The array's children, zero-based.</summary>
        public Node Item(int index) => _items.TryGetValue(index, out var child) ? child : (_items[index] = new Node());

        public IReadOnlyDictionary<string, Node> Fields => _fields;

        /// <summary>The array's children, in index order.</summary>
        public IEnumerable<Node> Items => _items.Values;

        /// <summary>
        /// A node with any array item counts as a list, and Emit then writes it as an array.
        /// </summary>
        public bool IsList => _items.Count > 0;
    }

    /// <summary>Reads a boolean written as Yes/No, a number or a JSON true/false.</summary>
    private sealed class YesNoBool : JsonConverter<bool>
    {
        /// <summary>
        /// A number is true unless it is zero. A string is true only for yes, y, true, 1 or on
        /// after Key, so No or any unknown word is false. Every other token is false.
        /// </summary>
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.Number:
                    return reader.GetDouble() != 0;
                case JsonTokenType.String:
                    return Key(reader.GetString() ?? "") is "yes" or "y" or "true" or "1" or "on";
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writing always gives a JSON true or false; only reading accepts the other forms.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
            => writer.WriteBooleanValue(value);
    }
}

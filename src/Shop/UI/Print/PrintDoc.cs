/*
 * Turns a saved invoice into a read-only set of preformatted strings and flags that the print
 * layout binds to. Build looks up the billing branch, the party, stock units and catalogue items.
 * It then composes each printed piece through small static helpers: item rows, tax-summary rows,
 * payment descriptions, letterhead labels, numbered terms, and brand and finance marks. Brand and
 * finance colours come from hashing a name into a fixed palette, so a name always maps to the same
 * frozen brushes. All state is set through init; the only later change is the UPI QR image, which
 * is created on first read and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TellaLor.Shop.Models;

namespace TellaLor.Shop.UI.Print;

/// <summary>
/// The printable image of an invoice — every figure formatted once and handed to the layout
/// as plain text, so what prints is exactly what was built here.
/// </summary>
public sealed class PrintDoc
{
    // ── the shop's own letterhead ──────────────────────────────────────────
    public ImageSource Logo { init; get; }       // null when no logo was drawn

    /// <summary>
    /// Derived from Logo, so the layout can hide the logo slot without a null check of its own.
    /// </summary>
    public bool HasLogo => Logo != null;
    public string ShopName { init; get; } = "";
    public string Tagline { init; get; } = "";
    public string ShopAddress { init; get; } = "";
    public string ShopCity { init; get; } = "";
    public string ShopCityPin { init; get; } = "";
    public string ShopContact { init; get; } = "";   // Phone | Email
    public string ShopMobile { init; get; } = "";   // phone alone

    public string ShopTax { init; get; } = "";       // GSTIN | State
    public string ShopGstinOnly { init; get; } = "";

    // ── the bill ───────────────────────────────────────────────────────────
    public string No { init; get; } = "";
    /// <summary>
    /// The default already reads in capitals, and Build always overwrites it with the copy argument
    /// upper-cased, so both paths print the same casing.
    /// </summary>
    public string Copy { init; get; } = "ORIGINAL FOR BUYER";
    public string Date { init; get; } = "";
    public string Time { init; get; } = "";
    /// <summary>
    /// Inside this class the simple name DateTime resolves to this property, so any use of the
    /// System.DateTime type here must be qualified.
    /// </summary>
    public string DateTime { init; get; } = "";
    public string PlaceOfSupply { init; get; } = "";
    public string Salesperson { init; get; } = "";
    /// <summary>
    /// Filled by Build with one Describe result per payment, joined by a comma and two spaces; no
    /// payments gives an empty string.
    /// </summary>
    public string Modes { init; get; } = "";
    /// <summary>
    /// The text is always filled, even for a zero due; Owing is the flag that decides whether it
    /// shows.
    /// </summary>
    public string BalanceDue { init; get; } = "";
    public bool Owing { init; get; } = false;

    // ── party ──────────────────────────────────────────────────────────────
    public string PartyName { init; get; } = "";
    public string PartyAddress { init; get; } = "";   // one line, city + pin folded in
    public string PartyMobile { init; get; } = "";
    /// <summary>The mobile on its own.</summary>
    public string PartyMobileOnly { init; get; } = "";
    public string PartyGstin { init; get; } = "";
    /// <summary>"GSTIN: …" or "GSTIN: Unregistered Consumer".</summary>
    public string PartyGstinLine { init; get; } = "";
    /// <summary>
    /// Taken from the GSTIN stored on the invoice, not from the party record, so it reflects the
    /// buyer as billed.
    /// </summary>
    public bool PartyRegistered { init; get; } = false;

    // ── the lines ──────────────────────────────────────────────────────────
    public List<PrintLine> Lines { init; get; } = [];

    // ── the tax block ──────────────────────────────────────────────────────
    public List<PrintTaxRow> TaxRows { init; get; } = [];
    public bool HasIgst { init; get; }
    /// <summary>
    /// The exact complement of HasIgst, so a bill shows either the CGST/SGST pair or IGST, never
    /// both or neither.
    /// </summary>
    public bool HasCgst => !HasIgst;
    public bool HasDiscount { init; get; }
    public bool HasOtherCharges { init; get; }
    /// <summary>
    /// Tested with != 0 rather than &gt; 0 because a round-off can be negative.
    /// </summary>
    public bool HasRoundOff { init; get; }
    public bool HasExchange { init; get; }

    public string Taxable { init; get; } = "";
    public string TaxableRs { init; get; } = "";
    public string Cgst { init; get; } = "";
    public string Sgst { init; get; } = "";
    public string Igst { init; get; } = "";
    public string CgstRs { init; get; } = "";
    public string SgstRs { init; get; } = "";
    public string IgstRs { init; get; } = "";

    public string Discount { init; get; } = "";
    public string OtherCharges { init; get; } = "";
    public string RoundOff { init; get; } = "";
    public string GrandTotal { init; get; } = "";
    public string Exchange { init; get; } = "";
    public string NetPayable { init; get; } = "";

    public string InWords { init; get; } = "";

    // ── bank ───────────────────────────────────────────────────────────────
    public string BankLine1 { init; get; } = "";      // A/C Name
    public string BankLine2 { init; get; } = "";      // Bank | A/C No
    public string Ifsc { init; get; } = "";
    public string Upi { init; get; } = "";
    public string Jurisdiction { init; get; } = "";
    /// <summary>The shop's UPI id, bare.</summary>
    public string UpiId { init; get; } = "";

    // ── terms · declaration · strip ────────────────────────────────────────
    public List<string> Terms { init; get; } = [];
    public string Declaration { init; get; } = "";
    /// <summary>
    /// Build trims Declaration, so a declaration of only spaces counts as absent.
    /// </summary>
    public bool HasDeclaration => Declaration.Length > 0;
    public string Strip { init; get; } = "";
    public bool HasStrip => Strip.Length > 0;

    // ── bill-signed-by · the brands on that line ───────────────────────────
    /// <summary>"For {shop}" and the thank-you line.</summary>
    public string ForShop { init; get; } = "";
    public string ThankYou { init; get; } = "";
    public List<PrintBrand> BrandMarks { init; get; } = [];
    public string BrandNames { init; get; } = "";   // "Samsung · HMD · JBL"
    public string BrandCaption => "AUTHORISED DEALER FOR";
    public bool HasBrandMarks => BrandMarks.Count > 0;
    public bool HasBrandNames => BrandNames.Length > 0 && Strip.Length == 0;   // a handwritten strip replaces it

    // ── and who a customer's money goes to ─────────────────────────────────
    public List<PrintFinance> FinanceMarks { init; get; } = [];
    public string FinanceNames { init; get; } = "";
    public string FinanceCaption => "FINANCE AVAILABLE FROM";
    public bool HasFinanceMarks => FinanceMarks.Count > 0;
    public bool HasFinanceNames => FinanceNames.Length > 0;

    // ── the UPI QR ─────────────────────────────────────────────────────────
    private ImageSource _upiQr;
    /// <summary>
    /// When UpiLink is empty this returns null and never builds an image; otherwise the image is
    /// created on the first read and kept in _upiQr. Reading HasUpiQr is enough to trigger that
    /// build.
    /// </summary>
    public ImageSource UpiQrImage => UpiLink.Length > 0 ? (_upiQr ??= UpiQr.Image(UpiLink)) : null;
    public bool HasUpiQr => UpiQrImage != null;

    public string UpiLink { init; get; } = "";
    public string UpiQrCaption { init; get; } = "";

    /// <summary>
    /// Build trims Strip, so this is true only for a non-blank strip on a bill with no brand
    /// entries.
    /// </summary>
    public bool StripInWords => HasStrip && BrandMarks.Count == 0;   // words only when there are no logos to carry the brands

    public static PrintDoc Build(Invoice invoice, ShopData data, string copy = "Original for buyer")
    {
        // The branch that issues the bill is chosen by the invoice's godown, so letterhead, bank
        // and terms below all come from that branch.
        Company shop = Branches.BillFrom(data, invoice.GodownId);
        // Falls back to an empty party, so a missing or deleted party never leaves the buyer
        // block null.
        Party p = data.Parties.FirstOrDefault(x => x.Id == invoice.PartyId)
                  ?? new Party();
        // GroupBy then First keeps the first record for a repeated id, where a plain ToDictionary
        // would throw on the duplicate key.
        var unitById = data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        var itemById = data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        bool igst = invoice.InterState;

        // Folds city and pin into one line, e.g. Address "12 Main Rd", City "Pune", Pin "411001"
        // gives "12 Main Rd, Pune — 411001"; a blank city or pin drops its part and separator.
        string pAddress = string.Join("", [p.Address,
            p.City.Length > 0 ? $", {p.City}" : "",
            p.Pin.Length > 0 ? $" — {p.Pin}" : ""]);

        List<PrintLine> lines = [];
        for (int n = 0; n < invoice.Lines.Count; n++)
        {
            InvoiceLine line = invoice.Lines[n];
            // Only the first unit on a line is printed; ut stays null when the line has no units
            // or the first id is not in stock.
            StockUnit ut = line.UnitIds.Count > 0 && unitById.TryGetValue(line.UnitIds[0], out StockUnit u0) ? u0 : null;
            // An IMEI1 wins over the serial: "IMEI: a / b" when both IMEIs exist, "IMEI: a" with
            // one, otherwise "SN: " followed by the serial.
            string numbers = ut == null ? "" : ut.Imei1.Length > 0
                ? "IMEI: " + ut.Imei1 + (ut.Imei2.Length > 0 ? " / " + ut.Imei2 : "")
                : "SN: " + ut.Serial;
            // A compact form for narrow layouts: no space after the colon and never the second
            // IMEI.
            string shortNumbers = ut == null ? "" : ut.Imei1.Length > 0 ? "IMEI:" + ut.Imei1 : "SN:" + ut.Serial;

            // cat stays null for an unknown item, and the null-conditional accesses below then
            // print empty brand, model and variant.
            itemById.TryGetValue(line.ItemId, out Item cat);   // make, model, variant — its own columns

            // Index is 1-based. For HalfRate, Paise picks the second Fmt argument: a 5% rate
            // halves to 2.5, Paise gives true, so the fraction is kept; an 18% rate halves to 9,
            // Paise gives false.
            lines.Add(new PrintLine
            {
                Index = (n + 1).ToString(),
                Name = line.Name,
                Brand = cat?.Brand.Trim() ?? "",
                Model = cat?.Model.Trim() ?? "",
                Variant = cat?.Variant.Trim() ?? "",
                Numbers = numbers,
                ShortNumbers = shortNumbers,
                HasNumbers = numbers.Length > 0,
                Warranty = line.Warranty > 0 ? $"{line.Warranty} months" : "",
                HasWarranty = line.Warranty > 0,
                Hsn = line.Hsn,
                Qty = line.Qty.ToString(),
                Rate = Engine.Fmt(line.Rate, true),
                Taxable = Engine.Fmt(line.Taxable, true),
                Cgst = Engine.Fmt(line.Cgst, true),
                Sgst = Engine.Fmt(line.Sgst, true),
                Igst = Engine.Fmt(line.Igst, true),
                HalfRate = Engine.Fmt(line.TaxRate / 2, Paise(line.TaxRate / 2)) + "%",
                FullRate = Engine.Fmt(line.TaxRate, false) + "%",
                Total = Engine.Fmt(line.Total, true)
            });
        }

        // One row per rate in the invoice's tax summary; the row total is the sum of the three
        // taxes, passed through Engine.R2 before formatting.
        List<PrintTaxRow> taxRows = [.. invoice.TaxSummary.Select(t => new PrintTaxRow
        {
            Rate = Engine.Fmt(t.Rate, false) + "%",
            Taxable = Engine.Fmt(t.Taxable, true),
            Cgst = Engine.Fmt(t.Cgst, true),
            Sgst = Engine.Fmt(t.Sgst, true),
            Igst = Engine.Fmt(t.Igst, true),
            Total = Engine.Fmt(Engine.R2(t.Cgst + t.Sgst + t.Igst), true)
        })];

        string modes = string.Join(",  ", invoice.Payments.Select(Describe));
        // "Store" stands in when no salesperson was recorded.
        string clerk = invoice.Salesperson.Length > 0 ? invoice.Salesperson : "Store";

        // Three cases: no state gives an empty line, a state without a code gives "State: X", and
        // both give "State: X (Code: C)".
        string stateLine = string.IsNullOrWhiteSpace(shop.State) ? ""
            : string.IsNullOrWhiteSpace(shop.StateCode) ? "State: " + shop.State.Trim()
            : $"State: {shop.State.Trim()} (Code: {shop.StateCode.Trim()})";
        // The branch city is the fallback court; when both are blank, Jurisdiction below stays
        // empty and TermsOf adds no jurisdiction term.
        string court = shop.Jurisdiction.Length > 0 ? shop.Jurisdiction.Trim() : shop.City.Trim();

        // Computed once so BrandMarks and BrandNames always list the same brands in the same
        // order.
        List<PrintBrand> makes = Makes(data);

        // With no Settings, UpiLink is empty, so no QR is built. The QR amount is the due when
        // positive, else 0. Finance marks and names are both gated by FinanceOn, and the names
        // come straight from data.Finance rather than the filtered Financiers list.
        return new PrintDoc
        {
            ShopName = shop.Name,
            Logo = Images.FromBase64(shop.Logo),
            Tagline = shop.Tagline,
            ShopAddress = shop.Address,
            ShopCity = shop.City,
            ShopMobile = shop.Mobile,
            ShopCityPin = Joined(" — ", shop.City, shop.Pin),
            ShopContact = Joined(" | ", Labelled("Phone", shop.Mobile), Labelled("Email", shop.Email)),
            ShopTax = Joined(" | ", Labelled("GSTIN", shop.Gstin), stateLine),
            ShopGstinOnly = Labelled("GSTIN", shop.Gstin),

            No = invoice.No,
            Copy = copy.ToUpperInvariant(),
            Date = Engine.Dmy(invoice.Date),
            Time = invoice.Time,
            DateTime = $"{Engine.Dmy(invoice.Date)} {invoice.Time}",
            PlaceOfSupply = invoice.PlaceOfSupply,
            Salesperson = clerk,
            Modes = modes,
            BalanceDue = $"Balance Due on Credit: {Engine.Rs(invoice.Due, false)}",
            Owing = invoice.Due > 0,

            PartyName = p.Name,
            PartyAddress = pAddress,
            PartyMobile = $"Mobile: {p.Mobile}",
            PartyMobileOnly = p.Mobile,
            PartyGstin = invoice.Gstin,
            PartyGstinLine = $"GSTIN: {(invoice.Gstin.Length > 0 ? invoice.Gstin : "Unregistered Consumer")}",
            PartyRegistered = invoice.Gstin.Length > 0,

            Lines = lines,
            TaxRows = taxRows,
            HasIgst = igst,
            Taxable = Engine.Fmt(invoice.Taxable, true),
            TaxableRs = Engine.Rs(invoice.Taxable, false),
            Cgst = Engine.Fmt(invoice.Cgst, true),
            Sgst = Engine.Fmt(invoice.Sgst, true),
            Igst = Engine.Fmt(invoice.Igst, true),
            CgstRs = Engine.Rs(invoice.Cgst, false),
            SgstRs = Engine.Rs(invoice.Sgst, false),
            IgstRs = Engine.Rs(invoice.Igst, false),

            Discount = Engine.Rs(invoice.Discount, false),
            HasDiscount = invoice.Discount > 0,
            OtherCharges = Engine.Rs(invoice.OtherCharges, false),
            HasOtherCharges = invoice.OtherCharges > 0,
            RoundOff = Engine.Fmt(invoice.RoundOff, true),
            HasRoundOff = invoice.RoundOff != 0,
            GrandTotal = Engine.Rs(invoice.GrandTotal, false),
            Exchange = Engine.Rs(invoice.Exchange, false),
            HasExchange = invoice.Exchange > 0,
            NetPayable = Engine.Rs(invoice.NetPayable, false),
            InWords = Engine.Words(invoice.NetPayable),

            BankLine1 = Labelled("A/C Name", shop.Name),
            BankLine2 = Joined(" | ", Labelled("Bank", shop.Bank), Labelled("A/C No", shop.AcNo)),
            Ifsc = Labelled("IFSC", shop.Ifsc),
            Upi = Labelled("UPI", shop.Upi),
            Jurisdiction = court.Length > 0 ? $"Subject to {court} jurisdiction only." : "",
            UpiId = shop.Upi.Trim(),
            UpiLink = data.Settings?.Invoice.ShowUpiQr ?? false
                          ? UpiQr.Link(shop.Upi, shop.Name,
                              invoice.Due > 0 ? invoice.Due : 0,
                              $"Bill {invoice.No}")
                          : "",
            UpiQrCaption = invoice.Due > 0 ? $"Scan to pay {Engine.Rs(invoice.Due, false)} by UPI" : "Scan to pay by UPI",

            Terms = TermsOf(shop, court),
            Declaration = shop.Declaration.Trim(),
            Strip = shop.Strip.Trim(),
            BrandMarks = makes,
            BrandNames = string.Join(" · ", makes.Select(b => b.Name)),
            FinanceMarks = FinanceOn(data) ? Financiers(data) : [],
            FinanceNames = FinanceOn(data)
                ? string.Join(" · ", data.Finance.Select(f => f.Name.Trim()).Where(n => n.Length > 0))
                : "",
            ForShop = $"For {shop.Name}",
            ThankYou = $"Thank you for visiting {shop.Name}!"
        };
    }

    /// <summary>
    /// Hidden marks are matched trimmed and case-insensitively, so hiding "jbl" removes "JBL";
    /// blank names are dropped and data.Brands order is kept.
    /// </summary>
    private static List<PrintBrand> Makes(ShopData data)
    {
        var hidden = data.BrandMarks.Where(b => b.Hidden).Select(b => b.Brand.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. data.Brands.Select(b => b.Trim()).Where(b => b.Length > 0 && !hidden.Contains(b))
            .Select(b => new PrintBrand { Name = b, Ink = Ink(b), Wash = Wash(b) })];
    }

    /// <summary>
    /// Ten pairs of a dark ink for text and a light wash for its background; Slot indexes into this
    /// array.
    /// </summary>
    private static readonly (string Ink, string Wash)[] Palette =
    [
        ("#1d4ed8", "#eff6ff"), ("#b91c1c", "#fef2f2"), ("#15803d", "#f0fdf4"), ("#a16207", "#fefce8"),
        ("#7e22ce", "#faf5ff"), ("#0f766e", "#f0fdfa"), ("#c2410c", "#fff7ed"), ("#be185d", "#fdf2f8"),
        ("#4338ca", "#eef2ff"), ("#0369a1", "#f0f9ff")
    ];
    /// <summary>
    /// A 32-bit FNV-1a hash over the lower-cased UTF-16 characters, reduced modulo the palette size
    /// to a slot from 0 to 9. Lower-casing makes "Samsung" and "SAMSUNG" share a colour. The
    /// multiply relies on unsigned wraparound.
    /// </summary>
    private static int Slot(string name)
    {
        uint h = 2166136261;
        foreach (char c in name.ToLowerInvariant()) h = (h ^ c) * 16777619;
        return (int)(h % (uint)Palette.Length);
    }
    /// <summary>
    /// Each call builds a new frozen brush; equal names give equal colours, not the same brush
    /// instance.
    /// </summary>
    private static Brush Ink(string name) => Frozen(Palette[Slot(name)].Ink);
    private static Brush Wash(string name) => Frozen(Palette[Slot(name)].Wash);
    /// <summary>
    /// Any name gets the same stable ink as a brand on the bill, since both come from Slot().
    /// </summary>
    public static Brush InkFor(string name) => Ink(name ?? "");
    /// <summary>
    /// A null name is treated as empty, so it still lands on a fixed slot instead of throwing.
    /// </summary>
    public static Brush WashFor(string name) => Wash(name ?? "");

    /// <summary>
    /// Freezing makes the brush immutable and usable from threads other than the one that created
    /// it.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Missing settings count as switched on here, while the UPI QR in Build counts missing
    /// settings as off.
    /// </summary>
    private static bool FinanceOn(ShopData data) =>
        (data.Settings?.Features.EmiSale ?? true) && (data.Settings?.Invoice.FinanceBand ?? true);

    /// <summary>
    /// Entries with neither a name nor a logo are dropped. OrderByDescending is stable, so entries
    /// with logos come first and each group keeps the data.Finance order.
    /// </summary>
    private static List<PrintFinance> Financiers(ShopData data) =>
        [.. data.Finance.Select(f => new PrintFinance
        {
            Name = f.Name.Trim(),
            Logo = Images.FromBase64(f.Logo),
            Ink = Ink(f.Name.Trim()),
            Wash = Wash(f.Name.Trim())
        }).Where(f => f.Name.Length > 0 || f.HasLogo).OrderByDescending(f => f.HasLogo)];

    /// <summary>
    /// Splitting on '\n' and trimming also removes a trailing '\r', so either line ending works.
    /// The built-in defaults and the jurisdiction term are used only when the branch has no
    /// non-blank terms of its own.
    /// </summary>
    private static List<string> TermsOf(Company c, string court)
    {
        List<string> terms = [.. c.Terms.Split('\n').Select(t => t.Trim()).Where(t => t.Length > 0)];
        if (terms.Count == 0)
        {
            terms =
            [
                "Goods once sold will not be taken back without original tax invoice.",
                "Warranty is covered directly by the respective manufacturer service centers.",
                "Physical, liquid damage and burnt parts carry no warranty."
            ];
            if (court.Length > 0)
                terms.Add($"Subject to {court} jurisdiction only.");
        }
        // Numbers the terms as they stand, e.g. "1. Goods once sold…".
        return [.. terms.Select((t, i) => $"{i + 1}. {t}")];
    }

    /// <summary>
    /// A blank value gives an empty string, which Joined then skips, so no bare "IFSC:" is printed.
    /// </summary>
    private static string Labelled(string label, string value) =>
        string.IsNullOrWhiteSpace(value) ? "" : label + ": " + value.Trim();

    /// <summary>
    /// Blank parts are skipped, so separators never dangle: Joined(" — ", "Pune", "") gives "Pune".
    /// </summary>
    private static string Joined(string separator, params string[] parts) =>
        string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

    /// <summary>
    /// True when v is at least 0.005 from the nearest whole number, e.g. 2.5 gives true and 9.001
    /// gives false.
    /// </summary>
    private static bool Paise(double v) => Math.Abs(v - Math.Round(v)) >= 0.005;

    private static string Describe(InvoicePayment p)
    {
        // The mode is upper-cased only for the heading; a blank mode prints as "OTHER".
        string head = $"{(p.Mode.Length > 0 ? p.Mode : "other").ToUpperInvariant()} (₹{Engine.Fmt(p.Amount, false)})";
        List<string> extra = [];
        if (!string.IsNullOrWhiteSpace(p.Finance))
        {
            // Finance details are added only when a financier is named; nullable EMI and extra
            // amounts that are null or not positive fail the "is > 0" test and are left out.
            extra.Add(p.EmiMonths > 0 ? $"{p.Finance}, {p.EmiMonths} months" : p.Finance);
            if (p.EmiAmount is > 0)
                extra.Add($"EMI ₹{Engine.Fmt(p.EmiAmount.Value, Paise(p.EmiAmount.Value))}");
            if (p.ExtraAmount is > 0)
                extra.Add($"Extra ₹{Engine.Fmt(p.ExtraAmount.Value, Paise(p.ExtraAmount.Value))}");
        }
        if (!string.IsNullOrWhiteSpace(p.CardType)) extra.Add(p.CardType);
        if (!string.IsNullOrWhiteSpace(p.Bank)) extra.Add(p.Bank);
        if (!string.IsNullOrWhiteSpace(p.Auth)) extra.Add(p.Auth);
        // A reference equal to the auth code is skipped so the same number is not printed twice.
        // The switch matches the mode case-sensitively, so only the lower-case modes get a "UTR",
        // "Cheque", "Loan" or bank prefix.
        if (!string.IsNullOrWhiteSpace(p.Ref) && p.Ref != p.Auth)
            extra.Add(p.Mode switch
            {
                "upi" => "UTR " + p.Ref,
                "cheque" => "Cheque " + p.Ref,
                "finance" => "Loan " + p.Ref,
                "bank" => (p.BankMode is { Length: > 0 } ? p.BankMode : "Ref") + " " + p.Ref,
                _ => p.Ref
            });
        // Details follow the head after " · ", e.g. a upi payment with reference 1234 prints as
        // "UPI (₹…) · UTR 1234".
        return extra.Count > 0 ? head + " · " + string.Join(" · ", extra) : head;
    }
}

/*
 * Holds the text-only shapes the print sheets bind to: every figure arrives already formatted as a
 * string, alongside a few flags. StatementDoc.Build is the only code here that computes anything.
 * It takes the party's rows from Ledger.For, sums both sides and reads the closing balance. It
 * turns each row into a numbered StatementLine and fills the letterhead through Join, which drops
 * blank pieces, and Mark, which makes the badge initials. Every property is init-only, so a built
 * object is not changed afterwards.
 */
namespace TellaLor.Shop.UI.Print;

public sealed class PrintLine
{
    // ------------------------------------------------------------ one invoice line, formatted for print
    public string Index { get; init; } = "";
    public string Name { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Model { get; init; } = "";
    public string Variant { get; init; } = "";
    /// <summary>
    /// These three flags follow the string they read and are true for any non-empty value,
    /// whitespace included; HasNumbers and HasWarranty below are set on their own, with nothing
    /// tying them to their strings.
    /// </summary>
    public bool HasBrand => Brand.Length > 0;
    public bool HasModel => Model.Length > 0;
    public bool HasVariant => Variant.Length > 0;
    public string Numbers { get; init; } = "";
    public string ShortNumbers { get; init; } = "";
    public bool HasNumbers { get; init; }
    public string Warranty { get; init; } = "";
    public bool HasWarranty { get; init; }
    public string Hsn { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Rate { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Cgst { get; init; } = "";
    public string Sgst { get; init; } = "";
    public string Igst { get; init; } = "";
    public string HalfRate { get; init; } = "";   // CGST / SGST percentage column
    public string FullRate { get; init; } = "";   // IGST percentage column
    public string Total { get; init; } = "";
}

public sealed class PrintFinance
{
    // -------------------------------------------------------------- one finance row on the invoice
    public string Name { get; init; } = "";
    // The logo, when there is one. Null makes the design print the name instead, so a missing
    // picture never removes who provided the finance.
    public System.Windows.Media.ImageSource? Logo { get; init; }
    /// <summary>
    /// HasLogo and NameOnly always hold opposite values, both read from Logo.
    /// </summary>
    public bool HasLogo => Logo is not null;
    public bool NameOnly => Logo is null;
    public System.Windows.Media.Brush? Ink { get; init; }
    public System.Windows.Media.Brush? Wash { get; init; }
}

public sealed class PrintBrand
{
    // One brand on the invoice, with its ink and wash colours.
    public string Name { get; init; } = "";
    public System.Windows.Media.Brush? Ink { get; init; }
    public System.Windows.Media.Brush? Wash { get; init; }
}

public sealed class PrintTaxRow
{
    // -------------------------------------------------------------- this rate's own total line
    public string Rate { get; init; } = "";
    public string Taxable { get; init; } = "";
    public string Cgst { get; init; } = "";
    public string Sgst { get; init; } = "";
    public string Igst { get; init; } = "";
    public string Total { get; init; } = "";
}

public sealed class StatementDoc
{
    // ------------------------------------------------------------- a party's statement, ready to print
    public string ShopMark { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string ShopAddress { get; init; } = "";
    public string ShopContact { get; init; } = "";
    public string PrintedOn { get; init; } = "";

    public string PartyKind { get; init; } = "";   // "Customer" or "Supplier", for the panel
    public string PartyName { get; init; } = "";
    public string PartyAddress { get; init; } = "";
    public string PartyContact { get; init; } = "";

    public string Covers { get; init; } = "";      // range text, or "No transactions yet"
    public string Entries { get; init; } = "";     // "3 entries"

    public string AnswerLine { get; init; } = "";  // "Amount to be received" / fully settled
    /// <summary>
    /// Owing is true only when the closing balance is above zero.
    /// </summary>
    public bool Owing { get; init; }
    public string OwedFigure { get; init; } = "";  // "₹14,372.00"
    public string OwedWords { get; init; } = "";   // "Rupees Fourteen Thousand Three Hundred Seventy-Two Only"

    public string BilledLabel { get; init; } = "";
    public string BilledTotal { get; init; } = "";
    public string SettledLabel { get; init; } = "";
    public string SettledTotal { get; init; } = "";
    public string BalanceTotal { get; init; } = "";

    public string DebitLabel { get; init; } = "";  // "Charged" / "Paid out"
    public string CreditLabel { get; init; } = ""; // "Received" / "Bill amount"

    /// <summary>
    /// One entry per ledger row, in the order Ledger.For returns them; empty when the party has no
    /// rows.
    /// </summary>
    public List<StatementLine> Lines { get; init; } = [];

    public string FooterCount { get; init; } = ""; // "Total of all 3 entries"
    public string DebitTotal { get; init; } = "";
    public string CreditTotal { get; init; } = "";
    public string ClosingTotal { get; init; } = "";

    public string ShopSignature { get; init; } = "";

    /// <summary>
    /// Customer and supplier statements share the same debit and credit sums and differ only in
    /// labels and in which sum counts as billed and which as settled.
    /// </summary>
    public static StatementDoc Build(Models.ShopData data, Models.Party party)
    {
        var company = data.Company;
        // Any Type other than exactly "customer" is treated as a supplier.
        var isCustomer = party.Type == "customer";

        var rows = Ledger.For(data, party).ToList();
        // Each side is rounded through Engine.R2 once, after summing, rather than row by row.
        var debitSum = Engine.R2(rows.Sum(r => r.Debit));
        var creditSum = Engine.R2(rows.Sum(r => r.Credit));
        // Only the customer's billed label uses this: with any sale or purchase row it reads
        // "Total billed and charged", otherwise "Total goods billed".
        var hasBillingLegs = rows.Any(r => r.Kind is Ledger.Kind.Sale or Ledger.Kind.Purchase);
        // The running balance after the last row is the closing figure; with no rows the party's
        // stored Balance is used instead.
        var closing = rows.Count > 0 ? rows[^1].Running : party.Balance;
        // A closing balance at or below zero counts as nothing owed: closing -250 gives owedTo 0
        // and the settled message, while BalanceTotal still prints 250 through Math.Abs.
        var owedTo = Math.Max(0, closing);

        var lines = new List<StatementLine>();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Index counts from 1, an empty date prints as a dash, and Debit and Credit stay blank
            // unless above zero, so a row shows only the side it moved.
            lines.Add(new StatementLine
            {
                Index = (i + 1).ToString(),
                Date = r.Date.Length > 0 ? Engine.Dmy(r.Date) : "—",
                Ref = r.Ref,
                What = r.Description,
                Debit = r.Debit > 0 ? Engine.Fmt(r.Debit, true) : "",
                Credit = r.Credit > 0 ? Engine.Fmt(r.Credit, true) : "",
                Running = Engine.Fmt(r.Running, true)
            });
        }

        // Blank parts drop out, so a party with only a city gets just the city, with no stray
        // commas.
        var address = Join(", ", party.Address, party.City, party.State);

        // The pin is added after a dash even when every other address part is blank, and the
        // signature is just "For " when there is no company. Entries and FooterCount use the
        // singular only for exactly one row, as in "1 entry" against "3 entries".
        return new StatementDoc
        {
            ShopMark = Mark(company?.Name),
            ShopName = company?.Name ?? "",
            ShopAddress = Join(", ", company?.Address, company?.City, company?.District) +
                          (string.IsNullOrWhiteSpace(company?.Pin) ? "" : " — " + company!.Pin),
            ShopContact = Join(" · ",
                string.IsNullOrWhiteSpace(company?.Mobile) ? null : "Phone " + company!.Mobile,
                string.IsNullOrWhiteSpace(company?.Gstin) ? null : "GSTIN " + company!.Gstin),
            PrintedOn = "Printed on " + Engine.Dmy(Engine.Today),

            PartyKind = isCustomer ? "Customer" : "Supplier",
            PartyName = party.Name,
            PartyAddress = address,
            PartyContact = Join(" · ",
                string.IsNullOrWhiteSpace(party.Mobile) ? null : "Phone " + party.Mobile,
                string.IsNullOrWhiteSpace(party.Gstin) ? null : "GSTIN " + party.Gstin),

            Covers = rows.Count > 0 ? Engine.Dmy(rows[0].Date) + " to " + Engine.Dmy(rows[^1].Date) : "No transactions yet",
            Entries = rows.Count + (rows.Count == 1 ? " entry" : " entries"),

            AnswerLine = owedTo > 0
                ? (isCustomer ? "Amount to be received from the customer" : "Amount to be paid to the supplier")
                : "Nothing is pending. This account is fully settled.",
            Owing = owedTo > 0,
            OwedFigure = Engine.Rs(owedTo, false),
            OwedWords = "Rupees " + Engine.Words(owedTo),

            BilledLabel = isCustomer
                ? (hasBillingLegs ? "Total billed and charged" : "Total goods billed")
                : "Total goods purchased",
            BilledTotal = Engine.Rs(isCustomer ? debitSum : creditSum, false),
            SettledLabel = isCustomer ? "Total money received" : "Total money paid",
            SettledTotal = Engine.Rs(isCustomer ? creditSum : debitSum, false),
            BalanceTotal = Engine.Rs(Math.Abs(closing), false),

            DebitLabel = isCustomer ? "Charged" : "Paid out",
            CreditLabel = isCustomer ? "Received" : "Bill amount",

            Lines = lines,
            FooterCount = "Total of all " + rows.Count + (rows.Count == 1 ? " entry" : " entries"),
            DebitTotal = Engine.Fmt(debitSum, true),
            CreditTotal = Engine.Fmt(creditSum, true),
            ClosingTotal = Engine.Fmt(closing, true),
            ShopSignature = "For " + company?.Name
        };
    }

    // The first letters of the first two words of the shop's name, for the letterhead badge.
    static string Mark(string? name)
    {
        // Splits on spaces only and skips empty words, so w[0] always exists; "green valley
        // traders" gives "gvt", which is cut to "GV", and a null or blank name gives an empty
        // badge.
        var initials = string.Concat((name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]));
        return initials.Length <= 2 ? initials.ToUpperInvariant() : initials.Substring(0, 2).ToUpperInvariant();
    }

    /// <summary>
    /// Drops null, empty and whitespace-only parts before joining, so Join(", ", "A", null, " ",
    /// "C") gives "A, C" and all-blank input gives an empty string.
    /// </summary>
    static string Join(string separator, params string?[] parts) =>
        string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
}

using System.Text;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// Export sales or supplier bills as a Tally voucher file (Accounting Voucher
/// View): one voucher per bill, with the ledger masters those vouchers need
/// written ahead of them.
///
/// Every voucher carries a REMOTEID naming the bill it came from.
/// </summary>
public static class TallyExport
{
    public const string SalesVoucherType = "Sales";
    public const string PurchaseVoucherType = "Purchase";
    private const string WalkIn = "walkin";

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    private static readonly string[] SectionOrder =
        ["Customers", "Suppliers", "Sales ledgers", "Purchase ledgers",
         "GST ledgers", "Other ledgers"];

    /// <summary>Every ledger the sales export needs, in the order the mapping
    /// screen should show them.</summary>
    public static List<TallyLedger> Ledgers(ShopData data,
        IReadOnlyList<Invoice> bills) => Walk(data, bills, []).Ledgers;

    /// <summary>Every ledger the purchase export needs, in the order the mapping
    /// screen should show them.</summary>
    public static List<TallyLedger> Ledgers(ShopData data,
        IReadOnlyList<Purchase> bills) => Walk(data, [], bills).Ledgers;

    /// <summary>The Tally ledger a given ledger should resolve to.</summary>
    public static string NameOf(TallySettings? map, TallyLedger ledger) =>
        map?.Ledgers?.TryGetValue(ledger.Key, out var mapped) == true && mapped.Trim().Length > 0
            ? mapped.Trim()
            : ledger.Default;

    public static string Xml(ShopData data, IReadOnlyList<Invoice> bills,
        TallySettings? map) => Write(Walk(data, bills, []), map, TallyKind.Sales);

    public static string Xml(ShopData data, IReadOnlyList<Purchase> bills,
        TallySettings? map) => Write(Walk(data, [], bills), map, TallyKind.Purchases);

    /// <summary>The voucher type a kind of export posts as - the one set in the
    /// settings, or Tally's own default.</summary>
    public static string VoucherTypeOf(TallySettings? map, TallyKind kind)
    {
        // Any kind other than Sales is treated as a purchase.
        var type = kind != TallyKind.Sales ? map?.PurchaseVoucherType : map?.SalesVoucherType;
        if (!string.IsNullOrWhiteSpace(type))
            return type.Trim();
        return kind != TallyKind.Sales ? PurchaseVoucherType : SalesVoucherType;
    }

    private static string Write(Walked walked, TallySettings? map, TallyKind kind)
    {
        // The keys come from a dictionary, so ToDictionary cannot meet a duplicate here.
        var names = walked.Ledgers.ToDictionary(l => l.Key, l => NameOf(map, l));
        var type = VoucherTypeOf(map, kind);

        var b = new StringBuilder()
            .AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>")
            .AppendLine("<ENVELOPE>")
            .AppendLine(" <HEADER>")
            .AppendLine("  <TALLYREQUEST>Import Data</TALLYREQUEST>")
            .AppendLine(" </HEADER>")
            .AppendLine(" <BODY>")
            .AppendLine("  <IMPORTDATA>")
            .AppendLine("   <REQUESTDESC>")
            .AppendLine("    <REPORTNAME>Vouchers</REPORTNAME>")
            .AppendLine("    <STATICVARIABLES>");
        if (!string.IsNullOrWhiteSpace(map?.Company))
            b.AppendLine($"     <SVCURRENTCOMPANY>{X(map.Company.Trim())}</SVCURRENTCOMPANY>");
        // Every voucher carries a REMOTEID, and with DUPIGNORE Tally ignores a duplicate instead
        // of creating it again.
        b.AppendLine("     <IMPORTDUPS>@@DUPIGNORE</IMPORTDUPS>")
         .AppendLine("    </STATICVARIABLES>")
         .AppendLine("   </REQUESTDESC>")
         .AppendLine("   <REQUESTDATA>");

        // With no settings at all, masters are still written.
        if (map?.CreateLedgers ?? true)
        {
            // Masters go first and once per name - a second ledger with the
            // same name would be a different ledger that happens to print the
            // same, which is exactly the duplication this is here to avoid.
            var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in walked.Ledgers)
            {
                var name = names[l.Key];
                // Several keys can map to one name, and names are compared ignoring case. Only the
                // first ledger in display order writes the master, so its parent and tax details
                // are the ones Tally gets.
                if (!made.Add(name)) continue;
                LedgerMaster(b, name, l);
            }
        }

        foreach (var v in walked.Vouchers)
            Voucher(b, v, names, type);

        b.AppendLine("   </REQUESTDATA>")
         .AppendLine("  </IMPORTDATA>")
         .AppendLine(" </BODY>")
         .AppendLine("</ENVELOPE>");
        return b.ToString();
    }

    /// <summary>One ledger master. Parties carry their state and GST
    /// registration; tax ledgers carry their duty head and rate.</summary>
    private static void LedgerMaster(StringBuilder b, string name, TallyLedger l)
    {
        b.AppendLine("    <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">")
         .AppendLine($"     <LEDGER NAME=\"{X(name)}\" ACTION=\"Create\">")
         .AppendLine("      <NAME.LIST>")
         .AppendLine($"       <NAME>{X(name)}</NAME>")
         .AppendLine("      </NAME.LIST>")
         .AppendLine($"      <PARENT>{X(l.Parent)}</PARENT>");
        // Only party ledgers carry a state and a registration type. A party with no GSTIN is
        // written as Unregistered.
        if (l.Parent is "Sundry Debtors" or "Sundry Creditors")
        {
            if (l.State.Length > 0)
                b.AppendLine($"      <LEDSTATENAME>{X(l.State)}</LEDSTATENAME>");
            if (l.Gstin.Length > 0)
            {
                b.AppendLine("      <GSTREGISTRATIONTYPE>Regular</GSTREGISTRATIONTYPE>")
                 .AppendLine($"      <PARTYGSTIN>{X(l.Gstin)}</PARTYGSTIN>");
            }
            else
            {
                b.AppendLine("      <GSTREGISTRATIONTYPE>Unregistered</GSTREGISTRATIONTYPE>");
            }
        }
        if (l.DutyHead.Length > 0)
        {
            b.AppendLine("      <TAXTYPE>GST</TAXTYPE>")
             .AppendLine($"      <GSTDUTYHEAD>{l.DutyHead}</GSTDUTYHEAD>")
             .AppendLine($"      <RATEOFTAXCALCULATION>{Rate(l.TaxRate)}</RATEOFTAXCALCULATION>");
        }
        b.AppendLine("     </LEDGER>")
         .AppendLine("    </TALLYMESSAGE>");
    }

    private static void Voucher(StringBuilder b, Walked.Vch v,
        Dictionary<string, string> names, string type)
    {
        var party = names[v.PartyKey];
        b.AppendLine("    <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">")
         .AppendLine($"     <VOUCHER REMOTEID=\"{X(v.RemoteId)}\" VCHTYPE=\"{X(type)}\" " +
                     "ACTION=\"Create\" OBJVIEW=\"Accounting Voucher View\">")
         .AppendLine($"      <DATE>{v.Date.Replace("-", "")}</DATE>")
         .AppendLine($"      <EFFECTIVEDATE>{v.Date.Replace("-", "")}</EFFECTIVEDATE>")
         .AppendLine($"      <VOUCHERTYPENAME>{X(type)}</VOUCHERTYPENAME>")
         .AppendLine($"      <VOUCHERNUMBER>{X(v.Number)}</VOUCHERNUMBER>")
         .AppendLine($"      <REFERENCE>{X(v.Number)}</REFERENCE>")
         .AppendLine($"      <PARTYLEDGERNAME>{X(party)}</PARTYLEDGERNAME>");
        if (v.Gstin.Length > 0)
            b.AppendLine($"      <PARTYGSTIN>{X(v.Gstin)}</PARTYGSTIN>");
        if (v.State.Length > 0)
            b.AppendLine($"      <PLACEOFSUPPLY>{X(v.State)}</PLACEOFSUPPLY>");
        b.AppendLine($"      <NARRATION>{X(v.Narration)}</NARRATION>")
         .AppendLine("      <PERSISTEDVIEW>Accounting Voucher View</PERSISTEDVIEW>")
         .AppendLine("      <ISINVOICE>No</ISINVOICE>");

        foreach (var (key, amount) in v.Entries)
        {
            var isParty = key == v.PartyKey;
            b.AppendLine("      <ALLLEDGERENTRIES.LIST>")
             .AppendLine($"       <LEDGERNAME>{X(names[key])}</LEDGERNAME>")
             .AppendLine($"       <ISDEEMEDPOSITIVE>{(amount < 0 ? "Yes" : "No")}</ISDEEMEDPOSITIVE>")
             .AppendLine($"       <ISPARTYLEDGER>{(isParty ? "Yes" : "No")}</ISPARTYLEDGER>")
             .AppendLine($"       <AMOUNT>{amount.ToString("0.00", Inv)}</AMOUNT>")
             .AppendLine("      </ALLLEDGERENTRIES.LIST>");
        }

        b.AppendLine("     </VOUCHER>")
         .AppendLine("    </TALLYMESSAGE>");
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// The bills laid out as Tally entries, and the ledgers those entries use.
    ///
    /// Each entry's amount is signed the way Tally takes it - negative for a
    /// debit - and a round-off entry takes up whatever keeps a voucher from
    /// balancing exactly.
    /// </summary>
    private sealed class Walked
    {
        public List<Vch> Vouchers { get; } = [];
        private readonly Dictionary<string, TallyLedger> _byKey = [];

        /// <summary>The ledgers the vouchers use, in an order people can find
        /// them: the parties first, then sales and purchases, then tax, then
        /// the odds and ends.</summary>
        public List<TallyLedger> Ledgers => _byKey.Values
            .OrderBy(l => Array.IndexOf(SectionOrder, l.Section))
            .ThenBy(l => l.Key.StartsWith(WalkIn, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(l => l.Section is "Customers" or "Suppliers" ? l.What : "",
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.TaxRate)
            .ThenBy(l => l.Key, StringComparer.Ordinal)
            .ToList();

        public void Touch(string key, double amount, Func<TallyLedger> make,
            HashSet<string> seen)
        {
            // The factory only runs the first time a key appears, and later bills reuse that
            // ledger's details.
            if (!_byKey.TryGetValue(key, out var l)) _byKey[key] = l = make();
            // Amount adds the absolute value, so debits and credits both grow it. It is a volume
            // figure for the mapping screen, not a balance.
            l.Amount = Engine.R2(l.Amount + Math.Abs(amount));
            // The seen set is fresh for each bill, so Bills counts the bills that use a ledger,
            // not the number of entries.
            if (seen.Add(key)) l.Bills++;
        }

        public sealed class Vch
        {
            public string RemoteId { get; init; } = "";
            public string Date { get; init; } = "";
            public string Number { get; init; } = "";
            public string PartyKey { get; init; } = "";
            public string Gstin { get; init; } = "";
            public string State { get; init; } = "";
            public string Narration { get; init; } = "";
            public List<(string Key, double Amount)> Entries { get; } = [];
        }
    }

    private static Walked Walk(ShopData data, IReadOnlyList<Invoice> sales,
        IReadOnlyList<Purchase> purchases)
    {
        var w = new Walked();
        var parties = data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var partyNames = PartyNames(data.Parties);

        // Ordinal ordering by date and then number keeps the voucher order the same between runs
        // for the same bills.
        foreach (var bill in sales.OrderBy(i => i.Date, StringComparer.Ordinal)
                                  .ThenBy(i => i.No, StringComparer.Ordinal))
        {
            var v = new Walked.Vch
            {
                RemoteId    = "valvidor-sale-" + bill.No,
                Date        = bill.Date,
                Number      = bill.No,
                PartyKey    = SalePartyKey(bill, parties),
                Gstin       = bill.Gstin.Trim(),
                State        = StateOnly(bill.PlaceOfSupply),
                Narration   = "Valvidor sale bill " + bill.No
                              + (bill.Salesperson.Length > 0 ? $" - sold by {bill.Salesperson}" : ""),
            };

            var seen = new HashSet<string>();
            var party = parties.GetValueOrDefault(bill.PartyId);

            void post(string key, double amount, Func<TallyLedger> make)
            {
                amount = Engine.R2(amount);
                // Zero amounts are skipped before anything is touched. A ledger is therefore only
                // created, and only listed for mapping, when at least one bill posts a nonzero
                // amount to it.
                if (amount == 0) return;
                v.Entries.Add((key, amount));
                w.Touch(key, amount, make, seen);
            }

            // The customer side is posted as a negative amount, which makes it the debit, and the
            // goods and tax are posted as positive credits. For walk-in trade the default ledger
            // is Cash under Cash-in-Hand rather than a debtor.
            post(v.PartyKey, -bill.NetPayable, () => v.PartyKey == WalkIn
                ? new TallyLedger { Key = WalkIn, Section = "Customers", What = "Walk-in customers", Default = "Cash", Parent = "Cash-in-Hand" }
                : PartyLedger(v.PartyKey, party, bill.PartyId, "Customers", "Sundry Debtors", partyNames));

            post("exchange", -bill.Exchange, () => new TallyLedger
            {
                Key = "exchange", Section = "Other ledgers", What = "Old handsets taken in exchange",
                Default = "Exchange - Old Handsets", Parent = "Purchase Accounts",
            });

            // Lines whose tax is zero go into the rate-0 group whatever their TaxRate says, so
            // they land in the nil-rated ledger.
            foreach (var rate in bill.Lines.GroupBy(l => l.Tax == 0 ? 0 : l.TaxRate).OrderBy(g => g.Key))
            {
                // What the rate's lines bill between them - the price of the
                // goods, minus the slice that went to tax.
                post(GoodsKey(true, bill.InterState, rate.Key),
                    rate.Sum(l => l.Taxable), () => GoodsLedger(true, bill.InterState, rate.Key));

                if (bill.InterState)
                {
                    post(TaxKey(true, "igst", rate.Key),
                        rate.Sum(l => l.Igst + l.Cgst + l.Sgst),
                        () => TaxLedger(true, "IGST", rate.Key));
                }
                else
                {
                    // Within the state the rate is halved for each head, so 18 gives two ledgers
                    // at 9.
                    post(TaxKey(true, "cgst", rate.Key / 2), rate.Sum(l => l.Cgst + l.Igst),
                        () => TaxLedger(true, "CGST", rate.Key / 2));
                    post(TaxKey(true, "sgst", rate.Key / 2), rate.Sum(l => l.Sgst),
                        () => TaxLedger(true, "SGST", rate.Key / 2));
                }
            }

            post("other", bill.OtherCharges, () => new TallyLedger
            {
                Key = "other", Section = "Other ledgers", What = "Other charges on the bill",
                Default = "Other Charges", Parent = "Indirect Incomes",
            });

            // What is left after every other entry is the round off, so the
            // voucher balances to the paisa.
            post("roundoff", -v.Entries.Sum(e => e.Amount), RoundOff);

            w.Vouchers.Add(v);
        }

        foreach (var bill in purchases.OrderBy(p => p.Date, StringComparer.Ordinal)
                                      .ThenBy(p => p.BillNo, StringComparer.Ordinal))
        {
            var seen = new HashSet<string>();
            var supplier = parties.GetValueOrDefault(bill.SupplierId);
            // A purchase is taken as inter-state as soon as the bill or any one of its items
            // carries IGST.
            var interState = bill.Igst > 0 || bill.Items.Any(l => l.Igst > 0);

            var v = new Walked.Vch
            {
                RemoteId    = "valvidor-purchase-" + bill.Id,
                Date        = bill.Date,
                Number      = bill.BillNo,
                PartyKey    = "party:" + bill.SupplierId,
                Gstin       = supplier?.Gstin.Trim() ?? "",
                State       = supplier?.State.Trim() ?? "",
                Narration   = "Supplier bill " + bill.BillNo
                              + (bill.Notes.Trim().Length > 0 ? " - " + bill.Notes.Trim() : ""),
            };

            void post(string key, double amount, Func<TallyLedger> make)
            {
                amount = Engine.R2(amount);
                if (amount == 0) return;
                v.Entries.Add((key, amount));
                w.Touch(key, amount, make, seen);
            }

            // Lines are grouped by whether their total exceeds the taxable value, not by the tax
            // field, so a line with no difference goes to the nil group.
            foreach (var rate in bill.Items.GroupBy(l => Engine.R2(l.Total - l.Taxable) == 0 ? 0 : l.TaxRate)
                                           .OrderBy(g => g.Key))
            {
                var tax = Engine.R2(rate.Sum(l => l.Total - l.Taxable));

                post(GoodsKey(false, interState, rate.Key),
                    -rate.Sum(l => l.Taxable), () => GoodsLedger(false, interState, rate.Key));

                if (interState)
                {
                    post(TaxKey(false, "igst", rate.Key), -tax,
                        () => TaxLedger(false, "IGST", rate.Key));
                }
                else
                {
                    // The tax is split in two, the odd paisa going to SGST.
                    var half = Engine.R2(tax / 2);
                    post(TaxKey(false, "cgst", rate.Key / 2), -half,
                        () => TaxLedger(false, "CGST", rate.Key / 2));
                    // SGST takes tax minus half, not half again, so that the two entries always
                    // add back to the whole tax.
                    post(TaxKey(false, "sgst", rate.Key / 2), -(tax - half),
                        () => TaxLedger(false, "SGST", rate.Key / 2));
                }
            }

            post("freight", -bill.Freight, () => new TallyLedger
            {
                Key = "freight", Section = "Other ledgers", What = "Freight on supplier bills",
                Default = "Freight Inward", Parent = "Direct Expenses",
            });

            // The supplier is posted positive, as the credit, against the negative goods and tax
            // debits.
            post(v.PartyKey, bill.Total,
                () => PartyLedger(v.PartyKey, supplier, bill.SupplierId, "Suppliers", "Sundry Creditors", partyNames));

            // This balances the purchase voucher the same way: whatever the goods, tax, freight
            // and supplier entries leave over is posted here as the opposite sign.
            post("roundoff", -v.Entries.Sum(e => e.Amount), RoundOff);

            w.Vouchers.Add(v);
        }
        return w;
    }

    /// <summary>Which ledger a bill's party side posts to. A bill with a party
    /// that is not walk-in gets that party's own ledger so a debtor statement
    /// means something; walk-in trade is one pot, and stays so.</summary>
    private static string SalePartyKey(Invoice bill, Dictionary<string, Party> parties)
    {
        var party = parties.GetValueOrDefault(bill.PartyId);
        // With an empty PartyId and no matching party, the bill goes to walk-in. A nonempty id
        // that matches no party still gets its own ledger, and a party marked walk-in always goes
        // to walk-in.
        return (party != null || bill.PartyId.Length != 0) && party?.WalkIn != true
            ? "party:" + bill.PartyId
            : WalkIn;
    }

    /// <summary>One ledger name per distinct party *name*, not per id.
    ///
    /// Several ids can carry the same name; naming their ledgers by name alone
    /// would give Tally several ledgers that all print the same, each carrying
    /// a share of the history.</summary>
    private static Dictionary<string, string> PartyNames(IEnumerable<Party> parties)
    {
        var named = new Dictionary<string, string>();
        var cleaned = parties.Where(p => !p.WalkIn);
        // Names are trimmed and compared ignoring case, so "Ravi" and " ravi" count as one name.
        foreach (var dup in cleaned.GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            // The lowest id keeps the plain name - the others get their mobile
            // number (or id) added so Tally can hold them alongside it.
            var first = true;
            foreach (var p in dup.OrderBy(p => p.Id, StringComparer.Ordinal))
            {
                var name = p.Name.Trim();
                // A party with a blank name is named by its id.
                if (name.Length == 0) name = p.Id;
                // Only the first party in each name group keeps the plain name. The others become
                // "Name - mobile", or "Name - id" when the mobile is blank.
                named[p.Id] = first ? name : $"{name} - {(p.Mobile.Trim().Length > 0 ? p.Mobile.Trim() : p.Id)}";
                first = false;
            }
        }
        return named;
    }

    private static TallyLedger PartyLedger(string key, Party? party, string id, string section,
        string parent, Dictionary<string, string> names) => new()
    {
        Key     = key,
        Section = section,
        What    = party?.Name.Trim() is { Length: > 0 } n ? n : $"Unknown party {id}",
        Default = names.GetValueOrDefault(id) ?? (id.Length > 0 ? id : "Unknown party"),
        Parent  = parent,
        Gstin   = party?.Gstin.Trim() ?? "",
        State   = party?.State.Trim() ?? "",
    };

    private static TallyLedger RoundOff() => new()
    {
        Key = "roundoff", Section = "Other ledgers", What = "Round off",
        Default = "Round Off", Parent = "Indirect Expenses",
    };

    /// <summary>Which ledger the goods at one tax rate go to.</summary>
    private static string GoodsKey(bool sale, bool interState, double rate) =>
        $"goods:{(sale ? "sale" : "purchase")}:{(rate == 0 ? "nil" : interState ? "inter" : "local")}:{Rate(rate)}";

    private static TallyLedger GoodsLedger(bool sale, bool interState, double rate)
    {
        var type = sale ? SalesVoucherType : PurchaseVoucherType;
        return new()
        {
            Key     = GoodsKey(sale, interState, rate),
            Section = sale ? "Sales ledgers" : "Purchase ledgers",
            What = rate != 0
                ? $"{(sale ? SalesVoucherType : "Purchases")} at {Rate(rate)}% - {(interState ? "other state" : "within the state")}"
                : (sale ? "Sales with no GST" : "Purchases with no GST"),
            Default = rate != 0
                ? $"{(interState ? "Interstate" : "Local")} {type} @ {Rate(rate)}%"
                : $"{type} - Nil Rated",
            Parent  = sale ? "Sales Accounts" : "Purchase Accounts",
            TaxRate = rate,
        };
    }

    private static string TaxKey(bool sale, string head, double rate) =>
        $"tax:{(sale ? "out" : "in")}:{head}:{Rate(rate)}";

    private static TallyLedger TaxLedger(bool sale, string head, double rate) => new()
    {
        Key       = TaxKey(sale, head.ToLowerInvariant(), rate),
        Section   = "GST ledgers",
        What      = $"{head} {(sale ? "collected" : "paid")} at {Rate(rate)}%",
        Default   = $"{(sale ? "Output" : "Input")} {head} @ {Rate(rate)}%",
        Parent    = "Duties & Taxes",
        DutyHead  = head == "CGST" ? "Central Tax" : head == "SGST" ? "State Tax" : "Integrated Tax",
        TaxRate   = rate,
    };

    /// <summary>Valvidor writes place of supply as "Name (code)"; Tally wants the name.</summary>
    private static string StateOnly(string placeOfSupply)
    {
        var p = placeOfSupply.Trim();
        var open = p.LastIndexOf(" (", StringComparison.Ordinal);
        // "Karnataka (29)" becomes "Karnataka". The check open > 0 needs some text before the
        // bracket, otherwise the string is kept as it is.
        return open > 0 && p.EndsWith(')') ? p[..open].Trim() : p;
    }

    /// <summary>
    /// 18 is written as "18" and 2.5 as "2.5", so keys and names carry no trailing zeros.
    /// </summary>
    private static string Rate(double rate) => rate.ToString("0.##", Inv);

    /// <summary>
    /// The result is used both inside attribute quotes and as element text, so quotes are escaped
    /// as well as angle brackets, and null becomes an empty string.
    /// </summary>
    private static string X(string? s) => System.Security.SecurityElement.Escape(s) ?? "";
}

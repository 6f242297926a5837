/*
 * Holds the shop's shared helpers and small models: the 30-day edit window for saved documents,
 * the saved counter branch, the bundled demo data, device suffixes for ids, Indian-style money,
 * words and date formatting, bill totals, bills put on hold, and the results of an item sheet
 * import. Engine is the hub: Corrections takes today's date from Engine.Today, Calc rounds every
 * amount with R2 and splits tax with SplitTax, and ItemDraft formats its rates with Engine.Fmt.
 * HeldBills keeps its state only in memory, in its list and id counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TellaLor.Shop;

public static class Corrections
{
    public const int Days = 30;

    /// <summary>
    /// Returns null when the change is allowed, otherwise a message to show. The role check runs
    /// first, so a non-owner is refused even inside the window; a null user skips that check. A
    /// document exactly 30 days old is still open, and one 31 days old is refused.
    /// </summary>
    public static string? WhyNot(string? date, string what, Models.ShopUser? user, string? today = null)
    {
        if (user is not null && !Models.Roles.HasAtLeast(user.Role, "Owner"))
            return "Only the shop owner can change a " + what
                 + " that is already saved. Ask the owner, or take the goods back with a credit note.";
        var age = Age(date, today);
        if (age <= Days) return null;
        return $"This {what} is {age} days old. A {what} can be changed for {Days} days after its own date; "
             + "after that it stays as it is - cancel it, or put it right with a credit or debit note.";
    }

    public static bool StillOpen(string? date, string? today = null) => Age(date, today) <= Days;

    /// <summary>
    /// A date or today that does not parse gives age 0, so the document counts as open; a date
    /// later than today is also clamped to 0.
    /// </summary>
    private static int Age(string? date, string? today)
        => Read(date, out var was) && Read(today ?? Engine.Today, out var now)
           ? Math.Max(0, (int)(now.Date - was.Date).TotalDays) : 0;

    /// <summary>
    /// Only exact yyyy-MM-dd text is accepted; null becomes an empty string, which fails to parse.
    /// </summary>
    private static bool Read(string? text, out DateTime when)
        => DateTime.TryParseExact(text ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                  DateTimeStyles.None, out when);
}

public static class CounterBranch
{
    /// <summary>
    /// The saved id is used only if it names a godown that is both a branch and active. An empty
    /// setting, an unknown id or an inactive godown all fall back to MAIN.
    /// </summary>
    public static string Load(Data.AppDatabase database, IReadOnlyList<Models.Godown> godowns)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(godowns);
        var saved = (database.GetSetting("counter_branch") ?? "").Trim();
        if (saved.Length == 0) return "MAIN";

        var godown = godowns.FirstOrDefault(g => g.Id == saved);
        if (godown is not { IsBranch: true, Active: true }) return "MAIN";
        return godown.Id;
    }

    public static void Save(Data.AppDatabase database, string branchId)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The id is trimmed before saving, and null is stored as an empty string, which Load reads
        // back as MAIN.
        database.SetSetting("counter_branch", (branchId ?? "").Trim());
    }
}

public static class DemoData
{
    /// <summary>
    /// When set, this path replaces the one beside the application.
    /// </summary>
    internal static string? PathOverride { get; set; }
    public static string DefaultPath => PathOverride
        ?? Path.Combine(AppContext.BaseDirectory, "Shop", "Data", "demo.json");

    public static bool IsBundled => File.Exists(DefaultPath);
    public static Models.ShopData Load() => ShopRepository.ReadDataFile(DefaultPath);
    public static Models.SyncCounts LoadInto(ShopRepository shop) => shop.SeedFrom(Load());
}

public static class DeviceIds
{
    /// <summary>
    /// A non-empty prefix is appended after a dash. A device joined to a server with a null prefix
    /// gets four random upper-case hex characters, which differ on every call. An empty prefix, or
    /// a device not joined, leaves the id unchanged.
    /// </summary>
    public static string Mark(Models.ShopData data, string id)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.DevicePrefix != null && data.DevicePrefix.Length > 0)
            return id + "-" + data.DevicePrefix;
        if (data.JoinedToServer && data.DevicePrefix == null)
            return id + "-" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();
        return id;
    }
}

public static class Engine
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Rounds halves toward positive infinity, so 2.5 becomes 3 and -2.5 becomes -2.
    /// </summary>
    private static double JsRound(double value) => Math.Floor(value + 0.5);

    /// <summary>
    /// Example: 0.125 times 100 is 12.5, which rounds to 13, giving 0.13.
    /// </summary>
    public static double R2(double value) => JsRound(value * 100) / 100;

    /// <summary>
    /// Groups digits the Indian way: the last three digits, then pairs. For 1234567, rest is "1234"
    /// and last3 is "567". A comma goes before the "3" because two digits remain from there, giving
    /// "12,34,567". The sign is added outside, so negative and positive values round the same way.
    /// </summary>
    public static string Fmt(double value, bool decimals = false)
    {
        var negative = value < 0;
        var abs = Math.Abs(value);
        var parts = (decimals ? ToFixed2(abs) : JsRound(abs).ToString("F0", Inv)).Split('.');
        var whole = parts[0];

        if (whole.Length > 3)
        {
            var last3 = whole[^3..];
            var rest = whole[..^3];
            var sb = new StringBuilder();
            for (var i = 0; i < rest.Length; i++)
            {
                var fromRight = rest.Length - i;
                if (i > 0 && fromRight % 2 == 0) sb.Append(',');
                sb.Append(rest[i]);
            }
            whole = sb + "," + last3;
        }

        return (negative ? "-" : "") + whole + (parts.Length > 1 ? "." + parts[1] : "");
    }

    /// <summary>
    /// Rounds from the printed decimal digits rather than by binary arithmetic. It keeps the first
    /// two fraction digits and adds a cent when the third is 5 or more. For 1.125 that is cents
    /// 112, plus one, giving "1.13". It falls back to F2 when the whole part does not fit in a
    /// long.
    /// </summary>
    private static string ToFixed2(double abs)
    {
        var text = abs.ToString("F20", Inv);
        var dot = text.IndexOf('.');
        var whole = text[..dot];
        var frac = text[(dot + 1)..];

        if (!long.TryParse(whole, NumberStyles.None, Inv, out var w))
            return abs.ToString("F2", Inv);

        var cents = w * 100 + int.Parse(frac[..2], Inv);
        if (frac[2] >= '5') cents++;
        return $"{cents / 100}.{cents % 100:00}";
    }

    public static string Rs(double value, bool decimals = false) => "₹" + Fmt(value, decimals);

    private static readonly string[] Ones = ["", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];
    private static readonly string[] Tens = ["", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];

    /// <summary>
    /// Rounds to whole rupees, drops the sign and splits the number into crore (ten million), lakh
    /// (hundred thousand), thousand and the rest. For 12345678 that is 1, 23, 45 and 678, giving
    /// "One crore twenty three lakh forty five thousand six hundred seventy eight only".
    /// </summary>
    public static string Words(double value)
    {
        var n = (long)JsRound(Math.Abs(value));
        if (n == 0) return "Zero only";

        var parts = new List<string>();
        var cr = n / 10000000; n %= 10000000;
        var lk = n / 100000; n %= 100000;
        var th = n / 1000; n %= 1000;
        if (cr > 0) parts.Add(Three(cr) + " crore");
        if (lk > 0) parts.Add(Three(lk) + " lakh");
        if (th > 0) parts.Add(Three(th) + " thousand");
        if (n > 0) parts.Add(Three(n));
        var text = string.Join(" ", parts);
        return char.ToUpperInvariant(text[0]) + text[1..] + " only";
    }

    private static string Two(long n) => n < 20 ? Ones[n] : Tens[n / 10] + (n % 10 != 0 ? " " + Ones[n % 10] : "");
    /// <summary>
    /// Writes a value below 1000 as hundreds plus the two-digit part. The space after "hundred" is
    /// added only when tens or units follow.
    /// </summary>
    private static string Three(long n) => (n > 99 ? Ones[n / 100] + " hundred" + (n % 100 != 0 ? " " : "") : "") + (n % 100 != 0 ? Two(n % 100) : "");

    public static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    public static string Today => Iso(DateTime.Today);
    /// <summary>
    /// Text that is null or does not parse becomes today's date, so the display helpers below show
    /// today for such input rather than failing.
    /// </summary>
    public static DateTime Parse(string? s)
        => DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : DateTime.Today;

    public static bool IsDate(string? s) => !string.IsNullOrWhiteSpace(s)
        && DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _);

    public static readonly string[] Mon = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
    public static readonly string[] MonFull = ["January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"];

    /// <summary>
    /// The day is unpadded, the month is short and the year has two digits. Only null or empty
    /// input shows a dash.
    /// </summary>
    public static string Dmy(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "—";
        var d = Parse(s);
        return $"{d.Day} {Mon[d.Month - 1]} {d.Year % 100:00}";
    }

    public static string DmyLong(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "—";
        var d = Parse(s);
        return $"{d.Day} {MonFull[d.Month - 1]} {d.Year}";
    }

    public static string Slash(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "—";
        var d = Parse(s);
        return $"{d.Day:00}/{d.Month:00}/{d.Year}";
    }

    public static string AddDays(string s, int n) => Iso(Parse(s).AddDays(n));
    public static string AddMonths(string s, int n) => Iso(Parse(s).AddMonths(n));
    /// <summary>
    /// The result is b minus a in whole days, and it is negative when b is earlier than a.
    /// </summary>
    public static int DaysBetween(string a, string b) => (int)(Parse(b) - Parse(a)).TotalDays;

    /// <summary>
    /// Within a state the tax is halved, and SGST takes the remainder, so CGST plus SGST equals the
    /// rounded tax. For a tax of 0.25, CGST is 0.13 and SGST is 0.12. Between states the whole tax
    /// goes to IGST.
    /// </summary>
    public static (double Cgst, double Sgst, double Igst) SplitTax(double tax, bool interState)
    {
        if (interState) return (0, 0, R2(tax));
        var half = R2(tax / 2);
        return (half, R2(tax - half), 0);
    }

    /// <summary>
    /// Calc treats Rate and Disc as per-unit amounts that already include tax.
    /// </summary>
    public sealed class DraftLine
    {
        public string ItemId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Hsn { get; set; } = "";
        public double TaxRate { get; set; }
        public int Qty { get; set; }
        public double Rate { get; set; }
        public double Disc { get; set; }
        public List<string> UnitIds { get; set; } = [];
        public int Warranty { get; set; }
    }

    public sealed class Draft
    {
        public List<DraftLine> Lines { get; set; } = [];
        public bool RoundOffOn { get; set; } = true;
        public double BillDisc { get; set; }
        public double OtherCharges { get; set; }
        public double Exchange { get; set; }
        public bool InterState { get; set; }
    }

    public sealed class Totals
    {
        public double Taxable { get; set; }
        public double Cgst { get; set; }
        public double Sgst { get; set; }
        public double Igst { get; set; }
        public double Tax { get; set; }
        public double Discount { get; set; }
        public double BillDisc { get; set; }
        public double OtherCharges { get; set; }
        public double RoundOff { get; set; }
        public double GrandTotal { get; set; }
        public double Exchange { get; set; }
        public double NetPayable { get; set; }
        public List<Models.InvoiceLine> Lines { get; set; } = [];
        public List<Models.TaxSummaryRow> TaxSummary { get; set; } = [];
    }

    /// <summary>
    /// First it sums each line's net amount. Then it spreads the bill discount over the lines in
    /// proportion to their net, backs the tax out of each discounted line, and adds other charges,
    /// round-off and exchange to the bill.
    /// </summary>
    public static Totals Calc(Draft draft)
    {
        var lines = draft.Lines;
        var result = new Totals();
        var net = new double[lines.Count];
        double subTotal = 0;

        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var n = R2((l.Rate - l.Disc) * l.Qty);
            net[i] = n;
            subTotal += n;
            result.Discount = R2(result.Discount + l.Disc * l.Qty);
        }

        // The bill discount is capped at the subtotal, so no line can go below zero.
        var billDisc = Math.Min(draft.BillDisc, subTotal);
        double allocated = 0;

        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var n = net[i];
            // With a discount of 10 over nets of 100 and 200, the first line's share is 3.33. The
            // last line takes the remainder, 6.67, so the shares add up to the discount exactly.
            var share = i == lines.Count - 1 ? R2(billDisc - allocated) : R2(subTotal != 0 ? billDisc * n / subTotal : 0);
            allocated = R2(allocated + share);
            var gross = R2(n - share);
            // Tax is inside the gross amount: a gross of 118 at 18% gives a taxable value of 100
            // and a tax of 18.
            var taxable = R2(gross / (1 + l.TaxRate / 100));
            var tax = R2(gross - taxable);
            var (cgst, sgst, igst) = SplitTax(tax, draft.InterState);

            result.Lines.Add(new Models.InvoiceLine
            {
                Idx = i, ItemId = l.ItemId, Name = l.Name, Hsn = l.Hsn, TaxRate = l.TaxRate,
                Qty = l.Qty, Rate = l.Rate, Disc = R2(l.Disc * l.Qty + share),
                UnitIds = [.. l.UnitIds], Warranty = l.Warranty,
                Taxable = taxable, Tax = tax, Cgst = cgst, Sgst = sgst, Igst = igst, Total = gross,
            });

            result.Taxable = R2(result.Taxable + taxable);
            result.Cgst = R2(result.Cgst + cgst);
            result.Sgst = R2(result.Sgst + sgst);
            result.Igst = R2(result.Igst + igst);
            result.Tax = R2(result.Tax + tax);
        }

        result.BillDisc = R2(billDisc);
        result.OtherCharges = R2(draft.OtherCharges);
        var raw = R2(result.Taxable + result.Tax + result.OtherCharges);
        // Rounds to the nearest rupee: a raw total of 1234.56 gets a round-off of 0.44.
        result.RoundOff = draft.RoundOffOn ? R2(JsRound(raw) - raw) : 0;
        result.GrandTotal = R2(raw + result.RoundOff);
        result.Exchange = R2(draft.Exchange);
        // The exchange is taken off after rounding, so the net payable need not be a whole number.
        result.NetPayable = R2(result.GrandTotal - result.Exchange);

        // Builds one row per tax rate, in ascending order, with each amount summed under R2.
        result.TaxSummary = [.. result.Lines.GroupBy(l => l.TaxRate).OrderBy(g => g.Key)
            .Select(g => new Models.TaxSummaryRow
            {
                Rate = g.Key,
                Taxable = g.Aggregate(0.0, (s, l) => R2(s + l.Taxable)),
                Cgst = g.Aggregate(0.0, (s, l) => R2(s + l.Cgst)),
                Sgst = g.Aggregate(0.0, (s, l) => R2(s + l.Sgst)),
                Igst = g.Aggregate(0.0, (s, l) => R2(s + l.Igst)),
            })];

        return result;
    }
}

/// <summary>
/// Keeps bills in memory only. The counter only increases, so an id is never given out twice, even
/// after a bill is recalled.
/// </summary>
public sealed class HeldBills
{
    private readonly List<HeldBill> _held = [];
    private int _taken;

    public IReadOnlyList<HeldBill> All => _held;

    public HeldBill Hold(Cart cart, Models.Party buyer)
    {
        // Ids run H1, H2 and so on. The time is the local hour and minute, and the stored cart is
        // cart.Copy() rather than the cart passed in.
        var bill = new HeldBill
        {
            Id = "H" + ++_taken,
            At = DateTime.Now.ToString("HH:mm"),
            Cart = cart.Copy(),
            Buyer = buyer,
        };
        _held.Add(bill);
        return bill;
    }

    /// <summary>
    /// Removes the bill and returns it, so recalling the same id again, or an unknown id, gives
    /// null.
    /// </summary>
    public HeldBill? Recall(string id)
    {
        var bill = _held.FirstOrDefault(h => h.Id == id);
        if (bill == null) return null;
        _held.Remove(bill);
        return bill;
    }
}

public sealed class HeldBill
{
    public string Id { get; init; } = "";
    public string At { get; init; } = "";
    public Cart Cart { get; init; } = new();
    // The buyer as typed on the bill, whether or not they are on file yet.
    public Models.Party Buyer { get; init; } = new();
    public string Label => Id + " · " + At;
}

public sealed class ItemDraft
{
    public int Line { get; init; }
    public bool IsNew { get; init; }
    public Models.Item Item { get; init; } = new();

    /// <summary>
    /// Existing items are shown with the id they will update.
    /// </summary>
    public string What => IsNew ? "New item" : "Updates " + Item.Id;
    public string Name => Item.Name;
    public string Brand => Item.Brand;
    /// <summary>
    /// Shows the purchase and sale rates, each with two decimals.
    /// </summary>
    public string Rates => Engine.Fmt(Item.PurchaseRate, true) + " → " + Engine.Fmt(Item.SaleRate, true);
}

public sealed class ItemSheetResult
{
    /// <summary>
    /// Both counts are worked out from Rows each time they are read, so they follow any change to
    /// the list.
    /// </summary>
    public int NewCount => Rows.Count(r => r.IsNew);
    public int ChangedCount => Rows.Count(r => !r.IsNew);
    public List<ItemDraft> Rows { get; init; } = [];
    public List<ParseIssue> Issues { get; init; } = [];
}

/*
 * Builds sales, stock, receivables and GST reports from one ShopData snapshot taken in the
 * constructor. Only active invoices are kept, and every sales report filters that list by its date
 * string, so dates must share one fixed-width, zero-padded format for string matching and ordinal
 * ranges to work. Costs build up in a chain: LineCost feeds InvoiceCost, which feeds Profit, which
 * feeds MarginMonthToDate. The id lookups are built once, and a duplicate id resolves to its first
 * entry.
 */
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>Sales slices, stock health and GST summary — computed straight from
/// the ledger each time, so it is always true (no separate store to drift).</summary>
public sealed class Analytics
{
    /// <summary>
    /// Invoice snapshot holding only Status exactly "active". ToList copies the filtered invoices
    /// once, so any other status never reaches a report.
    /// </summary>
    private readonly List<Invoice> _active;
    public string Today { get; }

    private readonly IReadOnlyList<StockUnit> _units;
    private readonly IReadOnlyDictionary<string, StockLevel> _qty;
    private readonly IReadOnlyList<Item> _items;

    private readonly IReadOnlyList<Purchase> _purchases;

    public Analytics(ShopData data, string? today = null)
    {
        _active = data.Invoices.Where(i => i.Status == "active").ToList();
        _units = data.StockUnits;
        _qty = data.StockQty;
        _items = data.Items;
        _purchases = data.Purchases;
        // GroupBy then First keeps the first unit per id, so duplicate ids do not throw as a plain
        // ToDictionary would.
        _unitsById = data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        _itemsById = data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        Today = today ?? Engine.Today;
    }

    /// <summary>Cost of goods on a line — the per-unit cost book when there is
    /// one, else the tracked average, else the buy rate ex GST.</summary>
    public double LineCost(InvoiceLine line)
    {
        // Per-unit branch: sums the Cost of each listed unit and ignores line.Qty. Ids absent from
        // the unit book add nothing.
        if (line.UnitIds.Count > 0)
        {
            double sum = 0;
            foreach (string id in line.UnitIds) if (_unitsById.TryGetValue(id, out var u)) sum += u.Cost;
            return Engine.R2(sum);
        }
        // Quantity-tracked branch: for example AvgCost 250 with Qty 3 gives 750.
        if (_qty.TryGetValue(line.ItemId, out var stock))
            return Engine.R2(stock.AvgCost * line.Qty);
        var it = _itemsById.GetValueOrDefault(line.ItemId);
        // Dividing by 1.18 strips 18% GST from the buy rate. An unknown item costs 0.
        return Engine.R2((it == null ? 0 : it.PurchaseRate / 1.18) * line.Qty);
    }

    public double InvoiceCost(Invoice invoice) =>
        Engine.R2(invoice.Lines.Sum(line => LineCost(line)));

    /// <summary>
    /// Uses Taxable rather than NetPayable, so GST is never counted as margin.
    /// </summary>
    public double Profit(Invoice invoice) =>
        Engine.R2(invoice.Taxable - InvoiceCost(invoice));

    public double SalesOn(string date) =>
        Engine.R2(_active.Where(i => i.Date == date).Sum(i => i.NetPayable));

    public int BillsOn(string date) => _active.Count(i => i.Date == date);

    /// <summary>
    /// Both ends are inclusive. The ordinal comparison is only correct when every date has the same
    /// sortable layout.
    /// </summary>
    public List<Invoice> Range(string from, string to) =>
        _active.Where(i => string.CompareOrdinal(i.Date, from) >= 0 && string.CompareOrdinal(i.Date, to) <= 0)
            .ToList();

    /// <summary>
    /// Oldest day first and Today last. With days = 7, n runs from 6 down to 0. With days = 0 the
    /// list is empty.
    /// </summary>
    public List<(string Date, double Value)> Series(int days)
    {
        var series = new List<(string, double)>(days);
        for (int n = days - 1; n >= 0; n--)
        {
            string date = Engine.AddDays(Today, -n);
            series.Add((date, SalesOn(date)));
        }
        return series;
    }

    public double MonthToDate()
    {
        // Keeps the first eight characters, such as "YYYY-MM-", and appends "01", so Today must be
        // at least eight characters long.
        string from = Today[..8] + "01";
        return Engine.R2(Range(from, Today).Sum(i => i.NetPayable));
    }

    public double MarginMonthToDate()
    {
        string from = Today[..8] + "01";
        return Engine.R2(Range(from, Today).Sum(Profit));
    }

    public Dictionary<string, double> PayMixOn(string date)
    {
        // Pre-seeded so all seven modes appear even at zero. Any other mode is added as a new key
        // through GetValueOrDefault.
        var mix = new Dictionary<string, double>
            { ["cash"] = 0, ["upi"] = 0, ["card"] = 0, ["cheque"] = 0,
              ["bank"] = 0, ["finance"] = 0, ["credit"] = 0 };
        foreach (var p in _active.Where(i => i.Date == date).SelectMany(i => i.Payments))
            mix[p.Mode] = Engine.R2(mix.GetValueOrDefault(p.Mode) + p.Amount);
        return mix;
    }

    /// <summary>Invoice count by hour of day (0-23) for the peak-hours view.</summary>
    public Dictionary<int, int> Hourly(string date)
    {
        var hours = new Dictionary<int, int>();
        foreach (var invoice in _active.Where(i => i.Date == date))
        {
            // A missing time and an unparsable hour are both counted at hour 12. Hours with no
            // bills are left out of the dictionary, not set to zero.
            string t = string.IsNullOrEmpty(invoice.Time) ? "12:00" : invoice.Time;
            int h = int.TryParse(t.Split(':')[0], out var hh) ? hh : 12;
            hours[h] = hours.GetValueOrDefault(h) + 1;
        }
        return hours;
    }

    /// <summary>
    /// Serialized units count at their own cost, and quantity stock counts at Qty times AvgCost.
    /// </summary>
    public double StockValue() =>
        Engine.R2(_units.Where(u => u.Status == "in_stock").Sum(u => u.Cost)
            + _qty.Values.Sum(q => q.Qty * q.AvgCost));

    public int UnitsInStock() =>
        _units.Count(u => u.Status == "in_stock") + _qty.Values.Sum(q => q.Qty);

    public int StockCount(string itemId)
    {
        if (!_itemsById.TryGetValue(itemId, out var it)) return 0;
        // Items not tracked by "qty" are counted from in-stock units.
        if (it.Tracking == "qty") return _qty.TryGetValue(itemId, out var s) ? s.Qty : 0;
        return _units.Count(u => u.ItemId == itemId && u.Status == "in_stock");
    }

    /// <summary>
    /// Requiring Reorder &gt; 0 avoids dividing by zero in the ordering. Most depleted comes first:
    /// 1 of 4 (0.25) sorts before 3 of 5 (0.6).
    /// </summary>
    public List<(Item Item, int Have, int Reorder)> LowStock() =>
        _items.Where(i => i.Active && i.Reorder > 0)
            .Select(i => (Item: i, Have: StockCount(i.Id), i.Reorder))
            .Where(r => r.Have <= r.Reorder)
            .OrderBy(r => (double)r.Have / r.Reorder)
            .ToList();

    /// <summary>
    /// Strictly older than days, so a unit exactly 60 days old is excluded by default.
    /// </summary>
    public List<StockUnit> AgeingUnits(int days = 60) =>
        _units.Where(u => u.Status == "in_stock" && Engine.DaysBetween(u.InDate, Today) > days).ToList();

    public sealed record Ageing(double D30, double D60, double D90, double D90Plus, double Total);

    /// <summary>Bucket outstanding dues by how old each invoice is.</summary>
    public Ageing GetAgeing()
    {
        double d30 = 0, d60 = 0, d90 = 0, d90p = 0;
        // Dues of 0.5 or less are ignored as residue. Ages fall into 0–30, 31–60, 61–90 and above
        // 90, so age 45 lands in D60.
        foreach (var i in _active.Where(i => i.Due > 0.5))
        {
            int age = Engine.DaysBetween(i.Date, Today);
            if (age <= 30) d30 += i.Due;
            else if (age <= 60) d60 += i.Due;
            else if (age <= 90) d90 += i.Due;
            else d90p += i.Due;
        }
        d30 = Engine.R2(d30); d60 = Engine.R2(d60); d90 = Engine.R2(d90); d90p = Engine.R2(d90p);
        // Total is summed from the already-processed buckets, so it matches their displayed sum.
        return new Ageing(d30, d60, d90, d90p, Engine.R2(d30 + d60 + d90 + d90p));
    }

    public double Receivable() => GetAgeing().Total;

    public List<Invoice> Receivables() =>
        _active.Where(i => i.Due > 0.5).OrderBy(i => i.Date).ToList();

    /// <summary>
    /// Keeps the oldest-first order from Receivables and adds only ages above 30.
    /// </summary>
    public List<Invoice> Overdue() =>
        Receivables().Where(i => Engine.DaysBetween(i.Date, Today) > 30).ToList();

    public sealed record TopSeller(string ItemId, int Qty, double Value);

    /// <summary>
    /// Groups every line in the range by item and ranks by summed Total, not by quantity. Stable
    /// ordering keeps ties in first-seen order.
    /// </summary>
    public List<TopSeller> TopSellers(string from, string to, int limit = 4) =>
        Range(from, to).SelectMany(i => i.Lines)
            .GroupBy(l => l.ItemId)
            .Select(g => new TopSeller(g.Key, g.Sum(l => l.Qty),
                g.Aggregate(0.0, (sum, l) => Engine.R2(sum + l.Total))))
            .OrderByDescending(t => t.Value)
            .Take(limit)
            .ToList();

    public sealed class GstMonth
    {
        public double Output { get; set; }
        public double Cgst { get; set; }
        public double Sgst { get; set; }
        public double Igst { get; set; }
        public double Taxable { get; set; }
        public int B2B { get; set; }
        public int B2C { get; set; }
        public List<TaxSummaryRow> Rates { get; set; } = new();
        public double Input { get; set; }
        public double Net { get; set; }
    }

    public GstMonth Gst(string yearMonth)
    {
        var g = new GstMonth();
        var byRate = new Dictionary<double, TaxSummaryRow>();
        // Matches on the first seven characters, so yearMonth must look like "YYYY-MM". Shorter
        // dates are skipped rather than throwing.
        foreach (var i in _active.Where(i => i.Date.Length >= 7 && i.Date[..7] == yearMonth))
        {
            g.Taxable = Engine.R2(g.Taxable + i.Taxable);
            g.Cgst = Engine.R2(g.Cgst + i.Cgst);
            g.Sgst = Engine.R2(g.Sgst + i.Sgst);
            g.Igst = Engine.R2(g.Igst + i.Igst);
            if (i.B2b) g.B2B++; else g.B2C++;
            foreach (var r in i.TaxSummary)
            {
                // Rows are keyed by the exact double rate, and each invoice's tax summary rows are
                // merged into them.
                if (!byRate.TryGetValue(r.Rate, out var agg))
                    byRate[r.Rate] = agg = new TaxSummaryRow { Rate = r.Rate };
                agg.Taxable = Engine.R2(agg.Taxable + r.Taxable);
                agg.Cgst = Engine.R2(agg.Cgst + r.Cgst);
                agg.Sgst = Engine.R2(agg.Sgst + r.Sgst);
                agg.Igst = Engine.R2(agg.Igst + r.Igst);
            }
        }
        g.Output = Engine.R2(g.Cgst + g.Sgst + g.Igst);
        // Input credit comes from purchase tax dated in the same month.
        foreach (var p in _purchases.Where(p => p.Date.Length >= 7 && p.Date[..7] == yearMonth))
            g.Input = Engine.R2(g.Input + p.Cgst + p.Sgst + p.Igst);
        // Net is floored at zero, so input credit above output is shown as 0 and not carried.
        g.Net = Engine.R2(Math.Max(0, g.Output - g.Input));
        g.Rates = byRate.Values.OrderBy(r => r.Rate).ToList();
        return g;
    }

    /// <summary>
    /// Declared here but filled in the constructor before any method can run.
    /// </summary>
    private readonly Dictionary<string, StockUnit> _unitsById;
    private readonly Dictionary<string, Item> _itemsById;
}

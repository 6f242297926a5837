/*
 * Builds every figure shown on the shop dashboard in one pass during construction, reading
 * aggregates from Analytics and raw records from ShopData. The constructor fills the headline
 * sale, receivable, stock and margin values, then calls one Build method per panel; each panel's
 * method fills its own properties and lists. Nothing is recomputed later, so these properties
 * raise no change notifications and a fresh view model is needed to refresh the numbers. The one
 * interaction is the Open command, which passes a page name to the navigation callback given at
 * construction.
 */
using System.Windows;
using System.Windows.Media;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// Every number on the dashboard, worked out once. The view binds to these
/// and never adds a total of its own.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Source of every aggregate (series, payment mix, hourly counts, GST); ShopData is read
    /// directly only where individual records are listed or counted.
    /// </summary>
    private readonly Analytics _figures;
    private readonly ShopData _data;

    // Chart geometry, in the same 700×140 space the XAML path is drawn in.
    private const double ChartW = 700, ChartH = 140;
    private const double HourChartHeight = 104.0;  // matches Hours_Chart Height="104"
    /// <summary>
    /// Navigation callback supplied by the shell; only the Open command calls it.
    /// </summary>
    private readonly System.Action<string> _open;

    public double TodaySale { get; }
    public string TodaySaleText => Engine.Rs(TodaySale);
    public int Bills { get; }
    public int Delta { get; }
    public string DeltaText { get; }
    /// <summary>
    /// A zero change counts as up, matching the "+" sign DeltaText puts on zero.
    /// </summary>
    public bool DeltaUp => Delta >= 0;
    public string AverageText { get; }
    public string MonthToDateText { get; }

    /// <summary>
    /// Filled by BuildChart; if it returns early these stay empty and HasChart stays false.
    /// </summary>
    public PointCollection ChartLine { get; private set; } = [];
    public PointCollection ChartArea { get; private set; } = [];
    public Point BestPoint { get; private set; }
    public Point LastPoint { get; private set; }

    // Offset each dot's corner so the dot sits centred on its point
    public double BestDotLeft => BestPoint.X - 4.5;
    public double BestDotTop => BestPoint.Y - 4.5;
    public double LastDotLeft => LastPoint.X - 4.0;
    public double LastDotTop => LastPoint.Y - 4.0;
    public bool HasChart { get; private set; }

    public string AxisStart { get; private set; } = "";
    public string AxisTenth { get; private set; } = "";
    public string AxisTwentieth { get; private set; } = "";
    public string AxisBest { get; private set; } = "";
    public string AxisToday { get; private set; } = "";

    /// <summary>
    /// Each x is spread evenly so the first point sits at 0 and the last at 700, e.g. with 30
    /// points i=15 gives 15*700/29 ≈ 362.07. Each y puts the top value at 26 and zero at 126,
    /// leaving 14 units below the line; a value half the maximum lands at 126-50 = 76.
    /// </summary>
    private void BuildChart()
    {
        var s = _figures.Series(30);
        // A line needs two points, and the x step divides by Count-1.
        if (s.Count < 2) return;
        // A floor of 1 keeps the division defined when every day sold nothing.
        var max = Math.Max(s.Max(p => p.Value), 1);
        var line = new PointCollection();
        for (int i = 0; i < s.Count; i++)
            line.Add(new Point(Engine.R2(i * ChartW / (s.Count - 1)),
                Engine.R2(ChartH - 14 - s[i].Value / max * 100)));
        ChartLine = line;
        // Adding the bottom-right and bottom-left corners closes the line down to the baseline, so
        // the area can be filled.
        ChartArea = [.. line, new Point(ChartW, ChartH), new Point(0, ChartH)];
        // MaxBy returns the first of any tied highs and IndexOf finds the first match, so ties
        // mark the earliest best day.
        var bestIdx = s.IndexOf(s.MaxBy(p => p.Value));
        BestPoint = line[bestIdx]; LastPoint = line[^1];
        HasChart = true;
        AxisStart = Engine.Dmy(s[0].Date);
        AxisTenth = Engine.Dmy(s[9].Date);
        AxisTwentieth = Engine.Dmy(s[19].Date);
        AxisBest = "Best " + Engine.Dmy(s[bestIdx].Date) + " · " + Engine.Rs(s[bestIdx].Value);
        AxisToday = Engine.Dmy(_figures.Today);
    }

    public string Receivable { get; }
    public int OverdueCount { get; }
    public double OverdueTotal { get; }
    public string ReceivableNote { get; }
    public string StockValue { get; }
    public string StockNote { get; }
    public string Margin { get; }
    public string MarginPct { get; }
    public string MarginNote { get; }
    public string BilledText => Engine.Rs(TodaySale) + " billed";

    public DashboardViewModel(ShopData data, Analytics analytics, System.Action<string> open)
    {
        _data = data; _figures = analytics; _open = open;
        var today = analytics.Today;

        TodaySale = _figures.SalesOn(today);
        Bills = _figures.BillsOn(today);
        // Today against the same weekday last week, which strips out the
        // weekday effect and leaves only "are we up or down".
        var lastWeek = _figures.SalesOn(Engine.AddDays(today, -7));
        Delta = lastWeek != 0 ? (int)Math.Round((TodaySale - lastWeek) / lastWeek * 100) : 0;
        var lw = Engine.Parse(Engine.AddDays(today, -7));
        DeltaText = $"{(Delta >= 0 ? "+" : "")}{Delta}% vs last {Engine.Mon[lw.Month - 1]} {lw.Day}";
        // A day with no bills shows an average of 0 instead of dividing by zero.
        AverageText = Plural(Bills, "bill") + " · average " + Engine.Rs(Bills > 0 ? TodaySale / Bills : 0);
        MonthToDateText = Engine.Rs(_figures.MonthToDate());

        // The Build calls run after the headline figures because BuildHours reads Bills and
        // BuildAttention reads OverdueTotal and OverdueCount.
        BuildChart();

        var overdue = _figures.Overdue();
        Receivable = Engine.Rs(_figures.Receivable());
        OverdueCount = overdue.Count;
        OverdueTotal = Engine.R2(overdue.Sum(i => i.Due));
        ReceivableNote = Engine.Rs(OverdueTotal) + " past 30 days";

        StockValue = Engine.Rs(_figures.StockValue());
        StockNote = Plural(_figures.UnitsInStock(), "unit") + " across "
            + Plural(data.Items.Count(i => _figures.StockCount(i.Id) > 0), "model");

        // The margin is profit before GST, so it is a share of the month's taxable, not of its sales with GST.
        var monthTaxable = Engine.R2(_figures.Range(today[..8] + "01", today).Sum(i => i.Taxable));
        var monthMargin = _figures.MarginMonthToDate();
        Margin = Engine.Rs(monthMargin);
        MarginPct = monthTaxable != 0 ? (monthMargin / monthTaxable * 100).ToString("0.0") + "%" : "0%";
        MarginNote = Engine.MonFull[Engine.Parse(today).Month - 1] + " to date";

        BuildDonut();
        BuildHours();
        BuildRecent();
        BuildTopSellers();
        BuildLowStock();
        BuildGst();
        BuildAttention();
    }

    // ---- What happens to today's takings -------------------

    public sealed record DonutSlice(Geometry Arc, Brush Fill, string Name, string Percent, string Amount);
    public List<DonutSlice> Donut { get; } = [];
    public string CollectedNote { get; private set; } = "";

    private static Brush Themed(string key) => ThemeBrushes.Find(key);
    /// <summary>
    /// Any mode not listed, credit included, gets the Inert brush.
    /// </summary>
    private static Brush ModeBrush(string mode) => Themed(mode switch
    {
        "cash" => "Ink", "upi" => "Ink3", "card" => "Brass",
        "cheque" => "Warn", "bank" => "Pos", "finance" => "Ink2", _ => "Inert"
    });

    /// <summary>
    /// Slices start at the top and run clockwise, each sweeping its share of 360°. With cash 3000
    /// and upi 1000, cash sweeps 270° and upi starts at 270° and sweeps 90°. Percents are rounded
    /// one by one, so they need not add to exactly 100. Modes with no money get no slice, and a
    /// zero total is replaced by 1 so nothing divides by zero.
    /// </summary>
    private void BuildDonut()
    {
        var mix = _figures.PayMixOn(_figures.Today);
        var total = mix.Values.Sum();
        if (total <= 0) total = 1;
        double start = 0;
        foreach (var (mode, amount) in mix.Where(kv => kv.Value > 0))
        {
            var sweep = amount / total * 360.0;
            Donut.Add(new DonutSlice(Ring(62, 62, 44, start, sweep),
                ModeBrush(mode), char.ToUpperInvariant(mode[0]) + mode[1..],
                Math.Round(amount / total * 100) + "%", Engine.Rs(amount)));
            start += sweep;
        }
        var credit = mix.GetValueOrDefault("credit");
        // Credit is part of the mix total, so collected is everything taken minus what went on
        // credit.
        var collected = Engine.R2(mix.Values.Sum() - credit);
        CollectedNote = "Collected " + Engine.Rs(collected) + " today. "
            + (credit > 0 ? Engine.Rs(credit) + " went on credit." : "Nothing went on credit.");
    }

    /// <summary>An open arc of a circle as a path; a full sweep becomes a whole ellipse.</summary>
    private static Geometry Ring(double cx, double cy, double r, double startDeg, double sweepDeg)
    {
        // An arc whose end meets its start draws nothing, so a near-full sweep is drawn as a whole
        // circle instead.
        if (sweepDeg >= 359.99) return new EllipseGeometry(new Point(cx, cy), r, r);
        // Subtracting 90° puts zero at twelve o'clock; with WPF's y axis pointing down, rising
        // angles move clockwise, matching the arc's SweepDirection.
        double a0 = (startDeg - 90) * Math.PI / 180, a1 = (startDeg + sweepDeg - 90) * Math.PI / 180;
        var p0 = new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0));
        var p1 = new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
        var fig = new PathFigure { StartPoint = p0, IsClosed = false, IsFilled = false };
        // The large-arc flag must be set past 180°, or WPF would take the shorter way between the
        // same two points.
        fig.Segments.Add(new ArcSegment(p1, new Size(r, r), 0, sweepDeg > 180,
            SweepDirection.Clockwise, isStroked: true));
        var g = new PathGeometry();
        g.Figures.Add(fig);
        // Freezing makes the geometry read-only and cheaper for WPF to render.
        g.Freeze();
        return g;
    }

    // ---- When customers come in ----------------------------

    public sealed record HourBar(double Height, string Label, Brush Fill);
    public List<HourBar> Hours { get; } = [];
    public string HoursNote { get; private set; } = "";

    /// <summary>
    /// Bars cover 10 to 20 only, scaled against the busiest hour, which reads 100% and takes the
    /// darkest brush. Every bar keeps at least 4%, about 4.16 of the 104 height, so quiet hours
    /// still show a stub. Labels use a 12-hour clock, so 13 shows as "1" and 12 stays "12". With no
    /// sales the busiest hour defaults to 18.
    /// </summary>
    private void BuildHours()
    {
        var byHour = _figures.Hourly(_figures.Today);
        var max = Math.Max(byHour.Values.DefaultIfEmpty().Max(), 1);
        var busiest = byHour.Count > 0 ? byHour.OrderByDescending(kv => kv.Value).First().Key : 18;
        foreach (var h in new[] { 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 })
        {
            double pct = Math.Round(byHour.GetValueOrDefault(h) / (double)max * 100);
            Brush fill = Themed(pct >= 100 ? "Ink" : pct >= 55 ? "Ink2" : "Inert2");
            Hours.Add(new HourBar(Math.Max(pct, 4) / 100 * HourChartHeight, (h > 12 ? h - 12 : h).ToString(), fill));
        }
        // Hours after 12 read as evening and 12 or earlier as morning, so 12 reads "12 in the
        // morning".
        HoursNote = $"Busiest around {(busiest > 12 ? $"{busiest - 12} in the evening" : $"{busiest} in the morning")} — {byHour.GetValueOrDefault(busiest)} of today's {Plural(Bills, "bill")}.";
    }

    // ---- The latest bills -----------------------------------

    public sealed record RecentRow(string No, string Customer, bool B2B, string Item,
        string Sub, string Amount, string Paid)
    {
        public string Branch { get; init; } = "";
    }
    public List<RecentRow> Recent { get; } = [];

    private void BuildRecent()
    {
        // Grouping and taking the first of each group lets duplicate ids through, where a plain
        // ToDictionary would throw.
        var units = _data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        // Takes the last six active invoices in stored order and reverses them, so the last stored
        // shows first.
        foreach (var inv in _data.Invoices.Where(i => i.Status == "active").TakeLast(6).Reverse())
        {
            var cust = parties.GetValueOrDefault(inv.PartyId);
            var line = inv.Lines.FirstOrDefault();
            // A missing first line makes the comparison null, which is false, so unit stays null.
            var unit = line?.UnitIds.Count > 0 ? units.GetValueOrDefault(line.UnitIds[0]) : null;
            // A unit's IMEI wins over its serial; with no unit an exchange amount is shown,
            // otherwise nothing.
            var sub = unit != null ? unit.Imei1.Length > 0 ? "IMEI " + unit.Imei1 : "SN " + unit.Serial
                : inv.Exchange > 0 ? "Exchange −" + Engine.Rs(inv.Exchange) : "";
            // A party with a GSTIN marks the bill as B2B, and extra lines show as "+N" after the
            // first line's name. An empty godown id falls back to "MAIN" for the branch name.
            Recent.Add(new RecentRow(inv.No, cust?.Name ?? "Customer",
                !string.IsNullOrEmpty(cust?.Gstin), line?.Name + (inv.Lines.Count > 1 ? $" +{inv.Lines.Count - 1}" : ""), sub,
                Engine.Rs(inv.NetPayable), string.Join(" + ", inv.Payments.Select(p => p.Mode))) { Branch = Branches.NameOf(_data, inv.GodownId.Length > 0 ? inv.GodownId : "MAIN") });
        }
    }

    // ---- What earns the margin (last 30 days) ---------------

    public sealed record TopRow(string Name, string Note, double Percent);
    public List<TopRow> Top { get; } = [];

    private void BuildTopSellers()
    {
        var since = Engine.AddDays(_figures.Today, -30);
        var rows = _figures.TopSellers(since, _figures.Today, 4);
        if (rows.Count == 0) return;
        // Bars are scaled against the first row, which therefore reads 100; 50000 and 20000 give
        // 100 and 40.
        var max = rows[0].Value != 0 ? rows[0].Value : 1;
        var items = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var r in rows)
        {
            Top.Add(new TopRow(items.GetValueOrDefault(r.ItemId)?.Name ?? "Item",
                Plural(r.Qty, "unit") + " · " + Engine.Rs(r.Value),
                Math.Round(r.Value / max * 100)));
        }
    }

    // ---- Running low ----------------------------------------

    public sealed record LowRow(string Name, string Note, double Percent, Brush Fill)
    {
        public string Branch { get; init; } = "";
    }
    public List<LowRow> Low { get; } = [];
    public bool HasLow => Low.Count > 0;
    public string LowCount { get; private set; } = "";

    /// <summary>
    /// LowCount counts every short item, though only the first four get rows. Stock against reorder
    /// level sets the colour: 3 of 10 is 30%, red; 6 of 10 is 60%, warning; the bar is capped at
    /// 100.
    /// </summary>
    private void BuildLowStock()
    {
        var shortList = _figures.LowStock();
        LowCount = Plural(shortList.Count, "item");
        foreach (var (item, have, reorder) in shortList.Take(4))
        {
            var pct = Math.Round(have / (double)reorder * 100);
            var col = Themed(pct <= 40 ? "Neg" : pct <= 70 ? "Warn" : "Pos");
            Low.Add(new LowRow(item.Name, $"{have} of {reorder} reorder level",
                Math.Min(pct, 100), col));
        }
    }

    // ---- This month's GST -----------------------------------

    public string GstMonthName { get; private set; } = "";
    public string GstSetoff { get; private set; } = "";
    public Geometry? GstUsedArc { get; private set; }
    public Geometry? GstPayableArc { get; private set; }
    public string GstInputUsed { get; private set; } = "";
    public string GstCashPayable { get; private set; } = "";
    public string GstOutput { get; private set; } = "";
    public string GstB2B { get; private set; } = "";
    public string GstB2C { get; private set; } = "";
    public string GstDueLine { get; private set; } = "";

    private void BuildGst()
    {
        // The month before today, since nothing being reported yet
        var month = Engine.AddMonths(_figures.Today, -1);
        // The first seven characters of the date are the month key passed to Gst.
        var g = _figures.Gst(month.Substring(0, 7));

        GstMonthName = Engine.MonFull[Engine.Parse(month).Month - 1];
        // The share of output tax covered by input is capped at 100. With input 3000 and output
        // 10000 it is 30%: the used arc sweeps 0° to 108° and the payable arc the remaining 252°.
        int pct = g.Output != 0 ? (int)Math.Min(100, Math.Round(g.Input / g.Output * 100)) : 0;
        GstSetoff = pct + "%";
        GstUsedArc = Ring(48, 48, 38, 0, pct / 100.0 * 360.0);
        GstPayableArc = Ring(48, 48, 38, pct / 100.0 * 360.0, (100 - pct) / 100.0 * 360.0);

        // The green bit is only what input tax actually offsets
        GstInputUsed = Engine.Rs(Math.Min(g.Input, g.Output));
        GstCashPayable = Engine.Rs(g.Net);
        GstOutput = Engine.Rs(g.Output);
        GstB2B = g.B2B.ToString();
        GstB2C = g.B2C.ToString();

        var filing = _data.Settings?.Tax.Filing;
        // No filing setting, or one mentioning QRMP, means the 25th; any other setting means the
        // 20th of the month after the reported one.
        bool qrmp = string.IsNullOrWhiteSpace(filing) || filing!.Contains("QRMP", StringComparison.OrdinalIgnoreCase);
        var next = Engine.Parse(month).AddMonths(1);
        GstDueLine = $"Due {(qrmp ? 25 : 20)} {Engine.MonFull[next.Month - 1]} · {(qrmp ? "QRMP" : "Monthly")}";
    }

    // ---- Needs your eye -------------------------------------

    public string AttentionOverdue { get; private set; } = "";
    public string AttentionOverdueNote { get; private set; } = "";
    public string AttentionAgeing { get; private set; } = "";
    public string AttentionAgeingNote { get; private set; } = "";
    public string AttentionWarranty { get; private set; } = "";
    public string AttentionWarrantyNote { get; private set; } = "";

    private void BuildAttention()
    {
        AttentionOverdue = Engine.Rs(OverdueTotal);
        AttentionOverdueNote = Plural(OverdueCount, "bill") + " past 30 days";

        // Units the analytics consider ageing at 60 days, valued at cost.
        var aging = _figures.AgeingUnits(60);
        AttentionAgeing = Engine.Rs(Engine.R2(aging.Sum(u => u.Cost)));
        AttentionAgeingNote = Plural(aging.Count, "unit") + " · price drop risk";

        // Units sold 331 to 365 days ago: their warranty year is nearly up
        var soon = _data.StockUnits.Count(u => u.Status == "sold"
            && !string.IsNullOrEmpty(u.SoldDate)
            && Engine.DaysBetween(u.SoldDate!, _figures.Today) is > 330 and <= 365);
        AttentionWarranty = soon.ToString();
        AttentionWarrantyNote = soon > 0 ? "Good time to call them" : "Nobody to call this month";
    }

    /// <summary>
    /// Only a count of exactly one stays singular, so zero reads "0 bills".
    /// </summary>
    private static string Plural(int count, string one) => $"{count} {(count == 1 ? one : one + "s")}";

    /// <summary>Hands the page name to the shell's navigation callback.</summary>
    [RelayCommand]
    public void Open(string page) => _open(page);
}

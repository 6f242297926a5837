/*
 * Drives a reports screen over the shop's ledger: monthly tax summaries, sales and purchase
 * registers with filters and ten-row pages, profit by day and by bill, stock ageing, low stock,
 * receivables and the audit trail, plus CSV and Tally exports. The constructor keeps the full book
 * in _all and a working copy in _data, which Scope narrows to one branch while rebuilding _figures
 * over it. Nearly every bound choice ends in Refresh, which recomputes each collection and footer
 * from _data. Those choices are the month, the layout mode, the date ranges, the search text and
 * the page. After recomputing, Refresh raises change notices for the computed properties by name.
 * The register exports read the matched lists that the last Refresh left behind, so a file holds
 * what the filters currently select.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>The Reports page — the tallies, the document in view, the registers' filters and pages,
/// and their exports.</summary>
public sealed partial class ReportsViewModel : ObservableObject
{
    // ─────────────────────────────────────────────────────────────────────────
    //  Each register is one row per bill; the row opens the bill itself; and the file that
    //  leaves the shop is a CSV.
    // ─────────────────────────────────────────────────────────────────────────

    // A register on the screen is a page. The figure above it was always the whole period's total
    // — the filter the operator sets decides which bills that total is taken over.
    private const int PageSize = 10;

    /// <summary>
    /// The unscoped book. A later branch choice rescopes from it, and the Tally exports see every
    /// branch through it.
    /// </summary>
    private readonly ShopData _all = null!;
    private readonly PurchasingService _buying;
    private readonly ShopUser? _user;
    private readonly Action<string, ToastKind> _say;
    private readonly ShopRepository _shop;
    public List<BranchChoice> BranchChoices { get; }
    /// <summary>
    /// True only when settings exist, the multi-branch feature is switched on and there are at
    /// least two branches; with one branch the page never scopes.
    /// </summary>
    public bool ShowBranchPicker => _all.Settings?.Features.MultiBranch == true && BranchChoices.Count > 1;
    private bool _built;

    // Picking one rescopes the whole page: every figure and tally becomes that branch's own.
    // Before the page is built the setter is inert.
    [ObservableProperty] private BranchChoice _branch = null!;
    /// <summary>
    /// Replaces both the working data and the analytics over it. The new Analytics keeps the old
    /// Today, so day counts such as days overdue are still measured from the same date after
    /// rescoping.
    /// </summary>
    private void Scope(string branchId)
    {
        _data = Branches.Scope(_all, branchId);
        _figures = new Analytics(_data, _figures.Today);
    }

    /// <summary>
    /// Starts as the whole book and is narrowed only by Scope; every register, tally and lookup in
    /// Refresh reads this rather than _all.
    /// </summary>
    private ShopData _data = null!;
    private Analytics _figures = null!;

    /// <summary>
    /// Order matters here. _data is set before Branch is assigned, and _built stays false while
    /// Branch is set, so OnBranchChanged does nothing. Scoping is then done once by hand, and
    /// Refresh runs last, when every list and tab exists.
    /// </summary>
    public ReportsViewModel(ShopData all, Analytics figures, PurchasingService buying, ShopUser? user,
        Action<string, ToastKind> say, ShopRepository shop)
    {
        _all = all;
        _figures = figures;
        _buying = buying;
        _user = user;
        _say = say;
        _shop = shop;
        _data = all;
        // This order is the tab order; each id is the value Report and the On* flags compare
        // against.
        Reports =
        [
            new("gstr1", "GSTR-1"), new("gstr3b", "GSTR-3B"), new("sales", "Sales Register"),
            new("purchasereg", "Purchase Register"), new("profit", "Profitability"), new("stock", "Stock Ageing"),
            new("lowstock", "Low Stock"), new("receivable", "Receivables"), new("audit", "Audit Trail"),
        ];
        // This month and the eleven before it, newest first.
        Months = Enumerable.Range(0, 12).Select(n => DateTime.Today.AddMonths(-n).ToString("yyyy-MM")).ToList();
        // Both registers offer the same two layouts as separate tab lists, so each keeps its own
        // highlight.
        SalesModes = [new("summary", "Summary"), new("detailed", "Detailed")];
        PurchaseModes = [new("summary", "Summary"), new("detailed", "Detailed")];
        // Each branch from Branches.All becomes a choice of its id and name, in the order
        // Branches.All returns them.
        BranchChoices = Branches.All(all).Select(g => new BranchChoice(g.Id, g.Name)).ToList();
        // The page opens on the counter's own branch; with no picker it reads the whole book.
        Branch = BranchChoices.FirstOrDefault(b => b.Id == all.Branch) ?? BranchChoices.FirstOrDefault()!;
        // Scopes only when the picker shows; otherwise _data stays the whole book. With no
        // branches at all, Branch is left null and nothing is scoped.
        if (ShowBranchPicker) Scope(Branch.Id);
        // From here on, a Branch change rescopes and refreshes the page.
        _built = true;
        MarkReport();
        MarkModes();
        Refresh();
    }

    private static string Plural(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";
    /// <summary>
    /// Builds a fresh list on every read, holding only the scoped invoices whose status is exactly
    /// "active". The headline tallies use it unfiltered, so they ignore the register's filters.
    /// </summary>
    private List<Invoice> Active => _data.Invoices.Where(i => i.Status == "active").ToList();
    /// <summary>
    /// Sums NetPayable over every active bill in scope, rounds once with Engine.R2, then formats
    /// with Engine.Rs.
    /// </summary>
    public string TotalRevenue => Engine.Rs(Engine.R2(Active.Sum(i => i.NetPayable)));
    public string ActiveBills => Plural(Active.Count, "active bill", "active bills");
    public string StockValue => Engine.Rs(_figures.StockValue());
    public string UnitsInStock => _figures.UnitsInStock().ToString();
    public string NetGst => Engine.Rs(_figures.Gst(Month).Net);
    public string GstPeriod => "For period " + Month;
    public string UnpaidCount => _figures.Receivables().Count.ToString();
    public bool AnythingUnpaid => _figures.Receivables().Count > 0;

    // ---- Which document is being read --------------------------------------

    public List<ReportTab> Reports { get; }
    [ObservableProperty] private string _report = "gstr1";
    /// <summary>
    /// Sets IsOn on the tab whose Id equals Report and clears the rest; an id that matches no tab
    /// leaves every tab off.
    /// </summary>
    private void MarkReport()
    {
        foreach (var t in Reports) t.IsOn = t.Id == Report;
    }

    /// <summary>
    /// Only sets Report. OnReportChanged then moves the tab highlight and the On* flags without
    /// calling Refresh, so switching document recomputes nothing.
    /// </summary>
    [RelayCommand] public void ChooseReport(string id) => Report = id;

    public bool OnGstr1 => Report == "gstr1";
    public bool OnGstr3B => Report == "gstr3b";
    public bool OnSales => Report == "sales";
    public bool OnPurchases => Report == "purchasereg";
    public bool OnProfit => Report == "profit";
    public bool OnStock => Report == "stock";
    public bool OnLowStock => Report == "lowstock";
    public bool OnReceivable => Report == "receivable";
    public bool OnAudit => Report == "audit";

    // ---- GSTR-1 monthly summary --------------------------------------------

    public List<string> Months { get; }
    [ObservableProperty] private string _month = DateTime.Today.ToString("yyyy-MM");
    /// <summary>
    /// Month must be yyyy-MM text for Engine.Parse to read Month + "-01". The month number less one
    /// indexes Engine.MonFull, so month 3 reads entry 2.
    /// </summary>
    public string MonthName { get { var d = Engine.Parse(Month + "-01"); return $"{Engine.MonFull[d.Month - 1]} {d.Year}"; } }

    public string Gstr1Title => "GSTR-1 Monthly Summary — " + Month;
    public string Gstr3BTitle => "GSTR-3B Monthly Return Computation — " + Month;
    public string Taxable { get; private set; } = "";
    public string Cgst { get; private set; } = "";
    public string Sgst { get; private set; } = "";
    public string OutputTax { get; private set; } = "";
    public string InputCredit { get; private set; } = "";
    public string NetPayable { get; private set; } = "";
    public string B2B { get; private set; } = "";
    public string B2C { get; private set; } = "";
    /// <summary>
    /// Rates is get-only, so Refresh clears and refills it; AnyRates is re-announced at the end of
    /// Refresh.
    /// </summary>
    public ObservableCollection<RateRow> Rates { get; } = new();
    public bool AnyRates => Rates.Count > 0;

    // ---- The two registers -------------------------------------------------

    public List<ModeTab> SalesModes { get; }
    public List<ModeTab> PurchaseModes { get; }

    [ObservableProperty] private string _salesMode = "summary";
    [ObservableProperty] private string _purchaseMode = "summary";
    /// <summary>
    /// Keeps the IsOn flags of both mode tab lists in step with SalesMode and PurchaseMode;
    /// whichever mode handler calls it, both lists are re-marked.
    /// </summary>
    private void MarkModes()
    {
        foreach (var t in SalesModes) t.IsOn = t.Id == SalesMode;
        foreach (var t in PurchaseModes) t.IsOn = t.Id == PurchaseMode;
    }

    [ObservableProperty] private string _salesFrom = "";
    [ObservableProperty] private string _salesTo = "";
    [ObservableProperty] private string _salesSearch = "";
    [ObservableProperty] private bool _salesDueOnly;
    [ObservableProperty] private int _salesPage = 1;

    public ObservableCollection<RegisterRow> SalesRows { get; } = new();

    /// <summary>
    /// Search text counts only once trimmed, so spaces alone do not mark the register filtered; the
    /// due-only switch does.
    /// </summary>
    public bool SalesFiltered =>
        SalesFrom.Length > 0 || SalesTo.Length > 0 || SalesSearch.Trim().Length > 0 || SalesDueOnly;

    /// <summary>
    /// Reads _salesMatched from the last Refresh. Filtered, it gives e.g. "7 of 40 bills match",
    /// where 40 is every active bill in scope; unfiltered, it gives "40 active bills · newest
    /// first".
    /// </summary>
    public string SalesSub => (SalesFiltered ? $"{_salesMatched.Count} of {Active.Count} bills match" : Plural(_salesMatched.Count, "active bill", "active bills") + " · newest first") + " · open a bill to see every item and IMEI on it";

    /// <summary>
    /// Never below one, so an empty register still shows "Page 1 of 1"; 23 matching bills give
    /// ceil(2.3) = 3 pages.
    /// </summary>
    public int SalesPages => Math.Max(1, (int)Math.Ceiling(_salesMatched.Count / (double)PageSize));
    /// <summary>
    /// SalesPage is not reset when the branch or month changes, so it can exceed the page count.
    /// The label clamps it, just as Refresh clamps the slice it shows.
    /// </summary>
    public string SalesPageLabel => $"Page {Math.Min(SalesPage, SalesPages)} of {SalesPages}";
    public bool SalesCanBack => SalesPage > 1;
    public bool SalesCanOn => SalesPage < SalesPages;
    /// <summary>
    /// Each step changes SalesPage, and OnSalesPageChanged then rebuilds the visible rows; the
    /// guards keep the page within 1 to SalesPages.
    /// </summary>
    [RelayCommand] public void SalesBack() { if (SalesCanBack) SalesPage--; }
    [RelayCommand] public void SalesOn() { if (SalesCanOn) SalesPage++; }
    [RelayCommand] public void ChooseSalesMode(string id) => SalesMode = id;
    /// <summary>
    /// Each assignment fires its own change handler, so the register refreshes as each field is
    /// cleared; only fields whose value actually changes notify.
    /// </summary>
    [RelayCommand] public void ClearSalesFilter()
    {
        SalesFrom = ""; SalesTo = ""; SalesSearch = ""; SalesDueOnly = false; SalesPage = 1;
    }
    public bool SalesEmpty => _salesMatched.Count == 0;
    public bool AnySales => _salesMatched.Count > 0;
    public string SalesEmptyLine => SalesFiltered ? "No bills match this filter." : "No bills raised yet.";
    public string SalesFooterCaption => "Total of all " + Plural(_salesMatched.Count, "bill", "bills") + " shown";
    public string SalesFooterTaxable { get; private set; } = "0.00";
    public string SalesFooterTax { get; private set; } = "0.00";
    public string SalesFooterTotal { get; private set; } = "₹0.00";
    public string SalesFooterDue { get; private set; } = "—";
    public bool SalesFooterOwing { get; private set; }

    /// <summary>
    /// The matched sales from the last Refresh, newest first. Page rows, footers, counts and both
    /// sales exports all read this one list.
    /// </summary>
    private List<Invoice> _salesMatched = new();

    [ObservableProperty] private string _purchaseFrom = "";
    [ObservableProperty] private string _purchaseTo = "";
    [ObservableProperty] private string _purchaseSearch = "";
    [ObservableProperty] private int _purchasePage = 1;

    public ObservableCollection<RegisterRow> PurchaseRows { get; } = new();

    /// <summary>
    /// Same rules as SalesFiltered without a due-only switch; the "of" count in PurchasesSub is
    /// every purchase in scope.
    /// </summary>
    public bool PurchasesFiltered => PurchaseFrom.Length > 0 || PurchaseTo.Length > 0 || PurchaseSearch.Trim().Length > 0;
    public string PurchasesSub => (PurchasesFiltered ? $"{_purchasesMatched.Count} of {_data.Purchases.Count} bills match" : Plural(_purchasesMatched.Count, "supplier bill", "supplier bills") + " · newest first") + " · open a bill to see every item and IMEI on it";

    /// <summary>
    /// Same ceiling-and-at-least-one rule as SalesPages, over _purchasesMatched.
    /// </summary>
    public int PurchasePages => Math.Max(1, (int)Math.Ceiling(_purchasesMatched.Count / (double)PageSize));
    public string PurchasePageLabel => $"Page {Math.Min(PurchasePage, PurchasePages)} of {PurchasePages}";
    public bool PurchaseCanBack => PurchasePage > 1;
    public bool PurchaseCanOn => PurchasePage < PurchasePages;
    [RelayCommand] public void PurchaseBack() { if (PurchaseCanBack) PurchasePage--; }
    [RelayCommand] public void PurchaseOn() { if (PurchaseCanOn) PurchasePage++; }
    [RelayCommand] public void ChoosePurchaseMode(string id) => PurchaseMode = id;
    /// <summary>
    /// Clears the purchase filters; each cleared field triggers its own refresh through its change
    /// handler.
    /// </summary>
    [RelayCommand] public void ClearPurchaseFilter()
    {
        PurchaseFrom = ""; PurchaseTo = ""; PurchaseSearch = ""; PurchasePage = 1;
    }
    public bool PurchasesEmpty => _purchasesMatched.Count == 0;
    public bool AnyPurchases => _purchasesMatched.Count > 0;
    public string PurchasesEmptyLine => PurchasesFiltered ? "No bills match this filter." : "Nothing has been received yet.";
    public string PurchaseFooterCaption => "Total of all " + Plural(_purchasesMatched.Count, "bill", "bills") + " shown";
    public string PurchaseFooterTaxable { get; private set; } = "0.00";
    public string PurchaseFooterTax { get; private set; } = "0.00";
    public string PurchaseFooterFreight { get; private set; } = "0.00";
    public string PurchaseFooterTotal { get; private set; } = "₹0.00";

    /// <summary>
    /// Purchases matching the last Refresh's filters, newest first; the purchase page, footers and
    /// both purchase exports read it.
    /// </summary>
    private List<Purchase> _purchasesMatched = new();

    // ---- Profitability, ageing, reorder, ledgers, audit ---------------------

    public ObservableCollection<ProfitRow> Profits { get; } = new();

    [ObservableProperty] private string _profitFrom = "";
    [ObservableProperty] private string _profitTo = "";
    /// <summary>
    /// Only the date range filters profitability. When either end is set, Refresh lists every bill
    /// in range rather than the latest fifteen.
    /// </summary>
    public bool ProfitFiltered => ProfitFrom.Length > 0 || ProfitTo.Length > 0;
    [RelayCommand] public void ClearProfitFilter() { ProfitFrom = ""; ProfitTo = ""; }
    public ObservableCollection<DailyProfitRow> DailyProfits { get; } = new();
    public ObservableCollection<AgeingUnitRow> AgeingUnits { get; } = new();
    public bool AnyAgeing => AgeingUnits.Count > 0;
    public ObservableCollection<LowStockRow> Low { get; } = new();
    public string LowTitle => $"Low Stock Reorder List ({Low.Count})";
    public bool AnyLow => Low.Count > 0;

    public ObservableCollection<OwedRow> Owed { get; } = new();
    public string OwedTitle => $"Customer Overdue & Receivables ({Owed.Count})";
    public bool AnyOwed => Owed.Count > 0;

    public ObservableCollection<AuditRow> Audit { get; } = new();
    public string AuditTitle => $"Security & Audit Trail ({Audit.Count})";

    // ---- The bill open in the page (null while a register is showing) ------

    [ObservableProperty] private InvoiceDoc? _viewingInvoice;
    [ObservableProperty] private PurchaseDoc? _viewingPurchase;

    [RelayCommand]
    public void ViewInvoice(string no)
    {
        if (no.Length == 0) return;
        // An empty number opens nothing. The built document gets a close action that clears
        // ViewingInvoice, so closing it returns to the register without recomputing.
        ViewingInvoice = InvoiceDoc.Build(no, _data, close: () => ViewingInvoice = null);
    }

    [RelayCommand]
    public void ViewPurchase(string id)
    {
        if (id.Length == 0) return;
        // The purchase document gets the purchasing service, the user and the toast callback, with
        // "Staff" as the name when there is no user. Its close action clears ViewingPurchase and
        // runs Refresh, so registers and tallies are rebuilt from _data.
        ViewingPurchase = PurchaseDoc.Build(id, _data, _buying, _user?.Name ?? "Staff", _user,
            close: () => { ViewingPurchase = null; Refresh(); }, _say);
    }

    /// <summary>
    /// Re-evaluated through StaffGate on each read. Every export command checks it first and, when
    /// it is false, toasts StaffGate's refusal text.
    /// </summary>
    public bool MayExport => StaffGate.MayExport(_user);

    [RelayCommand]
    public void ExportSales()
    {
        if (!MayExport) { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }
        // Nothing is written when the register is empty, and unlike the Tally exports no toast is
        // shown.
        if (_salesMatched.Count == 0) return;
        // Grouping by id before building the dictionary keeps the first record of a duplicated id,
        // where ToDictionary alone would throw on the repeat.
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var items = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        var csv = new StringBuilder();
        // The header names fourteen columns, and each row below appends its values in this same
        // order.
        csv.AppendLine(string.Join(',', "Invoice No", "Date", "Customer", "GSTIN", "Salesperson", "Items",
            "Products", "Taxable", "CGST", "SGST", "IGST", "Round off", "Grand total", "Amount due"));
        foreach (var i in _salesMatched)
        {
            // Text fields go through Quote, so commas inside names stay in one cell. The customer
            // falls back to the raw party id when no party matches. Each product name prefers the
            // line's own name, then the catalogue name, then the item id.
            csv.AppendLine(string.Join(',',
                Quote(i.No), Quote(i.Date),
                Quote(parties.GetValueOrDefault(i.PartyId)?.Name ?? i.PartyId),
                Quote(i.Gstin), Quote(i.Salesperson),
                i.Lines.Count.ToString(CultureInfo.InvariantCulture),
                Quote(Products(i.Lines.Select(l => (l.Name.Length > 0 ? l.Name : items.GetValueOrDefault(l.ItemId)?.Name ?? l.ItemId, l.Qty)))),
                Num(i.Taxable), Num(i.Cgst), Num(i.Sgst), Num(i.Igst), Num(i.RoundOff), Num(i.NetPayable), Num(i.Due)));
        }
        // The file name stem is fixed, and the toast counts the bills exported, e.g. "1 bill" or
        // "12 bills".
        Write("sales-register", csv, "Sales register exported — " + Plural(_salesMatched.Count, "bill", "bills"));
    }

    [RelayCommand]
    public void ExportPurchases()
    {
        if (!MayExport) { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }
        if (_purchasesMatched.Count == 0) return;
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var items = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        var csv = new StringBuilder();
        // Eleven columns. Purchases carry freight and a bill total instead of round-off and amount
        // due, and have no GSTIN or salesperson column.
        csv.AppendLine(string.Join(',', "Bill No", "Date", "Supplier", "Items", "Products", "Taxable",
            "CGST", "SGST", "IGST", "Freight", "Bill total"));
        foreach (var p in _purchasesMatched)
        {
            // Purchase lines give no name of their own here, so product names come from the
            // catalogue or fall back to the item id.
            csv.AppendLine(string.Join(',',
                Quote(p.BillNo), Quote(p.Date), Quote(parties.GetValueOrDefault(p.SupplierId)?.Name ?? p.SupplierId),
                p.Items.Count.ToString(CultureInfo.InvariantCulture),
                Quote(Products(p.Items.Select(l => (items.GetValueOrDefault(l.ItemId)?.Name ?? l.ItemId, l.Qty)))),
                Num(p.Taxable), Num(p.Cgst), Num(p.Sgst), Num(p.Igst), Num(p.Freight), Num(p.Total)));
        }
        Write("purchase-register", csv, "Purchase register exported — " + Plural(_purchasesMatched.Count, "bill", "bills"));
    }

    // ---- Filing reports for Tally -------------------------------------------

    [ObservableProperty] private TallyExportDoc? _tallyMapping;

    /// <summary>The whole book, not just the branch in view.</summary>
    private ShopData Book => _all;

    [RelayCommand]
    public void ExportSalesToTally()
    {
        // Unlike the CSV exports, an empty register is reported with a toast.
        if (!MayExport) { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }
        if (_salesMatched.Count == 0) { _say("There are no bills in the register to send to Tally", ToastKind.Bad); return; }
        // Opens a mapping document rather than writing a file. It receives the whole book, the
        // scoped data and a separate array of the matched bills, so a later Refresh that replaces
        // _salesMatched does not alter what it holds.
        TallyMapping = TallyExportDoc.ForSales(Book, _data, _salesMatched.ToArray(), _shop,
            close: () => TallyMapping = null, say: _say);
    }

    [RelayCommand]
    public void ExportPurchasesToTally()
    {
        if (!MayExport) { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }
        if (_purchasesMatched.Count == 0) { _say("There are no bills in the register to send to Tally", ToastKind.Bad); return; }
        // Same as the sales version, over the matched purchases; setting TallyMapping to null is
        // the close path for both.
        TallyMapping = TallyExportDoc.ForPurchases(Book, _data, _purchasesMatched.ToArray(), _shop,
            close: () => TallyMapping = null, say: _say);
    }

    /// <summary>
    /// Shared by both CSV exports; name is the file stem and message is the success toast's text,
    /// which gets the path appended.
    /// </summary>
    private void Write(string name, StringBuilder csv, string message)
    {
        // Files go to the user's Documents folder, stamped to the minute with year-first digits so
        // the names sort by time.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"{name}-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
        // Encoding.UTF8 writes a byte-order mark ahead of the text. Only IO and access failures
        // are caught, and they are shown as a bad toast naming the path; any other exception
        // passes to the caller. The success toast is reached only after a completed write.
        try { File.WriteAllText(path, csv.ToString(), Encoding.UTF8); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _say("Could not write " + path + " — " + e.Message, ToastKind.Bad); return; }
        _say(message + " — " + path, ToastKind.Good);
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so 5" Case becomes "5"" Case";
    /// null becomes an empty quoted cell.
    /// </summary>
    private static string Quote(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Invariant culture keeps a dot as the decimal point on any locale; "0.##" drops trailing
    /// zeros, so 100 prints as 100 and 12.5 as 12.5.
    /// </summary>
    private static string Num(double d) => d.ToString("0.##", Inv);

    /// <summary>One bill's stock, naming how many units each carried — “Samsung S24 Ultra x2”.</summary>
    public static string Products(IEnumerable<(string Name, int Qty)> lines) =>
        string.Join("; ", lines.Select(l => l.Qty > 1 ? $"{l.Name} x{l.Qty}" : l.Name));

    /// <summary>
    /// Used by Num and by the margin formatting in Refresh.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One test drives the screen and the file, so they cannot disagree about which bills
    /// the range contains.</summary>
    private static bool InRange(string date, string from, string to) =>
        (from.Length == 0 || string.CompareOrdinal(date, from) >= 0) &&
        (to.Length == 0 || string.CompareOrdinal(date, to) <= 0);

    /// <summary>
    /// Rebuilds everything in one fixed pass. It starts with the lookups, then builds the tax
    /// summary, then both registers with their footers and current page. Profit rows, ageing, low
    /// stock, receivables and audit rows follow, and change notices come last. It reads the current
    /// filter, mode and page fields, and must run again after any of them or the data changes.
    /// </summary>
    public void Refresh()
    {
        // Id lookups are built once per refresh; a duplicated id keeps its first record, so
        // building them never throws.
        var items = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var units = _data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        // Falls back to the raw id when the party is not on file, so a row never shows blank for
        // an unknown party.
        string PartyOf(string id) => parties.GetValueOrDefault(id)?.Name ?? id;
        string Numbers(List<string> ids)
        {
            // A unit is named by its first IMEI, else its serial, else its own id. An id not found
            // among the stock units is shown as the id itself, and empty names are dropped.
            var names = ids.Select(id => units.TryGetValue(id, out var u)
                ? (u.Imei1.Length > 0 ? u.Imei1 : u.Serial.Length > 0 ? u.Serial : u.Id)
                : id).Where(s => s.Length > 0).ToList();
            if (names.Count == 0) return "";
            // More than three names collapse to the first three plus a count, so five units read
            // "A · B · C +2 more"; no names give an empty string.
            return names.Count > 3
                ? $"{string.Join(" · ", names.Take(3))} +{names.Count - 3} more"
                : string.Join(" · ", names);
        }

        // GSTR-1 month summary
        var summary = _figures.Gst(Month);
        // All eight summary fields come from the one Gst(Month) result, so they describe the same
        // period.
        Taxable = Engine.Rs(summary.Taxable);
        Cgst = Engine.Rs(summary.Cgst);
        Sgst = Engine.Rs(summary.Sgst);
        OutputTax = Engine.Rs(summary.Output);
        InputCredit = Engine.Rs(summary.Input);
        NetPayable = Engine.Rs(summary.Net);
        B2B = summary.B2B.ToString();
        B2C = summary.B2C.ToString();
        Rates.Clear();
        foreach (var r in summary.Rates)
        {
            // A row's total is its CGST, SGST and IGST added and rounded, e.g. 90 + 90 + 0 = 180.
            Rates.Add(new RateRow
            {
                Rate = Engine.Fmt(r.Rate, false) + "%",
                Taxable = Engine.Fmt(r.Taxable), Cgst = Engine.Fmt(r.Cgst), Sgst = Engine.Fmt(r.Sgst), Igst = Engine.Fmt(r.Igst),
                Total = Engine.Rs(Engine.R2(r.Cgst + r.Sgst + r.Igst))
            });
        }

        // Sales register — one line per bill, newest first; the line opens that bill.
        var q = SalesSearch.Trim();
        // Filters apply in turn. First comes the inclusive date range from InRange, compared as
        // ordinal text, where an empty end is open. Then comes the due-only switch, then a
        // case-insensitive search over bill number, party name, salesperson and GSTIN joined by
        // spaces. Ordinal order on the date text puts the newest first only while dates are stored
        // as fixed-width year-first text.
        _salesMatched = Active
            .Where(i => InRange(i.Date, SalesFrom, SalesTo))
            .Where(i => !SalesDueOnly || i.Due > 0)
            .Where(i => q.Length == 0 ||
                        $"{i.No} {PartyOf(i.PartyId)} {i.Salesperson} {i.Gstin}".Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.Date, StringComparer.Ordinal).ToList();
        // Footers total every matched bill, not just the page in view, and each is rounded once
        // after summing.
        SalesFooterTaxable = Engine.Fmt(Engine.R2(_salesMatched.Sum(i => i.Taxable)));
        SalesFooterTax = Engine.Fmt(Engine.R2(_salesMatched.Sum(i => i.Cgst + i.Sgst + i.Igst)));
        SalesFooterTotal = Engine.Rs(Engine.R2(_salesMatched.Sum(i => i.NetPayable)));
        // A zero or negative total due shows as a dash and leaves SalesFooterOwing false.
        var due = Engine.R2(_salesMatched.Sum(i => i.Due));
        SalesFooterOwing = due > 0;
        SalesFooterDue = due > 0 ? Engine.Fmt(due) : "—";
        SalesRows.Clear();
        // Clamping keeps the slice valid when SalesPage has run past the last page. With 23
        // matches on page 3, start is 20: the page shows bills 21 to 23, and the pre-increment
        // numbers them 21, 22 and 23.
        var start = (Math.Clamp(SalesPage, 1, SalesPages) - 1) * PageSize;
        foreach (var i in _salesMatched.Skip(start).Take(PageSize))
        {
            // Key holds the invoice number, the same value ViewInvoice takes to open a bill.
            SalesRows.Add(new RegisterRow
            {
                Index = (++start).ToString(),
                Key = i.No, No = i.No, Date = Engine.Dmy(i.Date), Party = PartyOf(i.PartyId),
                Who = i.Salesperson.Length > 0 ? i.Salesperson : "—",
                Count = i.Lines.Count.ToString(),
                Taxable = Engine.Fmt(i.Taxable),
                Tax = Engine.Fmt(Engine.R2(i.Cgst + i.Sgst + i.Igst)),
                Total = Engine.Rs(i.NetPayable), Due = i.Due > 0 ? Engine.Fmt(i.Due) : "—",
                Owing = i.Due > 0,
                Detailed = SalesMode == "detailed",
                // Only the detailed page reads these, so the summary page carries none.
                Goods = SalesMode == "detailed" ? i.Lines.Select(l => new RegisterGoods
                {
                    Name = l.Name, Qty = $"{l.Qty} × {Engine.Fmt(l.Rate)}", Amount = Engine.Fmt(l.Total),
                    Numbers = Numbers(l.UnitIds)
                }).ToList() : new List<RegisterGoods>()
            });
        }

        // Purchase register, page by page.
        var pq = PurchaseSearch.Trim();
        // Same date and ordering rules as sales. The search covers only bill number and supplier
        // name, and purchases have no active-status filter.
        _purchasesMatched = _data.Purchases
            .Where(p => InRange(p.Date, PurchaseFrom, PurchaseTo))
            .Where(p => pq.Length == 0 || (p.BillNo + " " + PartyOf(p.SupplierId)).Contains(pq, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Date, StringComparer.Ordinal).ToList();
        PurchaseFooterTaxable = Engine.Fmt(Engine.R2(_purchasesMatched.Sum(p => p.Taxable)));
        PurchaseFooterTax = Engine.Fmt(Engine.R2(_purchasesMatched.Sum(p => p.Cgst + p.Sgst + p.Igst)));
        PurchaseFooterFreight = Engine.Fmt(Engine.R2(_purchasesMatched.Sum(p => p.Freight)));
        PurchaseFooterTotal = Engine.Rs(Engine.R2(_purchasesMatched.Sum(p => p.Total)));
        PurchaseRows.Clear();
        // Same clamped paging as sales, with Index counting on from the page's first position.
        var first = (Math.Clamp(PurchasePage, 1, PurchasePages) - 1) * PageSize;
        foreach (var p in _purchasesMatched.Skip(first).Take(PageSize))
        {
            // Key carries the purchase id that ViewPurchase takes, while No shows the supplier's
            // bill number.
            PurchaseRows.Add(new RegisterRow
            {
                Index = (++first).ToString(),
                Key = p.Id, No = p.BillNo, Date = Engine.Dmy(p.Date), Party = PartyOf(p.SupplierId),
                Count = p.Items.Count.ToString(),
                Taxable = Engine.Fmt(p.Taxable),
                Tax = Engine.Fmt(Engine.R2(p.Cgst + p.Sgst + p.Igst)),
                Freight = Engine.Fmt(p.Freight), Total = Engine.Rs(p.Total),
                Detailed = PurchaseMode == "detailed",
                Goods = PurchaseMode == "detailed" ? p.Items.Select(l => new RegisterGoods
                {
                    Name = items.GetValueOrDefault(l.ItemId)?.Name ?? l.ItemId, Qty = $"{l.Qty} × {Engine.Fmt(l.Rate)}",
                    Amount = Engine.Fmt(l.Total), Numbers = Numbers(l.Units)
                }).ToList() : new List<RegisterGoods>()
            });
        }

        // Profitability — by day and by bill, newest first.
        var sold = _data.Invoices.Where(i => i.Status == "active").Where(i => InRange(i.Date, ProfitFrom, ProfitTo))
            .OrderByDescending(i => i.Date, StringComparer.Ordinal).ToList();
        // Days are grouped by their exact date text and listed newest first; a day's margin uses
        // the rounded day totals.
        DailyProfits.Clear();
        foreach (var day in sold.GroupBy(i => i.Date).OrderByDescending(g => g.Key, StringComparer.Ordinal))
        {
            var taxable = Engine.R2(day.Sum(i => i.Taxable));
            var made = Engine.R2(day.Sum(_figures.Profit));
            // Cost is derived, not read: taxable minus profit. A day of 1000 taxable and 150
            // profit gives cost 850 and margin "15.0%"; a zero-taxable day shows "0.0%" instead of
            // dividing by zero.
            var cost = Engine.R2(taxable - made);
            DailyProfits.Add(new DailyProfitRow
            {
                Date = Engine.Dmy(day.Key), Bills = day.Count().ToString(),
                Taxable = Engine.Fmt(taxable), Cost = Engine.Fmt(cost),
                Made = Engine.Rs(made),
                Margin = (taxable > 0 ? made / taxable * 100 : 0).ToString("0.0", Inv) + "%"
            });
        }
        Profits.Clear();
        // Unfiltered, only the latest fifteen bills are listed; a filtered look is complete within its range.
        var shown = ProfitFiltered ? sold : sold.Take(15);
        // Per-bill rows use the same derivation as the daily ones, but from the bill's own taxable
        // and Profit(i), without rounding the profit first.
        foreach (var i in shown)
        {
            var profit = _figures.Profit(i);
            var cost = Engine.R2(i.Taxable - profit);
            Profits.Add(new ProfitRow
            {
                No = i.No, Date = Engine.Dmy(i.Date), Taxable = Engine.Fmt(i.Taxable),
                Cost = Engine.Fmt(cost), Made = Engine.Rs(profit),
                Margin = (i.Taxable > 0 ? profit / i.Taxable * 100 : 0).ToString("0.0", Inv) + "%"
            });
        }

        AgeingUnits.Clear();
        // Rows come straight from Analytics over the scoped data; an item missing from the
        // catalogue shows its id.
        foreach (var unit in _figures.AgeingUnits(60))
        {
            AgeingUnits.Add(new AgeingUnitRow
            {
                Name = items.GetValueOrDefault(unit.ItemId)?.Name ?? unit.ItemId,
                Number = unit.NumberOrPending, InDate = Engine.Dmy(unit.InDate),
                Cost = Engine.Rs(unit.Cost)
            });
        }

        // Low stock
        Low.Clear();
        // Short is "0" when stock meets the need, else a minus sign and the gap, so 2 on hand
        // against 5 needed reads "−3".
        foreach (var (item, have, need) in _figures.LowStock())
        {
            Low.Add(new LowStockRow
            {
                Name = item.Name, Category = item.Category, Have = have.ToString(), Need = need.ToString(),
                Short = need <= have ? "0" : "−" + (need - have)
            });
        }

        // Receivables
        Owed.Clear();
        foreach (var i in _figures.Receivables())
        {
            // Age counts from the bill date to the analytics' Today. Zero or fewer days read "due
            // today", one day reads "1 day overdue", and more than thirty days marks the row Late.
            var days = Engine.DaysBetween(i.Date, _figures.Today);
            Owed.Add(new OwedRow
            {
                No = i.No, Date = Engine.Dmy(i.Date), Customer = PartyOf(i.PartyId),
                Status = days > 0 ? Plural(days, "day", "days") + " overdue" : "due today",
                Late = days > 30, Due = Engine.Rs(i.Due)
            });
        }

        // Audit trail
        Audit.Clear();
        // Entries are listed in their stored order, with the module upper-cased and an empty
        // reason shown as a dash.
        foreach (var entry in _data.Audit)
        {
            Audit.Add(new AuditRow
            {
                Date = Engine.Dmy(entry.Date), User = entry.User,
                Module = entry.Module.ToUpperInvariant(), Action = entry.Action,
                Reason = entry.Reason.Length > 0 ? entry.Reason : "—"
            });
        }

        // Computed properties have no setter to raise notices, so each is announced here by name.
        // A new derived property the view reads must be added to this list, or the screen keeps
        // its old value.
        foreach (var prop in new[] {
            "MonthName", "Gstr1Title", "Gstr3BTitle", "Taxable", "Cgst", "Sgst", "OutputTax", "InputCredit", "NetPayable", "B2B", "B2C", "AnyRates",
            "TotalRevenue", "ActiveBills", "StockValue", "UnitsInStock", "NetGst", "GstPeriod", "UnpaidCount", "AnythingUnpaid",
            "SalesSub", "SalesFiltered", "SalesPages", "SalesPageLabel", "SalesCanBack", "SalesCanOn", "SalesEmpty", "AnySales", "SalesEmptyLine",
            "SalesFooterCaption", "SalesFooterTaxable", "SalesFooterTax", "SalesFooterTotal", "SalesFooterDue", "SalesFooterOwing",
            "PurchasesSub", "PurchasesFiltered", "PurchasePages", "PurchasePageLabel", "PurchaseCanBack", "PurchaseCanOn",
            "PurchasesEmpty", "AnyPurchases", "PurchasesEmptyLine",
            "PurchaseFooterCaption", "PurchaseFooterTaxable", "PurchaseFooterTax", "PurchaseFooterFreight", "PurchaseFooterTotal",
            "AnyAgeing", "LowTitle", "AnyLow", "OwedTitle", "AnyOwed", "AuditTitle", "ProfitFiltered"
        }) OnPropertyChanged(prop);
    }

    // ---- Reacting to the page's choices -------------------------------------

    partial void OnBranchChanged(BranchChoice value)
    {
        // Ignores the assignment made during construction and any null choice.
        if (!_built || value is null) return;
        Scope(value.Id);
        Refresh();
        // An empty property name tells WPF bindings that every property may have changed, which
        // covers ones Refresh does not list.
        OnPropertyChanged(string.Empty);
    }

    partial void OnReportChanged(string value)
    {
        MarkReport();
        // Only the tab flags and the On* visibility properties change; no data is recomputed.
        foreach (var prop in new[] {
            "OnGstr1", "OnGstr3B", "OnSales", "OnPurchases", "OnProfit", "OnStock", "OnLowStock", "OnReceivable", "OnAudit"
        }) OnPropertyChanged(prop);
    }

    /// <summary>
    /// The month feeds the GST summary and its titles, so the whole page is rebuilt.
    /// </summary>
    partial void OnMonthChanged(string value) => Refresh();

    /// <summary>
    /// The mode decides whether rows carry their goods lists, so the rows must be rebuilt.
    /// </summary>
    partial void OnSalesModeChanged(string value) { MarkModes(); Refresh(); }
    partial void OnPurchaseModeChanged(string value) { MarkModes(); Refresh(); }

    /// <summary>
    /// Any sales filter change returns to page 1. If the page was elsewhere, that assignment
    /// refreshes through OnSalesPageChanged, and this call refreshes again.
    /// </summary>
    partial void OnSalesFromChanged(string value) { SalesPage = 1; Refresh(); }
    partial void OnSalesToChanged(string value) { SalesPage = 1; Refresh(); }
    partial void OnSalesSearchChanged(string value) { SalesPage = 1; Refresh(); }
    partial void OnSalesDueOnlyChanged(bool value) { SalesPage = 1; Refresh(); }
    partial void OnSalesPageChanged(int value) => Refresh();

    /// <summary>
    /// Purchase filters follow the same reset-to-page-one rule as the sales filters.
    /// </summary>
    partial void OnPurchaseFromChanged(string value) { PurchasePage = 1; Refresh(); }
    partial void OnPurchaseToChanged(string value) { PurchasePage = 1; Refresh(); }
    partial void OnPurchaseSearchChanged(string value) { PurchasePage = 1; Refresh(); }
    partial void OnPurchasePageChanged(int value) => Refresh();

    /// <summary>
    /// Refresh has no narrower pass, so a profit range change rebuilds the whole page.
    /// </summary>
    partial void OnProfitFromChanged(string value) => Refresh();
    partial void OnProfitToChanged(string value) => Refresh();

    /// <summary>A branch the page can be scoped to.</summary>
    public sealed record BranchChoice(string Id, string Name);

    /// <summary>A tab in the Reports page — which document of the ledger is being read, and whether it is the
    /// one on screen.</summary>
    public sealed partial class ReportTab : ObservableObject
    {
        /// <summary>
        /// Id is what MarkReport compares with Report; Label is the text shown on the tab.
        /// </summary>
        public ReportTab(string id, string label) { Id = id; Label = label; }
        public string Id { get; }
        public string Label { get; }
        /// <summary>
        /// Observable, so a tab's highlight updates when MarkReport flips it.
        /// </summary>
        [ObservableProperty] private bool _isOn;
    }

    /// <summary>A tab choosing how a register is laid out — summary or detailed — and whether it is
    /// the one chosen.</summary>
    public sealed partial class ModeTab : ObservableObject
    {
        /// <summary>
        /// Same shape as ReportTab; MarkModes matches Id against SalesMode or PurchaseMode.
        /// </summary>
        public ModeTab(string id, string label) { Id = id; Label = label; }
        public string Id { get; }
        public string Label { get; }
        [ObservableProperty] private bool _isOn;
    }
}

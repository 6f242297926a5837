/*
 * Runs a sale-return screen with two tabs. On the new-note tab, a search over active invoices by
 * number, customer name or mobile fills a short list. Choosing a bill turns its lines into
 * tickable rows. The ticked row indexes and a reason go to ReturnsService.CreditNote. On the
 * history tab, the saved credit notes are filtered by a date range and text, then shown a page at
 * a time. RefreshRecent sets _matched, which the paging properties read, and it raises change
 * notices for every computed summary, so it must run after any change to notes, filters or page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// Sale returns. Two jobs, kept visibly apart: <b>New</b> raises a credit note
/// against a saved bill — goods back into stock, what the customer owed knocked off, and,
/// if the bill was settled in cash, a refund recorded so the till closes honest; <b>History</b>
/// is the register of every note ever raised, filtered by date or text.
/// </summary>
public sealed partial class SaleReturnViewModel : ObservableObject
{
    private readonly ShopData _data;
    private readonly ReturnsService _returns;
    private readonly ShopUser? _user;
    /// <summary>
    /// Every user-facing message, good or bad, goes out through this callback; the view model never
    /// shows anything itself.
    /// </summary>
    private readonly Action<string, ToastKind> _say;

    public SaleReturnViewModel(ShopData data, ReturnsService returns, ShopUser? user, Action<string, ToastKind> say)
    {
        _data = data;
        _returns = returns;
        _user = user;
        _say = say;
        // Filling the register here means the history tab and its totals are ready before the user
        // first opens it.
        RefreshRecent();
    }

    // ---------------- find the bill ----------------

    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Holds at most eight rows, rebuilt from scratch on every search.
    /// </summary>
    public ObservableCollection<ReturnBillRow> Found { get; } = new();
    public bool AnyFound => Found.Count > 0;

    /// <summary>Search box edited.</summary>
    partial void OnSearchChanged(string value) => FindBills();

    /// <summary>Find button.</summary>
    [RelayCommand]
    public void FindBill() => FindBills();

    private void FindBills()
    {
        Found.Clear();
        var q = Search.Trim();
        // An empty or all-space query just empties the list. AnyFound is raised by hand because
        // changes to Found do not notify it.
        if (q.Length == 0) { OnPropertyChanged(nameof(AnyFound)); return; }
        // Grouping by Id before ToDictionary keeps the first party with each Id, so duplicate Ids
        // cannot throw as a plain ToDictionary would.
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        // Only invoices with status "active" are searched. Reverse then Take(8) keeps the last
        // eight matches in stored order, last one first.
        foreach (var inv in _data.Invoices.Where(i => i.Status == "active").Where(i =>
        {
            // An invoice whose PartyId has no party gives null here, so its name and mobile
            // interpolate as empty and only the invoice number can match.
            parties.TryGetValue(i.PartyId, out var p);
            return $"{i.No} {p?.Name} {p?.Mobile}".Contains(q, StringComparison.OrdinalIgnoreCase);
        }).Reverse().Take(8))
        {
            parties.TryGetValue(inv.PartyId, out var party);
            Found.Add(new ReturnBillRow
            {
                No       = inv.No,
                Date     = Engine.Dmy(inv.Date),
                Customer = party?.Name ?? "Walk-in",
                Total    = Engine.Rs(inv.NetPayable),
                Lines    = $"{inv.Lines.Count} line{(inv.Lines.Count == 1 ? "" : "s")}",
            });
        }
        OnPropertyChanged(nameof(AnyFound));
    }

    /// <summary>
    /// The bill being talked about — the one its lines can come back from.
    /// </summary>
    [ObservableProperty] private string? _chosenNo;

    public bool HasChosen => ChosenNo is not null;
    public ObservableCollection<ReturnLineRow> Lines { get; } = new();
    public string ChosenTitle { get; private set; } = "";
    public string ChosenSub { get; private set; } = "";

    /// <summary>Pick a bill from the list — its lines come back with nothing ticked yet.</summary>
    [RelayCommand]
    public void Choose(string no)
    {
        // An unknown number returns early and leaves any earlier choice and its lines as they
        // were.
        var bill = _data.Invoices.FirstOrDefault(i => i.No == no);
        if (bill is null) return;
        ChosenNo = no;
        Lines.Clear();
        var party = _data.Parties.FirstOrDefault(p => p.Id == bill.PartyId);
        var units = _data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());
        ChosenTitle = $"{bill.No} · {Engine.Rs(bill.NetPayable)}";
        ChosenSub = $"{party?.Name ?? "Walk-in"} · {Engine.DmyLong(bill.Date)} · billed by {bill.By}";
        for (int i = 0; i < bill.Lines.Count; i++)
        {
            // Each unit is shown by Imei1, or by Serial when Imei1 is empty. Ids with no matching
            // stock unit are dropped, and if none resolve the detail falls back to quantity ×
            // rate.
            var line = bill.Lines[i];
            // The serials this line sold, named — a line of identical phones is told apart by them.
            var serials = string.Join(", ", line.UnitIds.Select(id => units.GetValueOrDefault(id))
                                              .Where(u => u is not null).Select(u => u!.Imei1.Length > 0 ? u.Imei1 : u.Serial));
            // Index is the line's position in bill.Lines, and CreateNote sends these positions to
            // the service, so rows must keep bill order. The row gets this view model so its
            // checkbox can call Recount.
            Lines.Add(new ReturnLineRow(this)
            {
                Index = i,
                Name  = line.Name,
                Detail = serials.Length > 0 ? serials : $"{line.Qty} × {Engine.Rs(line.Rate)}",
                Amount = Engine.Rs(line.Total),
                Value  = line.Total,
            });
        }
        Recount();
        // ChosenTitle and ChosenSub have plain private setters, so their change notices are raised
        // here by hand.
        OnPropertyChanged(nameof(HasChosen)); OnPropertyChanged(nameof(ChosenTitle)); OnPropertyChanged(nameof(ChosenSub));
    }

    /// <summary>Change the bill — lays the ticks and the reason aside.</summary>
    [RelayCommand]
    public void Cancel()
    {
        ChosenNo = null;
        Lines.Clear();
        Reason = "";
        OnPropertyChanged(nameof(HasChosen));
        // With Lines empty, Recount resets the total to zero, the label to "Nothing ticked" and
        // AnyTicked to false.
        Recount();
    }

    // ---------------- the note ----------------

    /// <summary>Why it is coming back — a credit note states its reason.</summary>
    [ObservableProperty] private string _reason = "";

    /// <summary>Where the money goes.</summary>
    [ObservableProperty] private string _refundMode = "Cash";
    public List<string> RefundModes { get; } = new() { "Cash", "UPI", "NEFT / IMPS", "Card" };

    public string ReturnTotal { get; private set; } = "₹0.00";
    public string TickedLabel { get; private set; } = "Nothing ticked";
    public bool AnyTicked { get; private set; }

    /// <summary>
    /// Recount what is ticked — the goods value on the note. Called from a checkbox
    /// (via <see cref="ReturnLineRow"/>) and once per bill.
    /// </summary>
    public void Recount()
    {
        // Example: two ticked lines worth 1000.50 and 499.50 sum to 1500, pass through Engine.R2,
        // and set the label to "2 lines coming back".
        var ticked = Lines.Where(l => l.Coming).ToList();
        var value  = Engine.R2(ticked.Sum(l => l.Value));
        ReturnTotal = Engine.Rs(value);
        AnyTicked   = ticked.Count > 0;
        TickedLabel = ticked.Count == 0 ? "Nothing ticked" : ticked.Count == 1 ? "1 line coming back" : $"{ticked.Count} lines coming back";
        OnPropertyChanged(nameof(ReturnTotal)); OnPropertyChanged(nameof(TickedLabel)); OnPropertyChanged(nameof(AnyTicked));
    }

    [RelayCommand]
    public void CreateNote()
    {
        // The checks run in order: no chosen bill is silent, then a toast for no ticks, then a
        // toast for a blank reason; only after all three does the service get called.
        if (ChosenNo is null) return;
        var indexes = Lines.Where(l => l.Coming).Select(l => l.Index).ToList();
        if (indexes.Count == 0) { _say("Tick what is coming back", ToastKind.Bad); return; }
        if (Reason.Trim().Length == 0) { _say("A credit note needs a reason", ToastKind.Bad); return; }

        // Reason is trimmed both for the check above and for what is stored, so the two agree.
        // The counter asks for the money back by the way chosen; the service pays back only what the
        // bill still holds in cash and puts the rest on the customer's account.
        var via = RefundMode switch { "UPI" => "upi", "NEFT / IMPS" or "Card" => "bank", _ => "cash" };
        var credit = _returns.CreditNote(_data, ChosenNo, indexes, Reason.Trim(), ReturnsService.RefundModes.Cash,
                                         _user?.Name ?? "Cashier", via);
        // On failure nothing is cleared, so the ticks and reason stay for another try.
        if (credit is null) { _say("That return could not be written", ToastKind.Bad); return; }

        // Say what happened to the money — a refund handed back at the counter, and whatever
        // of the credit that was not cash settled against the customer's account.
        double cash = ReturnsService.RefundOf(_data, credit);
        // Whatever of the note's total RefundOf does not count as cash is treated as taken off the
        // customer's account. Example: a 5000 note with 3000 refunded reports 3000 refunded and
        // 2000 off the account; with nothing refunded, the third message shows the full 5000.
        double onAccount = Engine.R2(credit.Total - cash);
        _say(cash > 0 && onAccount > 0
            ? $"Credit note {credit.No} · {Engine.Rs(cash)} refunded, {Engine.Rs(onAccount)} off the customer's account — units back in stock"
            : cash > 0
                ? $"Credit note {credit.No} · {Engine.Rs(cash)} refunded — units back in stock"
                : $"Credit note {credit.No} · {Engine.Rs(credit.Total)} off the customer's account — units back in stock",
            ToastKind.Good);

        // Cancel drops the bill. Clearing Search fires OnSearchChanged, which empties the found
        // list. RefreshRecent pulls in the new note before the switch to the history tab.
        Cancel();
        Search = "";
        RefreshRecent();
        Tab = "history";
    }

    // ---------------- history ----------------

    public const string TabNew     = "create";
    public const string TabHistory = "history";

    /// <summary>
    /// The live list of notes. The summary properties below recompute on every read but only notify
    /// through RefreshRecent.
    /// </summary>
    private List<SaleReturn> AllNotes => _data.SaleReturns;
    public string NotesIssued => AllNotes.Count.ToString();
    public string ReturnedValue => Engine.Rs(Engine.R2(AllNotes.Sum(n => n.Total)));
    public bool AnythingReturned => AllNotes.Count > 0;
    public string CashRefunded => Engine.Rs(Engine.R2(AllNotes.Sum(n => ReturnsService.RefundOf(_data, n))));
    /// <summary>
    /// Per note this is the total minus its cash refund, so CashRefunded and LedgerAdjusted add up
    /// to ReturnedValue, give or take the rounding of each sum.
    /// </summary>
    public string LedgerAdjusted => Engine.Rs(Engine.R2(AllNotes.Sum(n => n.Total - ReturnsService.RefundOf(_data, n))));
    /// <summary>
    /// Counts distinct PartyId values, so several notes for one customer count once.
    /// </summary>
    public string PartiesAffected => AllNotes.Select(n => n.PartyId).Distinct().Count().ToString();

    public List<InvoicesViewModel.FilterTab> Tabs { get; } = new();
    [ObservableProperty] private string _tab = TabNew;

    /// <summary>Switch tab.</summary>
    [RelayCommand]
    public void ChooseTab(string id) => Tab = id;

    /// <summary>
    /// Tab switched — the [ObservableProperty] setter only calls this if the value actually changes.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        // Keeps each tab's IsOn flag in step with the current tab id, then notifies the two
        // visibility flags.
        foreach (var t in Tabs) t.IsOn = t.Id == value;
        OnPropertyChanged(nameof(OnCreate));
        OnPropertyChanged(nameof(OnHistory));
    }

    public bool OnCreate  => Tab == TabNew;
    public bool OnHistory => Tab == TabHistory;
    public ObservableCollection<CreditNoteRow> Recent { get; } = new();
    public string RegisterTitle => $"Credit Notes Register ({AllNotes.Count})";

    [ObservableProperty] private string _from = "";
    [ObservableProperty] private string _to = "";
    [ObservableProperty] private string _registerSearch = "";
    [ObservableProperty] private int _page = 1;
    /// <summary>
    /// Filters that hold only spaces count as off, matching the trimming in Filtered.
    /// </summary>
    public bool FilterOn => From.Trim().Length > 0 || To.Trim().Length > 0 || RegisterSearch.Trim().Length > 0;

    /// <summary>
    /// Any filter change goes back to page 1. If Page was not already 1, its own change handler
    /// refreshes as well, so the list is rebuilt twice.
    /// </summary>
    partial void OnFromChanged(string value) { Page = 1; RefreshRecent(); }
    partial void OnToChanged(string value) { Page = 1; RefreshRecent(); }
    partial void OnRegisterSearchChanged(string value) { Page = 1; RefreshRecent(); }

    /// <summary>Clear button.</summary>
    [RelayCommand]
    public void ClearFilters() { From = ""; To = ""; RegisterSearch = ""; Page = 1; RefreshRecent(); }

    /// <summary>
    /// Reads _matched as set by the last RefreshRecent. Example: 23 matches give ceil(2.3) = 3
    /// pages; zero matches still give 1 page.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(_matched / (double)PageSize));
    /// <summary>
    /// The page number is capped for display, in case the filter has shrunk the match count below
    /// the current page.
    /// </summary>
    public string PageLabel => $"Page {Math.Min(Page, TotalPages)} of {TotalPages}";
    public bool CanGoBack => Page > 1;
    public bool CanGoOn => Page < TotalPages;
    public bool ManyPages => TotalPages > 1;
    /// <summary>
    /// Both moves are guarded, so Page stays between 1 and TotalPages as of the last refresh.
    /// </summary>
    [RelayCommand] public void Back() { if (CanGoBack) Page--; }
    [RelayCommand] public void On() { if (CanGoOn) Page++; }

    partial void OnPageChanged(int value) => RefreshRecent();

    public string ShownLabel => $"{_matched} of {AllNotes.Count} credit notes";
    public string FilteredTotal { get; private set; } = "₹0.00";
    public string FilteredCaption => $"Total of all {_matched} credit notes shown";
    public string EmptyLine => FilterOn ? "No credit notes match this filter." : "No credit notes raised yet.";

    public bool MayExport => StaffGate.MayExport(_user);

    [RelayCommand]
    public void Export()
    {
        // Staff without export permission get StaffGate's refusal text and no file is written.
        if (!MayExport) { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }
        // Exports every note the current filter matches, not just the page on screen; an empty
        // result ends silently.
        var list = Filtered();
        if (list.Count == 0) return;
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var csv = new StringBuilder();
        // Twelve header columns, in the same order as the twelve values written for each note
        // below.
        csv.AppendLine(string.Join(',', "Credit Note", "Date", "Against Invoice", "Customer", "Refund mode",
                                        "Taxable", "CGST", "SGST", "IGST", "Return total", "Reason", "By"));
        foreach (var n in list)
            csv.AppendLine(string.Join(',',
                Csv(n.No), Csv(n.Date), Csv(n.InvoiceNo),
                Csv(parties.GetValueOrDefault(n.PartyId)?.Name ?? "Walk-in"),
                Csv(n.RefundMode),
                Csv(Engine.Fmt(n.Taxable, true)), Csv(Engine.Fmt(n.Cgst, true)), Csv(Engine.Fmt(n.Sgst, true)), Csv(Engine.Fmt(n.Igst, true)),
                Csv(Engine.Fmt(n.Total, true)), Csv(n.Reason), Csv(n.By)));
        // The file name is stamped down to the minute, so two exports in the same minute write to
        // the same path.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                $"credit-notes-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
        // Only IO and access errors become a toast; any other exception propagates to the caller.
        try { File.WriteAllText(path, csv.ToString(), Encoding.UTF8); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _say("Could not write " + path + " — " + e.Message, ToastKind.Bad); return; }
        _say($"{list.Count} credit notes exported — {path}", ToastKind.Good);
    }

    [ObservableProperty] private InvoiceDoc? _viewing;

    /// <summary>View opens the document in the same print-shaped preview a tax invoice uses.</summary>
    [RelayCommand]
    public void View(string no)
    {
        if (no.Length == 0) return;
        // The close callback clears Viewing, which is how the preview closes itself.
        Viewing = InvoiceDoc.Build(no, _data, () => Viewing = null);
    }

    public bool AnyRecent => Recent.Count > 0;

    private List<SaleReturn> Filtered()
    {
        var from = From.Trim();
        var to = To.Trim();
        var q = RegisterSearch.Trim();
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        // From and To are compared to n.Date as ordinal strings, inclusive at both ends. A range
        // therefore filters by date, and the sort puts newest first, only when both sides use the
        // same sortable date form.
        return AllNotes.Where(n => from.Length == 0 || string.CompareOrdinal(n.Date, from) >= 0)
                       .Where(n => to.Length == 0 || string.CompareOrdinal(n.Date, to) <= 0)
                       .Where(n => q.Length == 0 ||
                                   $"{n.No} {n.InvoiceNo} {(parties.TryGetValue(n.PartyId, out var p) ? p.Name : "")} {n.Reason}"
                                       .Contains(q, StringComparison.OrdinalIgnoreCase))
                       .OrderByDescending(n => n.Date)
                       .ToList();
    }

    private void RefreshRecent()
    {
        Recent.Clear();
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var list = Filtered();
        // _matched must be set before TotalPages is read on the next line, because TotalPages is
        // computed from it.
        _matched = list.Count;
        FilteredTotal = Engine.Rs(Engine.R2(list.Sum(n => n.Total)));
        // Clamping covers a page beyond the new last page. Example: Page 4 with 23 matches clamps
        // to 3, giving start 20 and rows 21 to 23.
        int start = (Math.Clamp(Page, 1, TotalPages) - 1) * PageSize;
        foreach (var n in list.Skip(start).Take(PageSize))
        {
            parties.TryGetValue(n.PartyId, out var p);
            Recent.Add(new CreditNoteRow
            {
                Index    = (++start).ToString(),
                No       = n.No,
                Date     = Engine.Dmy(n.Date),
                Against  = n.InvoiceNo,
                Customer = p?.Name ?? "Walk-in",
                Mobile   = p?.Mobile ?? "",
                RefundMode = n.RefundMode,
                Reason   = n.Reason,
                Total    = Engine.Rs(n.Total),
            });
        }
        // These are all computed or privately set properties with no notification of their own, so
        // the view learns of new values only from this loop.
        foreach (var name in new[] { nameof(AnyRecent), nameof(RegisterTitle), nameof(NotesIssued), nameof(ReturnedValue),
                                     nameof(AnythingReturned), nameof(CashRefunded), nameof(LedgerAdjusted), nameof(PartiesAffected),
                                     nameof(ShownLabel), nameof(FilteredTotal), nameof(FilteredCaption), nameof(EmptyLine), nameof(FilterOn),
                                     nameof(TotalPages), nameof(PageLabel), nameof(CanGoBack), nameof(CanGoOn), nameof(ManyPages) })
            OnPropertyChanged(name);
    }

    private const int PageSize = 10;
    private int _matched;

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote, so commas and quotes stay within one
    /// field; a null becomes an empty quoted field. Example: He said "no" becomes "He said ""no""".
    /// </summary>
    internal static string Csv(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
}

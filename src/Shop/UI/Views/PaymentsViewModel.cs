/*
 * A view model for a payments screen. It builds one of five tabbed lists from the shared ShopData:
 * bills still owed, pending cheques, pending finance settlements, suppliers the shop owes, and all
 * transactions. It filters that list by date range, search text and money direction, then pages it
 * ten rows at a time into Rows, and raises change notifications for every heading that derives
 * from the data. A row action opens a single form whose mode lives in Doing. Act or Bounce must
 * run before Confirm, because they store the row's key and extra value in _key and _extra. Confirm
 * passes the form to MoneyService according to Doing and then rebuilds the list.
 */
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace TellaLor.Shop.UI.Views;

public sealed partial class PaymentsViewModel : ObservableObject, IHandleShortcuts
{
    /// <summary>
    /// Rows per page; for example, 23 matching rows give TotalPages = ceil(23 / 10) = 3.
    /// </summary>
    private const int PageSize = 10;

    /// <summary>
    /// The shared store that every list and heading reads. Confirm changes it only through _money.
    /// </summary>
    private readonly ShopData _data;
    private readonly MoneyService _money;
    /// <summary>
    /// May be null; Confirm then records the actor as "Owner", and StaffGate receives the null as
    /// given.
    /// </summary>
    private readonly ShopUser? _user;
    /// <summary>
    /// Compared ordinally with bill, cheque and settle-by dates, so those comparisons only order by
    /// time if all of them use the same sortable text format.
    /// </summary>
    private readonly string _today;
    /// <summary>
    /// Every toast message on this screen goes through this callback.
    /// </summary>
    private readonly Action<string, ToastKind> _say;

    /// <summary>
    /// _matched counts rows left after filtering and _total counts rows before it; paging,
    /// ShownLabel and NothingFound read both.
    /// </summary>
    private int _matched;
    private int _total;
    /// <summary>
    /// Set by Act and Bounce from the chosen row and read later by FindLeg, FormTitle and Confirm.
    /// _extra holds the cheque reference for cheque rows and the finance name for finance rows.
    /// </summary>
    private string _key = "";
    private string _extra = "";

    public PaymentsViewModel(ShopData data, MoneyService money, ShopUser? user, string today, Action<string, ToastKind> say)
    {
        _data = data;
        _money = money;
        _user = user;
        _today = today;
        _say = say;

        // Must be set before Refresh runs, because Refresh and FilterOn read MoneyType.Id and the
        // generated field starts out null.
        MoneyType = TypeChoices[0];
        Refresh();
    }

    /// <summary>Every bill with something still to collect.</summary>
    private List<Invoice> Owing =>
        _data.Invoices.Where(i => i.Status == "active" && i.Due > 0.5).ToList();

    /// <summary>
    /// Plural(1, "bill", "bills") gives "1 bill"; a count of 0 or 2 takes the plural form, as in "0
    /// bills".
    /// </summary>
    private static string Plural(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

    // ── the four headings

    public string ToCollect => Engine.Rs(Engine.R2(Owing.Sum(i => i.Due)));
    /// <summary>
    /// These headings are recomputed from _data on every read and raise no change events of their
    /// own; Refresh raises them by name.
    /// </summary>
    public string OwingCount => Plural(Owing.Count, "bill", "bills");

    public string ChequesPending => Engine.Rs(Engine.R2(Cheques.Sum(c => c.Amount)));
    public string ChequeCount => $"{Cheques.Count} not cleared";

    public string FinancePending => Engine.Rs(Engine.R2(Finance.Sum(f => f.Amount)));
    public string FinanceCount => $"{Finance.Count} awaiting settlement";

    /// <summary>
    /// Payables already keeps only balances above zero, so the clamp here changes nothing for the
    /// rows it sums.
    /// </summary>
    public string ToPay => Engine.Rs(Engine.R2(Payables.Sum(p => Math.Max(0, p.Balance))));
    public string PayableCount => Plural(Payables.Count, "supplier", "suppliers");

    /// <summary>
    /// Sums every account balance, so a negative balance reduces the total.
    /// </summary>
    public string InHand => Engine.Rs(Engine.R2(_data.Accounts.Sum(a => a.Balance)));
    public string AccountCount => "across " + Plural(_data.Accounts.Count, "account", "accounts");

    /// <summary>Every account's position — the proof the running balance promised.</summary>
    public List<AccountRow> Accounts => _data.Accounts.Select(a => new AccountRow
    {
        Name = a.Name,
        Type = a.Type.ToUpperInvariant(),
        Balance = Engine.Rs(a.Balance),
        Negative = a.Balance < 0
    }).ToList();

    // ── the five lists

    public List<InvoicesViewModel.FilterTab> Tabs { get; } =
    [
        new("receivables", "To collect"),
        new("cheques",     "Cheques"),
        new("finance",     "Finance"),
        new("payables",    "To pay"),
        new("history",     "History")
    ];

    /// <summary>
    /// Holds one of the Tabs ids. Any other value falls into the history branch of each switch.
    /// </summary>
    private string _tab = "receivables";
    public string Tab
    {
        get => _tab;
        set
        {
            // SetProperty returns false for the same value, so picking the current tab again keeps
            // its filters and page.
            if (!SetProperty(ref _tab, value)) return;
            // Each of these setters refreshes when its value changes; the closing Refresh covers
            // the case where none of them did.
            Page = 1;
            Search = ""; From = ""; To = "";
            MoneyType = TypeChoices[0];
            Refresh();
        }
    }

    private string _search = "";
    public string Search
    {
        get => _search;
        // Returns to page 1 because the old page may lie beyond the new match count.
        set { if (SetProperty(ref _search, value)) { Page = 1; Refresh(); } }
    }

    private int _page = 1;
    public int Page
    {
        get => _page;
        // Not clamped here. Refresh clamps a copy when slicing, and Back and On guard the steps.
        set { if (SetProperty(ref _page, value)) Refresh(); }
    }

    private string _from = "";
    public string From
    {
        get => _from;
        // From and To are compared ordinally against each row's Date, and both bounds are
        // inclusive.
        set { if (SetProperty(ref _from, value)) { Page = 1; Refresh(); } }
    }

    private string _to = "";
    public string To
    {
        get => _to;
        set { if (SetProperty(ref _to, value)) { Page = 1; Refresh(); } }
    }

    /// <summary>Money in, money out, or both — History only.</summary>
    public List<Choice> TypeChoices { get; } =
    [
        new("all", "All"),
        new("receipt", "Money in"),
        new("payment", "Money out")
    ];

    /// <summary>
    /// The generated MoneyType property; only the history branch of Refresh filters by it, but
    /// FilterOn counts it on every tab.
    /// </summary>
    [ObservableProperty] private Choice moneyType;
    partial void OnMoneyTypeChanged(Choice value) { Page = 1; Refresh(); }

    /// <summary>
    /// Only receivables and history rows carry a Date, so the date filter is skipped on the other
    /// tabs.
    /// </summary>
    public bool ShowDates => Tab is "receivables" or "history";
    public bool ShowMoneyType => Tab == "history";

    public bool FilterOn => Search.Trim().Length > 0 || From.Trim().Length > 0 || To.Trim().Length > 0 || MoneyType.Id != "all";

    [RelayCommand]
    public void ClearFilters()
    {
        // Each setter may already refresh; the closing Refresh guarantees one even when nothing
        // changed.
        Search = ""; From = ""; To = "";
        MoneyType = TypeChoices[0];
        Page = 1; Refresh();
    }

    /// <summary>
    /// ShownLabel trims a trailing 's' for the singular, so "cases" becomes "case" and
    /// "transactions" becomes "transaction".
    /// </summary>
    private string Noun => Tab switch
    {
        "receivables" => "bills",
        "cheques" => "cheques",
        "finance" => "cases",
        "payables" => "suppliers",
        _ => "transactions"
    };

    [RelayCommand]
    public void ChooseTab(string id) => Tab = id;

    public bool OnReceivables => Tab == "receivables";
    public bool OnCheques => Tab == "cheques";
    public bool OnFinance => Tab == "finance";
    public bool OnPayables => Tab == "payables";
    public bool OnHistory => Tab == "history";

    // ── the lists themselves

    private string Named(string id) => _data.Parties.FirstOrDefault(p => p.Id == id)?.Name ?? id;

    /// <summary>
    /// One PendingLeg per cheque payment whose Status is "pending", across all invoices, so one
    /// invoice can give several rows.
    /// </summary>
    private List<PendingLeg> Cheques => _data.Invoices
        .SelectMany(i => i.Payments.Where(p => p.Mode == "cheque" && p.Status == "pending")
            .Select(p => new PendingLeg(i.No, Named(i.PartyId), p))).ToList();

    /// <summary>
    /// Finance legs are judged pending by SettleStatus, not Status.
    /// </summary>
    private List<PendingLeg> Finance => _data.Invoices
        .SelectMany(i => i.Payments.Where(p => p.Mode == "finance" && p.SettleStatus == "pending")
            .Select(p => new PendingLeg(i.No, Named(i.PartyId), p))).ToList();

    /// <summary>
    /// Only supplier parties with a positive balance count as payables.
    /// </summary>
    private List<Party> Payables => _data.Parties.Where(p => p.Type == "supplier" && p.Balance > 0).ToList();

    /// <summary>
    /// Holds only the current page. Refresh clears and refills this same instance, so the bound
    /// view keeps one collection.
    /// </summary>
    public ObservableCollection<MoneyRow> Rows { get; } = new();

    [ObservableProperty] private InvoiceDoc? viewing;

    [RelayCommand]
    public void View(string no)
    {
        // An empty number does nothing.
        if (no.Length == 0) return;
        // The callback passed to Build sets Viewing back to null, which closes the document.
        Viewing = InvoiceDoc.Build(no, _data, () => Viewing = null, null);
    }

    /// <summary>
    /// Never below 1, so an empty list still reads as "Page 1 of 1".
    /// </summary>
    public int TotalPages => (int)Math.Max(1, Math.Ceiling(_matched / (double)PageSize));
    /// <summary>
    /// Page itself may exceed TotalPages after filtering, so the label clamps it the same way
    /// Refresh does.
    /// </summary>
    public string PageLabel => $"Page {Math.Min(Page, TotalPages)} of {TotalPages}";
    public bool CanGoBack => Page > 1;
    public bool CanGoOn => Page < TotalPages;
    /// <summary>
    /// For example, 3 of 12 cheques matching gives "3 of 12 cheques", while one cheque with no
    /// filter gives "1 cheque".
    /// </summary>
    public string ShownLabel => _matched == _total ? Plural(_total, Noun.TrimEnd('s'), Noun) : $"{_matched} of {_total} {Noun}";
    public bool NothingFound => _matched == 0;

    public string EmptyLine => Tab switch
    {
        "receivables" => "Nothing outstanding — every bill is settled.",
        "cheques" => "No cheque is waiting to clear.",
        "finance" => "Every finance company has settled.",
        "payables" => "The shop owes its suppliers nothing.",
        _ => "Nothing has moved yet."
    };

    [RelayCommand]
    public void Back() { if (CanGoBack) Page--; }

    /// <summary>
    /// Moves forward only while a later page exists.
    /// </summary>
    [RelayCommand]
    public void On() { if (CanGoOn) Page++; }

    // What each tab's columns read as.
    public string ColumnA => Tab switch { "receivables" => "Invoice", "cheques" => "Cheque No", "finance" => "Finance Provider", "payables" => "Supplier Name", _ => "Tx ID" };
    public string ColumnB => Tab switch { "receivables" => "Customer", "cheques" => "Bank", "finance" => "Invoice No", "payables" => "City & State", _ => "Type" };
    public string ColumnC => Tab switch { "receivables" => "Due Status", "cheques" => "Cheque Date", "finance" => "Tenure · Expected Settle By", "payables" => "Mobile", _ => "Mode · Ref / Details" };
    public string ColumnAmount => Tab switch { "receivables" => "Amount Due", "finance" => "Claim Amount", "payables" => "Outstanding Balance", _ => "Amount" };
    public string ColumnNote => Tab == "receivables" ? "Invoice Amount" : "";

    // ── building the visible list

    public void Refresh()
    {
        // Refresh builds every row for the tab, records _total, applies the date and word filters,
        // records _matched, slices one page, then updates tab labels and raises notifications.
        var q = Search.Trim();
        var from = From.Trim();
        var to = To.Trim();
        var all = new List<MoneyRow>();

        switch (Tab)
        {
            case "receivables":
                // Largest amount due first.
                foreach (var i in Owing.OrderByDescending(i => i.Due))
                {
                    // Days from the bill date to today; zero or fewer reads "due today". For
                    // example, 45 days gives "45 days overdue" and sets Alarm, since 45 > 30.
                    var days = Engine.DaysBetween(i.Date, _today);
                    all.Add(new MoneyRow
                    {
                        Key = i.No, InvoiceNo = i.No, Date = i.Date,
                        A = i.No, B = Named(i.PartyId),
                        C = days > 0 ? Plural(days, "day", "days") + " overdue" : "due today",
                        Amount = Engine.Rs(i.Due),
                        Note = "Invoice " + Engine.Fmt(i.NetPayable, true),
                        Alarm = days > 30,
                        Action = "Receive Payment"
                    });
                }
                break;

            case "cheques":
                // Key is the invoice number and Extra the cheque reference; Act and Bounce copy
                // both so FindLeg finds that exact cheque. Alarm is set when the cheque date is
                // before today.
                foreach (var c in Cheques)
                    all.Add(new MoneyRow
                    {
                        Key = c.InvoiceNo, InvoiceNo = c.InvoiceNo,
                        A = c.Leg.Ref ?? "—", B = c.Leg.Bank ?? "—", C = Engine.Dmy(c.Leg.ChequeDate),
                        Amount = Engine.Rs(c.Amount), Note = c.Party + " · " + c.InvoiceNo,
                        Alarm = c.Leg.ChequeDate is not null && string.CompareOrdinal(c.Leg.ChequeDate, _today) < 0,
                        Action = "Clear Cheque", Extra = c.Leg.Ref ?? ""
                    });
                break;

            case "finance":
                // Extra carries the finance name, which FindLeg and SettleFinance use to pick the
                // leg.
                foreach (var f in Finance)
                    all.Add(new MoneyRow
                    {
                        Key = f.InvoiceNo, InvoiceNo = f.InvoiceNo,
                        A = f.Leg.Finance ?? "—", B = f.InvoiceNo,
                        C = $"{f.Leg.EmiMonths} months · {Engine.Dmy(f.Leg.SettleBy)}",
                        Amount = Engine.Rs(f.Amount), Note = f.Party,
                        Alarm = f.Leg.SettleBy is not null && string.CompareOrdinal(f.Leg.SettleBy, _today) < 0,
                        Action = "Record Settlement", Extra = f.Leg.Finance ?? ""
                    });
                break;

            case "payables":
                // Key is the party id, not an invoice number, and no Date is set, so these rows
                // neither open a bill nor take the date filter.
                foreach (var p in Payables.OrderByDescending(p => p.Balance))
                    all.Add(new MoneyRow
                    {
                        Key = p.Id, A = p.Name, B = p.City + " · " + p.State,
                        C = p.Mobile.Length > 0 ? p.Mobile : "—", Amount = Engine.Rs(p.Balance),
                        Note = "owed by the shop", Action = "Pay Supplier"
                    });
                break;

            default:
                // These rows set no Action, so Act ignores them. A null Mode shows as CASH, and
                // the invoice number comes from the first allocation only.
                foreach (var t in _data.Payments.OrderByDescending(t => t.Date))
                {
                    var incoming = t.Type == "receipt";
                    if (MoneyType.Id != "all" && t.Type != MoneyType.Id) continue;
                    all.Add(new MoneyRow
                    {
                        Key = t.Id, Date = t.Date,
                        InvoiceNo = t.Allocations.FirstOrDefault()?.InvoiceNo ?? "",
                        A = t.Id,
                        B = incoming ? "RECEIPT" : "PAYMENT",
                        C = (t.Mode ?? "cash").ToUpperInvariant() + " · " + (t.Ref.Length > 0 ? t.Ref : "—"),
                        Amount = (incoming ? "+ " : "− ") + Engine.Rs(t.Amount),
                        Note = t.PartyId.Length > 0 ? Named(t.PartyId) : t.Note,
                        Incoming = incoming, Outgoing = !incoming
                    });
                }
                break;
        }

        // Counted before any filter, so ShownLabel can read as "matched of total".
        _total = all.Count;

        // The date range first — it reads the same on every tab that has one.
        if (ShowDates)
        {
            // Inclusive on both ends; a row whose Date equals From or To is kept.
            if (from.Length > 0) all = all.Where(r => string.CompareOrdinal(r.Date, from) >= 0).ToList();
            if (to.Length > 0) all = all.Where(r => string.CompareOrdinal(r.Date, to) <= 0).ToList();
        }

        // Then the words, over whatever columns the tab shows.
        if (q.Length > 0)
            all = all.Where(r => $"{r.A} {r.B} {r.C} {r.Note}".Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        // Counted after both filters; paging works from this number.
        _matched = all.Count;

        // A stale page is pulled back into range; for example, page 5 with 23 matches shows page
        // 3.
        var page = Math.Clamp(Page, 1, TotalPages);
        Rows.Clear();
        // n starts at the page offset, so Index numbers are absolute: page 2 numbers its rows 11
        // to 20.
        var n = (page - 1) * PageSize;
        foreach (var r in all.Skip(n).Take(PageSize))
        {
            r.Index = (++n).ToString();
            Rows.Add(r);
        }

        // Tab counts come from the unfiltered sources, and the History label keeps its text.
        foreach (var t in Tabs) t.IsOn = t.Id == Tab;
        Tabs[0].Label = $"To collect ({Owing.Count})";
        Tabs[1].Label = $"Cheques ({Cheques.Count})";
        Tabs[2].Label = $"Finance ({Finance.Count})";
        Tabs[3].Label = $"To pay ({Payables.Count})";

        // All of these are computed getters, so the view only rereads them when Refresh names them
        // here.
        foreach (var p in new[] {
            "ToCollect", "OwingCount", "ChequesPending", "ChequeCount", "FinancePending", "FinanceCount", "ToPay",
            "PayableCount", "InHand", "AccountCount", "Accounts", "TotalPages", "PageLabel", "CanGoBack", "CanGoOn",
            "ShownLabel", "NothingFound", "ShowDates", "ShowMoneyType",
            "FilterOn", "EmptyLine", "ColumnA", "ColumnB", "ColumnC", "ColumnAmount", "ColumnNote",
            "OnReceivables", "OnCheques", "OnFinance", "OnPayables", "OnHistory"
        }) OnPropertyChanged(p);
    }

    // ── acting on a row

    /// <summary>
    /// What the shop is doing right now — one sheet at a time, which is what keeps a form that
    /// has to say the right thing to the right row from needing two sets of fields for the same
    /// person.
    /// </summary>
    [ObservableProperty] private string? doing;
    /// <summary>
    /// Every form property derives from Doing, so a change of mode must announce all of them.
    /// </summary>
    partial void OnDoingChanged(string? value)
    {
        foreach (var p in new[] { "FormOpen", "FormTitle", "FormLede", "WantsAccount", "WantsReference",
            "WantsCharges", "WantsAmount", "WantsMode", "IsBounce", "ConfirmLabel" }) OnPropertyChanged(p);
    }

    /// <summary>
    /// The form shows whenever Doing holds any value.
    /// </summary>
    public bool FormOpen => Doing is not null;

    [ObservableProperty] private string formWho = "";
    [ObservableProperty] private double formAmount;
    [ObservableProperty] private string formAccount = "";
    [ObservableProperty] private string formMode = "cash";
    [ObservableProperty] private string formReference = "";

    // A cheque that bounces: why, and what the bank charged for it.
    [ObservableProperty] private string formReason = "Funds insufficient";
    /// <summary>
    /// Act and Bounce reset this default and the reason each time a form opens.
    /// </summary>
    [ObservableProperty] private double formCharges = 250;

    /// <summary>The act, spoken for the person doing it.</summary>
    public string FormTitle => Doing switch
    {
        "receive" => "Record Payment Receipt",
        "clear" => "Clear Cheque into Bank Account",
        "bounce" => "Record Cheque Bounce",
        "settle" => "Record " + _extra + " Settlement",
        "pay" => "Pay Supplier",
        _ => ""
    };

    /// <summary>The line that says what is about to happen and what it leaves behind.</summary>
    public string FormLede => Doing switch
    {
        "receive" => "Set against the oldest bills first, as far as the money goes.",
        "clear" => "The bank has honoured it. The money moves into the account you name.",
        "bounce" => "The bill goes back to being owed, and the bank charge with it.",
        "settle" => "The finance company has paid. Nobody's ledger moves — only the bank.",
        "pay" => "Comes off what the shop owes, and off the account it is paid from.",
        _ => ""
    };

    /// <summary>
    /// FormAccount stores a name, and Confirm maps it back to an id by name, so two accounts
    /// sharing a name resolve to the first.
    /// </summary>
    public List<string> AccountNames => _data.Accounts.Select(a => a.Name).ToList();
    public List<string> Modes { get; } = ["cash", "upi", "card", "bank", "cheque"];

    /// <summary>
    /// These flags choose which fields the form shows for each mode.
    /// </summary>
    public bool WantsAccount => Doing is "receive" or "clear" or "settle" or "pay";
    public bool WantsReference => Doing is "receive" or "pay";
    public bool WantsCharges => Doing == "bounce";
    public bool WantsAmount => Doing is "receive" or "pay" or "settle";
    public bool WantsMode => Doing == "receive";
    public bool IsBounce => Doing == "bounce";
    public string ConfirmLabel => Doing switch
    {
        "receive" => "Confirm Receipt",
        "clear" => "Confirm Payment",
        "bounce" => "Confirm Bounce",
        "settle" => "Record Settlement",
        "pay" => "Confirm Payment",
        _ => "Confirm"
    };

    public bool MayExport => StaffGate.MayExport(_user);

    [RelayCommand]
    public void Export()
    {
        if (!MayExport)
        {
            _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad);
            return;
        }

        // Nothing is written when the current page is empty.
        if (Rows.Count == 0) return;

        var csv = new StringBuilder();
        // A header row, then only the rows on the current page.
        csv.AppendLine(string.Join(',', Cell("#"), Cell(ColumnA), Cell(ColumnB), Cell(ColumnC), Cell(ColumnAmount), Cell("Note")));
        foreach (var r in Rows)
            csv.AppendLine(string.Join(',', Cell(r.Index), Cell(r.A), Cell(r.B), Cell(r.C), Cell(r.Amount), Cell(r.Note)));

        // Tab and minute go into the name; a second export in the same minute overwrites the file,
        // since File.WriteAllText replaces it.
        var file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"payments-{Tab}-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
        // Only IO and access errors are turned into a toast; any other exception propagates.
        try { File.WriteAllText(file, csv.ToString(), Encoding.UTF8); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _say("Could not write " + file + " — " + e.Message, ToastKind.Bad); return; }
        _say(Plural(Rows.Count, "row", "rows") + " exported — " + file, ToastKind.Good);
    }

    /// <summary>
    /// Quotes every value and doubles inner quotes: He said "hi" becomes "He said ""hi""", and null
    /// becomes "".
    /// </summary>
    internal static string Cell(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    [RelayCommand]
    public void Act(MoneyRow? row)
    {
        // Rows with no Action, such as history rows, open nothing.
        if (row is null || row.Action.Length == 0) return;

        _key = row.Key;
        _extra = row.Extra;
        FormWho = row.A + " · " + row.B;
        FormReference = "";
        FormReason = "Funds insufficient";
        FormCharges = 250;
        // Defaults to the account with id A2, then the first account, then an empty name.
        FormAccount = _data.Accounts.FirstOrDefault(a => a.Id == "A2")?.Name ?? AccountNames.FirstOrDefault() ?? "";

        switch (row.Action)
        {
            case "Receive Payment":
                // Prefilled with the full amount due, or 0 if the bill no longer exists.
                FormAmount = _data.Invoices.FirstOrDefault(i => i.No == row.Key)?.Due ?? 0;
                FormMode = "cash";
                FormAccount = _data.Accounts.FirstOrDefault(a => a.Id == "A1")?.Name ?? FormAccount;
                Doing = "receive";
                break;

            case "Clear Cheque":
                // FindLeg reads _extra, which was set above, so this order matters.
                FormAmount = FindLeg(row.Key, "cheque")?.Amount ?? 0;
                Doing = "clear";
                break;

            case "Record Settlement":
                FormAmount = FindLeg(row.Key, "finance")?.Amount ?? 0;
                Doing = "settle";
                break;

            case "Pay Supplier":
                FormAmount = _data.Parties.FirstOrDefault(p => p.Id == row.Key)?.Balance ?? 0;
                Doing = "pay";
                break;
        }
    }

    /// <summary>A cheque that will not clear, or that was taken by mistake.</summary>
    [RelayCommand]
    public void Bounce(MoneyRow? row)
    {
        // Does not look at Action; if no cheque leg matches the row, the amount shows as 0.
        if (row is null) return;
        _key = row.Key;
        _extra = row.Extra;
        FormWho = row.A + " · " + row.B;
        FormAmount = FindLeg(row.Key, "cheque")?.Amount ?? 0;
        FormReason = "Funds insufficient";
        FormCharges = 250;
        Doing = "bounce";
    }

    /// <summary>
    /// Returns the first payment of the invoice with the given mode; cheques must also match the
    /// reference in _extra, and finance legs the finance name. Status is not checked here.
    /// </summary>
    private InvoicePayment? FindLeg(string invoiceNo, string mode)
    {
        var inv = _data.Invoices.FirstOrDefault(i => i.No == invoiceNo);
        return inv?.Payments.FirstOrDefault(p =>
            p.Mode == mode &&
            (mode != "cheque" || p.Ref == _extra) &&
            (mode != "finance" || p.Finance == _extra));
    }

    /// <summary>
    /// Clearing Doing hides the form without touching the data.
    /// </summary>
    [RelayCommand]
    public void CloseForm() => Doing = null;

    [RelayCommand]
    public void Confirm()
    {
        // Maps the chosen name back to an id, falling back to "A2" when no account has that name.
        var accountId = _data.Accounts.FirstOrDefault(a => a.Name == FormAccount)?.Id ?? "A2";
        var by = _user?.Name ?? "Owner";

        switch (Doing)
        {
            case "receive":
                // A bill that has vanished returns silently and leaves the form open.
                if (FormAmount <= 0) { _say("How much came in?", ToastKind.Bad); return; }
                var bill = _data.Invoices.FirstOrDefault(i => i.No == _key);
                if (bill is null) return;
                // The amount is rounded to two places before it reaches MoneyService.
                _money.Receive(_data, bill.PartyId, Engine.R2(FormAmount), accountId, FormMode, by, FormReference, _key);
                _say("Receipt of " + Engine.Rs(FormAmount) + " recorded", ToastKind.Good);
                break;

            case "clear":
                // A false result means the cheque was not found pending; the form stays open.
                if (!_money.ClearCheque(_data, _key, _extra, accountId, _today, by))
                { _say("That cheque is no longer pending", ToastKind.Bad); return; }
                _say("Cheque " + _extra + " cleared into " + FormAccount, ToastKind.Good);
                break;

            case "bounce":
                // Only a blank reason is refused; the trimmed text is what gets stored.
                if (FormReason.Trim().Length == 0) { _say("A bounce needs a reason — it goes on the record", ToastKind.Bad); return; }
                if (!_money.BounceCheque(_data, _key, _extra, FormReason.Trim(), Engine.R2(FormCharges), by))
                { _say("That cheque is no longer pending", ToastKind.Bad); return; }
                _say("Bounce recorded — the bill is owed again, with the charge", ToastKind.Warn);
                break;

            case "settle":
                // A null result is treated as failure.
                if (_money.SettleFinance(_data, _key, _extra, Engine.R2(FormAmount), accountId, by) is null)
                { _say("That settlement is no longer pending", ToastKind.Bad); return; }
                _say("Settlement of " + Engine.Rs(FormAmount) + " from " + _extra, ToastKind.Good);
                break;

            case "pay":
                if (FormAmount <= 0) { _say("How much is being paid?", ToastKind.Bad); return; }
                _money.PaySupplier(_data, _key, Engine.R2(FormAmount), accountId, by, FormReference);
                _say("Payment of " + Engine.Rs(FormAmount) + " recorded", ToastKind.Good);
                break;

            // With no mode set there is nothing to confirm.
            default:
                return;
        }

        // Reached only on success; the form closes and the lists and headings are rebuilt.
        Doing = null;
        Refresh();
    }

    /// <summary>
    /// Consumes only Escape, and only while a form is open; returning false lets other handlers see
    /// the key.
    /// </summary>
    public bool Handle(Key key)
    {
        if (key != Key.Escape || Doing is null) return false;
        CloseForm();
        return true;
    }

    /// <summary>
    /// Pairs a pending payment with its invoice number and party name for the cheque and finance
    /// lists.
    /// </summary>
    private sealed record PendingLeg(string InvoiceNo, string Party, InvoicePayment Leg)
    {
        public double Amount => Leg.Amount;
    }
}

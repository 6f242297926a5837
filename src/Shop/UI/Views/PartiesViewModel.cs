/*
 * Backs the screen that lists a shop's customers or suppliers, opens one party's statement of
 * account and adds or changes a party. Every change to the tab, search, city, dues filter or page
 * ends in Refresh. Refresh recomputes every balance into a cache, filters the chosen tab's parties
 * into _matched and rebuilds only the current page of Rows. OpenKhata loads a party's ledger into
 * _khataAll and remembers the party id. Receipts, payments and printing then act on that id. The
 * Doing string decides which panel is open: "khata" for the statement, "edit" for the form, null
 * for none.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Print;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// The people the shop deals with — customers who owe, suppliers it owes.
///
/// The list pages: ten a page, a row each, the shop switching between
/// customers and suppliers with one tap.
///
/// Who is owed what is worked out once each time the list refreshes, rather
/// than once per row on every screen the shop draws.
/// </summary>
public sealed partial class PartiesViewModel : ObservableObject, IHandleShortcuts
{
    /// How many parties one page of the list holds.
    const int PageSize = 10;

    /// How many lines one page of a statement holds.
    const int KhataPageSize = 12;

    /// <summary>
    /// The shop's records; every read and every save goes through this one object.
    /// </summary>
    readonly ShopData _data;
    readonly MastersService _masters;
    readonly MoneyService _money;
    /// <summary>
    /// May be null; saves and money entries then carry "Counter" or "Owner" as the name.
    /// </summary>
    readonly ShopUser? _user;
    /// <summary>
    /// Shows a short message with a good or bad tone; every validation failure reports through this
    /// and returns without saving.
    /// </summary>
    readonly Action<string, ToastKind> _say;

    // Every party's balance, worked out once each time the list refreshes — not
    // once per row on every screen the shop draws.
    Dictionary<string, double> _owed;

    /// <summary>
    /// Every party that passes the current filters, across all pages; paging, the shown count and
    /// the export all read it, and only Refresh rebuilds it.
    /// </summary>
    List<Party> _matched = [];

    /// <summary>
    /// The party whose statement was last opened; receipts, payments and the printed statement all
    /// act on this id, and it stays empty until OpenKhata succeeds.
    /// </summary>
    string _khataPartyId = "";

    /// <summary>
    /// Every line of the open statement; Khata holds only the twelve-line slice for the current
    /// statement page.
    /// </summary>
    List<KhataRow> _khataAll = [];

    /// <summary>
    /// An empty id means the form adds a new party; any other value names the party being changed.
    /// </summary>
    string _editingId = "";

    public PartiesViewModel(ShopData data, MastersService masters, MoneyService money, ShopUser? user, Action<string, ToastKind> say)
    {
        _data = data;
        _masters = masters;
        _money = money;
        _user = user;
        _say = say;
        _owed = [];
        Tabs = [new("customer", "Customers"), new("supplier", "Suppliers")];
        Rows = [];
        Khata = [];
        Cities = [];
        // Search and City come first: setting Tab refreshes the list, which reads them.
        Search = "";
        City = "All cities";
        Tab = "customer";
    }

    /// <summary>
    /// Only parties whose Type equals the tab id ("customer" or "supplier") belong to the list on
    /// screen.
    /// </summary>
    List<Party> OfTab => _data.Parties.Where(p => p.Type == Tab).ToList();

    List<Party> Customers => _data.Parties.Where(p => p.Type == "customer").ToList();

    List<Party> Suppliers => _data.Parties.Where(p => p.Type == "supplier").ToList();

    public string CustomerCount => Customers.Count.ToString();

    /// <summary>
    /// Reads the cached balance; a party missing from the cache, such as one added since the last
    /// refresh, is worked out from the ledger on the spot.
    /// </summary>
    double Owed(Party party) =>
        _owed.TryGetValue(party.Id, out var balance) ? balance : Ledger.Balance(_data, party);

    /// <summary>
    /// ToDictionary throws on a repeated key, so party Ids must be unique.
    /// </summary>
    void WorkOutWhatIsOwed() =>
        _owed = _data.Parties.ToDictionary(p => p.Id, p => Ledger.Balance(_data, p));

    /// <summary>
    /// Only positive balances count, so advances do not net off dues: customers at 500 and -200
    /// give dues of 500, not 300.
    /// </summary>
    public string CustomerDues => Engine.Rs(Engine.R2(Customers.Sum(p => Math.Max(0, Owed(p)))));

    public bool AnyDues =>
        Customers.Sum(p => Math.Max(0, Owed(p))) > 0;

    public string SupplierCount => Suppliers.Count.ToString();

    public string SupplierPayables =>
        Engine.Rs(Engine.R2(Suppliers.Sum(p => Math.Max(0, Owed(p)))));

    public string CreditAllowed => Engine.Rs(Engine.R2(Customers.Sum(p => p.CreditLimit)));

    // ----- the list: filter, search, page -----------------------------------

    public List<InvoicesViewModel.FilterTab> Tabs { get; }

    [ObservableProperty] public partial string Tab { get; set; }

    [ObservableProperty] public partial string Search { get; set; }

    [ObservableProperty] public partial string City { get; set; }

    [ObservableProperty] public partial bool DuesOnly { get; set; }

    [ObservableProperty] public partial int Page { get; set; } = 1;

    [ObservableProperty] public partial List<string> Cities { get; set; }

    /// <summary>
    /// Setting Page or City may each trigger a refresh of its own; the closing Refresh covers the
    /// case where neither value actually changed.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        Page = 1;
        City = "All cities";
        Refresh();
    }

    partial void OnSearchChanged(string value) => FirstPage();

    partial void OnCityChanged(string value) => FirstPage();

    partial void OnDuesOnlyChanged(bool value) => FirstPage();

    /// <summary>
    /// Setting Page to the value it already holds raises no change, so when already on page one the
    /// list is refreshed directly; otherwise OnPageChanged does it, and the list refreshes only
    /// once.
    /// </summary>
    void FirstPage()
    {
        if (Page != 1) Page = 1;
        else Refresh();
    }

    partial void OnPageChanged(int value) => Refresh();

    /// Is anything narrowing the list at all?
    public bool FilterOn => DuesOnly || City != "All cities" || Search.Trim().Length > 0;

    /// The column holding the name changes word with the list on screen.
    public string NameColumn => Tab == "customer" ? "Customer" : "Supplier";

    public string AddLabel => Tab == "customer" ? "+ Add Customer" : "+ Add Supplier";

    [RelayCommand]
    public void ChooseTab(string id) => Tab = id;

    [RelayCommand]
    public void ToggleDues() => DuesOnly = !DuesOnly;

    /// <summary>
    /// The setters here may already refresh; the final call makes sure the list is rebuilt even
    /// when no filter was on.
    /// </summary>
    [RelayCommand]
    public void ClearFilters()
    {
        Search = "";
        City = "All cities";
        DuesOnly = false;
        Page = 1;
        Refresh();
    }

    /// The party rows on screen for the page showing — nothing more.
    public ObservableCollection<PartyRow> Rows { get; }

    /// How many pages the filtered list runs to; never less than one.
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(_matched.Count / (double)PageSize));

    /// <summary>
    /// Page can sit past the last page after the list shrinks, so the label clamps it: Page 4 with
    /// 25 matches reads "Page 3 of 3".
    /// </summary>
    public string PageLabel => $"Page {Math.Min(Page, TotalPages)} of {TotalPages}";

    public bool CanGoBack => Page > 1;

    public bool CanGoOn => Page < TotalPages;

    /// How many parties the search keeps, against how many this list holds.
    public string ShownLabel => $"{_matched.Count} of {OfTab.Count}";

    public bool NothingFound => _matched.Count == 0;

    public string EmptyLine => FilterOn ? "Nobody matches this filter." : "Nobody on this list yet.";

    [RelayCommand]
    public void Back()
    {
        if (CanGoBack) Page--;
    }

    [RelayCommand]
    public void On()
    {
        if (CanGoOn) Page++;
    }

    /// <summary>
    /// Rebuilds the balance cache, the city choices, the matched list and the page of rows, then
    /// raises change for every derived figure the screen binds to.
    /// </summary>
    public void Refresh()
    {
        WorkOutWhatIsOwed();

        var parties = OfTab;
        var q = Search.Trim();
        // City choices come only from the tab on screen: non-empty, each city once, sorted, with
        // "All cities" first.
        Cities = new List<string> { "All cities" }
            .Concat(parties.Select(p => p.City).Where(c => c.Length > 0).Distinct().Order())
            .ToList();

        // The search looks at name, mobile, GSTIN and city joined by spaces, ignoring case, so a
        // query can run across two of them, such as a name's last word followed by the city.
        _matched = parties
            .Where(p => !DuesOnly || Owed(p) > 0)
            .Where(p => City == "All cities" || p.City == City)
            .Where(p => q.Length == 0
                        || $"{p.Name} {p.Mobile} {p.Gstin} {p.City}".Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Clamped here only for slicing; Page itself keeps its value.
        var page = Math.Clamp(Page, 1, TotalPages);

        Rows.Clear();
        // Row numbers carry on across pages: on page 3 the first row is numbered 21.
        var n = (page - 1) * PageSize;
        foreach (var p in _matched.Skip(n).Take(PageSize))
        {
            var balance = Owed(p);
            // A negative balance means the party has paid ahead; the amount shows without its sign
            // and the note carries the direction.
            var overdrawn = balance < 0;
            Rows.Add(new PartyRow
            {
                Id = p.Id,
                Index = (++n).ToString(),
                Name = p.Name,
                WalkIn = p.WalkIn,
                Mobile = p.Mobile.Length > 0 ? p.Mobile : "—",
                Where = p.City.Length > 0 ? $"{p.City} · {p.State}" : p.State,
                Gstin = p.Gstin.Length > 0 ? p.Gstin : "—",
                CreditLimit = p.CreditLimit > 0 ? Engine.Fmt(p.CreditLimit, false) : "—",
                Balance = Engine.Rs(Math.Abs(balance)),
                BalanceNote = overdrawn
                    ? "in advance"
                    : balance > 0 ? "owing" : "settled",
                Owing = balance > 0,
                InAdvance = overdrawn
            });
        }

        // Tabs[0] and Tabs[1] are the customer and supplier tabs in the order the constructor
        // builds them.
        foreach (var t in Tabs) t.IsOn = t.Id == Tab;
        Tabs[0].Label = $"Customers ({Customers.Count})";
        Tabs[1].Label = $"Suppliers ({Suppliers.Count})";
        // These properties are worked out on read and have no change events of their own, so each
        // is announced by hand after the data under them changes.
        foreach (var name in new[]
        {
            nameof(CustomerCount), nameof(CustomerDues), nameof(AnyDues), nameof(SupplierCount),
            nameof(SupplierPayables), nameof(CreditAllowed), nameof(TotalPages), nameof(PageLabel),
            nameof(CanGoBack), nameof(CanGoOn), nameof(ShownLabel), nameof(NothingFound),
            nameof(EmptyLine), nameof(FilterOn), nameof(NameColumn), nameof(AddLabel)
        }) OnPropertyChanged(name);
    }

    // ----- the open work: a party's account, a saved change ------------------

    [ObservableProperty] public partial string Doing { get; set; }

    /// <summary>
    /// FormOpen, ShowingKhata and Editing are all read from Doing, so each must be announced
    /// whenever it changes.
    /// </summary>
    partial void OnDoingChanged(string value)
    {
        OnPropertyChanged(nameof(FormOpen));
        OnPropertyChanged(nameof(ShowingKhata));
        OnPropertyChanged(nameof(Editing));
    }

    public bool FormOpen => Doing != null;

    public bool ShowingKhata => Doing == "khata";

    public bool Editing => Doing == "edit";

    [RelayCommand]
    public void CloseForm() => Doing = null;

    // ----- a party's statement of account -----------------------------------

    public ObservableCollection<KhataRow> Khata { get; }

    public string KhataWho { get; private set; } = "";

    public string KhataTitle => "Statement of Account — " + KhataWho;

    public bool CanReceive { get; private set; }

    /// Takes a receipt against the party showing in the statement.
    [ObservableProperty] public partial double ReceiptAmount { get; set; }

    /// The ways a customer may pay in.
    public List<string> ReceiptModes { get; } = ["paytm", "phonepe", "gpay", "card", "cash"];

    [ObservableProperty] public partial string ReceiptMode { get; set; } = "paytm";

    [RelayCommand]
    public void RecordReceipt()
    {
        if (ReceiptAmount <= 0) { _say("How much came in?", ToastKind.Bad); return; }

        // Cash into the till, a card into the card account, the UPI apps into the UPI account.
        var account = ReceiptMode == "cash" ? "A1" : ReceiptMode == "card" ? "A4" : "A3";
        // The amount goes against the party whose statement is open, not a row the user might have
        // picked since.
        _money.Receive(_data, _khataPartyId, ReceiptAmount, account, ReceiptMode,
            _user?.Name ?? "Counter");
        ReceiptAmount = 0;
        // Reopens the statement from the row showing for that party so its lines and totals take
        // in the new receipt; the list is then refreshed for the new balance.
        OpenKhata(Rows.FirstOrDefault(r => r.Id == _khataPartyId));
        Refresh();
        _say("Receipt recorded", ToastKind.Good);
    }

    public bool CanPay { get; private set; }

    /// Money going out to the supplier showing in the statement.
    [ObservableProperty] public partial double PaymentAmount { get; set; }

    public List<string> PayOutModes { get; } = ["cash", "phonepe", "gpay", "paytm", "card"];

    [ObservableProperty] public partial string PaymentMode { get; set; } = "phonepe";

    [RelayCommand]
    public void RecordPayment()
    {
        if (PaymentAmount <= 0) { _say("How much is being paid?", ToastKind.Bad); return; }

        // Cash goes out of the till account; every other mode goes out of one shared account.
        var account = PaymentMode == "cash" ? "A1" : "A2";
        _money.PaySupplier(_data, _khataPartyId, PaymentAmount, account,
            _user?.Name ?? "Counter");
        PaymentAmount = 0;
        OpenKhata(Rows.FirstOrDefault(r => r.Id == _khataPartyId));
        Refresh();
        _say("Payment recorded", ToastKind.Good);
    }

    public string KhataSub { get; private set; } = "";

    public string KhataClosing { get; private set; } = "";

    public string KhataClosingNote { get; private set; } = "";

    public bool KhataOwing { get; private set; }

    public bool KhataEmpty => Khata.Count == 0;

    public string BilledLabel { get; private set; } = "";

    public string BilledTotal { get; private set; } = "";

    public string BilledNote { get; private set; } = "";

    public string SettledLabel { get; private set; } = "";

    public string SettledTotal { get; private set; } = "";

    public string DueLabel { get; private set; } = "";

    public string DueTotal { get; private set; } = "";

    public string DueNote { get; private set; } = "";

    public bool ShowCreditLimit { get; private set; }

    public string CreditLimitFigure { get; private set; } = "";

    public string CreditLimitNote { get; private set; } = "";

    public bool OverCreditLimit { get; private set; }

    public string DebitLabel { get; private set; } = "";

    public string CreditLabel { get; private set; } = "";

    [ObservableProperty] public partial int KhataPage { get; set; } = 1;

    /// <summary>
    /// Any page change refills the visible slice from the full statement.
    /// </summary>
    partial void OnKhataPageChanged(int value) => FillKhataPage();

    public int KhataPages => Math.Max(1, (int)Math.Ceiling(_khataAll.Count / (double)KhataPageSize));

    public string KhataPageLabel => $"Page {Math.Min(KhataPage, KhataPages)} of {KhataPages}";

    public bool KhataManyPages => KhataPages > 1;

    public bool KhataCanGoBack => KhataPage > 1;

    public bool KhataCanGoOn => KhataPage < KhataPages;

    [RelayCommand]
    public void KhataBack() { if (KhataCanGoBack) KhataPage--; }

    [RelayCommand]
    public void KhataOn() { if (KhataCanGoOn) KhataPage++; }

    /// <summary>
    /// Copies one page of statement lines into Khata and announces the paging figures, which are
    /// all read from KhataPage and _khataAll.
    /// </summary>
    void FillKhataPage()
    {
        Khata.Clear();
        var page = Math.Clamp(KhataPage, 1, KhataPages);
        foreach (var row in _khataAll.Skip((page - 1) * KhataPageSize).Take(KhataPageSize))
            Khata.Add(row);

        foreach (var n in new[] { nameof(KhataEmpty), nameof(KhataPages), nameof(KhataPageLabel),
                                  nameof(KhataManyPages), nameof(KhataCanGoBack), nameof(KhataCanGoOn) })
            OnPropertyChanged(n);
    }

    [RelayCommand]
    public void OpenKhata(PartyRow? row)
    {
        // A row whose party no longer exists opens nothing and leaves the current statement as it
        // was.
        var party = row == null ? null : _data.Parties.FirstOrDefault(p => p.Id == row.Id);
        if (party == null) return;

        Khata.Clear();
        _khataAll = [];

        double debits = 0, credits = 0;
        bool invoiced = false;

        foreach (var r in Ledger.For(_data, party))
        {
            var (word, tone) = Ledger.Meta(r.Kind);
            debits += r.Debit;
            credits += r.Credit;
            // A sale or a return line switches the customer's billed label to "Billed and
            // charged".
            if (r.Kind is Ledger.Kind.Sale or Ledger.Kind.ReturnIn) invoiced = true;

            // Each line is formatted here once; the running balance shows without its sign, and
            // RunningOwing carries the direction.
            _khataAll.Add(new KhataRow
            {
                Date = r.Date.Length > 0 ? Engine.Dmy(r.Date) : "—",
                Kind = word,
                Tone = tone,
                Ref = r.Ref,
                Description = r.Description,
                Debit = r.Debit > 0 ? Engine.Fmt(r.Debit, true) : "",
                Credit = r.Credit > 0 ? Engine.Fmt(r.Credit, true) : "",
                Running = Engine.Fmt(Math.Abs(r.Running), true),
                RunningOwing = r.Running > 0
            });
        }

        // The three figures at the head of the statement, worked out to match:
        // what the party was rung for, what it settled, and the line that wraps
        // the two.
        var isCustomer = party.Type == "customer";
        // A customer's charges sit in the debit column and its payments in the credit column; a
        // supplier's bills are credits and payouts debits, so each pair of totals below swaps with
        // the party type.
        BilledLabel = isCustomer ? (invoiced ? "Billed and charged" : "Goods billed") : "Goods purchased";
        SettledLabel = isCustomer ? "Money received" : "Money paid";
        DueLabel = isCustomer ? "Balance to collect" : "Balance to pay";
        DebitLabel = isCustomer ? "Charged" : "Paid out";
        CreditLabel = isCustomer ? "Received" : "Supplier bill";

        BilledTotal = Engine.Rs(Engine.R2(isCustomer ? debits : credits));
        SettledTotal = Engine.Rs(Engine.R2(isCustomer ? credits : debits));
        BilledNote = $"{_khataAll.Count} entr{(_khataAll.Count == 1 ? "y" : "ies")} in this statement";
        // With no ledger lines the opening balance stands alone; otherwise the balance is the net
        // of the two columns, with the sign set so positive always means money still due.
        var balance = _khataAll.Count == 0
            ? Engine.R2(party.Opening)
            : isCustomer
                ? Engine.R2(debits - credits)
                : Engine.R2(credits - debits);
        DueTotal = Engine.Rs(Math.Abs(balance));
        DueNote = balance > 0
            ? (isCustomer ? "Outstanding against this customer" : "Pending payout to this supplier")
            : "Account is fully settled";

        ShowCreditLimit = isCustomer;
        var limit = party.CreditLimit;
        // Share of the credit limit in use, rounded to a whole percent; advances count as zero. A
        // balance of 30000 against a 25000 limit gives 120, which marks the account over its
        // limit.
        var used = limit > 0 ? (int)Math.Round(Math.Max(0, balance) / limit * 100) : 0;
        CreditLimitFigure = Engine.Rs(limit);
        OverCreditLimit = limit > 0 && used > 100;
        CreditLimitNote = limit <= 0
            ? "No credit allowed"
            : used > 100 ? $"Over the limit — {used}% used" : $"{used}% of the limit used";

        // Setting KhataPage may refill the page already; the explicit fill covers a statement that
        // was on page one before.
        KhataPage = 1;
        FillKhataPage();
        KhataWho = party.Name;
        _khataPartyId = party.Id;
        // Receipts are offered only for a customer who owes, payments only for a supplier the shop
        // owes.
        CanReceive = isCustomer && balance > 0;
        CanPay = !isCustomer && balance > 0;
        OnPropertyChanged(nameof(KhataTitle));
        OnPropertyChanged(nameof(CanReceive));
        OnPropertyChanged(nameof(CanPay));
        KhataSub = $"{(isCustomer ? "Customer" : "Supplier")}"
                   + $" · {(party.Mobile.Length > 0 ? party.Mobile : "no number")}"
                   + $" · {_khataAll.Count} entries";

        KhataOwing = balance > 0;
        KhataClosing = Engine.Rs(Math.Abs(balance));
        KhataClosingNote = balance > 0 ? (isCustomer ? "owed to the shop" : "owed by the shop")
                           : balance < 0 ? "in advance" : "settled";

        foreach (var n in new[] { nameof(KhataWho), nameof(KhataSub), nameof(KhataClosing), nameof(KhataClosingNote),
                                   nameof(KhataOwing), nameof(KhataEmpty),
                                   nameof(BilledLabel), nameof(BilledTotal), nameof(BilledNote),
                                   nameof(SettledLabel), nameof(SettledTotal),
                                   nameof(DueLabel), nameof(DueTotal), nameof(DueNote),
                                   nameof(ShowCreditLimit), nameof(CreditLimitFigure), nameof(CreditLimitNote),
                                   nameof(OverCreditLimit), nameof(DebitLabel), nameof(CreditLabel) })
            OnPropertyChanged(n);
        // Set last so the statement panel opens only after every figure on it is filled.
        Doing = "khata";
    }

    /// The statement shown on screen, laid out for paper when it is asked for.
    /// Built when printed, so what prints is what the statement says today.
    public StatementDoc? StatementForPrint()
    {
        // Built fresh from the shop's data each time, so a receipt taken since opening shows on
        // paper; with no statement opened yet the id is empty and nothing is returned.
        var party = _data.Parties.FirstOrDefault(p => p.Id == _khataPartyId);
        return party != null ? StatementDoc.Build(_data, party) : null;
    }

    /// Is the statement showing on screen?
    [ObservableProperty] public partial bool StatementOpen { get; set; }

    public StatementDoc? StatementPaper { get; private set; }

    [RelayCommand]
    public void PreviewStatement()
    {
        // Nothing opens when the party cannot be found.
        StatementPaper = StatementForPrint();
        if (StatementPaper == null) return;
        OnPropertyChanged(nameof(StatementPaper));
        StatementOpen = true;
    }

    [RelayCommand]
    public void CloseStatement() => StatementOpen = false;

    // ----- the form: add or change a party ----------------------------------

    public string FormTitle => _editingId.Length > 0
        ? "Change these details"
        : Tab == "customer" ? "A new customer" : "A new supplier";

    [ObservableProperty] public partial string FormName { get; set; }
    [ObservableProperty] public partial string FormMobile { get; set; }
    [ObservableProperty] public partial string FormEmail { get; set; }
    [ObservableProperty] public partial string FormAddress { get; set; }
    [ObservableProperty] public partial string FormCity { get; set; }
    [ObservableProperty] public partial string FormPin { get; set; }
    [ObservableProperty] public partial string FormState { get; set; }
    [ObservableProperty] public partial string FormStateCode { get; set; }
    [ObservableProperty] public partial string FormGstin { get; set; }
    [ObservableProperty] public partial double FormOpening { get; set; }
    [ObservableProperty] public partial double FormCreditLimit { get; set; }

    [RelayCommand]
    public void AddParty()
    {
        // A new party starts in the shop's own city and state, with no opening balance and a
        // credit limit of 25000 for a customer or 500000 for a supplier.
        var co = _data.Company;
        _editingId = "";
        FormName = "";
        FormMobile = "";
        FormEmail = "";
        FormAddress = "";
        FormCity = co?.City ?? "";
        FormPin = "";
        FormState = co?.State ?? "";
        FormStateCode = co?.StateCode ?? "";
        FormGstin = "";
        FormOpening = 0;
        FormCreditLimit = Tab == "customer" ? 25000 : 500000;
        OnPropertyChanged(nameof(FormTitle));
        Doing = "edit";
    }

    [RelayCommand]
    public void EditParty(PartyRow? row)
    {
        var party = row == null ? null : _data.Parties.FirstOrDefault(p => p.Id == row.Id);
        if (party == null) return;
        // The form fields take a copy of the party's details; nothing changes on the party until
        // SaveParty.
        _editingId = party.Id;
        FormName = party.Name;
        FormMobile = party.Mobile;
        FormEmail = party.Email;
        FormAddress = party.Address;
        FormCity = party.City;
        FormPin = party.Pin;
        FormState = party.State;
        FormStateCode = party.StateCode;
        FormGstin = party.Gstin;
        FormOpening = party.Opening;
        FormCreditLimit = party.CreditLimit;
        OnPropertyChanged(nameof(FormTitle));
        Doing = "edit";
    }

    [RelayCommand]
    public void SaveParty()
    {
        // Checks run in order — name, then mobile, then email — and the first one that fails stops
        // the save with its message.
        var name = FormName.Trim();
        if (name.Length == 0) { _say("A name is needed — it goes on the bill", ToastKind.Bad); return; }

        // Only digits are kept, so "98765 43210" passes as ten digits, while "+91 98765 43210"
        // keeps twelve and is refused. An empty number is allowed.
        var mobile = new string(FormMobile.Where(char.IsDigit).ToArray());
        if (mobile.Length > 0 && mobile.Length != 10)
        { _say("A mobile number is 10 digits", ToastKind.Bad); return; }

        var email = FormEmail.Trim();
        if (email.Length > 0 && !email.Contains('@'))
        { _say("That does not look like an email address", ToastKind.Bad); return; }

        // When the id being edited is no longer found, the save adds a new party instead.
        var original = _editingId.Length > 0
            ? _data.Parties.FirstOrDefault(p => p.Id == _editingId)
            : null;

        // A new party's live balance starts at its opening balance and takes its type from the tab
        // on screen.
        var party = original ?? new Party
        {
            Id = MastersService.NextPartyId(_data, Tab),
            Type = Tab,
            Balance = FormOpening
        };

        party.Name = name;
        party.Mobile = mobile;
        party.Email = email;
        party.Address = FormAddress.Trim();
        party.City = FormCity.Trim();
        party.Pin = FormPin.Trim();
        party.State = FormState.Trim();
        party.StateCode = FormStateCode.Trim();
        // GSTIN is stored in capitals whatever case was typed.
        party.Gstin = FormGstin.ToUpperInvariant().Trim();
        party.CreditLimit = FormCreditLimit;

        // A changed opening balance moves the live balance by the same amount.
        if (original != null && Math.Abs(original.Opening - FormOpening) > 0.004)
            party.Balance = Engine.R2(party.Balance + (FormOpening - original.Opening));

        // Set only after the comparison above, which needs the old opening value. Raising an
        // opening of 1000 to 1500 moves a live balance of 3000 to 3500, while changes under half a
        // paisa are ignored.
        party.Opening = FormOpening;

        _masters.SaveParty(_data, party, _user?.Name ?? "Owner");
        _say(party.Name + " saved", ToastKind.Good);
        // Closes the form before the refresh so the list comes back showing the saved party.
        Doing = null;
        Refresh();
    }

    // ----- exporting the list ------------------------------------------------

    public bool MayExport => StaffGate.MayExport(_user);

    /// Writes the list on screen — not the page, the whole list, narrowed by
    /// the same search and filters — to a CSV.
    [RelayCommand]
    public void Export()
    {
        // Staff refused export see the reason and nothing is written.
        if (!MayExport)
        {
            _say(StaffGate.Refusal(_user!, "export the shop's data"), ToastKind.Bad);
            return;
        }
        // An empty filtered list writes no file and shows no message.
        if (_matched.Count == 0) return;

        // Numbers are written with the invariant culture so the decimal mark is always a point and
        // never a comma that would split a column; 1234.5 becomes "1234.5" and 1000 becomes
        // "1000".
        static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(',', ["Id", "Name", "Type", "Mobile", "Address", "City",
            "State", "GSTIN", "Credit limit", "Balance"]));
        foreach (var p in _matched)
        {
            // Text fields are quoted so commas in an address stay in one column; the balance is
            // the cached figure from the last refresh.
            sb.AppendLine(string.Join(',', [Quote(p.Id), Quote(p.Name), Quote(p.Type),
                Quote(p.Mobile), Quote(p.Address), Quote(p.City), Quote(p.State), Quote(p.Gstin),
                Num(p.CreditLimit), Num(Owed(p))]));
        }

        // The file goes to the user's Documents folder with the date and time to the minute in its
        // name.
        var path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"parties-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
        // Only file-system and permission failures are caught and reported; any other exception
        // passes up to the caller.
        try { System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        { _say("Could not write " + path + " — " + e.Message, ToastKind.Bad); return; }
        _say($"{_matched.Count} parties exported — {path}", ToastKind.Good);
    }

    /// <summary>
    /// Escape closes the innermost open thing first, the statement preview before the form; true
    /// tells the caller the key was used, false leaves it for others.
    /// </summary>
    public bool Handle(Key key)
    {
        if (key != Key.Escape) return false;
        if (StatementOpen) { CloseStatement(); return true; }
        if (Doing != null) { CloseForm(); return true; }
        return false;
    }

    /// A CSV field in double quotes, with any quotes inside doubled.
    internal static string Quote(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
}

using System.Collections.ObjectModel;
using System.ComponentModel;
using TellaLor.Cloud;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

public sealed partial class PurchaseViewModel : ObservableObject, IHandleShortcuts
{
    private readonly ShopData                  _data;
    private readonly PurchasingService         _buying;
    private readonly ReturnsService            _returns;
    private readonly MastersService            _masters;
    private readonly MoneyService              _money;
    private readonly PurchaseDrafts            _drafts;
    private readonly ShopUser? _user;
    private readonly Action<string, ToastKind> _say;

    private string _supplierId  = "";
    private bool   _fillingSupplier;
    private string _openDraftId = "";

    private const int RegisterSize = 10;

    public PurchaseViewModel(ShopData data, PurchasingService buying, ReturnsService returns, MastersService masters,
        MoneyService money, PurchaseDrafts drafts, ShopUser? user, Action<string, ToastKind> say)
    {
        _data    = data;
        _buying  = buying;
        _returns = returns;
        _masters = masters;
        _money   = money;
        _drafts  = drafts;
        _user    = user;
        _say     = say;
        // The ids are the modes PayAccount knows; anything else lands on the bank account.
        PayPills = [new("credit", "Credit"), new("cash", "Cash"), new("bank", "Bank"),
                    new("upi", "UPI"), new("cheque", "Cheque")];
        foreach (var pill in PayPills) pill.IsOn = pill.Id == PayMode;
        // MarkTab labels the last three by position.
        Tabs = [new("new") { Label = "New Purchase" }, new("drafts"), new("register"), new("debit_notes")];
        RefreshDrafts();
        RefreshRegister();
        RefreshDebitNotes();
        // A fresh bill, with the supplier's state starting at the shop's own.
        Clear();
    }

    // ---------------------------------------------------------------- supplier

    [ObservableProperty]
    private string supplierName = "";

    [ObservableProperty]
    private string supplierMobile = "";

    [ObservableProperty]
    private string supplierAddress = "";

    [ObservableProperty]
    private string supplierCity = "";

    [ObservableProperty]
    private string supplierPin = "";

    [ObservableProperty]
    private string supplierGstin = "";

    [ObservableProperty]
    private IndianState supplierState = States.All[0];

    public System.Collections.Generic.IReadOnlyList<IndianState> StateChoices => States.All;

    // --------------------------------------------------------------- the bill

    [ObservableProperty]
    private string billNo = "";

    [ObservableProperty]
    private string billDate = Engine.Today;

    [ObservableProperty]
    private double freight;

    public System.Collections.Generic.IReadOnlyList<string> PurchaseTypes { get; } =
        ["GST purchase", "Non-GST purchase"];

    // Mirrors Sales: some traders buy through a registered supplier without taking a tax
    // invoice, so the bill is entered flat and no input credit is claimed.
    [ObservableProperty]
    private string purchaseType = "GST purchase";

    public bool GstBill => PurchaseType == "GST purchase";

    // --------------------------------------------------------------- godown

    // Which godown this bill's stock lands in. Only when multi-godown is on.
    public bool MultiGodownOn => _data.Settings?.Features.MultiGodown == true;

    public System.Collections.Generic.IReadOnlyList<Godown> GodownChoices
    {
        get
        {
            var list = new System.Collections.Generic.List<Godown>();
            list.AddRange(_data.Godowns.Where(g => g.Active)
                               .OrderBy(g => g.Name, System.StringComparer.OrdinalIgnoreCase));

            return list;
        }
    }

    [ObservableProperty]
    private string godownId = "MAIN";

    // ----------------------------------------------------- known suppliers

    /// <summary>
    /// Take a supplier's details into the boxes (or empty them when there is none), and close
    /// the drop-down.
    /// </summary>
    private void TakeSupplier(Party? party)
    {
        _supplierId     = party?.Id    ?? "";
        SupplierName    = party?.Name  ?? "";
        SupplierMobile  = party?.Mobile ?? "";
        SupplierAddress = party?.Address ?? "";
        SupplierCity    = party?.City  ?? "";
        SupplierPin     = party?.Pin   ?? "";
        SupplierGstin   = party?.Gstin ?? "";

        var state = States.Find(party?.State, party?.StateCode);

        // A state is taken from the party first, then the shop's own state, and finally the first
        // state on the list.
        SupplierState = state
                        ?? States.Find(_data.Company?.State, _data.Company?.StateCode)
                        ?? States.All[0];

        SupplierFocus = "";
        SupplierMatches.Clear();

        Recalc();
    }

    public ObservableCollection<SupplierMatch> SupplierMatches { get; } = [];

    /// <summary>Which box the supplier drop-down hangs under: "name", "mobile" or none.</summary>
    [ObservableProperty]
    private string supplierFocus = "";

    public bool ShowMobileMatches => SupplierFocus == "mobile" && SupplierMatches.Count > 0;
    public bool ShowNameMatches   => SupplierFocus == "name"   && SupplierMatches.Count > 0;

    private void RefreshSupplierMatches(string which)
    {
        if (_fillingSupplier) return;

        var typed = (which == "mobile" ? SupplierMobile : SupplierName).Trim();

        SupplierMatches.Clear();

        var suppliers = _data.Parties.Where(p => p.Type == "supplier");
        // An empty box lists every supplier, up to the first 8; typing filters on name, mobile,
        // GSTIN and city together.
        var found     = typed.Length == 0
            ? suppliers
            : suppliers.Where(p => $"{p.Name} {p.Mobile} {p.Gstin} {p.City}"
                                       .Contains(typed, StringComparison.OrdinalIgnoreCase));

        foreach (var p in found.Take(8))
        {
            SupplierMatches.Add(new SupplierMatch
            {
                Id     = p.Id,
                Name   = p.Name,
                Mobile = p.Mobile.Length > 0 ? p.Mobile : "—",
                Due    = p.Balance > 0 ? "· " + Engine.Rs(p.Balance) + " due" : ""
            });
        }

        SupplierFocus = which;

        OnPropertyChanged(nameof(ShowMobileMatches));
        OnPropertyChanged(nameof(ShowNameMatches));
    }

    [RelayCommand]
    public void PickSupplier(SupplierMatch match)
    {
        if (match == null) return;

        var party = _data.Parties.FirstOrDefault(p => p.Id == match.Id);

        if (party == null) return;

        // The flag stops TakeSupplier's name and mobile writes from reopening the drop-down it has
        // just closed.
        _fillingSupplier = true;

        try
        {
            TakeSupplier(party);
        }
        finally
        {
            _fillingSupplier = false;
        }
    }

    [RelayCommand]
    public void CloseSupplierMatches() => SupplierFocus = "";

    // ----------------------------------------------------------------- tax

    /// <summary>
    /// A supplier on the company's own state is billed CGST+SGST; any other state is IGST. With
    /// no state set either way the bill is treated as local.
    /// </summary>
    public bool InterState => PurchasingService.InterState(_data.Company?.StateCode, SupplierState?.Code);

    public bool ShopStateMissing
        => string.IsNullOrWhiteSpace(_data.Company?.StateCode);

    public string ShopStateMissingNote =>
        "Your shop's own state is not set, so every supplier's bill is treated as local. "
      + "Set it in Settings → Shop Profile → Registered State to claim IGST correctly.";

    public string TaxTreatment
        => GstBill
            ? (InterState ? "IGST" : "CGST + SGST")
            : "No GST on this bill";

    /// <summary>
    /// The staff member the purchase is received under.
    /// </summary>
    public string ReceivedBy => _user?.Name ?? "—";

    // ------------------------------------------------------------- item lines

    public ObservableCollection<PurchaseLineRow> Lines { get; } = [];

    [ObservableProperty]
    private string itemQuery = "";

    public ObservableCollection<ItemMatch> ItemMatches { get; } = [];

    /// <summary>
    /// The list appears when the counter has something to look at — what the shop already sells, or
    /// the offer to add what it does not.
    /// </summary>
    public bool ShowItemMatches => ItemMatches.Count > 0 || CanMakeItem;

    /// <summary>
    /// Put a catalogued item on the bill, at that item's purchase rate. The rate is the opening
    /// price only — what was actually paid is typed on the line, because an iPhone 15 that cost 64
    /// thousand last Friday and 62 thousand today is not one price.
    /// </summary>
    [RelayCommand]
    public void PickItem(ItemMatch match)
    {
        if (match == null) return;

        var item = _data.Items.FirstOrDefault(i => i.Id == match.Id);

        if (item != null) 
            Take(item);
    }

    /// <summary>
    /// The counter hit Enter in the box. An exact name takes that item; otherwise the first
    /// suggestion; with nothing catalogued at all, the new item opens off what was typed.
    /// </summary>
    [RelayCommand]
    public void AddLine()
    {
        var typed = ItemQuery.Trim();

        var match = _data.Items.FirstOrDefault(i =>
        {
            return i.Id != BillingService.ExchangeItemId &&
                   string.Equals(i.Name, typed, StringComparison.OrdinalIgnoreCase);
        });
        // When no name matches exactly, the first suggestion is taken, in catalogue order as
        // OnItemQueryChanged built it.
        match ??= ItemMatches.Count > 0
                  ? _data.Items.FirstOrDefault(i => i.Id == ItemMatches[0].Id)
                  : null;

        if (match == null)
        {
            if (typed.Length == 0)
                _say("Pick an item to add", ToastKind.Warn);
            else
                StartNewItem();

            return;
        }

        Take(match);
    }

    /// <summary>
    /// "Add another" — hand the keyboard back to the box, emptied so the next line is typed from the
    /// top. The box is watching for this, which is what makes it land after the button let go of it.
    /// </summary>
    public event Action? ItemBoxWanted;

    [RelayCommand]
    public void FocusItemBox()
    {
        ItemQuery = "";
        ItemBoxWanted?.Invoke();
    }

    private PurchaseLineRow NewLine(Item item, int qty, double rate)
        => new PurchaseLineRow(this)
        {
            ItemId      = item.Id,
            Name        = item.Name,
            Brand       = item.Brand,
            Variant     = item.Variant,
            Hsn         = item.Hsn,
            TaxRate     = item.TaxRate,
            Warranty    = item.Warranty > 0 ? $"{item.Warranty} months" : "—",
            SaleRate    = item.SaleRate,
            Tracked     = item.Tracking != "qty",
            NumberLabel = item.Tracking == "serial" ? "Serial numbers" : "IMEI numbers",
            Qty         = qty,
            Rate        = rate
        };

    private void Take(Item item)
    {
        Lines.Add(NewLine(item, 1, item.PurchaseRate));
        ItemQuery = "";
        Recalc();
    }

    /// <summary>
    /// An item this shop buys that is not in the catalogue can no longer end up on a purchase line.
    /// Opening the tile creates the item, with its HSN, tax rate and rates set once, instead of on
    /// every bill of that phone forever after.
    /// </summary>
    public bool CanMakeItem
    {
        get
        {
            var typed = ItemQuery.Trim();

            return typed.Length > 0
                && !_data.Items.Any(i => i.Id != BillingService.ExchangeItemId
                                      && string.Equals(i.Name.Trim(), typed, StringComparison.OrdinalIgnoreCase));
        }
    }

    public string MakeItemLine => "Add “" + ItemQuery.Trim() + "” as a new item";

    // -------------------------------------------------------------- new item

    [ObservableProperty]
    private bool newItemOpen;

    [ObservableProperty]
    private string newItemName = "";

    [ObservableProperty]
    private string newItemBrand = "";

    [ObservableProperty]
    private string newItemCategory = "";

    [ObservableProperty]
    private string newItemVariant = "";

    [ObservableProperty]
    private string newItemTracking = "imei";

    [ObservableProperty]
    private string newItemHsn = "8517";

    [ObservableProperty]
    private double newItemTaxRate = 18;

    [ObservableProperty]
    private double newItemPurchaseRate;

    [ObservableProperty]
    private double newItemSaleRate;

    [ObservableProperty]
    private int newItemWarranty = 12;

    public System.Collections.Generic.IReadOnlyList<string> TrackingChoices { get; } = ["imei", "serial", "qty"];

    public bool NewItemBrandIsNew    => UnusedName(_data.Brands,     NewItemBrand);
    public bool NewItemCategoryIsNew => UnusedName(_data.Categories, NewItemCategory);

    private static bool UnusedName(System.Collections.Generic.List<string> list, string typed)
    {
        var name = typed.Trim();

        return name.Length > 0
            && !list.Any(v => string.Equals(v.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    public void StartNewItem()
    {
        var typed = ItemQuery.Trim();

        // Open first: the name hook searches the model master only while the panel is open.
        NewItemOpen = true;
        NewItemName     = typed;
        NewItemBrand    = _data.Brands.FirstOrDefault(b => b.Trim().Length > 0
                                                         && typed.StartsWith(b.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
        NewItemCategory = "";
        NewItemVariant  = "";
        NewItemTracking = "imei";
        NewItemHsn      = "8517";
        NewItemTaxRate  = 18;
        NewItemPurchaseRate = 0;
        NewItemSaleRate     = 0;
        NewItemWarranty     = 12;
    }

    [RelayCommand]
    public void CancelNewItem() => NewItemOpen = false;

    /// <summary>
    /// Save the item and put it on the bill it was opened from, so a stock of new phones is one
    /// continuous job instead of a catalogue screen, the purchase and back again per model.
    /// </summary>
    [RelayCommand]
    public void SaveNewItem()
    {
        var name = NewItemName.Trim();

        if (name.Length == 0)
        {
            _say("An item needs a name — it is what goes on the bill", ToastKind.Bad);
            return;
        }

        // Same model again (same name, different colour) must come back the one already here, or
        // stock splits across two catalogue entries that can never be told apart. A name that
        // resolves to one that IS in the catalogue comes back unchanged too.
        var existing = MastersService.SameModel(_data, name, NewItemVariant)
                    ?? (MastersService.Flatten(NewItemVariant).Length == 0
                        ? _data.Items.FirstOrDefault(i => i.Id != BillingService.ExchangeItemId
                                                       && MastersService.Flatten(i.Name) == MastersService.Flatten(name))
                        : null);

        if (existing != null)
        {
            NewItemOpen = false;

            Take(existing);
            ItemBoxWanted?.Invoke();

            _say($"{existing.Name} was already in the catalogue — that one is on the bill", ToastKind.Warn);
            return;
        }

        var item = new Item
        {
            Id          = MastersService.NextItemId(_data),
            Name        = name,
            Brand       = NewItemBrand.Trim(),
            Category    = NewItemCategory.Trim(),
            Variant     = NewItemVariant.Trim(),
            Tracking    = NewItemTracking,
            Hsn         = NewItemHsn.Trim(),
            TaxRate     = NewItemTaxRate,
            PurchaseRate = NewItemPurchaseRate,
            SaleRate    = NewItemSaleRate,
            Warranty    = NewItemWarranty,
            Active      = true
        };

        // SaveItem gets the user's name or "Owner" as a fallback. Other writes on this screen fall
        // back to "Store".
        _masters.SaveItem(_data, item, _user?.Name ?? "Owner");

        NewItemOpen = false;

        Take(item);
        ItemBoxWanted?.Invoke();

        if (item.SaleRate <= 0)
        {
            _say($"{item.Name} added and put on the bill — set what it sells for under Items",
                 ToastKind.Warn);
        }
        else if (item.SaleRate < item.PurchaseRate)
        {
            _say($"{item.Name} added and put on the bill — its sale rate is under its cost",
                 ToastKind.Warn);
        }
        else
        {
            _say($"{item.Name} added to the catalogue and put on the bill", ToastKind.Good);
        }
    }

    /// <summary>
    /// The known-models lookup behind the new-item tile, made once. A miss simply leaves the list
    /// empty — the counter types the item by hand, as before.
    /// </summary>
    private IModelMaster Master => _master ??= ModelMasters.For(_masters.Shop);

    private IModelMaster? _master;

    public ObservableCollection<ModelRow> NewItemMasterMatches { get; } = [];

    [ObservableProperty]
    private bool showNewItemMasterMatches;

    // The name a model was just taken from already belongs to it. Without this the taken
    // name reads as a new query, fires a lookup and the panel pops straight back open the
    // moment it closed.
    private string? _taken;
    private CancellationTokenSource? _lookUp;

    /// <summary>
    /// The method is async void, so it runs fire-and-forget from the name hook. Every exception
    /// except cancellation escapes to the dispatcher.
    /// </summary>
    private async void LookUpTheMaster(string name)
    {
        // Each keystroke cancels the lookup before it. Together with the 250 ms delay, only a
        // pause in typing actually reaches the master search.
        _lookUp?.Cancel();

        // Fewer than three significant characters clears the panel instead of searching. The name
        // is judged by its Flatten length, not its raw length.
        if (!NewItemOpen || MastersService.Flatten(name).Length < 3)
        {
            NewItemMasterMatches.Clear();
            ShowNewItemMasterMatches = false;
            return;
        }

        var mine = _lookUp = new CancellationTokenSource();

        try
        {
            await Task.Delay(250, mine.Token);

            var found = await Master.SearchAsync(name, mine.Token);

            // This check runs after the search returns, in case the search ignores the token and
            // finishes after a newer lookup started. Results from a stale lookup are never shown.
            if (mine.IsCancellationRequested) return;

            NewItemMasterMatches.Clear();

            // Models already in the catalogue are left out, so the panel only offers models that
            // would really be new.
            foreach (var match in found
                         .Where(m => MastersService.SameModel(_data, m.Name, m.Variant) == null)
                         .Take(6))
                NewItemMasterMatches.Add(match);

            ShowNewItemMasterMatches = NewItemMasterMatches.Count > 0;
        } // a keystroke already started the next lookup
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    public void UseMasterModel(ModelRow model)
    {
        if (model == null) return;

        _lookUp?.Cancel();

        // _taken is recorded before NewItemName is set, so the name hook sees this value and sends
        // an empty name, which closes the panel instead of searching again.
        _taken           = model.Name;
        NewItemName      = model.Name;
        NewItemVariant   = model.Variant;

        if (model.Brand.Length    > 0) NewItemBrand    = model.Brand;
        if (model.Category.Length > 0) NewItemCategory = model.Category;
        if (model.Hsn is { Length: > 0 }) NewItemHsn      = model.Hsn;
        if (model.TaxRate is { } tax)  NewItemTaxRate  = tax;

        // Only the three tracking values the form knows are taken from the model. Anything else
        // leaves the current choice.
        if (model.Tracking is "imei" or "serial" or "qty")
            NewItemTracking = model.Tracking;

        if (model.Warranty is { } warranty)
            NewItemWarranty = warranty;

        // The model's own rates are deliberately left out: the supplier's invoice is the only
        // authority on what a model costs, and a sale rate that was never typed is worse than
        // none, because it is what the counter reaches for.

        _lookUp?.Cancel();
        NewItemMasterMatches.Clear();
        ShowNewItemMasterMatches = false;
    }

    [RelayCommand]
    public void RemoveLine(PurchaseLineRow? line)
    {
        if (line == null) return;

        Lines.Remove(line);
        Recalc();
    }

    // ----------------------------------------------------------------- maths

    private double _taxable, _cgst, _sgst, _igst, _total;

    public string Taxable => Engine.Fmt(_taxable);
    public string Cgst    => Engine.Fmt(_cgst);
    public string Sgst    => Engine.Fmt(_sgst);
    public string Igst    => Engine.Fmt(_igst);
    public string Total   => Engine.Fmt(_total);
    public string TotalRs => Engine.Rs(_total);
    public string InWords => Engine.Words(_total);

    public bool HasLines => Lines.Count > 0;
    public bool IsEmpty  => Lines.Count == 0;

    // A flat (non-GST) bill carries no tax at all, whichever way the supplier is registered.
    public bool ShowSplitTax => GstBill && !InterState;
    public bool ShowIgst     => GstBill && InterState;
    public bool ShowNoGst    => !GstBill;

    public string FreightShown => Engine.Fmt(Freight);

    public void Recalc()
    {
        _taxable = 0; _cgst = 0; _sgst = 0; _igst = 0;

        foreach (var l in Lines)
        {
            // A GST line's rate includes its tax, so the taxable value is backed out of it.
            // A non-GST line carries none at all.
            var amount   = Engine.R2(l.Rate * l.Qty);
            var taxable  = GstBill ? Engine.R2(amount / (l.TaxRate == 0 ? 1 : (1 + l.TaxRate / 100.0))) : amount;

            var (cgst, sgst, igst) = Engine.SplitTax(Engine.R2(amount - taxable), InterState);

            l.Taxable = Engine.Fmt(taxable);
            l.Amount  = Engine.Fmt(amount, false);

            _taxable = Engine.R2(_taxable + taxable);
            _cgst    = Engine.R2(_cgst + cgst);
            _sgst    = Engine.R2(_sgst + sgst);
            _igst    = Engine.R2(_igst + igst);
        }

        _total = Engine.R2(_taxable + _cgst + _sgst + _igst + Freight);

        foreach (var p in new[] { nameof(Taxable), nameof(Cgst), nameof(Sgst), nameof(Igst),
                                  nameof(Total), nameof(TotalRs), nameof(InWords),
                                  nameof(HasLines), nameof(IsEmpty), nameof(ShowSplitTax),
                                  nameof(ShowIgst), nameof(ShowNoGst), nameof(FreightShown),
                                  nameof(InterState), nameof(TaxTreatment),
                                  nameof(BalanceDue), nameof(OnSaveNote), nameof(InputCreditNote) })
            OnPropertyChanged(p);
    }

    // ------------------------------------------------------------ payment now

    /// <summary>One choice on the pay-mode row (an observable object, so its colour follows IsOn).</summary>
    public sealed partial class PayPill : ObservableObject
    {
        public PayPill(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; }
        [ObservableProperty] private bool isOn;
    }

    public System.Collections.Generic.List<PayPill> PayPills { get; }

    [ObservableProperty]
    private string payMode = "credit";

    [ObservableProperty]
    private double paidNow;

    public bool PayingSomething => PayMode != "credit";

    public string BalanceDue => Engine.Fmt(Engine.R2(_total - PaidNow));

    [RelayCommand]
    public void ChoosePayMode(string? id)
    {
        if (id == null) return;

        PayMode = id;
    }

    /// <summary>
    /// Paying a supplier is moving the shop's own balance, so it lands on the same cash / bank /
    /// UPI account the counter already reconciles — never a separate "purchase pocket".
    /// </summary>
    private string PayAccount => PayMode switch
    {
        "cash"  => "A1",
        "upi"   => "A3",
        "cheque" => "A5",
        _       => "A2"
    };

    /// <summary>
    /// Cost per unit is the bill's taxable value spread over every unit arriving — what the unit
    /// actually brought into stock at, which is what the profit report compares the day's sales
    /// against.
    /// </summary>
    private int UnitsArriving => Lines.Sum(l => l.Qty);

    /// <summary>
    /// With no units the cost per unit is 0 instead of dividing by zero. A taxable value of 20,000
    /// over 4 units gives 5,000 each, freight not included.
    /// </summary>
    private double CostPerUnit => UnitsArriving == 0 ? 0 : Engine.R2(_taxable / UnitsArriving);

    /// <summary>
    /// The pieces the invoice itself has no number for. They are not an error at save: the counter
    /// takes the number when one of them is sold, which is usually the same morning.
    /// </summary>
    private int PendingNumbers => Lines.Sum(l => l.Pending);

    public string OnSaveNote =>
        $"On save: {UnitsArriving} {(UnitsArriving == 1 ? "unit enters" : "units enter")} stock at {Engine.Rs(CostPerUnit)} "
      + $"each, cost carried per unit so the profit report is unit-wise, "
      + $"not average. {Engine.Rs(Engine.R2(_total - PaidNow))} is added to "
      + $"{(SupplierName.Trim().Length > 0 ? SupplierName.Trim() : "the supplier")}’s ledger."
      + (PendingNumbers > 0
            ? PendingNumbers == 1
                ? " One of them has no number yet - the counter will ask for it when that piece sells."
                : $" {PendingNumbers} of them have no number yet - the counter will ask for each "
                  + "one as it sells."
            : "");

    public string InputCreditNote =>
        "Input credit " + Engine.Rs(Engine.R2(_cgst + _sgst + _igst));

    [RelayCommand]
    public void Save()
    {
        if (Lines.Count == 0)
        {
            _say("Add at least one item before saving", ToastKind.Bad);
            return;
        }

        // The supplier is decided once: the picked record while its name still stands, else the
        // supplier on the typed mobile, else a new one. The detail boxes follow what is typed.
        var choice = DecideSupplier();

        if (choice == null)
            return;

        var party = choice.Party;

        if (BillNo.Trim().Length == 0)
        {
            _say("A supplier's bill needs its number", ToastKind.Bad);
            return;
        }

        if (!Engine.IsDate(BillDate))
        {
            _say("Bill date should be yyyy-mm-dd", ToastKind.Bad);
            return;
        }

        var incoming = new System.Collections.Generic.List<PurchasingService.IncomingLine>();

        foreach (var l in Lines)
        {
            var units = l.ParseNumbers();

            // A tracked line given fewer numbers than the quantity is a line whose numbers come
            // later, not a counting error: the invoice did not have them. Past the quantity
            // stays rejected, because no number can ever belong to more handsets than were bought.
            if (l.Tracked && l.NumbersLater)
            {
                if (units.Count > l.Qty)
                {
                    _say($"{l.Name}: {l.Qty} arriving but {units.Count} numbers pasted. "
                       + "Take the extra ones off, or put the quantity up.", ToastKind.Bad);
                    return;
                }

                while (units.Count < l.Qty) units.Add(new PurchasingService.IncomingUnit("", "", ""));
            }
            else if (l.Tracked && units.Count != l.Qty)
            {
                _say($"{l.Name}: {l.Qty} arriving but {units.Count} numbers pasted", ToastKind.Bad);
                return;
            }

            incoming.Add(new PurchasingService.IncomingLine
            {
                ItemId = l.ItemId, Qty = l.Qty, Rate = l.Rate, Units = units
            });
        }

        var bill = new Purchase
        {
            BillNo   = BillNo.Trim(),
            Date      = BillDate,
            SupplierId = party.Id,
            Taxable   = _taxable,
            Cgst      = _cgst,
            Sgst      = _sgst,
            Igst      = _igst,
            Freight   = Freight,
            Total     = _total,
            Gst     = GstBill,
            Items   = Lines.Select(l => new PurchaseLine
                      {
                          ItemId  = l.ItemId,
                          Qty     = l.Qty,
                          Rate    = l.Rate,
                          TaxRate = GstBill ? l.TaxRate : 0,
                          Taxable = Engine.R2(GstBill ? (l.Rate * l.Qty / (1 + l.TaxRate / 100.0))
                                                      : (l.Rate * l.Qty)),
                          Total   = Engine.R2(l.Rate * l.Qty),
                      }).ToList()
        };

        var added = choice.IsNew && !_data.Parties.Contains(party);

        if (added)
            _data.Parties.Add(party);

        try
        {
            var saved = _buying.Save(_data, bill, incoming, _user?.Name ?? "Store",
                                     MultiGodownOn ? GodownId : _data.Branch);

            if (!CommitSupplier(choice))
                return;

            var paid = Engine.R2(PaidNow);

            // The supplier's own books carry the whole bill regardless; the till only lets go of
            // what this desk paid, capped at the bill so an over-typed figure cannot reverse a debt
            // that was never recorded.
            if (PayMode != "credit" && paid > 0)
                _money.PaySupplier(_data, party.Id, Math.Min(paid, _total), PayAccount,
                                   _user?.Name ?? "Store", BillNo.Trim());

            _say($"Purchase {saved.BillNo} recorded · {Engine.Rs(saved.Total)}",
                 ToastKind.Good);
        }
        catch (Exception ex)
        {
            if (added)
                _data.Parties.Remove(party);

            _say("Could not record the purchase: " + ex.Message, ToastKind.Bad);
            return;
        }

        // The draft is done its job the moment the purchase is safely written — leaving it would put
        // a job that is finished back in the Drafts tab as unfinished.
        if (_openDraftId.Length > 0)
        {
            _drafts.Delete(_openDraftId);
            _openDraftId = "";
            RefreshDrafts();
        }

        Clear();
        RefreshRegister();
        ChooseTab("register");
    }

    // -------------------------------------------- saving: supplier decision

    /// <summary>
    /// What the counter decided to do with the supplier box at save time, made once and carried
    /// through — deciding, remembering and then having to redo it would be when the two parts
    /// of the same answer disagree.
    /// </summary>
    private sealed record SupplierChoice(Party Party, bool IsNew, bool Changed);

    /// <summary>
    /// Which supplier record this purchase is recorded against. A selected record whose name the
    /// operator has since retyped is not that supplier any more — the bill is then looked up by
    /// mobile, or taken as a new supplier.
    /// </summary>
    private SupplierChoice? DecideSupplier()
    {
        var name = SupplierName.Trim();

        if (name.Length == 0)
        {
            _say("Write the supplier firm name, or pick one from the list", ToastKind.Bad);
            return null;
        }

        var mobile = SupplierMobile.Replace(" ", "").Trim();

        var given   = _data.Parties.FirstOrDefault(p => p.Id == _supplierId);
        var current = given != null && string.Equals(given.Name.Trim(), name,
                                                     StringComparison.OrdinalIgnoreCase)
            ? given
            : null;

        current ??= mobile.Length > 0
            ? _data.Parties.FirstOrDefault(p => p.Type == "supplier"
                                             && p.Mobile.Replace(" ", "").Trim() == mobile)
            : null;

        if (current != null)
        {
            var unchanged =
                current.Name.Trim()    == name &&
                current.Mobile.Trim()  == mobile &&
                current.Address        == SupplierAddress.Trim() &&
                current.City           == SupplierCity.Trim() &&
                current.Pin            == SupplierPin.Trim() &&
                current.Gstin          == SupplierGstin.Trim().ToUpperInvariant() &&
                current.StateCode      == (SupplierState?.Code ?? "");

            return new SupplierChoice(current, false, !unchanged);
        }

        // A brand-new supplier is numbered but held off the list until the bill is saved, so a
        // purchase that fails a bill-number or date check leaves no supplier behind.
        var fresh = new Party { Id = MastersService.NextPartyId(_data, "supplier"), Type = "supplier",
                                Opening = 0, Balance = 0 };

        return new SupplierChoice(fresh, true, true);
    }

    /// <summary>
    /// Apply the supplier's details to the party and save it. On a save error the in-memory
    /// supplier list is rolled back for a newly numbered supplier so a failed master write
    /// can never leave a ghost record in memory.
    /// </summary>
    private bool CommitSupplier(SupplierChoice choice)
    {
        _supplierId = choice.Party.Id;

        if (!choice.Changed)
            return true;

        var party      = choice.Party;
        party.Name     = SupplierName.Trim();
        party.Mobile   = SupplierMobile.Replace(" ", "").Trim();
        party.Address  = SupplierAddress.Trim();
        party.City     = SupplierCity.Trim();
        party.Pin      = SupplierPin.Trim();
        party.Gstin    = SupplierGstin.Trim().ToUpperInvariant();
        party.State    = SupplierState?.Name ?? "";
        party.StateCode = SupplierState?.Code ?? "";

        if (choice.IsNew && !_data.Parties.Contains(party))
            _data.Parties.Add(party);

        try
        {
            _masters.SaveParty(_data, party, _user?.Name ?? "Store");
        }
        catch (Exception ex)
        {
            if (choice.IsNew)
                _data.Parties.Remove(party);

            _say("The supplier could not be saved: " + ex.Message, ToastKind.Bad);
            return false;
        }

        return true;
    }

    [RelayCommand]
    public void Clear()
    {
        TakeSupplier(null);

        Lines.Clear();

        BillNo      = "";
        Freight     = 0;
        BillDate    = Engine.Today;

        PaidNow = 0;
        PayMode = "credit";

        ItemQuery = "";
        // A cleared form is a new bill: keeping it as a draft makes a new draft, not over the last one.
        _openDraftId = "";

        Recalc();
    }

    // ------------------------------------------------------------ figures

    public string TotalInwards => _data.Purchases.Count.ToString();

    public string PurchasesValue => Engine.Rs(Engine.R2(_data.Purchases.Sum(p => p.Total)));

    public string InputCredit => Engine.Rs(Engine.R2(_data.Purchases.Sum(p => p.Cgst + p.Sgst + p.Igst)));

    public string ActiveSuppliers => _data.Parties.Count(p => p.Type == "supplier").ToString();

    // ------------------------------------------------------- debit notes

    public string DebitNotesValue => Engine.Rs(Engine.R2(_data.PurchaseReturns.Sum(r => r.Taxable)));

    public bool AnyDebitNotes => _data.PurchaseReturns.Count > 0;

    public string DebitNotesCount => $"{_data.PurchaseReturns.Count} return notes";

    // ------------------------------------------------------------- tabs

    /// <summary>One of the screen's tabs (an observable object, so its colour follows IsOn).</summary>
    public sealed partial class ScreenTab : ObservableObject
    {
        public ScreenTab(string id)
        {
            Id    = id;
            label = "";
        }

        public string Id { get; }
        [ObservableProperty] private string label;
        [ObservableProperty] private bool isOn;
    }

    public System.Collections.Generic.List<ScreenTab> Tabs { get; }

    [ObservableProperty]
    private string tab = "new";

    private void MarkTab()
    {
        // Tabs are addressed by position: index 1 is Drafts, 2 the register and 3 debit notes.
        // Reordering the Tabs list moves these counts onto the wrong tabs.
        foreach (var t in Tabs)
            t.IsOn = t.Id == Tab;

        Tabs[1].Label = $"Drafts ({_drafts.All.Count})";
        Tabs[2].Label = $"Purchase Register ({_data.Purchases.Count})";
        Tabs[3].Label = $"Debit Notes ({_data.PurchaseReturns.Count})";
    }

    [RelayCommand]
    public void ChooseTab(string id)
    {
        Tab = id;
    }

    public bool OnNew       => Tab == "new";
    public bool OnDrafts    => Tab == "drafts";
    public bool OnRegister  => Tab == "register";
    public bool OnDebitNotes => Tab == "debit_notes";

    // ----------------------------------------------------------- drafts

    /// <summary>
    /// Unfinished purchase bills, newest first. Rebuilt as a whole list rather than adding and
    /// removing rows, so the binding never has to reconcile two separately-shaped collections.
    /// </summary>
    public ObservableCollection<PurchaseDraft> Drafts { get; } = [];

    public bool AnyDrafts => Drafts.Count > 0;

    public string DraftsNote
    {
        get
        {
            if (Drafts.Count == 0)
                return "";

            var newest = Drafts[0];

            return $"{Drafts.Count} unfinished {(Drafts.Count == 1 ? "entry is" : "entries are")} "
                 + $"kept on this machine. The newest is "
                 + $"{(newest.SupplierName.Length > 0 ? newest.SupplierName : "a supplier")}"
                 + $"{(newest.BillNo.Length > 0 ? ", bill " + newest.BillNo : "")}, "
                 + $"saved {newest.At}.";
        }
    }

    private void RefreshDrafts()
    {
        Drafts.Clear();
        foreach (var d in _drafts.All) Drafts.Add(d);

        MarkTab();
        OnPropertyChanged(nameof(AnyDrafts));
        OnPropertyChanged(nameof(DraftsNote));
    }

    [RelayCommand]
    public void SaveDraft()
    {
        // A draft needs at least one line or a bill number. A supplier alone is not enough to
        // keep.
        if (Lines.Count == 0 && BillNo.Trim().Length == 0)
        {
            _say("Nothing to keep yet", ToastKind.Warn);
            return;
        }

        var draft = new PurchaseDraft
        {
            Id            = _openDraftId.Length > 0 ? _openDraftId : PurchaseDrafts.NextId(),
            At            = DateTime.Now.ToString("d MMM yy, h:mm tt"),
            SupplierId    = _supplierId,
            SupplierName  = SupplierName,
            SupplierMobile= SupplierMobile,
            SupplierAddress= SupplierAddress,
            SupplierCity  = SupplierCity,
            SupplierPin   = SupplierPin,
            SupplierGstin = SupplierGstin,
            SupplierState = SupplierState?.Name ?? "",
            SupplierStateCode = SupplierState?.Code ?? "",
            BillNo        = BillNo,
            BillDate      = BillDate,
            GstBill     = GstBill,
            Freight       = Freight,
            PayMode       = PayMode,
            PaidNow       = PaidNow,
            Total         = _total,
            Lines = Lines.Select(l => new PurchaseDraftLine
            {
                ItemId = l.ItemId, Qty = l.Qty, Rate = l.Rate,
                Numbers = l.Numbers, NumbersLater = l.NumbersLater
            }).ToList()
        };

        if (!_drafts.Save(draft))
        {
            _say("The draft could not be written to this machine", ToastKind.Bad);
            return;
        }

        _openDraftId = draft.Id;

        RefreshDrafts();
        _say("Draft saved on this machine", ToastKind.Good);
    }

    [RelayCommand]
    public void OpenDraft(PurchaseDraft? draft)
    {
        if (draft == null) return;

        // Items are grouped by Id so that a repeated Id cannot make ToDictionary throw; the first
        // entry wins.
        var byItem = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        // Set the fields directly rather than through the picker, which would treat putting a
        // typed name back on screen as the counter changing it.
        _supplierId       = draft.SupplierId;
        // The flag is set only after _supplierId is assigned and around the field writes, so
        // restoring the boxes does not open the supplier drop-down.
        _fillingSupplier  = true;

        try
        {
            SupplierName      = draft.SupplierName;
            SupplierMobile    = draft.SupplierMobile;
            SupplierAddress   = draft.SupplierAddress;
            SupplierCity      = draft.SupplierCity;
            SupplierPin       = draft.SupplierPin;
            SupplierGstin     = draft.SupplierGstin;
            SupplierState     = States.Find(draft.SupplierState, draft.SupplierStateCode)
                             ?? States.Find(_data.Company?.State, _data.Company?.StateCode)
                             ?? States.All[0];
        }
        finally
        {
            _fillingSupplier = false;
        }

        SupplierFocus = "";
        SupplierMatches.Clear();

        BillNo           = draft.BillNo;
        BillDate         = draft.BillDate;
        PurchaseType     = draft.GstBill ? "GST purchase" : "Non-GST purchase";
        Freight          = draft.Freight;
        PayMode          = draft.PayMode;
        PaidNow          = draft.PaidNow;

        Lines.Clear();
        foreach (var l in draft.Lines)
        {
            if (!byItem.TryGetValue(l.ItemId, out var item)) continue;

            var row = NewLine(item, l.Qty, l.Rate);
            row.Numbers      = l.Numbers;
            row.NumbersLater = l.NumbersLater;

            Lines.Add(row);
        }

        _openDraftId = draft.Id;

        Tab = "new";
        Recalc();
        _say("Draft opened", ToastKind.Good);
    }

    [RelayCommand]
    public void DeleteDraft(PurchaseDraft? draft)
    {
        if (draft == null) return;

        _drafts.Delete(draft.Id);

        if (_openDraftId == draft.Id)
            _openDraftId = "";

        RefreshDrafts();
    }

    // --------------------------------------------------------- register

    [ObservableProperty]
    private string registerFrom = "";

    [ObservableProperty]
    private string registerTo = "";

    [ObservableProperty]
    private string registerSearch = "";

    [ObservableProperty]
    private int registerPage = 1;

    public ObservableCollection<RegisterEntry> RegisterRows { get; } = [];

    private System.Collections.Generic.List<Purchase> _registerMatched = [];

    public bool RegisterFiltered => RegisterFrom.Length > 0 || RegisterTo.Length > 0
                                 || RegisterSearch.Trim().Length > 0;

    public string RegisterShown => $"{_registerMatched.Count} of {_data.Purchases.Count} bills";

    public int RegisterPages => Math.Max(1, (int)Math.Ceiling(_registerMatched.Count / (double)RegisterSize));

    public string RegisterPageLabel => $"Page {Math.Min(RegisterPage, RegisterPages)} of {RegisterPages}";

    public bool RegisterCanBack => RegisterPage > 1;
    public bool RegisterCanOn   => RegisterPage < RegisterPages;
    public bool RegisterEmpty   => _registerMatched.Count == 0;

    public bool AnyRegister => _registerMatched.Count > 0;

    public string RegisterEmptyLine => !RegisterFiltered
        ? "No purchase bills entered yet."
        : "No purchase bills match this filter.";

    public string RegisterFooterCaption => $"Total of all {_registerMatched.Count} bills shown";
    public string RegisterFooterTaxable { get; private set; } = "";
    public string RegisterFooterTax     { get; private set; } = "";
    public string RegisterFooterTotal   { get; private set; } = "";

    [RelayCommand]
    public void RegisterBack()
    {
        if (RegisterCanBack) RegisterPage--;
    }

    [RelayCommand]
    public void RegisterOn()
    {
        if (RegisterCanOn) RegisterPage++;
    }

    [RelayCommand]
    public void ClearRegisterFilter()
    {
        RegisterFrom   = "";
        RegisterTo     = "";
        RegisterSearch = "";
        RegisterPage   = 1;
    }

    private void RefreshRegister()
    {
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var q       = RegisterSearch.Trim();

        _registerMatched = _data.Purchases
            .Where(p => Between(p.Date, RegisterFrom, RegisterTo))
            .Where(p => q.Length == 0
                     || ($"{p.BillNo} {p.Id} {parties.GetValueOrDefault(p.SupplierId)?.Name}")
                         .Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        RegisterFooterTaxable = Engine.Fmt(Engine.R2(_registerMatched.Sum(p => p.Taxable)));
        RegisterFooterTax     = Engine.Fmt(Engine.R2(_registerMatched.Sum(p => p.Cgst + p.Sgst + p.Igst)));
        RegisterFooterTotal   = Engine.Rs(Engine.R2(_registerMatched.Sum(p => p.Total)));

        RegisterRows.Clear();
        var serial  = (Math.Clamp(RegisterPage, 1, RegisterPages) - 1) * RegisterSize;

        foreach (var p in _registerMatched.Skip(serial).Take(RegisterSize))
        {
            var party = parties.GetValueOrDefault(p.SupplierId);
            RegisterRows.Add(new RegisterEntry
            {
                Index       = (++serial).ToString(),
                Id          = p.Id,
                BillNo      = p.BillNo,
                Date        = Engine.Dmy(p.Date),
                Supplier    = party?.Name ?? p.SupplierId,
                Where       = party?.City + " · " + (party?.Gstin.Length > 0 ? party.Gstin : "Unregistered"),
                Taxable     = Engine.Fmt(p.Taxable),
                Tax         = Engine.Fmt(Engine.R2(p.Cgst + p.Sgst + p.Igst)),
                Total       = Engine.Rs(p.Total)
            });
        }

        foreach (var p in new[] { nameof(RegisterFiltered), nameof(RegisterShown), nameof(RegisterPages),
                                  nameof(RegisterPageLabel), nameof(RegisterCanBack), nameof(RegisterCanOn),
                                  nameof(RegisterEmpty), nameof(AnyRegister), nameof(RegisterEmptyLine),
                                  nameof(RegisterFooterCaption), nameof(RegisterFooterTaxable),
                                  nameof(RegisterFooterTax), nameof(RegisterFooterTotal),
                                  nameof(TotalInwards), nameof(PurchasesValue), nameof(InputCredit),
                                  nameof(ActiveSuppliers) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// A bill date inside the register's from/to range; an empty end leaves that side open.
    /// </summary>
    internal static bool Between(string date, string from, string to)
        => (from.Length == 0 || string.CompareOrdinal(date, from) >= 0)
        && (to.Length   == 0 || string.CompareOrdinal(date, to)   <= 0);

    /// <summary>
    /// Whether this user may take the register out.
    /// </summary>
    public bool MayExport => StaffGate.MayExport(_user);

    [RelayCommand]
    public void ExportRegister()
    {
        if (!MayExport)
        {
            _say(StaffGate.Refusal(_user, "export the shop's data"),
                 ToastKind.Bad);

            return;
        }

        if (_registerMatched.Count == 0)
            return;

        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

        // Invariant culture keeps the decimal point a dot, so numbers never carry a comma that
        // would split a CSV column.
        string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        var csv = new System.Text.StringBuilder();

        csv.AppendLine(string.Join(',', "Internal ID", "Bill No", "Date", "Supplier", "Items", "Taxable",
            "CGST", "SGST", "IGST", "Freight", "Bill total", "Entered by"));

        foreach (var p in _registerMatched)
        {
            var party = parties.GetValueOrDefault(p.SupplierId);

            csv.AppendLine(string.Join(',',
                Cell(p.Id),
                Cell(p.BillNo),
                Cell(p.Date),
                Cell(party?.Name ?? p.SupplierId),
                p.Items.Count.ToString(),
                Num(p.Taxable),
                Num(p.Cgst),
                Num(p.Sgst),
                Num(p.Igst),
                Num(p.Freight),
                Num(p.Total),
                Cell(p.By)));
        }

        var path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"purchase-register-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");

        try { System.IO.File.WriteAllText(path, csv.ToString(), System.Text.Encoding.UTF8); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        { _say("Could not write " + path + " — " + e.Message, ToastKind.Bad); return; }

        _say($"{_registerMatched.Count} purchase bills exported — {path}", ToastKind.Good);
    }

    /// <summary>
    /// Each text cell is wrapped in double quotes, with inner quotes doubled, so commas and quotes
    /// in names and bill numbers do not break the columns. An empty value becomes "".
    /// </summary>
    internal static string Cell(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    public ObservableCollection<DebitNoteRow> DebitNotes { get; } = [];

    public bool AnyDebitNoteRows => DebitNotes.Count > 0;

    private void RefreshDebitNotes()
    {
        var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

        DebitNotes.Clear();
        foreach (var r in _data.PurchaseReturns)
        {
            DebitNotes.Add(new DebitNoteRow
            {
                No       = r.No,
                Date     = Engine.Dmy(r.Date),
                Against  = r.PurchaseId,
                Supplier = parties.GetValueOrDefault(r.SupplierId)?.Name ?? r.SupplierId,
                Units    = r.Units.Count.ToString(),
                Taxable  = Engine.Rs(r.Taxable),
                Reason   = r.Reason
            });
        }

        MarkTab();
        OnPropertyChanged(nameof(AnyDebitNoteRows));
        OnPropertyChanged(nameof(DebitNotesValue));
        OnPropertyChanged(nameof(AnyDebitNotes));
        OnPropertyChanged(nameof(DebitNotesCount));
    }

    // ------------------------------------------------------------ the raise

    [ObservableProperty]
    private bool debitOpen;

    [ObservableProperty]
    private string debitReason = "";

    private string _debitPurchaseId = "";

    public string DebitSub => $"Select the units from Purchase {_debitPurchaseId} that you are returning.";

    public ObservableCollection<DebitUnitRow> DebitUnits { get; } = [];

    public bool DebitNothing => DebitUnits.Count == 0;

    public int DebitPicked => DebitUnits.Count(u => u.Coming);

    public bool CanRaiseDebit => DebitPicked > 0 && DebitReason.Trim().Length > 0;

    public string DebitButtonLabel => $"Create Debit Note ({DebitPicked} units)";

    internal void DebitPickedChanged()
    {
        OnPropertyChanged(nameof(DebitPicked));
        OnPropertyChanged(nameof(CanRaiseDebit));
        OnPropertyChanged(nameof(DebitButtonLabel));
    }

    [RelayCommand]
    public void RaiseDebit(string purchaseId)
    {
        _debitPurchaseId = purchaseId;
        DebitReason      = "";

        var items = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        DebitUnits.Clear();
        // Only units from this purchase that are still in stock are offered. Sold or already
        // returned units never reach the debit note.
        foreach (var u in _data.StockUnits.Where(u => u.PurchaseId == purchaseId
                                                   && u.Status == "in_stock"))
        {
            DebitUnits.Add(new DebitUnitRow(this)
            {
                UnitId = u.Id,
                Name   = items.GetValueOrDefault(u.ItemId)?.Name ?? u.ItemId,
                Number = u.NumberOrPending,
                Cost   = Engine.Rs(u.Cost)
            });
        }

        DebitOpen = true;

        OnPropertyChanged(nameof(DebitSub));
        OnPropertyChanged(nameof(DebitNothing));
        DebitPickedChanged();
    }

    [RelayCommand]
    public void CloseDebit() => DebitOpen = false;

    [RelayCommand]
    public void ConfirmDebit()
    {
        // The same gate as the button, so a command invoked directly cannot raise a note without
        // units and a reason.
        if (!CanRaiseDebit) return;

        var picked = DebitUnits.Where(u => u.Coming).Select(u => u.UnitId).ToList();

        var note = _returns.DebitNote(_data, _debitPurchaseId, picked, DebitReason.Trim(),
                                      _user?.Name ?? "Store");

        if (note == null)
        {
            _say("That purchase could not be found", ToastKind.Bad);
            return;
        }

        DebitOpen = false;

        RefreshDebitNotes();
        RefreshRegister();

        _say($"Debit note {note.No} raised · {Engine.Rs(note.Taxable)}", ToastKind.Good);

        Tab = "debit_notes";
    }

    // ------------------------------------------------------- scan line IMEIs

    /// <summary>
    /// The camera box reads the barcode on a phone's box, so this opens it over the line being
    /// scanned and every readable code lands in that line's numbers box on its own — the operator
    /// keys nothing, which is the whole object of scanning.
    /// </summary>
    [ObservableProperty]
    private bool cameraOpen;

    [ObservableProperty]
    private System.Windows.Media.ImageSource? cameraPreview;

    [ObservableProperty]
    private string cameraStatus = "";

    private PurchaseLineRow? _scanning;

    public bool CameraWaiting => CameraStatus.Length > 0;

    public string CameraTitle => "Scan each handset into this line";

    private TellaLor.Shop.UI.Camera.CameraReader? _camera;

    [RelayCommand]
    public async Task ScanLine(PurchaseLineRow? line)
    {
        if (line == null)
            return;

        _scanning     = line;
        CameraPreview = null;
        CameraStatus  = "Starting the camera…";
        CameraOpen    = true;

        var cameras = await TellaLor.Shop.UI.Camera.CameraReader.ListAsync();

        if (cameras.Count == 0)
        {
            CameraStatus = "No camera was found on this machine. A USB barcode scanner types "
                         + "the number into the box for you.";
            return;
        }

        var reader = new TellaLor.Shop.UI.Camera.CameraReader
        {
            DigitsOnly = !line.NumberLabel.StartsWith("Serial", StringComparison.OrdinalIgnoreCase)
        };

        reader.Read         += OnScanned;
        reader.PreviewReady += () => CameraPreview = reader.Preview;

        _camera = reader;

        try
        {
            // The first camera listed is always used.
            await reader.StartAsync(cameras[0].Id);
            CameraStatus = "";
        }
        catch (Exception ex)
        {
            CameraStatus = "The camera could not be started: " + ex.Message;
            await ShutCameraAsync();
        }
    }

    private void OnScanned(string text)
    {
        if (_scanning == null)
            return;

        // The duplicate check is by substring on each line. A scanned code contained in a longer
        // number already on the line also counts as held.
        var held = _scanning.Numbers
                            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .Any(l => l.Contains(text, StringComparison.OrdinalIgnoreCase));

        if (held)
        {
            _say(text + " is already on this line", ToastKind.Warn);
            return;
        }

        // A number already in stock is a mistake at the counter — the purchase would carry a
        // duplicate IMEI for a phone the shop already owns.
        var known = _data.StockUnits.FirstOrDefault(u => u.Imei1 == text
                                                      || u.Imei2 == text
                                                      || (u.Serial.Length > 0 && u.Serial == text));

        if (known != null)
        {
            _say(text + " is already in the shop's stock", ToastKind.Bad);
            return;
        }

        // New numbers are appended one per line. Trailing newlines are trimmed first, so blank
        // lines never build up between scans.
        _scanning.Numbers = _scanning.Numbers.Length == 0
            ? text
            : _scanning.Numbers.TrimEnd('\n') + "\n" + text;
    }

    [RelayCommand]
    public async Task CloseCamera()
    {
        CameraOpen = false;
        _scanning  = null;

        await ShutCameraAsync();
    }

    private async Task ShutCameraAsync()
    {
        if (_camera == null)
            return;

        // The field is cleared before the await, so a second close, or one that arrives during
        // disposal, finds nothing and returns. The Read handler is removed first, so no scan lands
        // after closing.
        var camera = _camera;

        _camera = null;
        camera.Read -= OnScanned;

        await camera.DisposeAsync();

        CameraPreview = null;
    }

    // ----------------------------------------------------- a file of numbers

    /// <summary>
    /// The supplier's list, taken from a csv or a text file rather than typed out line by line.
    /// </summary>
    [RelayCommand]
    public void LoadLineFile(PurchaseLineRow? line)
    {
        if (line == null) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "The supplier's list for this line",
            Filter = "Lists (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|All files (*.*)|*.*"
        };

        // The tax is rounded once per line and then split, so the bill totals are sums of per-line
        // figures. They can differ by a paisa from the tax worked out on the bill total.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var text   = System.IO.File.ReadAllText(dialog.FileName);
            var column = line.NumberLabel.StartsWith("Serial", StringComparison.OrdinalIgnoreCase)
                ? "serial"
                : "imei";

            var parsed = BulkImport.ParseUnitList(text, column);

            // A unit already in stock is rejected at the file, not discovered at save — the row simply
            // never arrives on the line.
            var clashed = BulkImport.FindExistingClashes(parsed.Units, _data.StockUnits);
            // Only fatal clashes drop their rows. Non-fatal issues still go in the summary, but
            // those units stay on the line.
            var rejected = clashed.Where(i => i.Fatal).Select(i => i.Line).ToHashSet();
            var kept = parsed.Units.Where(u => !rejected.Contains(u.Line)).ToList();
            // One unit becomes one line of text: its serial, or IMEI1 and IMEI2 separated by a
            // space, or IMEI1 alone. ApplySheet builds the same form.
            line.Numbers = string.Join('\n', kept.Select(u => u.Serial.Length > 0 ? u.Serial
                                                                : u.Imei2.Length > 0 ? u.Imei1 + " " + u.Imei2
                                                                : u.Imei1));

            var issues = parsed.Issues.Concat(clashed).ToList();

            _say(BulkImport.Summarise(kept.Count, issues),
                 issues.Any(i => i.Fatal) ? ToastKind.Bad : ToastKind.Good);
        }
        catch (System.Exception ex)
        {
            _say("That file could not be read: " + ex.Message, ToastKind.Bad);
        }
    }

    [RelayCommand]
    public void ClearLineNumbers(PurchaseLineRow? line)
    {
        if (line != null) line.Numbers = "";
    }

    // ------------------------------------------------------ bulk purchase

    /// <summary>
    /// The purchase-bill sheet pasted whole, resolved in one pass — the supplier's email arrives as
    /// a table, and typing ninety serials caret by caret is the job the sheet does instead. Read as
    /// typed, so the lines known already show while the rest is still being pasted.
    /// </summary>
    [ObservableProperty]
    private bool sheetOpen;

    [ObservableProperty]
    private string sheetText = "";

    public ObservableCollection<SheetRow> SheetLines { get; } = [];

    public ObservableCollection<ParseIssue> SheetIssues { get; } = [];

    public bool AnySheetLines => SheetLines.Count > 0;
    public bool AnySheetIssues => SheetIssues.Count > 0;

    public string SheetSummary { get; private set; } = "";
    public string SheetUnknown { get; private set; } = "";
    public bool AnySheetUnknown => SheetUnknown.Length > 0;

    public string SheetReplaceLabel => $"Replace bill with {SheetLines.Count} "
                                     + $"{(SheetLines.Count == 1 ? "item" : "items")}";

    [RelayCommand]
    public void OpenSheet()
    {
        SheetText = "";
        SheetOpen = true;
    }

    [RelayCommand]
    public void CloseSheet() => SheetOpen = false;

    private SheetParseResult? _sheet;

    partial void OnSheetTextChanged(string value) => ReadSheet();

    private void ReadSheet()
    {
        var result = BulkImport.ParsePurchaseSheet(SheetText, _data.Items, _data.StockUnits);

        var byItem = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        SheetLines.Clear();
        foreach (var line in result.Lines)
        {
            SheetLines.Add(new SheetRow
            {
                ItemId      = line.ItemId,
                Name        = byItem.GetValueOrDefault(line.ItemId)?.Name ?? line.ItemId,
                Qty         = line.Qty.ToString(),
                Rate        = Engine.Fmt(line.Rate),
                Identifiers = line.Units.Count > 0 ? line.Units.Count + " captured" : "counted stock"
            });
        }

        SheetIssues.Clear();
        foreach (var issue in result.Issues) SheetIssues.Add(issue);

        var units   = result.Lines.Sum(l => l.Units.Count);
        var fatal   = result.Issues.Count(i => i.Fatal);

        SheetSummary = SheetText.Trim().Length == 0
            ? ""
            : $"{result.Lines.Count} {(result.Lines.Count == 1 ? "item" : "items")} · {units} units ready"
              + (fatal > 0 ? $" · {fatal} rows rejected" : "");
        SheetUnknown = result.UnknownItems.Count == 0
            ? ""
            : "Not in the catalogue: " + string.Join(", ", result.UnknownItems)
              + ". Add them under Items first, or correct the spelling in the list.";

        _sheet = result;

        foreach (var p in new[] { nameof(AnySheetLines), nameof(AnySheetIssues), nameof(SheetSummary),
                                  nameof(SheetUnknown), nameof(AnySheetUnknown), nameof(SheetReplaceLabel) })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    public void AppendSheet() => ApplySheet(replace: false);

    [RelayCommand]
    public void ReplaceWithSheet() => ApplySheet(replace: true);

    /// <summary>
    /// Put the sheet's lines on the form. From here the bill is the ordinary one, checked and
    /// saved like any other.
    /// </summary>
    private void ApplySheet(bool replace)
    {
        if (_sheet == null || _sheet.Lines.Count == 0) return;

        // ParseNumbers decides how many units a line carries. The count check below compares that
        // result to Qty, not the number of text lines in the box.
        if (replace) Lines.Clear();

        var byItem = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        foreach (var l in _sheet.Lines)
        {
            // Sheet and draft lines whose item is not in the catalogue are skipped without a
            // message. The toast still counts every sheet line.
            if (!byItem.TryGetValue(l.ItemId, out var item)) continue;

            var row = NewLine(item, l.Qty, l.Rate);
            row.Numbers = string.Join('\n', l.Units.Select(u => u.Serial.Length > 0 ? u.Serial
                                                                : u.Imei2.Length > 0 ? u.Imei1 + " " + u.Imei2
                                                                : u.Imei1));

            Lines.Add(row);
        }

        // A tracked line without "numbers later" needs exactly one number per unit; both too few
        // and too many stop the save.
        SheetOpen = false;
        Tab       = "new";
        Recalc();

        _say($"{_sheet.Lines.Count} lines put on the bill", ToastKind.Good);
    }

    // --------------------------------------------------------- printing

    [ObservableProperty]
    private PurchaseDoc? viewing;

    [RelayCommand]
    public void View(string? id)
        => Viewing = PurchaseDoc.Build(id, _data, _buying, _user?.Name ?? "Staff", _user,
                                       () => { Viewing = null; RefreshRegister(); }, _say);

    public bool Handle(System.Windows.Input.Key key)
    {
        // Escape closes the innermost overlay first: camera, then new item, sheet, debit and
        // finally the supplier drop-down. Any other key is not handled.
        if (key != System.Windows.Input.Key.Escape) return false;

        if (CameraOpen)    { CloseCamera();    return true; }
        if (NewItemOpen)   { CancelNewItem();       return true; }
        if (SheetOpen)     { CloseSheet();         return true; }
        if (DebitOpen)     { CloseDebit();         return true; }
        if (SupplierFocus.Length > 0) { CloseSupplierMatches(); return true; }

        return false;
    }

    // ---------------------------------------------------------- property hooks

    partial void OnSupplierNameChanged(string value)
    {
        RefreshSupplierMatches("name");
        Recalc();
    }

    partial void OnSupplierMobileChanged(string value)
    {
        // The mobile box keeps only digits and spaces, at most 15 characters. The reassignment
        // runs this hook again with a clean value, and the early return skips the first, dirty
        // pass.
        var clean = new string(value.Where(c => char.IsDigit(c) || c == ' ').Take(15).ToArray());

        if (clean != value)
        {
            SupplierMobile = clean;
            return;
        }

        RefreshSupplierMatches("mobile");
    }

    partial void OnSupplierPinChanged(string value)
    {
        // The pin box keeps at most 6 digits.
        var clean = new string(value.Where(char.IsDigit).Take(6).ToArray());

        if (clean != value)
            SupplierPin = clean;
    }

    partial void OnSupplierGstinChanged(string value)
    {
        var upper = value.ToUpperInvariant();

        if (upper != value)
            SupplierGstin = upper;
    }

    partial void OnSupplierStateChanged(IndianState value) => Recalc();

    partial void OnFreightChanged(double value) => Recalc();

    partial void OnPurchaseTypeChanged(string value)
    {
        OnPropertyChanged(nameof(GstBill));
        Recalc();
    }

    partial void OnSupplierFocusChanged(string value)
    {
        OnPropertyChanged(nameof(ShowMobileMatches));
        OnPropertyChanged(nameof(ShowNameMatches));
    }

    partial void OnItemQueryChanged(string value)
    {
        ItemMatches.Clear();

        var typed = value.Trim();

        if (typed.Length > 0)
        {
            // The part-exchange item is always excluded from suggestions, as it is in AddLine,
            // CanMakeItem and SaveNewItem.
            var found = _data.Items
                .Where(i => i.Id != BillingService.ExchangeItemId && i.Active)
                .Where(i => $"{i.Name} {i.Brand} {i.Variant} {i.Hsn}"
                                .Contains(typed, StringComparison.OrdinalIgnoreCase))
                .Take(8);

            foreach (var item in found)
            {
                ItemMatches.Add(new ItemMatch
                {
                    Id     = item.Id,
                    Name   = item.Name,
                    Detail = $"{item.Brand} · {item.Variant} · HSN {item.Hsn}",
                    Cost   = "cost " + Engine.Rs(item.PurchaseRate)
                });
            }
        }

        OnPropertyChanged(nameof(CanMakeItem));
        OnPropertyChanged(nameof(MakeItemLine));
        // The picked record counts only while the name box still matches its name, ignoring case.
        // After a retype the supplier is found by mobile, with spaces stripped on both sides.
        OnPropertyChanged(nameof(ShowItemMatches));
    }

    /// <summary>
    /// A name equal to the one just taken from the master turns off the lookup, so the panel stays
    /// shut.
    /// </summary>
    partial void OnNewItemNameChanged(string value) => LookUpTheMaster(value == _taken ? "" : value);

    partial void OnNewItemBrandChanged(string value) => OnPropertyChanged(nameof(NewItemBrandIsNew));

    partial void OnNewItemCategoryChanged(string value) => OnPropertyChanged(nameof(NewItemCategoryIsNew));

    partial void OnPayModeChanged(string value)
    {
        foreach (var pill in PayPills)
            pill.IsOn = pill.Id == value;

        // Switching to a paid mode fills the full bill total only when nothing was entered. A
        // figure already typed is kept, and credit always resets it to 0.
        if (value == "credit")
            PaidNow = 0;
        else if (PaidNow == 0)
            PaidNow = _total;

        OnPropertyChanged(nameof(PayingSomething));
        Recalc();
    }

    partial void OnPaidNowChanged(double value) => Recalc();

    partial void OnTabChanged(string value)
    {
        MarkTab();

        foreach (var p in new[] { nameof(OnNew), nameof(OnDrafts), nameof(OnRegister), nameof(OnDebitNotes) })
            OnPropertyChanged(p);
    }

    partial void OnRegisterFromChanged(string value)
    {
        RegisterPage = 1;
        RefreshRegister();
    }

    partial void OnRegisterToChanged(string value)
    {
        // With nothing changed, the party record is left alone and no master write is made.
        RegisterPage = 1;
        RefreshRegister();
    }

    partial void OnRegisterSearchChanged(string value)
    {
        RegisterPage = 1;
        RefreshRegister();
    }

    partial void OnRegisterPageChanged(int value) => RefreshRegister();

    partial void OnDebitReasonChanged(string value) => OnPropertyChanged(nameof(CanRaiseDebit));

    partial void OnCameraStatusChanged(string value) => OnPropertyChanged(nameof(CameraWaiting));

    // ------------------------------------------------------------- rows

    /// <summary>One supplier in the drop-down under the name or mobile box.</summary>
    public sealed class SupplierMatch
    {
        public bool HasDue => Due.Length > 0;

        public string Id     { get; init; } = "";
        public string Name   { get; init; } = "";
        public string Mobile { get; init; } = "";
        public string Due    { get; init; } = "";
    }

    /// <summary>One catalogue item offered under the item box.</summary>
    public sealed class ItemMatch
    {
        public string Id     { get; init; } = "";
        public string Name   { get; init; } = "";
        public string Detail { get; init; } = "";
        public string Cost   { get; init; } = "";
    }
}

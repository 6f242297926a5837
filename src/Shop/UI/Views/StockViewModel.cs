using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TellaLor.Shop.Models;
using TellaLor.Shop;

namespace TellaLor.Shop.UI.Views;

/// The stock on the shelf. A handset is not a unit you count — it has its own
/// IMEI, so the list shows how many pieces of a model are in stock, lets you open
/// the pieces under a model to read their IMEIs, and lets you take the broken ones
/// off the shelf. The count of a plain quantity model (a case, a pouch, a cable)
/// you can change — but always against a reason, which is what an owner reads later.
public sealed partial class StockViewModel : ObservableObject, IHandleShortcuts
{
    public const string DamagedReason = "Damaged";
    const string CarriedBy = "Carried by ";
    const int PageSize = 10;

    readonly ShopData _data;
    readonly Analytics _figures;
    readonly StockOpsService _ops;
    readonly PurchasingService _buying;
    readonly ShopUser? _user;
    readonly Action<string, ToastKind> _say;
    readonly Action<string> _open;

    string _openPieces = "";
    string _onlyItem = "";
    string _adjItemId = "";
    string _offItemId = "";
    List<Item> _matched = [];

    public StockViewModel(ShopData data, Analytics figures, StockOpsService ops, PurchasingService buying,
        ShopUser? user, Action<string, ToastKind> say, Action<string> open)
    {
        _data = data;
        _figures = figures;
        _ops = ops;
        _buying = buying;
        _user = user;
        _say = say;
        _open = open;
        Tabs = [new InvoicesViewModel.FilterTab("all", "All"),
                new("low", ""),
                new("ageing", ""),
                new("damaged", "Damaged")];
        Brands = Catalogue.Select(i => i.Brand).Where(b => b.Length > 0).Distinct().OrderBy(b => b).ToList();
        Categories = Catalogue.Select(i => i.Category).Where(c => c.Length > 0).Distinct().OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        Filter = "all";
        Rows = [];
        AdjTypes = ["add", "less"];
        Reasons = ["Physical count discrepancy", "Damaged", "Lost / theft", "Opening stock correction", "Found extra"];
        TransferLines = [];
        InspectUnits = [];
        PickTabs =
        [
            new InvoicesViewModel.FilterTab("all", "Units and protection"),
            new InvoicesViewModel.FilterTab("imei", "Handsets"),
            new InvoicesViewModel.FilterTab("qty", "Quantity items"),
        ];
        PickRows = [];
        StartScope();
        Refresh();
    }
    /// One shelf. The owner of a chain looks at the stock of THIS branch only — and
    /// with no godowns of its own, Branch is MAIN and the shop is unchanged. HO is a
    /// store like every branch, so its shelf is there to choose — the owner reads what
    /// the warehouse holds without leaving this branch.
    [ObservableProperty] string scope = "";

    /// One tab per store when there are several, or none when there is one —
    /// showing a "this store" tab is noise at a counter with a cash drawer.
    public ObservableCollection<InvoicesViewModel.FilterTab> ScopeTabs { get; } = [];

    /// More than one store means a place column: the count per model splits around
    /// it. One store gets none.
    public bool ManyPlaces => StockPlaces.Count > 1;

    /// The stores head the columns only when there are several.
    public List<Godown> PlaceHeads => ManyPlaces ? StockPlaces : [];

    [RelayCommand]
    public void ChooseScope(string id)
    {
        Scope = id;
    }

    void StartScope()
    {
        ScopeTabs.Clear();
        if (!ManyPlaces)
            return;
        ScopeTabs.Add(new InvoicesViewModel.FilterTab("", "All places"));
        foreach (var g in StockPlaces)
            ScopeTabs.Add(new InvoicesViewModel.FilterTab(g.Id, g.Name));
        // Arriving at a branch's own Stock must land on that branch's shelf — the
        // whole chain on one tab is something a counter clerk never asked for.
        var start = StockPlaces.Any(g => g.Id == _data.Branch) ? _data.Branch : "";
        foreach (var t in ScopeTabs)
            t.IsOn = t.Id == start;
        Scope = start;
    }

    partial void OnScopeChanged(string value)
    {
        foreach (var t in ScopeTabs)
            t.IsOn = t.Id == value;
        FirstPage();
    }

    string ScopeName => Scope.Length == 0 ? "" : PlaceName(Scope);

    /// <summary>
    /// A unit with no godown counts as being at MAIN.
    /// </summary>
    static string PlaceOf(StockUnit unit) => unit.GodownId.Length > 0 ? unit.GodownId : "MAIN";

    bool InScope(StockUnit unit) => Scope.Length == 0 || PlaceOf(unit) == Scope;

    IEnumerable<(string place, StockQtyRow row)> QtyRows(string itemId) =>
        _data.StockQtyAll.Where(r => r.ItemId == itemId).Select(r => (r.GodownId.Length > 0 ? r.GodownId : _data.Branch, r));

    /// How many of this model, at one store.
    int CountAt(Item item, string place) => item.Tracking == "qty"
        ? QtyRows(item.Id).Where(x => x.place == place).Sum(x => x.row.Qty)
        : _data.StockUnits.Count(u => u.ItemId == item.Id && u.Status == "in_stock" && PlaceOf(u) == place);

    /// How many of this model, in this scope.
    int ScopeCount(Item item) => item.Tracking == "qty"
        ? QtyRows(item.Id).Where(x => Scope.Length == 0 || x.place == Scope).Sum(x => x.row.Qty)
        : _data.StockUnits.Count(u => u.ItemId == item.Id && u.Status == "in_stock" && InScope(u));

    double ScopeValue(Item item) => item.Tracking == "qty"
        ? Engine.R2(QtyRows(item.Id).Where(x => Scope.Length == 0 || x.place == Scope).Sum(x => x.row.Qty * x.row.AvgCost))
        : Engine.R2(_data.StockUnits.Where(u => u.ItemId == item.Id && u.Status == "in_stock" && InScope(u)).Sum(u => u.Cost));

    /// <summary>
    /// A model with no reorder limit, meaning 0 or less, is never low.
    /// </summary>
    bool ScopeLow(Item item) => item.Reorder > 0 && ScopeCount(item) <= item.Reorder;
    /// <summary>
    /// A unit is ageing once it has been on the shelf more than 60 days, counted from its in-date
    /// to the analytics today.
    /// </summary>
    bool ScopeAgeing(Item item) => _data.StockUnits.Any(u => u.ItemId == item.Id && u.Status == "in_stock" && InScope(u)
                                                             && Engine.DaysBetween(u.InDate, _figures.Today) > 60);

    /// What the Stock column means. On the shelf of one store there is nothing to
    /// name; in the owner's running sum over every store, "stock" without destination
    /// is ambiguous — three pieces exist in the chain, but are they here?
    public string ScopeNote => Scope.Length > 0 ? "at " + ScopeName : ManyPlaces ? "every place together" : "on the shelf";

    /// The per-place cells of one model, one for each store that heads a column.
    /// The flag marks the store being read when it is at or below its reorder limit.
    List<PlaceCell> PlaceCells(Item item) =>
        [.. PlaceHeads.Select(place =>
        {
            var count = CountAt(item, place.Id);
            // With no scope chosen, the flag falls on this shop's own branch. Otherwise it falls
            // on the scoped store, and the other stores are dimmed.
            var here = Scope.Length == 0 ? place.Id == _data.Branch : place.Id == Scope;
            return new PlaceCell(count.ToString(), here && item.Reorder > 0 && count <= item.Reorder,
                Scope.Length > 0 && place.Id != Scope,
                here && item.Reorder > 0 && count <= item.Reorder ? $"Reorder at {item.Reorder}" : "");
        })];

    static string MetaOf(Item item) => string.Join(", ",
        new[] { item.Category, item.Brand, item.Variant, item.Hsn.Length > 0 ? "HSN " + item.Hsn : "" }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// A clerk who may not choose the source can only send what this branch holds. An owner may
    /// send from any store that has the model.
    /// </summary>
    bool CanSendAny(Item item) => MayTransfer && (!MayChooseFrom
        ? CountAt(item, _data.Branch) > 0
        : StockPlaces.Any(p => CountAt(item, p.Id) > 0));

    // ------------------------------------------------------------------ transfer
    /// The movement flow is a page of its own, the way the purchase invoice form is —
    /// the clerk arrives on a page that is the task, not one half of a split screen.
    public bool OnShelfPage => Doing is not ("transfer" or "transfers");

    /// The inspect and opening modals are their own work — they must lead the page
    /// exactly like the adjust form, not strand its Esc chip on the shelf.
    public bool ModalOpen => Doing is "adjust" or "units" or "opening";

    /// <summary>
    /// The before and after counts of an adjustment are always taken at this branch, whatever the
    /// shelf scope is set to.
    /// </summary>
    int AdjStart => _data.Items.FirstOrDefault(i => i.Id == _adjItemId) is { } item ? CountAt(item, _data.Branch) : 0;
    /// <summary>
    /// A negative quantity counts as 0 here. So the preview never moves the wrong way while the
    /// clerk is typing.
    /// </summary>
    int AdjEnd => AdjType == "add" ? AdjStart + Math.Max(0, AdjQty) : AdjStart - Math.Max(0, AdjQty);
    public string AdjNowLabel => AdjStart.ToString();
    public string AdjAfterLabel => AdjEnd.ToString();
    public bool AdjGoesDown => AdjEnd < AdjStart;
    /// <summary>
    /// Going below zero is shown in the form, and SaveAdjustment refuses it.
    /// </summary>
    public bool AdjTooMany => AdjEnd < 0;
    public string AdjWhere => AdjItem + ", at " + PlaceName(_data.Branch);
    public string AdjTooManyLine => $"You cannot take away more than the {AdjStart} in stock.";

    void AdjChanged()
    {
        foreach (var name in new[] { nameof(AdjNowLabel), nameof(AdjAfterLabel), nameof(AdjGoesDown), nameof(AdjTooMany), nameof(AdjWhere), nameof(AdjTooManyLine) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The chips are built once from Reasons and reused, so the on state set by MarkReasons stays
    /// on the same objects the view is bound to.
    /// </summary>
    public List<ReasonChip> ReasonChips => _reasonChips ??= Reasons.Select(r => new ReasonChip(r)).ToList();

    /// The reason clicked now wears "on" and every other un-wears it — the list kept
    /// every word at one weight, so the one picked from was the one place not looked at.
    void MarkReasons(string chosen)
    {
        foreach (var chip in ReasonChips)
            chip.IsOn = string.Equals(chip.Text, chosen.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    List<ReasonChip>? _reasonChips;

    [ObservableProperty] string pickFilter = "all";

    /// The modal's own filter: everything, only serialised handsets, or only the
    /// things counted by quantity — a clerk holding a box of phones has no use for
    /// the fifty cases and cables standing between them.
    public List<InvoicesViewModel.FilterTab> PickTabs { get; }

    [RelayCommand]
    public void ChoosePickFilter(string id)
    {
        PickFilter = id;
    }

    partial void OnPickFilterChanged(string value)
    {
        foreach (var t in PickTabs)
            t.IsOn = t.Id == value;
        BuildPick();
    }

    /// The models the modal offers — those in stock at the place the stock leaves
    /// from. Recomputed from the lines in hand and the catalogue so the list and the
    /// totals can never drift apart.
    public ObservableCollection<TransferPickRow> PickRows { get; }
    public bool PickEmpty => PickRows.Count == 0;
    public bool PickNarrowed => _onlyItem.Length > 0;
    public string AvailableTitle => PickNarrowed
        ? "Sending from " + PlaceName(TransferFromId)
        : "Available at " + PlaceName(TransferFromId);

    [RelayCommand]
    public void ShowAllPick()
    {
        _onlyItem = "";
        BuildPick();
    }

    /// Where the stock is going, said on its way there.
    public string RouteHint => TransferTo is null ? ""
        : $"Pieces leave {PlaceName(TransferFromId)} and are in {TransferTo.Name} stock the moment you send.";

    [ObservableProperty] string transferCarrier = "";

    /// A row's Transfer button is a shortcut INTO the modal, already narrowed to
    /// that row's model — one button to click, after which everything is in context.
    [RelayCommand]
    public void TransferFromRow(StockRow row)
    {
        OpenTransfer();
        if (Doing != "transfer" || row == null)
            return;
        var item = _data.Items.FirstOrDefault(i => i.Id == row.ItemId);
        if (item is null)
            return;
        // The modal came up on this branch's books. If this branch holds none of the
        // model but another store does, say so and start there — opening a modal that
        // can only be empty is worse than opening one on the honest ledger.
        if (CountAt(item, TransferFromId) == 0 && MayChooseFrom)
        {
            var there = StockPlaces.FirstOrDefault(p => CountAt(item, p.Id) > 0);
            if (there is not null)
                TransferFrom = there;
        }
        if (item.Tracking == "qty")
            SetCounted(item, 1);
        else
            _openPieces = item.Id;
        _onlyItem = item.Id;
        TransferChanged();
    }

    void BuildPick()
    {
        var from = TransferFromId;
        // A scan that holds any letter is read as a model search. All digits is taken as an IMEI
        // and does not narrow the list.
        var word = TransferScan.Any(char.IsLetter) ? TransferScan.Trim() : "";
        PickRows.Clear();
        foreach (var item in Catalogue.OrderBy(i => i.Brand).ThenBy(i => i.Name))
        {
            var counted = item.Tracking == "qty";
            if ((PickFilter == "imei" && counted) || (PickFilter == "qty" && !counted))
                continue;
            // When the list is narrowed to one model, models already on the slip still show, so
            // the clerk can see and change them.
            if (_onlyItem.Length > 0 && item.Id != _onlyItem
                && TransferLines.All(l => l.ItemId != item.Id))
                continue;
            if (word.Length > 0 && !$"{item.Name} {item.Brand} {item.Variant}".Contains(word, StringComparison.OrdinalIgnoreCase))
                continue;
            var here = CountAt(item, from);
            // A model with none at the source is left out, even if it matched every filter.
            if (here == 0) continue; // nothing to ask for is not an option
            var picked = TransferLines.Where(l => l.ItemId == item.Id).Sum(l => l.Qty);
            var row = new TransferPickRow
            {
                ItemId = item.Id, Name = item.Name,
                Tag = item.Tracking.ToUpperInvariant(),
                Meta = string.Join(", ", new[] { item.Brand, item.Variant.Length > 0 ? item.Variant : item.Category }.Where(s => !string.IsNullOrWhiteSpace(s))),
                Avail = here, Picked = picked, Tracked = !counted,
                Open = !counted && _openPieces == item.Id,
            };
            if (row.Open)
            {
                // The unit ids already on the slip mark their pieces as Sending instead of showing
                // their age.
                var chosen = TransferLines.Where(l => l.ItemId == item.Id).Select(l => l.UnitId).ToHashSet();
                foreach (var u in _data.StockUnits.Where(u => u.ItemId == item.Id && u.Status == "in_stock" && PlaceOf(u) == from).OrderBy(u => u.InDate))
                {
                    var sending = chosen.Contains(u.Id);
                    row.Pieces.Add(new TransferPiece(u.Id, item.Id,
                        u.HasNumber ? Grouped(u.Number) : "Number pending",
                        sending ? "Sending" : $"{Engine.DaysBetween(u.InDate, _figures.Today)} days", sending));
                }
            }
            PickRows.Add(row);
        }
        OnPropertyChanged(nameof(PickEmpty));
        OnPropertyChanged(nameof(PickNarrowed));
        OnPropertyChanged(nameof(AvailableTitle));
        OnPropertyChanged(nameof(RouteHint));
    }

    /// <summary>
    /// Only a 15-digit, all-digit number is split into groups of five, five and five, so
    /// 356789012345678 reads as "35678 90123 45678". Anything else, serials included, is shown as
    /// it stands.
    /// </summary>
    static string Grouped(string number) => number.Length == 15 && number.All(char.IsDigit)
        ? $"{number[..5]} {number[5..10]} {number[10..]}" : number;

    /// <summary>
    /// The quantity is clamped to what the source holds, from 0 up to the count there. Zero removes
    /// the line, so pressing minus on 1 drops the model from the slip instead of leaving a line of
    /// 0.
    /// </summary>
    void SetCounted(Item item, int qty)
    {
        var available = CountAt(item, TransferFromId);
        qty = Math.Clamp(qty, 0, available);
        var line = TransferLines.FirstOrDefault(l => l.Counted && l.ItemId == item.Id);
        if (qty == 0) { if (line is not null) TransferLines.Remove(line); }
        else if (line is null)
            TransferLines.Add(new TransferDraftLine
            {
                ItemId = item.Id, Name = (item.Name + " " + item.Variant).Trim(),
                Detail = "Counted by quantity", Qty = qty,
            });
        else line.Qty = qty;
    }

    Item? ItemOf(TransferPickRow? row) => row is null ? null : _data.Items.FirstOrDefault(i => i.Id == row.ItemId);

    [RelayCommand]
    public void PickLess(TransferPickRow? row) { var item = ItemOf(row); if (item != null) { SetCounted(item, row!.Picked - 1); TransferChanged(); } }
    [RelayCommand]
    public void PickMore(TransferPickRow? row) { var item = ItemOf(row); if (item != null) { SetCounted(item, row!.Picked + 1); TransferChanged(); } }
    [RelayCommand]
    public void PickFive(TransferPickRow? row) { var item = ItemOf(row); if (item != null) { SetCounted(item, row!.Picked + 5); TransferChanged(); } }
    [RelayCommand]
    public void PickOldest(TransferPickRow? row)
    {
        if (row is null) return;
        // Take the oldest free piece first, so a handset already on the slip is never added a
        // second time.
        var unit = FreePieces(row.ItemId).FirstOrDefault();
        if (unit is not null) { TransferLines.Add(LineFor(unit)); TransferChanged(); }
    }
    [RelayCommand]
    public void TogglePieces(TransferPickRow? row)
    {
        if (row is null) return;
        _openPieces = _openPieces == row.ItemId ? "" : row.ItemId;
        BuildPick();
    }
    [RelayCommand]
    public void TogglePiece(TransferPiece? piece)
    {
        if (piece is null) return;
        // A piece already on the slip comes off, and one not on it goes on. The row stays open
        // afterwards so the clerk can keep ticking.
        var line = TransferLines.FirstOrDefault(l => l.UnitId == piece.UnitId);
        if (line is not null) TransferLines.Remove(line);
        else
        {
            var unit = _data.StockUnits.FirstOrDefault(u => u.Id == piece.UnitId);
            if (unit is not null) TransferLines.Add(LineFor(unit));
        }
        _openPieces = piece.ItemId;
        TransferChanged();
    }
    [RelayCommand]
    public void RemoveSlipLine(SlipLine? line)
    {
        if (line is null) return;
        foreach (var l in TransferLines.Where(l => l.ItemId == line.ItemId).ToList()) TransferLines.Remove(l);
        TransferChanged();
    }

    public List<SlipLine> SlipLines
    {
        get
        {
            var from = TransferFromId;
            var fromName = PlaceName(from);
            return TransferLines.GroupBy(l => l.ItemId).Select(g =>
            {
                var item = _data.Items.FirstOrDefault(i => i.Id == g.Key);
                int qty = g.Sum(l => l.Qty);
                // For a counted model the detail is what will stay behind at the source, for
                // example 10 held less 3 sent gives "7 will stay at …". For handsets the detail
                // lists the numbers, one to a line.
                string detail = g.All(l => l.Counted)
                    ? $"{(item is null ? 0 : CountAt(item, from)) - qty} will stay at {fromName}"
                    : string.Join("\n", g.Select(l => Grouped(l.Detail)));
                return new SlipLine(g.Key, item?.Name ?? g.First().Name, detail,
                    "× " + qty, Engine.Rs(CostOf(g.Key, g)));
            }).ToList();
        }
    }

    double CostOf(string itemId, IEnumerable<TransferDraftLine> lines)
    {
        var value = 0d;
        foreach (var l in lines)
            if (l.Counted) value += l.Qty * CountedCost(itemId);
            else value += _data.StockUnits.FirstOrDefault(u => u.Id == l.UnitId)?.Cost ?? 0;
        return Engine.R2(value);
    }

    public string SlipModels => TransferLines.Select(l => l.ItemId).Distinct().Count().ToString();
    public string SlipPieces => TransferPieces.ToString();
    public string SlipValue => Engine.Rs(TransferLines.GroupBy(l => l.ItemId).Sum(g => CostOf(g.Key, g)));

    /// Low stock is a warning, not a block — but the counter gets told before it
    /// happens, in the words the shop uses for it.
    public List<string> SlipWarnings
    {
        get
        {
            var warnings = new List<string>();
            var from = TransferFromId;
            foreach (var g in TransferLines.GroupBy(l => l.ItemId))
            {
                var item = _data.Items.FirstOrDefault(i => i.Id == g.Key);
                if (item is null || item.Reorder <= 0) continue;
                // What will be left at the source after this slip. Reaching or dropping below the
                // reorder limit adds a warning but does not stop the send.
                var remaining = CountAt(item, from) - g.Sum(l => l.Qty);
                if (remaining <= item.Reorder)
                    warnings.Add($"{item.Name}: only {remaining} will be left at {PlaceName(from)}, at or below its reorder limit of {item.Reorder}.");
            }
            return warnings;
        }
    }

    public string SendLabel => TransferTo is null ? "Send"
        : TransferPieces == 0 ? "Send to " + TransferTo.Name
        : "Send " + TransferCount + " to " + TransferTo.Name;

    /// <summary>
    /// The note starts with "Carried by " and the carrier when there is one, then " · " and the
    /// free note. NoteOf and CarrierOf split a stored note on this same shape, so the two must
    /// change together.
    /// </summary>
    string SlipNote() => string.Join(" · ",
        new[] { TransferCarrier.Trim().Length > 0 ? CarriedBy + TransferCarrier.Trim() : "", TransferNote.Trim() }
            .Where(s => s.Length > 0));

    // The picker and the slip are rebuilt off the lines in hand.
    void PickAndSlipChanged()
    {
        BuildPick();
        foreach (var name in new[] { nameof(SlipLines), nameof(SlipModels), nameof(SlipPieces), nameof(SlipValue), nameof(SlipWarnings), nameof(SendLabel) })
            OnPropertyChanged(name);
    }
    [ObservableProperty] TransferSlip? openedSlip;
    public bool SlipOpen => OpenedSlip is not null;

    partial void OnOpenedSlipChanged(TransferSlip? value)
    {
        OnPropertyChanged(nameof(SlipOpen));
    }

    [RelayCommand]
    public void OpenSlip(TransferRow? row)
    {
        if (row is null)
            return;
        OpenSlipById(row.Id);
    }

    [RelayCommand]
    public void CloseSlip()
    {
        OpenedSlip = null;
    }

    /// The movement a document is named after, turned into what the clerk reads:
    /// the route, and who saw each end of it.
    void OpenSlipById(string id)
    {
        var t = _data.Transfers.FirstOrDefault(x => x.Id == id);
        if (t is null)
            return;
        var from = PlaceName(t.GodownId.Length > 0 ? t.GodownId : "MAIN");
        var to = PlaceName(t.ToGodownId.Length > 0 ? t.ToGodownId : "MAIN");
        OpenedSlip = new TransferSlip
        {
            Id = t.Id,
            Title = "Slip " + t.Id,
            Sub = $"{from} to {to}, {t.Lines.Sum(l => l.Qty)} pieces, {Engine.Rs(ValueOf(t))} at cost",
            Sent = "Sent from " + from,
            SentWhen = string.Join(" · ", new[] { Engine.Dmy(t.Date), t.By.Length > 0 ? "by " + t.By : "", t.Note }.Where(s => s.Length > 0)),
            Received = "Received at " + to,
            ReceivedWhen = $"In {to} stock from the moment it was sent",
            Lines = t.Lines.Select(l =>
            {
                var item = _data.Items.FirstOrDefault(i => i.Id == l.ItemId);
                var numbers = l.UnitIds.Select(id => _data.StockUnits.FirstOrDefault(u => u.Id == id))
                                      .Where(u => u != null).Select(u => u!.HasNumber ? Grouped(u.Number) : "Number pending")
                                      .ToList();
                var detail = numbers.Count > 0 ? string.Join("\n", numbers) : "Counted by quantity";
                return new SlipLine(l.ItemId, item?.Name ?? "Item", detail, $"× {l.Qty}", Engine.Rs(LineValue(l)));
            }).ToList(),
        };
    }

    double LineValue(TransferLine l) => l.UnitIds.Count > 0
        ? Engine.R2(l.UnitIds.Sum(id => _data.StockUnits.FirstOrDefault(u => u.Id == id)?.Cost ?? 0))
        : Engine.R2(l.Qty * CountedCost(l.ItemId));

    /// The price of a counted piece, from wherever this shop has one: the item's own
    /// purchase rate, or the average cost on its stock rows. Zero for a thing no
    /// purchase has priced yet — honest about what is known.
    double CountedCost(string itemId)
    {
        // The item's purchase rate comes first. After that, the first average cost above 0 on the
        // item's stock rows is used, and 0 when neither is known.
        var item = _data.Items.FirstOrDefault(i => i.Id == itemId);
        if (item is not null && item.PurchaseRate > 0) return item.PurchaseRate;
        return QtyRows(itemId).Select(x => x.row.AvgCost).FirstOrDefault(c => c > 0);
    }

    // -------------------------------------------------------- transfer register
    static string NoteOf(StockTransfer t)
    {
        // A note that does not start with the carrier prefix is the free note as a whole.
        if (!t.Note.StartsWith(CarriedBy, StringComparison.Ordinal))
            return t.Note;
        var at = t.Note.IndexOf(" · ", StringComparison.Ordinal);
        // The three characters skipped are " · ". If a carrier was given without a note, the free
        // note is empty.
        return at >= 0 ? t.Note[(at + 3)..] : "";
    }
    double ValueOf(StockTransfer t) => t.Lines.Sum(LineValue);
    /// <summary>
    /// With no carrier in the note, the register shows the user who sent the slip in the carrier
    /// column.
    /// </summary>
    static string CarrierOf(StockTransfer t) => t.Note.StartsWith(CarriedBy, StringComparison.Ordinal)
        ? t.Note[CarriedBy.Length..].Split(" · ")[0] : t.By;

    void ShowSent(StockTransfer sent)
    {
        OpenTransferRegister();
        OpenSlipById(sent.Id);
    }

    List<Item> Catalogue
    {
        get
        {
            // A model that is no longer active still shows while any stock of it is counted
            // anywhere.
            var onShelf = _data.StockUnits.Where(u => u.Status == "in_stock").Select(u => u.ItemId)
                .Concat(_data.StockQty.Where(q => q.Value.Qty != 0).Select(q => q.Key))
                .Concat(_data.StockQtyAll.Where(q => q.Qty != 0).Select(q => q.ItemId)).ToHashSet();
            return _data.Items.Where(i => i.Id != BillingService.ExchangeItemId && (i.Active || onShelf.Contains(i.Id))).ToList();
        }
    }

    public string TotalUnits => Catalogue.Sum(ScopeCount).ToString();
    public string TotalValue => Engine.Rs(Catalogue.Sum(ScopeValue));
    public string SerialCount => _data.StockUnits.Count(u => u.Status == "in_stock" && InScope(u)).ToString();
    public int LowCount => Catalogue.Count(i => i.Active && ScopeLow(i));
    public string LowLabel => LowCount.ToString();
    public bool AnyLow => LowCount > 0;
    public int AgeingCount => _data.StockUnits.Count(u =>
        u.Status == "in_stock" && InScope(u) && Engine.DaysBetween(u.InDate, _figures.Today) > 60);
    public string AgeingLabel => AgeingCount.ToString();
    public bool AnyAgeing => AgeingCount > 0;

    public List<InvoicesViewModel.FilterTab> Tabs { get; }
    public List<string> Brands { get; }
    public List<string> Categories { get; }

    [ObservableProperty] string filter = "all";
    [ObservableProperty] string brand = "All brands";
    [ObservableProperty] string category = "All categories";
    [ObservableProperty] string search = "";
    [ObservableProperty] int page = 1;
    /// <summary>
    /// When the page is already 1, setting it again would raise no change, so the list is refreshed
    /// directly.
    /// </summary>
    void FirstPage() { if (Page != 1) Page = 1; else Refresh(); }
    public bool FilterOn => Filter != "all" || Brand != "All brands" || Category != "All categories" || Search.Trim().Length > 0;

    partial void OnFilterChanged(string value) => FirstPage();
    partial void OnBrandChanged(string value) => FirstPage();
    partial void OnCategoryChanged(string value) => FirstPage();
    partial void OnSearchChanged(string value) => FirstPage();
    partial void OnPageChanged(int value) => Refresh();

    [RelayCommand]
    public void ChooseFilter(string id)
    {
        // The page is reset before the filter changes, so that the filter's refresh reads page 1.
        Page = 1;
        Filter = id;
    }

    [RelayCommand]
    public void ClearFilters()
    {
        Search = "";
        Brand = "All brands";
        Category = "All categories";
        Page = 1;
        Filter = "all";
    }

    public ObservableCollection<StockRow> Rows { get; }
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(_matched.Count / (double)PageSize));
    public string PageLabel => $"Page {Math.Min(Page, TotalPages)} of {TotalPages}";
    public bool CanGoBack => Page > 1;
    public bool CanGoOn => Page < TotalPages;
    public string ShownLabel => $"{_matched.Count} of {Catalogue.Count} items";
    public bool NothingFound => _matched.Count == 0;
    public string EmptyLine => !FilterOn ? "No items in the master yet." : "No items match this filter.";

    [RelayCommand]
    public void Back()
    {
        if (CanGoBack)
            Page--;
    }

    [RelayCommand]
    public void On()
    {
        if (CanGoOn)
            Page++;
    }

    int CountOf(Item item) => ScopeCount(item);

    double ValueOf(Item item) => ScopeValue(item);

    public void Refresh()
    {
        var q = Search.Trim();
        _matched = Catalogue.Where(i => Filter switch
            {
                "low" => i.Reorder > 0 && CountOf(i) <= i.Reorder,
                "ageing" => ScopeAgeing(i),
                "damaged" => _data.StockUnits.Any(u => u.ItemId == i.Id && OffShelf(u.Status)),
                _ => true,
            })
            .Where(i => Brand == "All brands" || i.Brand == Brand)
            .Where(i => Category == "All categories" || i.Category == Category)
            .Where(i => q.Length == 0 || $"{i.Name} {i.Brand} {i.Variant} {i.Hsn}".Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The page is clamped because a narrower filter can leave fewer pages than the one
        // showing.
        var page = Math.Clamp(Page, 1, TotalPages);
        Rows.Clear();
        // The index continues across pages, so the rows on page 2 are numbered from 11.
        int index = (page - 1) * PageSize;
        foreach (var i in _matched.Skip(index).Take(PageSize))
        {
            var count = CountOf(i);
            var low = i.Reorder > 0 && count <= i.Reorder;
            Rows.Add(new StockRow
            {
                ItemId = i.Id,
                Index = (++index).ToString(),
                Name = i.Name,
                Sub = $"{i.Brand} · {i.Variant} · HSN {i.Hsn}",
                Category = i.Category,
                TrackingLabel = i.Tracking.ToUpperInvariant(),
                Count = count.ToString(),
                Low = low,
                ReorderNote = low ? $"Reorder ≤ {i.Reorder}" : "",
                PurchaseRate = Engine.Fmt(i.PurchaseRate, true),
                SaleRate = Engine.Fmt(i.SaleRate, true),
                Value = Engine.Rs(ValueOf(i)),
                Tracked = i.Tracking != "qty",
                Meta = MetaOf(i),
                Places = PlaceCells(i),
                PurchaseRs = i.PurchaseRate > 0 ? Engine.Rs(i.PurchaseRate) : "–",
                SaleRs = Engine.Rs(i.SaleRate),
                CanTransfer = CanSendAny(i),
            });
        }
        foreach (var t in Tabs)
            t.IsOn = t.Id == Filter;
        // The low and ageing tabs are the second and third in Tabs. Their labels carry live counts
        // and are rewritten on every refresh.
        Tabs[1].Label = $"Low Stock ({LowCount})";
        Tabs[2].Label = $"Ageing ({AgeingCount})";
        foreach (var name in new[] { nameof(TotalUnits), nameof(TotalValue), nameof(SerialCount), nameof(LowLabel), nameof(AnyLow),
            nameof(AgeingLabel), nameof(AnyAgeing), nameof(TotalPages), nameof(PageLabel), nameof(CanGoBack), nameof(CanGoOn),
            nameof(ShownLabel), nameof(NothingFound), nameof(EmptyLine), nameof(FilterOn), nameof(ScopeNote) })
            OnPropertyChanged(name);
    }

    // --------------------------------------------------------------- the forms
    /// Each job the shelf owns — adjusting a count, reading a model's pieces,
    /// importing opening stock, moving stock to another place — is a form of its
    /// own: the form owns its task, the shelf stays mounted behind it.
    [ObservableProperty] string? doing;
    public bool FormOpen => Doing != null;
    public bool Adjusting => Doing == "adjust";
    public bool Inspecting => Doing == "units";
    public bool Importing => Doing == "opening";
    public bool Transferring => Doing == "transfer";
    public bool Registering => Doing == "transfers";

    partial void OnDoingChanged(string? value)
    {
        OnPropertyChanged(nameof(FormOpen));
        OnPropertyChanged(nameof(Adjusting));
        OnPropertyChanged(nameof(Inspecting));
        OnPropertyChanged(nameof(Importing));
        OnPropertyChanged(nameof(Transferring));
        OnPropertyChanged(nameof(Registering));
        OnPropertyChanged(nameof(OnShelfPage));
        OnPropertyChanged(nameof(ModalOpen));
        // Each form lights the reason chip of its own box when it opens.
        if (value == "units")
            MarkReasons(OffReason);
        else if (value == "adjust")
            MarkReasons(AdjReason);
    }

    [RelayCommand]
    public void CloseForm()
    {
        Doing = null;
    }

    // ------------------------------------------------------ list stock goes out
    [ObservableProperty] string adjItem = "";
    [ObservableProperty] string adjType = "less";
    [ObservableProperty] int adjQty = 1;
    [ObservableProperty] string adjReason = "Physical count discrepancy";
    [ObservableProperty] string adjNote = "";
    public List<string> AdjTypes { get; }
    public List<string> Reasons { get; }

    partial void OnAdjItemChanged(string value) => AdjChanged();
    partial void OnAdjTypeChanged(string value) => AdjChanged();
    partial void OnAdjQtyChanged(int value) => AdjChanged();

    partial void OnAdjReasonChanged(string value)
    {
        // While the piece list is open, the chips follow the take-off reason and not this one.
        if (!Inspecting)
            MarkReasons(value);
    }

    /// Clicking a reason fills the reason box — the same way clicking a shortcut
    /// chip fills the scan box: an inspect modal asks "why is it leaving".
    [RelayCommand]
    public void UseReason(string? reason)
    {
        if (reason == null)
            return;
        if (Inspecting)
            OffReason = reason;
        else
            AdjReason = reason;
    }

    /// What a model's pieces are, right now — opened by clicking the count on the row.
    public string InspectTitle { get; private set; } = "";
    public string InspectSub { get; private set; } = "";
    public ObservableCollection<InspectRow> InspectUnits { get; }
    public bool InspectNothing => InspectUnits.Count == 0;

    /// True once every counted handset has been moved off the shelf — the modal's
    /// only remaining honest state. Before then the list says what it can offer.
    public bool OffNothingLeft => !InspectUnits.Any(u => u.CanPick);

    // ---------------------------------------------------- model detail · Count
    [ObservableProperty] string offItem = "";
    [ObservableProperty] string offReason = DamagedReason;
    [ObservableProperty] string offNote = "";

    partial void OnOffReasonChanged(string value)
    {
        if (Inspecting)
            MarkReasons(value);
    }

    /// How many handsets are ticked to leave the shelf.
    public int OffChosen => InspectUnits.Count(u => u.Chosen);
    public bool AnyChosen => OffChosen > 0;

    /// The footer's button names what pressing it will do, and only once something
    /// is ticked — a button that always says "Take off the shelf" waits for a click
    /// at rest.
    public string OffButton => OffChosen switch
    {
        0 => "Take off the shelf",
        1 => "Take 1 off the shelf",
        var n => $"Take {n} off the shelf",
    };
    public string OffHint => OffChosen switch
    {
        0 => "Tick the handsets leaving the shelf above, then say why",
        1 => "1 handset ticked — say why it is leaving, and press the button",
        var n => $"{n} handsets ticked — say why they are leaving, and press the button",
    };

    void TickChanged()
    {
        OnPropertyChanged(nameof(OffChosen));
        OnPropertyChanged(nameof(AnyChosen));
        OnPropertyChanged(nameof(OffButton));
        OnPropertyChanged(nameof(OffHint));
    }

    /// Inward stock is the purchase invoice — the one screen that prices, numbers
    /// and posts a delivery through the same lines.
    [RelayCommand]
    public void InwardStock() => _open("purchase");

    /// Count one model's pieces: a listbox of its handsets with a status and
    /// a ticked column, a reason for what is leaving, one button. No per-row form.
    void OpenUnits(StockRow row)
    {
        _offItemId = row.ItemId;
        OffItem = row.Name;
        OffReason = DamagedReason;
        OffNote = "";
        ShowUnits(sort: true);
        Doing = "units";
    }

    /// `sort` only on opening: the handsets still to be numbered rise to the top
    /// and stay there while the modal is open, rather than leaping about with every
    /// refresh underneath them.
    void ShowUnits(bool sort)
    {
        var item = _data.Items.FirstOrDefault(i => i.Id == _offItemId);
        var kind = item?.Tracking == "imei" ? "IMEI Units" : "Serial Units";
        // A model tracked by neither IMEI nor serial is titled as serial units.
        InspectTitle = kind + " — " + (item?.Name ?? OffItem);
        // Rows keep their position across refreshes: the phone that has just been
        // numbered must not fly from the top to the middle under the clerk's hand,
        // and the serial just typed must not jump away while it is still being read.
        var wasAt = InspectUnits.Select((u, i) => (u.UnitId, i)).ToDictionary(x => x.UnitId, x => x.i);
        var units = _data.StockUnits.Where(u => u.ItemId == _offItemId);
        units = sort
            // A handset with no number yet is still to be done — it rises above
            // the rest and stays there while the modal is open.
            ? units.OrderByDescending(u => u.Status == "in_stock")
                 .ThenByDescending(u => Edition.IsCloud && u.Status == "in_stock" && !u.HasNumber)
            : units.OrderBy(u => wasAt.TryGetValue(u.Id, out var at) ? at : int.MaxValue);
        InspectUnits.Clear();
        foreach (var u in units)
        {
            var age = Engine.DaysBetween(u.InDate, _figures.Today);
            InspectUnits.Add(new InspectRow(TickChanged)
            {
                UnitId = u.Id,
                Status = StatusLabel(u.Status),
                InStock = u.Status == "in_stock",
                Sold = u.Status == "sold",
                CameOff = OffShelf(u.Status),
                Number = u.NumberOrPending,
                NeedsNumber = u.Status == "in_stock" && !u.HasNumber,
                NumberLabel = item?.Tracking == "serial" ? "serial" : "IMEI",
                Imei2 = u.Imei2.Length > 0 ? u.Imei2 : "—",
                InDate = Engine.Dmy(u.InDate),
                Age = u.Status == "in_stock" && age > 60 ? $"{age}d old" : "",
                Cost = Engine.Rs(u.Cost),
                Where = OffShelf(u.Status) ? ReasonFor(u.Id) : u.InvoiceNo.Length > 0 ? u.InvoiceNo : u.PurchaseId.Length > 0 ? u.PurchaseId : "Opening",
            });
        }
        var onShelf = InspectUnits.Count(u => u.InStock);
        InspectSub = InspectUnits.Count == onShelf
            ? $"{onShelf} on the shelf" : $"{onShelf} on the shelf · {InspectUnits.Count - onShelf} gone out";
        foreach (var name in new[] { nameof(InspectTitle), nameof(InspectSub), nameof(InspectNothing), nameof(OffNothingLeft),
            nameof(OffChosen), nameof(AnyChosen), nameof(OffButton), nameof(OffHint) })
            OnPropertyChanged(name);
    }

    /// A handset off the shelf — damaged, or written off.
    public static bool OffShelf(string status) => status is "damaged" or "written_off";

    static string StatusLabel(string status) => status switch
    {
        "in_stock" => "In Stock",
        "sold" => "Sold",
        "returned" => "Returned",
        "damaged" => DamagedReason,
        "written_off" => "Off the shelf",
        _ => status,
    };

    /// <summary>
    /// The first adjustment found for the unit supplies the reason, and "—" is shown when there is
    /// none.
    /// </summary>
    string ReasonFor(string unitId) =>
        _data.Adjustments.FirstOrDefault(a => a.UnitId == unitId)?.Reason ?? "—";

    [RelayCommand]
    public void SaveTakeOff()
    {
        var chosen = InspectUnits.Where(u => u.Chosen).ToList();
        if (chosen.Count == 0)
        {
            _say("Tick the handsets that are leaving the shelf", ToastKind.Bad);
            return;
        }
        if (OffReason.Trim().Length == 0)
        {
            _say("A handset off the shelf needs a reason — it is what an owner reads later", ToastKind.Bad);
            return;
        }
        var reason = OffReason.Trim();
        // Only the exact word Damaged, in any case, marks the pieces as damaged. Any other reason
        // takes them off the shelf under that reason.
        var damaged = reason.Equals(DamagedReason, StringComparison.OrdinalIgnoreCase);
        // Each ticked piece is tried on its own, and only the ones the service accepts are
        // counted. A piece already off the shelf adds 0.
        var done = chosen.Count(u => _ops.TakeOffShelf(_data, u.UnitId, reason, OffNote.Trim(), _user?.Name ?? "Store", damaged));
        if (done == 0)
        {
            _say("Those handsets are already off the shelf", ToastKind.Warn);
            return;
        }
        _say($"{done} off the shelf — {reason}", ToastKind.Warn);
        OffNote = "";
        Refresh();
        // The list is rebuilt without re-sorting, so rows stay where the clerk's eye already is.
        ShowUnits(sort: false);
    }

    [RelayCommand]
    public void PutBack(InspectRow? row)
    {
        if (row is null)
            return;
        if (!_ops.PutBackOnShelf(_data, row.UnitId, "Taken off the shelf by mistake", _user?.Name ?? "Store"))
        {
            _say("That handset is not one that was taken off the shelf", ToastKind.Warn);
            return;
        }
        Refresh();
        ShowUnits(sort: false);
        _say("Back on the shelf", ToastKind.Good);
    }

    [RelayCommand]
    public void AskNumber(InspectRow? row)
    {
        if (row is null || !row.NeedsNumber)
            return;
        foreach (var u in InspectUnits)
            u.Typing = false;
        row.TypedNumber = "";
        row.Typing = true;
    }

    [RelayCommand]
    public void CancelNumber(InspectRow? row)
    {
        if (row is not null)
            row.Typing = false;
    }

    [RelayCommand]
    public void SaveNumber(InspectRow? row)
    {
        if (row is null)
            return;
        var problem = _ops.GiveNumber(_data, row.UnitId, row.TypedNumber, _user?.Name ?? "Store");
        if (problem is not null)
        {
            _say(problem, ToastKind.Bad);
            return;
        }
        _say((row.NumberLabel == "serial" ? "Serial number" : "IMEI") + " added to stock", ToastKind.Good);
        Refresh();
        ShowUnits(sort: false);
    }

    // ------------------------------------------------------------------ export
    public bool MayExport => StaffGate.MayExport(_user);

    [RelayCommand]
    public void Export()
    {
        if (!MayExport)
        {
            _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad);
            return;
        }
        if (Rows.Count == 0)
            return;
        var csv = new System.Text.StringBuilder();
        csv.AppendLine(string.Join(',', "Item", "Variant", "Category", "Tracking", "In stock", "Purchase rate", "Sale rate", "Stock value"));
        foreach (var i in _matched)
        {
            // The export writes every matched item and ignores the page. Its count comes from
            // Held, not from the scoped count shown on screen.
            var held = Held(i);
            csv.AppendLine(string.Join(',', Csv(i.Name), Csv(i.Variant), Csv(i.Category), Csv(i.Tracking),
                held.ToString(), Num(i.PurchaseRate), Num(i.SaleRate), Num(Engine.R2(held * i.PurchaseRate))));
        }
        string Num(double h) => h.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"stock-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
        // The file goes to Documents with a name stamped to the minute, so two exports in the same
        // minute write to the same file.
        try
        {
            File.WriteAllText(path, csv.ToString(), System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _say("Could not export: " + ex.Message, ToastKind.Bad);
            return;
        }
        _say($"{_matched.Count} items exported — {path}", ToastKind.Good);
    }

    /// <summary>
    /// Every text field is quoted, and any quote inside it is doubled, as CSV requires.
    /// </summary>
    internal static string Csv(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    int Held(Item item)
    {
        if (item.Tracking != "qty")
            return _data.StockUnits.Count(u => u.ItemId == item.Id && u.Status == "in_stock");
        return _data.StockQty.TryGetValue(item.Id, out var level) ? level.Qty : 0;
    }

    // ---------------------------------------------------------------- Adjustment
    public string AdjustTitle => "Adjust Stock — " + AdjItem;

    [RelayCommand]
    public void Adjust(StockRow row)
    {
        if (row == null)
            return;
        // A model that has its own pieces is not counted in a box: every one has an
        // IMEI or a serial, so it is taken away piece by piece, each for its own
        // reason. The count here is meaningless for those — and repainting it from
        // a listed subset of pieces is how a count drifts from the truth with
        // nobody having counted anything.
        if (row.Tracked)
        {
            OpenUnits(row);
            return;
        }
        _adjItemId = row.ItemId;
        AdjItem = row.Name;
        OnPropertyChanged(nameof(AdjustTitle));
        AdjType = "less";
        AdjQty = 1;
        AdjReason = "Physical count discrepancy";
        AdjNote = "";
        Doing = "adjust";
    }

    [RelayCommand]
    public void SaveAdjustment()
    {
        // Zero or a negative quantity is refused before the service is called.
        if (AdjQty <= 0)
        {
            _say("How many?", ToastKind.Bad);
            return;
        }
        if (AdjTooMany)
        {
            _say(AdjTooManyLine, ToastKind.Bad);
            return;
        }
        if (AdjReason.Trim().Length == 0)
        {
            _say("An adjustment needs a reason — it is what an owner reads later", ToastKind.Bad);
            return;
        }
        // A null result is taken to mean the model is tracked by unit. The message sends the clerk
        // back through Adjust, which opens the piece list for such models.
        if (_ops.Adjust(_data, _adjItemId, AdjType, AdjQty, AdjReason.Trim(), AdjNote.Trim(), _user?.Name ?? "Store") == null)
        {
            _say("That model is counted one handset at a time — press Adjust again", ToastKind.Bad);
            return;
        }
        _say($"Stock adjusted — {AdjType} {AdjQty} {AdjItem}", ToastKind.Good);
        Doing = null;
        Refresh();
    }

    // --------------------------------------------------------------- Transfer
    /// A movement between two places. It needs the transfer permission and
    /// somewhere other than here to send the stock.
    public bool MayTransfer => Permissions.Has(_user, "transfer") && StockPlaces.Count > 1;

    /// Whether there is anywhere to transfer from or to at all. A shop with no
    /// godowns has one counter and nowhere to send a handset.
    public bool HasPlaces => StockPlaces.Count > 1;

    /// <summary>
    /// With no user signed in, any store may be chosen as the source.
    /// </summary>
    public bool MayChooseFrom => _user is null || Roles.HasAtLeast(_user.Role, "Owner");

    /// <summary>
    /// MAIN sorts first, then branches, then other godowns, each group by name.
    /// </summary>
    public List<Godown> StockPlaces => _data.Godowns.Where(g => g.Active)
        .OrderBy(g => g.Id == "MAIN" ? 0 : g.IsBranch ? 1 : 2).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();

    string TransferFromId => TransferFrom?.Id ?? _data.Branch;
    string PlaceName(string id) => _data.Godowns.FirstOrDefault(g => g.Id == id)?.Name ?? id;

    public List<Godown> TransferPlaces => StockPlaces.Where(g => g.Id != TransferFromId).ToList();
    [ObservableProperty] Godown? transferFrom;
    [ObservableProperty] Godown? transferTo;

    /// What the clerk has typed into the IMEI box right now — Enter adds it and clears.
    [ObservableProperty] string transferScan = "";

    /// The honest reason why, said directly under the box.
    [ObservableProperty] string transferSaid = "";
    [ObservableProperty] TransferModelChoice? transferModel;
    [ObservableProperty] int transferQty = 1;
    [ObservableProperty] string transferNote = "";

    /// The slip that will be opened the moment the stock has gone.
    public ObservableCollection<TransferDraftLine> TransferLines { get; }

    /// Changing where the stock is coming FROM changes what is available: models
    /// already counted out and numbers already scanned are the old shop's.
    partial void OnTransferFromChanged(Godown? value)
    {
        TransferLines.Clear();
        TransferSaid = "";
        OnPropertyChanged(nameof(TransferPlaces));
        // The destination may not equal the source. If the new source is the current destination,
        // the first other place is taken, or null when there is none.
        if (TransferTo is null || TransferTo.Id == TransferFromId)
            TransferTo = TransferPlaces.FirstOrDefault();
        TransferChanged();
    }

    partial void OnTransferToChanged(Godown? value) => TransferChanged();

    partial void OnTransferScanChanged(string value)
    {
        // Whatever its model later proves to be, a typed word is a deliberate
        // search for it — the handset selector must not keep cornering the list
        // while the clerk is looking for something else.
        if (value.Any(char.IsLetter))
            _onlyItem = "";
        BuildPick();
    }

    /// Models that still have at least one free piece at the chosen shop and are
    /// not already in the transfer in hand — the dropdown offers nothing that
    /// could not actually be added.
    public List<TransferModelChoice> TransferModels
    {
        get
        {
            var from = TransferFromId;
            var list = new List<TransferModelChoice>();
            foreach (var item in Catalogue.OrderBy(i => i.Brand).ThenBy(i => i.Name))
            {
                // For a counted model this is the quantity at the source less what the draft
                // already counts out. For example, 12 at the source with 5 on the slip offers 7,
                // and a model with nothing left drops out of the list.
                var free = item.Tracking == "qty"
                    ? (_data.StockQtyAll.FirstOrDefault(r => r.ItemId == item.Id && r.GodownId == from)?.Qty ?? 0)
                      - TransferLines.Where(l => l.Counted && l.ItemId == item.Id).Sum(l => l.Qty)
                    : FreePieces(item.Id).Count;
                if (free > 0)
                    list.Add(new TransferModelChoice(item.Id, (item.Name + " " + item.Variant).Trim(), free));
            }
            return list;
        }
    }

    /// <summary>
    /// These are the pieces of a model that are on the shelf at the source and not already on the
    /// slip, oldest first. A unit with no godown counts as MAIN.
    /// </summary>
    List<StockUnit> FreePieces(string itemId)
    {
        var from = TransferFromId;
        return _data.StockUnits
            .Where(u => u.ItemId == itemId && u.Status == "in_stock"
                        && (u.GodownId.Length > 0 ? u.GodownId : "MAIN") == from
                        && !TransferLines.Any(l => l.UnitId == u.Id))
            .OrderBy(u => u.InDate).ToList();
    }

    public int TransferPieces => TransferLines.Sum(l => l.Qty);
    public bool TransferEmpty => TransferLines.Count == 0;

    public string TransferHeading => TransferTo is null ? "Going" : "Going to " + TransferTo.Name;
    public string TransferCount => $"{TransferPieces} {(TransferPieces == 1 ? "piece" : "pieces")}";
    /// The button says how many; the route is said beside it.
    public string TransferButton => TransferPieces == 0 ? "Send" : "Send " + TransferCount;
    public string TransferRoute => TransferTo is null ? "" : PlaceName(TransferFromId) + "  →  " + TransferTo.Name;

    void TransferChanged()
    {
        PickAndSlipChanged();
        foreach (var name in new[] { nameof(TransferModels), nameof(TransferPieces), nameof(TransferEmpty),
            nameof(TransferHeading), nameof(TransferCount), nameof(TransferButton), nameof(TransferRoute) })
            OnPropertyChanged(name);
    }

    TransferDraftLine LineFor(StockUnit unit)
    {
        var item = _data.Items.FirstOrDefault(i => i.Id == unit.ItemId);
        return new TransferDraftLine
        {
            ItemId = unit.ItemId, UnitId = unit.Id,
            Name = item is null ? "Item" : (item.Name + " " + item.Variant).Trim(),
            Detail = unit.HasNumber ? unit.Number : "Number pending · " + unit.Id, Qty = 1,
        };
    }

    [RelayCommand]
    public void OpenTransfer()
    {
        if (!MayTransfer)
        {
            _say(StaffGate.Refusal(_user, "move stock between branches"), ToastKind.Bad);
            return;
        }
        TransferLines.Clear();
        // The source starts at this branch, or at the first store when this branch is not active.
        TransferFrom = StockPlaces.FirstOrDefault(g => g.Id == _data.Branch) ?? StockPlaces.FirstOrDefault();
        TransferTo = TransferPlaces.FirstOrDefault();
        TransferScan = "";
        TransferSaid = "";
        TransferModel = null;
        TransferQty = 1;
        TransferNote = "";
        TransferCarrier = "";
        _openPieces = "";
        _onlyItem = "";
        PickFilter = "all";
        OpenedSlip = null;
        TransferChanged();
        Doing = "transfer";
    }

    [RelayCommand]
    public void AddTransferNumber()
    {
        var from = TransferFromId;
        var fromName = PlaceName(from);
        var problems = new List<string>();
        var keep = new List<string>();
        // The scan box can hold several numbers at once, split on spaces, commas, semicolons, tabs
        // or line breaks. Duplicates are dropped before the lookup, so the same IMEI pasted twice
        // adds at most one line.
        foreach (var raw in TransferScan.Split([' ', ',', ';', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Distinct())
        {
            // An exact match on either IMEI or the serial is tried first. Only when nothing
            // matches exactly does a serial match that ignores case count, so a serial that
            // differs only by case never shadows an exact hit on another piece.
            var unit = _data.StockUnits.FirstOrDefault(u => u.Imei1 == raw || u.Imei2 == raw || u.Serial == raw)
                      ?? _data.StockUnits.FirstOrDefault(u => u.Serial.Length > 0 && string.Equals(u.Serial, raw, StringComparison.OrdinalIgnoreCase));
            string? problem = null;
            if (unit is null) problem = raw + " is not in the books.";
            else if (unit.Status != "in_stock") problem = raw + " is not on the shelf - it is " + unit.Status.Replace('_', ' ') + ".";
            else
            {
                var at = unit.GodownId.Length > 0 ? unit.GodownId : "MAIN";
                if (at != from) problem = $"{raw} is at {PlaceName(at)}, not at {fromName}.";
                else if (TransferLines.Any(l => l.UnitId == unit!.Id)) problem = raw + " is already on this transfer.";
            }
            // A number that fails stays in the box and its reason is collected. Numbers that
            // succeed leave the box, so after Enter the box holds exactly the numbers still to
            // deal with, and the message beside it says why each one is there.
            if (problem != null) { problems.Add(problem); keep.Add(raw); continue; }
            TransferLines.Add(LineFor(unit!));
        }
        // The failures are written back joined by single spaces. A paste of five numbers with two
        // bad ones leaves just those two to fix or clear.
        TransferScan = string.Join(" ", keep);
        TransferSaid = string.Join(" ", problems);
        TransferChanged();
    }

    [RelayCommand]
    public void AddTransferModel()
    {
        var choice = TransferModel;
        if (choice is null) { TransferSaid = "Choose a model first."; return; }
        if (TransferQty <= 0) { TransferSaid = "Type how many."; return; }
        // The limit is the Left shown in the dropdown when the choice was made. Asking for more is
        // refused with the real figure rather than quietly trimmed.
        if (TransferQty > choice.Left)
        {
            TransferSaid = $"{PlaceName(TransferFromId)} has {choice.Left} of {choice.Name}, not {TransferQty}.";
            return;
        }
        var item = _data.Items.First(i => i.Id == choice.ItemId);
        if (item.Tracking == "qty")
        {
            var line = TransferLines.FirstOrDefault(l => l.Counted && l.ItemId == item.Id);
            // A second add of the same counted model grows its one line, so a model never appears
            // twice as separate counted lines.
            if (line is not null) line.Qty += TransferQty;
            else TransferLines.Add(new TransferDraftLine
            {
                ItemId = item.Id, Name = choice.Name, Detail = "Counted by quantity", Qty = TransferQty,
            });
        }
        else
        {
            // Oldest of the model's pieces first — they have been in stock longest,
            // and the clerk never picks a phone by its IMEI but by which box it is in.
            foreach (var unit in FreePieces(item.Id).Take(TransferQty))
                TransferLines.Add(LineFor(unit));
        }
        TransferModel = null;
        TransferQty = 1;
        TransferSaid = "";
        TransferChanged();
    }

    [RelayCommand]
    public void RemoveTransferLine(TransferDraftLine? line)
    {
        if (line is null)
            return;
        TransferLines.Remove(line);
        TransferChanged();
    }

    [RelayCommand]
    public void SaveTransfer()
    {
        // Both verbs, one place: a stray number in the scan box when the clerk
        // hits Send used to vanish without a word.
        if (TransferScan.Trim().Length > 0)
        {
            _say("Add or clear the number still in the scan box", ToastKind.Bad);
            return;
        }
        if (TransferTo is null)
        {
            _say("Choose where the stock is going", ToastKind.Bad);
            return;
        }
        if (TransferLines.Count == 0)
        {
            _say("Nothing to send - scan a handset or add a model", ToastKind.Bad);
            return;
        }
        // Counted lines travel as item and quantity pairs, and numbered lines travel as unit ids.
        // The service gets both lists, so one slip can carry cases and handsets together.
        var counted = TransferLines.Where(l => l.Counted).Select(l => (l.ItemId, l.Qty)).ToList();
        var numbered = TransferLines.Where(l => !l.Counted).Select(l => l.UnitId).ToList();
        var to = TransferTo;
        try
        {
            // A failure to save or an invalid move is thrown and shown as a toast. In that case
            // the draft lines stay in hand so the clerk can correct them and send again.
            var sent = _ops.TransferToBranch(_data, to!.Id, [], counted, SlipNote(), _user?.Name ?? "Store", TransferFromId, numbered);
            var pieces = sent.Lines.Sum(l => l.Qty);
            _say($"Sent {pieces} {(pieces == 1 ? "piece" : "pieces")} to {to!.Name} — slip {sent.Id}", ToastKind.Good);
            Refresh();
            // After a send the register opens with the new slip already showing, so the clerk
            // reads what left without searching for it.
            ShowSent(sent);
        }
        catch (NotSavedException ex)
        {
            _say(ex.Message, ToastKind.Bad);
        }
        catch (InvalidOperationException ex)
        {
            _say(ex.Message, ToastKind.Bad);
        }
    }

    public List<TransferRow> TransferRegister => _data.Transfers.OrderByDescending(t => t.Date).ThenByDescending(t => t.Id)
        .Select(t => new TransferRow
        {
            Id = t.Id,
            Date = Engine.Dmy(t.Date),
            From = PlaceName(t.GodownId.Length > 0 ? t.GodownId : "MAIN"),
            To = PlaceName(t.ToGodownId.Length > 0 ? t.ToGodownId : "MAIN"),
            Pieces = t.Lines.Sum(l => l.Qty).ToString(),
            What = string.Join(", ", t.Lines.Select(l => $"{_data.Items.FirstOrDefault(i => i.Id == l.ItemId)?.Name ?? "Item"} × {l.Qty}")),
            By = t.By,
            Note = NoteOf(t),
            Value = Engine.Rs(ValueOf(t)),
            Carrier = CarrierOf(t),
        }).ToList();
    public bool TransferRegisterEmpty => _data.Transfers.Count == 0;

    [RelayCommand]
    public void OpenTransferRegister()
    {
        OnPropertyChanged(nameof(TransferRegister));
        OnPropertyChanged(nameof(TransferRegisterEmpty));
        OnPropertyChanged(nameof(MayTransfer));
        Doing = "transfers";
    }

    public List<string> ItemNames => Catalogue.Select(i => i.Name).ToList();

    [ObservableProperty] string openingItem = "";
    /// <summary>
    /// The opening cost is 10000 to begin with, and ImportOpening puts it back to that each time
    /// the form opens.
    /// </summary>
    [ObservableProperty] double openingCost = 10000;
    [ObservableProperty] string openingNumbers = "";

    partial void OnOpeningNumbersChanged(string value)
    {
        OnPropertyChanged(nameof(OpeningCount));
    }

    public string OpeningCount
    {
        get
        {
            var lines = Lines(OpeningNumbers).Length;
            return lines == 1 ? "1 line" : $"{lines} lines";
        }
    }

    static string[] Lines(string block) => block.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    [RelayCommand]
    public void ImportOpening()
    {
        OpeningItem = ItemNames.FirstOrDefault() ?? "";
        OpeningNumbers = "";
        OpeningCost = 10000;
        Doing = "opening";
    }

    [RelayCommand]
    public void SaveOpening()
    {
        var item = _data.Items.FirstOrDefault(i => i.Name == OpeningItem);
        if (item is null)
        {
            _say("Pick the item this stock is", ToastKind.Bad);
            return;
        }
        var counted = item.Tracking == "qty";
        var rows = new List<PurchasingService.OpeningRow>();
        foreach (var line in Lines(OpeningNumbers))
        {
            var parts = line.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                continue;
            rows.Add(counted
                // A quantity line is "3" and it is a count — three of the same case,
                // not three numbered pieces.
                ? new PurchasingService.OpeningRow(item.Id, "", "", "", Engine.R2(OpeningCost), true, int.TryParse(parts[0], out var qty) ? qty : 1)
                : new PurchasingService.OpeningRow(item.Id, item.Tracking == "serial" ? "" : parts[0],
                    item.Tracking == "serial" ? "" : (parts.Length > 1 ? parts[1] : ""),
                    item.Tracking == "serial" ? parts[0] : "", Engine.R2(OpeningCost), false, 1));
        }
        if (rows.Count == 0)
        {
            _say("Paste at least one number", ToastKind.Bad);
            return;
        }
        try
        {
            var added = _buying.ImportOpening(_data, rows, Engine.Today, _user?.Name ?? "Store");
            _say($"{added} added as opening stock", ToastKind.Good);
        }
        catch (Exception ex)
        {
            _say("Could not import: " + ex.Message, ToastKind.Bad);
            return;
        }
        Doing = null;
        Refresh();
    }

    // ------------------------------------------------------------- keyboard
    public bool Handle(System.Windows.Input.Key key)
    {
        if (key != System.Windows.Input.Key.Escape)
            return false;
        // Escape closes whichever form is open. With none open, the key is left for others.
        if (Doing != null) { CloseForm(); return true; }
        return false;
    }
}

/// How many of a model is free at the chosen shop — one choice in the transfer
/// modal's dropdown.
public sealed record TransferModelChoice(string ItemId, string Name, int Left)
{
    /// <summary>
    /// The dropdown shows the model name when it renders the choice as text.
    /// </summary>
    public override string ToString() => Name;

    /// What the dropdown shows.
    public string Label => Name;
}

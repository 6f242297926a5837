/*
 * Backs a handset lookup screen. The query is matched against each stock unit's IMEI numbers,
 * serial and item name to fill Matches, and choosing a row loads that unit's purchase, sale,
 * godown and warranty details into flat display properties. Refresh rebuilds the list and Load
 * fills the details. Marking a unit damaged or moving it to another godown runs Refresh and then
 * reselects the same unit by Id, because Refresh creates new row objects. The label preview is
 * filled before LabelOpen is set, and Escape, through Handle, closes the damage form or the
 * preview.
 */
using System.Collections.ObjectModel;
using System.Windows;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// IMEI Search — find one handset by IMEI or serial, and see where it has been.
/// </summary>
public sealed partial class ImeiSearchViewModel : ObservableObject, IHandleShortcuts
{
    private readonly ShopData _data;
    /// <summary>
    /// Today's date as a string. Warranty end dates are compared with it as text, and it feeds the
    /// days-left count.
    /// </summary>
    private readonly string _today;
    /// <summary>
    /// Navigation callback. BillThis passes it "billing".
    /// </summary>
    private readonly Action<string> _open;
    private readonly StockOpsService _stock;
    private readonly ShopUser _user;
    /// <summary>
    /// Shows a toast message of the given kind.
    /// </summary>
    private readonly Action<string, ToastKind> _say;
    /// <summary>
    /// Holds the total unit count when an empty query cuts the list to the first 15, and 0
    /// otherwise, so MatchCount can tell a partial list from a full one.
    /// </summary>
    private int _capped;

    public ImeiSearchViewModel(ShopData data, StockOpsService stock, ShopUser user, string today,
                               Action<string> open, Action<string, ToastKind> say)
    {
        _data  = data;
        _stock = stock;
        _user  = user;
        _today = today;
        _open  = open;
        _say   = say;
        // Refresh must run before Select so that Matches holds rows. Selecting the first row loads
        // its details. With no units, Select(null) leaves Chosen null and the details keep their
        // defaults.
        Refresh();
        Select(Matches.FirstOrDefault());
    }

    // ----- what he is typing -----

    [ObservableProperty] private string query = "";

    public ObservableCollection<UnitRow> Matches { get; } = [];

    partial void OnQueryChanged(string value)
    {
        // This runs after Query holds the new text, so Refresh filters on it.
        Refresh();

        // A full IMEI or serial picked out exactly is taken for the unit he
        // means.
        var exact = _data.StockUnits.FirstOrDefault(u =>
            (u.Imei1.Length > 0 && u.Imei1 == value.Trim()) ||
            (u.Imei2.Length > 0 && u.Imei2 == value.Trim()) ||
            (u.Serial.Length > 0 && string.Equals(u.Serial, value.Trim(), StringComparison.OrdinalIgnoreCase)));
        // An exact hit means equal after trimming: IMEIs compare case-sensitively, the serial
        // ignores case. Such a unit also passes Refresh's contains test, so its row is in Matches.
        // When several units share the number, the first in StockUnits wins. Without an exact hit,
        // Chosen is left as it was.
        if (exact is not null)
        {
            Select(Matches.FirstOrDefault(m => m.Id == exact.Id));
        }
    }

    /// <summary>
    /// Example: an empty query with 40 units gives _capped 40 and 15 rows, so the text is "Matching
    /// Units (15 of 40)"; with 10 units it is "(10)". Any typed query sets _capped to 0, so the
    /// count shows plain.
    /// </summary>
    public string MatchCount => _capped <= Matches.Count
        ? $"Matching Units ({Matches.Count})"
        : $"Matching Units ({Matches.Count} of {_capped})";

    private void Refresh()
    {
        var q = Query.Trim();
        // Grouping by Id and keeping the first item avoids the exception ToDictionary throws on
        // duplicate Ids.
        var items = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());

        _capped = q.Length == 0 ? _data.StockUnits.Count : 0;
        // IMEIs match as case-sensitive substrings, while serial and item name ignore case. A unit
        // whose item is not found cannot match by name, because the null name falls to false.
        var hits = q.Length == 0
            ? _data.StockUnits.Take(15)
            : _data.StockUnits.Where(u =>
                (u.Imei1.Length > 0  && u.Imei1.Contains(q)) ||
                (u.Imei2.Length > 0  && u.Imei2.Contains(q)) ||
                (u.Serial.Length > 0 && u.Serial.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (items.GetValueOrDefault(u.ItemId)?.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));

        Matches.Clear();
        foreach (var u in hits)
        {
            var it = items.GetValueOrDefault(u.ItemId);
            // Number prefers IMEI 1, then serial, then NumberOrPending. A missing item leaves
            // Variant null, which concatenates as empty, so Sub starts with " · ".
            Matches.Add(new UnitRow
            {
                Id          = u.Id,
                Name        = it?.Name ?? "Item",
                Number      = u.Imei1.Length > 0 ? "IMEI " + u.Imei1 : u.Serial.Length > 0 ? "SN " + u.Serial : u.NumberOrPending,
                Sub         = it?.Variant + " · " + WhenLine(u),
                StatusLabel = Label(u.Status),
                InStock     = u.Status == "in_stock",
                Sold        = u.Status == "sold",
            });
        }
        // MatchCount is computed, so its change is raised after both the list and _capped are
        // updated.
        OnPropertyChanged(nameof(MatchCount));
    }

    private string WhenLine(StockUnit unit)
    {
        // A sold unit with a sold date reads "Sold". Any other unit not in stock, including a sold
        // one without a date, uses the first adjustment for that unit. Everything else falls back
        // to the in date, or a dash when there is none.
        if (unit.Status == "sold" && unit.SoldDate.Length > 0)
        {
            return "Sold " + Engine.Dmy(unit.SoldDate);
        }
        if (unit.Status != "in_stock")
        {
            // Off the shelf without being sold — it went with Mark Damaged or
            // Remove This Unit, and the adjustment carries the date.
            var adjusted = _data.Adjustments.FirstOrDefault(a => a.UnitId == unit.Id);
            if (adjusted is not null)
            {
                return "Off the shelf " + Engine.Dmy(adjusted.Date);
            }
        }
        return unit.InDate.Length == 0 ? "—" : "In " + Engine.Dmy(unit.InDate);
    }

    /// <summary>
    /// Unknown status codes are shown as the raw code.
    /// </summary>
    private static string Label(string status) => status switch
    {
        "in_stock" => "In Stock",
        "sold"     => "Sold",
        "returned" => "Returned",
        "damaged"  => "Damaged",
        "written_off" => "Off the shelf",
        _ => status,
    };

    // ----- the unit that is open -----

    [ObservableProperty] private UnitRow? chosen;

    /// <summary>
    /// Every change of Chosen, including to null, reloads the detail properties.
    /// </summary>
    partial void OnChosenChanged(UnitRow? value) => Load(value);

    [RelayCommand] public void Select(UnitRow? row) => Chosen = row;
    [RelayCommand] public void BillThis() => _open("billing");

    /// <summary>
    /// True while Settings has Mark Damaged on. It defaults off, and the
    /// button only appears for a unit that is still on the shelf.
    /// </summary>
    public bool MayMarkDamaged => _data.Settings?.Features.MarkDamaged ?? false;

    /// <summary>
    /// Depends on InStock, which Load sets, so Load raises this property's change too.
    /// </summary>
    public bool ShowDamageButton => InStock && MayMarkDamaged;

    /// <summary>Id of the unit whose form is open; empty hides it.</summary>
    [ObservableProperty] private string? damageId;

    /// <summary>
    /// DamageOpen is computed from DamageId, so its change is raised here.
    /// </summary>
    partial void OnDamageIdChanged(string? value) => OnPropertyChanged(nameof(DamageOpen));

    public bool DamageOpen => DamageId is not null;

    /// <summary>What is about to be marked, for the top of the form.</summary>
    public string DamageWhat { get; private set; } = "";

    [RelayCommand]
    public void MarkDamaged()
    {
        if (Chosen is null)
        {
            return;
        }
        // The setting is checked here to open the form, and again in ConfirmDamage in case it was
        // switched off while the form was open.
        if (!MayMarkDamaged)
        {
            _say("Mark Damaged is switched off — turn it on in Settings first", ToastKind.Warn);
            return;
        }
        // DamageWhat is a plain property, so its change is raised by hand before setting DamageId
        // opens the form.
        DamageWhat = Chosen.Name + " — " + Chosen.Number;
        OnPropertyChanged(nameof(DamageWhat));
        DamageId = Chosen.Id;
    }

    [RelayCommand]
    public void KeepUnit() => DamageId = null;

    [RelayCommand]
    public void ConfirmDamage()
    {
        if (DamageId is not { } id)
        {
            return;
        }
        if (!MayMarkDamaged)
        {
            _say("Mark Damaged is switched off — turn it on in Settings first", ToastKind.Warn);
            DamageId = null;
            return;
        }
        // A false result means the service did not apply the change, and the form closes in either
        // case. A null user is recorded as "Store".
        var applied = _stock.MarkDamaged(_data, id, "Marked damaged from IMEI search", _user?.Name ?? "Store");
        if (!applied)
        {
            _say("That handset is already marked damaged", ToastKind.Warn);
            DamageId = null;
            return;
        }
        DamageId = null;
        // Refresh rebuilds the row with the new status, and selecting the fresh row by Id reloads
        // the details. If the unit is no longer in Matches, the selection clears.
        Refresh();
        Select(Matches.FirstOrDefault(m => m.Id == id));
        _say("Unit marked as damaged", ToastKind.Warn);
    }

    [ObservableProperty] private bool labelOpen;

    public string LabelName    { get; private set; } = "";
    public string LabelVariant { get; private set; } = "";
    public string LabelNumber  { get; private set; } = "";
    public string LabelMrp     { get; private set; } = "";
    public string LabelOurs    { get; private set; } = "";
    public string LabelShop    { get; private set; } = "";

    [RelayCommand]
    public void PrintLabel()
    {
        if (Chosen is null)
        {
            return;
        }
        // The stored unit is read instead of the row, so the label carries the bare IMEI or serial
        // without the row's prefix. With neither, the number is empty.
        var unit = _data.StockUnits.FirstOrDefault(u => u.Id == Chosen.Id);
        if (unit is null)
        {
            return;
        }
        var item = _data.Items.FirstOrDefault(i => i.Id == unit.ItemId);
        var co   = _data.Company;
        LabelName    = item?.Name ?? unit.ItemId;
        LabelVariant = item?.Variant ?? "";
        LabelNumber  = unit.Imei1.Length > 0 ? unit.Imei1 : unit.Serial;
        LabelMrp     = "MRP: " + Engine.Rs(item?.Mrp ?? 0);
        LabelOurs    = "Our: " + Engine.Rs(item?.SaleRate ?? 0);
        // City and shop name, with empty ones dropped, joined and uppercased: city "Town" and name
        // "Shop" give "TOWN · SHOP", and a city alone gives "TOWN".
        LabelShop    = string.Join(" · ", new[] { co?.City ?? "", co?.Name ?? "" }.Where(x => x.Length > 0)).ToUpperInvariant();
        // The label fields are plain properties, so each change is raised before LabelOpen shows
        // the preview.
        foreach (var p in new[] { nameof(LabelName), nameof(LabelVariant), nameof(LabelNumber), nameof(LabelMrp), nameof(LabelOurs), nameof(LabelShop) })
        {
            OnPropertyChanged(p);
        }
        LabelOpen = true;
    }

    [RelayCommand] public void CloseLabel() => LabelOpen = false;

    public bool HasUnit    { get; private set; }
    public bool InStock    { get; private set; }
    public bool Sold       { get; private set; }
    public bool WentOut    { get; private set; }
    public bool HasWarranty  { get; private set; }
    public bool WarrantyValid { get; private set; }

    public string Title        { get; private set; } = "";
    public string Subtitle     { get; private set; } = "";
    public string Imei1        { get; private set; } = "—";
    public string Imei2        { get; private set; } = "—";
    public string Serial       { get; private set; } = "—";
    public string StatusLabel  { get; private set; } = "";
    public string CameFrom     { get; private set; } = "";
    public string Supplier     { get; private set; } = "—";
    public string InDate       { get; private set; } = "—";
    public string Cost         { get; private set; } = "—";
    public string ShelfLine    { get; private set; } = "";
    public string SoldOn       { get; private set; } = "—";
    public string SoldTo       { get; private set; } = "—";
    public string SoldFor      { get; private set; } = "—";
    public string InvoiceNo    { get; private set; } = "—";
    public string WarrantyLine { get; private set; } = "";
    public string Margin       { get; private set; } = "—";
    public string GodownName   { get; private set; } = "—";

    /// <summary>
    /// True while Settings has Multiple Godowns on; moving a unit between
    /// godowns shows only then.
    /// </summary>
    public bool MultiGodownOn => _data.Settings?.Features.MultiGodown == true;

    /// <summary>
    /// Only active godowns, sorted by name ignoring case. A new list is built on each read.
    /// </summary>
    public IReadOnlyList<Godown> GodownChoices => [.. _data.Godowns
        .Where(g => g.Active)
        .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)];

    public bool ShowGodown => InStock && MultiGodownOn;

    /// <summary>Godown being moved to.</summary>
    [ObservableProperty] private string transferGodownId = "";

    [RelayCommand]
    public void TransferUnit()
    {
        if (Chosen is not { } row)
        {
            return;
        }
        // TransferGodownId starts as the unit's current godown, set by Load, and an empty choice
        // does nothing.
        if (TransferGodownId.Length == 0)
        {
            return;
        }
        var unitId = row.Id;
        var applied = _stock.Transfer(_data, unitId, TransferGodownId, _user?.Name ?? "Store");
        if (!applied)
        {
            _say("Could not move that unit", ToastKind.Bad);
            return;
        }
        // Same refresh-and-reselect as after marking damage, so the details show the new godown.
        Refresh();
        Select(Matches.FirstOrDefault(m => m.Id == unitId));
        _say("Moved", ToastKind.Good);
    }

    private void Load(UnitRow? row)
    {
        // The stored unit is looked up by the row's Id, so the details reflect current data rather
        // than the row. With no unit, only HasUnit changes, and the other properties keep the last
        // unit's values.
        var unit = row is null ? null : _data.StockUnits.FirstOrDefault(u => u.Id == row.Id);
        HasUnit = unit is not null;
        if (unit is not null)
        {
            var item = _data.Items.FirstOrDefault(i => i.Id == unit.ItemId);
            Title      = item?.Name ?? "Item";
            Subtitle   = $"{item?.Brand} · {item?.Variant} · HSN {item?.Hsn}";
            Imei1      = unit.Imei1.Length > 0 ? unit.Imei1 : "—";
            Imei2      = unit.Imei2.Length > 0 ? unit.Imei2 : "—";
            Serial     = unit.Serial.Length > 0 ? unit.Serial : "—";
            // Unlike the list label, a status other than in stock shows as its raw code in
            // capitals, such as "SOLD".
            StatusLabel = unit.Status == "in_stock" ? "In Stock" : unit.Status.ToUpperInvariant();
            InStock    = unit.Status == "in_stock";
            Sold       = unit.Status == "sold";

            var purchase = unit.PurchaseId.Length > 0 ? _data.Purchases.FirstOrDefault(p => p.Id == unit.PurchaseId) : null;
            // Any source other than purchase or opening reads as part-exchange. A purchase unit
            // whose bill is not found reads "Bought in".
            CameFrom = unit.Source switch
            {
                "purchase" => purchase is null ? "Bought in" : "Purchase bill #" + purchase.BillNo,
                "opening"  => "Opening stock",
                _          => "Taken in part-exchange",
            };
            Supplier = purchase is null ? "—" : _data.Parties.FirstOrDefault(p => p.Id == purchase.SupplierId)?.Name ?? "—";
            InDate   = Engine.Dmy(unit.InDate);
            Cost     = Engine.Rs(unit.Cost);

            // Falls back to the raw godown id when no godown has it.
            GodownName = _data.Godowns.FirstOrDefault(g => g.Id == unit.GodownId)?.Name ?? unit.GodownId;
            // Resets the transfer choice to the current godown each time a unit loads.
            TransferGodownId = unit.GodownId;

            var invoice = unit.InvoiceNo.Length > 0 ? _data.Invoices.FirstOrDefault(i => i.No == unit.InvoiceNo) : null;
            // WentOut is true only when the unit's invoice number matches a stored invoice.
            WentOut = invoice is not null;
            // A returned unit shows its note when it has one.
            ShelfLine = unit.Status switch
            {
                "in_stock" => "Still on the shelf",
                "damaged" => "Written off as damaged",
                "written_off" => "Taken off the shelf",
                "returned" => unit.Note is { Length: > 0 } back ? back : "Returned",
                _ => "Not on the shelf",
            };
            InvoiceNo = invoice?.No ?? "—";
            SoldOn    = unit.SoldDate.Length > 0 ? Engine.Dmy(unit.SoldDate) : "—";
            // An invoice whose party is not found is shown as Walk-in.
            SoldTo    = invoice is null ? "—" : _data.Parties.FirstOrDefault(p => p.Id == invoice.PartyId)?.Name ?? "Walk-in";
            SoldFor   = unit.SaleRate > 0 ? Engine.Rs(unit.SaleRate) : "—";
            // Margin is the sale rate minus cost, passed through Engine.R2. It and SoldFor show a
            // dash until a sale rate above zero is stored.
            Margin    = unit.SaleRate > 0 ? Engine.Rs(Engine.R2(unit.SaleRate - unit.Cost)) : "—";

            // No item found means a 12-month default, and a Warranty of 0 means none.
            var months = item?.Warranty ?? 12;
            if (unit.SoldDate.Length > 0 && months > 0)
            {
                var ends = Engine.AddMonths(unit.SoldDate, months);
                HasWarranty = true;
                // The comparison is ordinal on the date strings, so it orders correctly only when
                // they sort as text in date order. The end date itself still counts as valid.
                WarrantyValid = string.CompareOrdinal(ends, _today) >= 0;
                var left = Engine.DaysBetween(_today, ends);
                WarrantyLine = WarrantyValid
                    ? $"In warranty until {Engine.DmyLong(ends)} — {left} days left"
                    : "Warranty ran out on " + Engine.DmyLong(ends);
            }
            else
            {
                HasWarranty = false;
                WarrantyLine = months > 0 ? $"{months} months warranty, starting the day it is sold" : "No warranty on this item";
                WarrantyValid = false;
            }
        }
        // These are plain properties, so each change is raised by hand. ShowDamageButton and
        // ShowGodown are included because they depend on InStock.
        foreach (var p in new[] { nameof(HasUnit), nameof(Title), nameof(Subtitle), nameof(Imei1), nameof(Imei2), nameof(Serial),
            nameof(StatusLabel), nameof(InStock), nameof(Sold), nameof(CameFrom), nameof(Supplier), nameof(InDate), nameof(Cost),
            nameof(WentOut), nameof(ShelfLine), nameof(SoldOn), nameof(SoldTo), nameof(SoldFor), nameof(InvoiceNo),
            nameof(HasWarranty), nameof(WarrantyLine), nameof(WarrantyValid), nameof(Margin), nameof(ShowDamageButton), nameof(GodownName), nameof(ShowGodown) })
        {
            OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// Escape closes the damage form or the label preview, whichever is open.
    /// Returning false leaves the key to the caller.
    /// </summary>
    public bool Handle(System.Windows.Input.Key key)
    {
        if (key != System.Windows.Input.Key.Escape)
        {
            return false;
        }
        // The damage form is checked first, so if both are open, one Escape closes only the form.
        if (DamageOpen)
        {
            KeepUnit();
            return true;
        }
        if (LabelOpen)
        {
            CloseLabel();
            return true;
        }
        return false;
    }
}

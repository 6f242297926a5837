/*
 * Builds the page model for one purchase bill. The static Build finds the purchase by id, and Fill
 * copies its header fields into editable properties and builds one row per purchase item, each
 * holding the stock units that line received and their current status. Editing must pass
 * Corrections.WhyNot in StartEdit and again in SaveEdit. SaveEdit packs changed rates, quantities
 * of quantity-tracked rows and open units into a PurchasingService.Correction for Update, then
 * refills from the purchase. Goods, GST and total are summed off the rows on every read, so
 * Reprice, RowChanged and the generated change hooks re-announce them whenever rows, freight or
 * edit mode change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Modals;

/// <summary>
/// One purchase bill.
///
/// It is the whole document page: the bill - supplier, invoice number,
/// freight - above its items, where every row opens into the unit numbers it
/// received and whether each one has since gone.
///
/// Saving goes through <see cref="PurchasingService.Update"/>: the service
/// checks and writes, this page only asks it.
/// </summary>
public sealed partial class PurchaseDoc : ObservableObject
{
    private readonly ShopData _data;
    private readonly PurchasingService _purchasing;
    private readonly Purchase _purchase;
    /// <summary>
    /// The editor's name, handed to Update on save.
    /// </summary>
    private readonly string _by;
    private readonly ShopUser? _user;
    /// <summary>
    /// Close invokes _close, and every refusal or save result is reported through _say.
    /// </summary>
    private readonly Action _close;
    private readonly Action<string, ToastKind> _say;

    // The supplier masters.
    public List<Party> Suppliers { get; private init; } = [];

    /// <summary>
    /// Fixed caption for the total, set once by Build.
    /// </summary>
    public string TotalNote { get; private init; } = "";

    /// <summary>
    /// Private, so Build is the only way in and Fill always runs after Suppliers has been set.
    /// </summary>
    private PurchaseDoc(ShopData data, PurchasingService purchasing, Purchase purchase,
        string by, ShopUser? user, Action close, Action<string, ToastKind> say)
    {
        _data = data;
        _purchasing = purchasing;
        _purchase = purchase;
        _by = by;
        _user = user;
        _close = close;
        _say = say;
    }

    /// <summary>Build the page for one purchase, or null when it isn't on file.</summary>
    public static PurchaseDoc? Build(string? id, ShopData data, PurchasingService purchasing,
        string by, ShopUser? user, Action close, Action<string, ToastKind> say)
    {
        // First match wins if ids repeat; a null id can match only a purchase whose Id is null.
        var purchase = data.Purchases.FirstOrDefault(p => p.Id == id);
        if (purchase is null) return null;
        var doc = new PurchaseDoc(data, purchasing, purchase, by, user, close, say)
        {
            Suppliers = data.Parties.Where(p => p.Type == "supplier").ToList(),
            TotalNote = "Goods + input GST + freight",
        };
        // Fill must come after the initializer, because it picks Supplier out of Suppliers. A
        // party not typed "supplier" leaves Supplier null, and SupplierId then falls back to the
        // purchase's own.
        doc.Fill();
        return doc;
    }

    public string Id => _purchase.Id;

    [ObservableProperty]
    private bool _editing;

    /// <summary>
    /// Derived from Editing, so Reprice re-announces it when OnEditingChanged runs.
    /// </summary>
    public bool Reading => !Editing;

    [ObservableProperty]
    private string _billNo = "";

    // yyyy-mm-dd.
    [ObservableProperty]
    private string _date = "";

    [ObservableProperty]
    private Party? _supplier;

    public string SupplierId => Supplier?.Id ?? _purchase.SupplierId;
    public string Title => $"Purchase Bill {BillNo}";
    public string Sub
    {
        get
        {
            // Searches all parties, not just Suppliers, so a non-supplier party still shows its
            // name and GSTIN.
            var supplier = _data.Parties.FirstOrDefault(p => p.Id == SupplierId);
            // Empty parts are dropped, so a party with no GSTIN and an empty By gives three parts,
            // not five.
            return string.Join("   ", new[]
            {
                Engine.Dmy(Date),
                supplier?.Name ?? SupplierId,
                supplier?.Gstin ?? "",
                _purchase.By.Length > 0 ? "Entered by " + _purchase.By : "",
                "Internal id " + _purchase.Id,
            }.Where(s => s.Length > 0));
        }
    }

    // An unreadable freight contributes nothing to Total.
    [ObservableProperty]
    private string _freightText = "";
    /// <summary>
    /// Any parse failure, including an empty box, reads as 0. With the invariant culture, "1,250.5"
    /// parses as 1250.5.
    /// </summary>
    public double Freight =>
        double.TryParse(FreightText, NumberStyles.Any, Inv, out var v) ? v : 0;

    [ObservableProperty] private string _notes = "";

    public ObservableCollection<PurchaseDocRow> Rows { get; } = [];

    // The same test StartEdit and SaveEdit apply.
    public bool MayCorrect => Corrections.WhyNot(
        _purchase.Date, "purchase", _user, null) == null;

    /// <summary>
    /// One row gives "1 item", three give "3 items". No change hook covers Rows.Count, so Fill
    /// announces this itself.
    /// </summary>
    public string GoodsNote => $"{Rows.Count} item{(Rows.Count == 1 ? "" : "s")} on this bill";

    /// <summary>
    /// Summed over the current rows, so an edited rate shows here as soon as its row calls
    /// RowChanged.
    /// </summary>
    public string Goods =>
        Engine.Rs(Engine.R2(Rows.Sum(r => r.TaxableValue)));

    /// <summary>
    /// Reads the saved purchase's Igst, not any edit in progress.
    /// </summary>
    public string InputGstNote => _purchase.Igst > 0
        ? "IGST · inter-state"
        : "CGST + SGST · within the state";

    public string InputGst =>
        Engine.Rs(Engine.R2(Rows.Sum(r => r.TaxValue)));

    /// <summary>
    /// The unrounded goods and tax sums and freight are added first, then R2 is applied once to the
    /// result.
    /// </summary>
    public string Total =>
        Engine.Rs(Engine.R2(Rows.Sum(r => r.TaxableValue) + Rows.Sum(r => r.TaxValue) + Freight));

    public string FreightFigure => Engine.Rs(Freight);
    public string FreightNote => _purchase.Gst == false ? "Non-GST bill" : "GST bill";

    /// <summary>
    /// Announce again the figures that are summed off the rows.
    /// </summary>
    private void Reprice()
    {
        // Reading is included because OnEditingChanged calls Reprice, and it has no setter to
        // announce it.
        foreach (var p in new[]
        {
            nameof(Goods), nameof(InputGst), nameof(FreightFigure),
            nameof(Total), nameof(Reading),
        }) OnPropertyChanged(p);
    }

    /// <summary>Called by a row when its figures change.</summary>
    internal void RowChanged() => Reprice();

    [RelayCommand]
    public void Close()
    {
        // Leaves edit mode first, so rows drop their edit state before the page goes away.
        Editing = false;
        _close();
    }

    [RelayCommand]
    public void StartEdit()
    {
        var why = Corrections.WhyNot(_purchase.Date, "purchase", _user, null);
        // A non-null reason means editing is refused; the reason is shown and Editing stays false.
        if (why != null) { _say(why, ToastKind.Bad); return; }
        Editing = true;
    }

    /// <summary>Restores the saved values. Not Close: a cancelled edit keeps
    /// the page.</summary>
    [RelayCommand]
    public void CancelEdit()
    {
        Editing = false;
        // Fill rebuilds Rows from the saved purchase. Reprice then re-announces the totals,
        // because FreightText's hook fires only if its value actually changed.
        Fill();
        Reprice();
    }

    [RelayCommand]
    public void SaveEdit()
    {
        // The date format is checked before permission, and Update is never called with a bad
        // date.
        if (!Engine.IsDate(Date))
        { _say("Bill date should be yyyy-mm-dd", ToastKind.Bad); return; }

        // The same check as StartEdit, repeated so a save is refused on the same terms.
        var why = Corrections.WhyNot(_purchase.Date, "purchase", _user, null);
        if (why != null) { _say(why, ToastKind.Bad); return; }

        var correction = new PurchasingService.Correction
        {
            BillNo = BillNo,
            Date = Date,
            SupplierId = SupplierId,
            Freight = Freight,
            Notes = Notes,
        };
        // Rows line up with _purchase.Items by index because Fill builds one row per item in
        // order, and Rates and Qtys are keyed by that index.
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // Only a rate changed from the recorded one as shown is sent, so a rate kept with more
            // than two decimals is not moved by an unchanged save.
            if (row.RateText != Engine.Fmt(_purchase.Items[i].Rate, true)) correction.Rates[i] = row.RateValue;
            // Only rows whose item tracks by quantity send a quantity; tracked rows send none.
            if (!row.Tracked) correction.Qtys[i] = row.QtyValue;
            // Only in-stock units are sent. A serialised row's Number goes back as Serial and any
            // other row's as Imei1, mirroring how Fill filled Number.
            foreach (var u in row.Units.Where(u => u.Open))
                correction.Units[u.UnitId] = row.Serialised
                    ? new() { Serial = u.Number, Imei2 = u.Imei2 }
                    : new() { Imei1 = u.Number, Imei2 = u.Imei2 };
        }

        var o = _purchasing.Update(_data, _purchase.Id, correction, _by);
        _say(o.Message, o.Ok ? ToastKind.Good : ToastKind.Bad);
        // On failure the message is shown and the unsaved edits stay on the page.
        if (!o.Ok) return;

        // After a successful save the page refills from the purchase record and leaves edit mode.
        Editing = false;
        Fill();
        Reprice();
    }

    /// <summary>
    /// Paint this bill off the purchase and the current item and stock
    /// records. Each row's units are looked up by their own ids, so two
    /// records sharing an IMEI never paint each other's status.
    /// </summary>
    private void Fill()
    {
        BillNo = _purchase.BillNo;
        Date = _purchase.Date;
        Notes = _purchase.Notes;
        FreightText = Engine.Fmt(_purchase.Freight, true);
        // Null when the purchase's supplier is not among Suppliers.
        Supplier = Suppliers.FirstOrDefault(p => p.Id == _purchase.SupplierId);

        // First match wins: ToDictionary alone would throw on a duplicate id.
        var itemById = _data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        var unitById = _data.StockUnits.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First());

        // Cleared first, because Fill runs again after cancel and after save.
        Rows.Clear();
        for (var i = 0; i < _purchase.Items.Count; i++)
        {
            var pl = _purchase.Items[i];
            // An item missing from the records leaves it null: the name falls back to ItemId,
            // tracked comes out true and serialised false.
            itemById.TryGetValue(pl.ItemId, out var it);
            var serialised = it?.Tracking == "serial";
            // "serial" gives tracked and serialised; "qty" gives neither; any other value gives
            // tracked but not serialised, shown as IMEI.
            var tracked = it?.Tracking != "qty";
            var meta = string.Join(" · ", new[]
            {
                it?.Brand ?? "", it?.Variant ?? "",
                it != null && it.Hsn.Length > 0 ? "HSN " + it.Hsn : "",
                "GST " + Engine.Fmt(pl.TaxRate) + "%",
            }.Where(s => s.Length > 0));

            var row = new PurchaseDocRow(this)
            {
                Index = (i + 1).ToString(),
                Name = it?.Name ?? pl.ItemId,
                Meta = meta,
                TaxRate = pl.TaxRate,
                Tracked = tracked,
                Serialised = serialised,
            };

            foreach (var id in pl.Units)
            {
                // Unit ids with no stock record are skipped, so a row can list fewer units than
                // the line holds. Any status outside the three named shows as Sold and is not
                // open.
                if (!unitById.TryGetValue(id, out var u)) continue;
                (string label, bool open) = u.Status switch
                {
                    "in_stock" => ("In stock", true),
                    "damaged" => ("Damaged", false),
                    "written_off" => ("Off the shelf", false),
                    _ => ("Sold", false),
                };
                // Index counts only the units shown, and Number prefers Imei1 over Serial.
                row.Units.Add(new PurchaseDocUnit(row)
                {
                    Index = (row.Units.Count + 1).ToString(),
                    UnitId = u.Id,
                    Number = u.Imei1.Length > 0 ? u.Imei1 : u.Serial,
                    Imei2 = u.Imei2,
                    Open = open,
                    Status = label,
                    Cost = Engine.Fmt(u.Cost, true),
                    SoldOn = u.InvoiceNo.Length > 0
                        ? u.InvoiceNo + " · " + Engine.Dmy(u.SoldDate)
                        : "—",
                });
            }

            // For example, one non-serialised unit gives "1 IMEI number received on this line".
            row.UnitsCaption = $"{row.Units.Count} {(serialised ? "serial" : "IMEI")} "
                + $"number{(row.Units.Count == 1 ? "" : "s")} received on this line";
            row.QtyText = pl.Qty.ToString();
            // Formatted exactly as SaveEdit compares it, so an untouched rate is not sent.
            row.RateText = Engine.Fmt(pl.Rate, true);
            Rows.Add(row);
        }

        // Raised directly, because the BillNo and Date hooks fire only on a changed value and a
        // reload can leave both unchanged.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Sub));
        OnPropertyChanged(nameof(GoodsNote));
    }

    /// <summary>
    /// Culture used to parse FreightText.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each row is told about the mode change first, then the totals and Reading are re-announced.
    /// </summary>
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification =
        "The generated OnXChanged takes the new value; nothing here needs it.")] partial void OnEditingChanged(bool value) { foreach (var r in Rows) r.EditingChanged(); Reprice(); }
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification =
        "The generated OnXChanged takes the new value; nothing here needs it.")] partial void OnBillNoChanged(string value) => OnPropertyChanged(nameof(Title));
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification =
        "The generated OnXChanged takes the new value; nothing here needs it.")]
    partial void OnDateChanged(string value) => OnPropertyChanged(nameof(Sub));
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification =
        "The generated OnXChanged takes the new value; nothing here needs it.")] partial void OnSupplierChanged(Party? value) { OnPropertyChanged(nameof(Sub)); Reprice(); }
    /// <summary>
    /// Freight feeds FreightFigure and Total, so every keystroke re-announces them.
    /// </summary>
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification =
        "The generated OnXChanged takes the new value; nothing here needs it.")] partial void OnFreightTextChanged(string value) { Reprice(); }
}

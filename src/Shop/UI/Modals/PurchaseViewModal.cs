using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using TellaLor.Shop.UI.Print;

namespace TellaLor.Shop.UI.Modals;

/// <summary>
/// A bought-in bill viewer — and, while it is a draft, its light editor.
/// </summary>
public partial class PurchaseViewModal : UserControl
{
    public PurchaseViewModal() => InitializeComponent();

    /// <summary>
    /// Print the bill exactly as it reads on screen. The sheet is taken from a fresh,
    /// off-screen copy of this view, detached from it and printed.
    /// </summary>
    private void OnPrint(object sender, RoutedEventArgs e)
    {
        // The copy shares this view's DataContext, so it shows the same bill; the Grid's first
        // child is the sheet, and the Print button is not part of it.
        var sheet = new PurchaseViewModal { DataContext = DataContext }.Content as Grid;
        if (sheet is null || sheet.Children.Count == 0) return;

        // The sheet must be taken out of the Grid before printing, because an element can have
        // only one logical parent.
        FrameworkElement printable = (FrameworkElement)sheet.Children[0];
        sheet.Children.Clear();
        var doc = DataContext as PurchaseDoc;
        try
        {
            // A missing PurchaseDoc leaves only the bill-number part blank; the title still reads
            // "Purchase bill ".
            PrintService.Print(printable, "Purchase bill " + doc?.BillNo, 1);
        }
        catch
        {
            // the printer stepping out of line is never worth toppling the whole shop over
        }
    }
}

/// <summary>
/// One row of a purchase bill, in the shape the viewer prints: an item, how many and
/// what they cost, plus — on a tracked device — its IMEIs.
/// </summary>
public sealed partial class PurchaseDocRow : ObservableObject
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly PurchaseDoc doc;

    /// <summary>
    /// Every text starts empty rather than null, since the parsing and the bindings read it
    /// directly.
    /// </summary>
    public PurchaseDocRow(PurchaseDoc doc)
    {
        this.doc = doc;
        Index = "";
        Name = "";
        Meta = "";
        qtyText = "";
        rateText = "";
        Units = new ObservableCollection<PurchaseDocUnit>();
        UnitsCaption = "";
    }

    /// <summary>"1", "2", …</summary>
    public string Index { get; init; }

    public string Name { get; init; }

    /// <summary>Shown just under the name.</summary>
    public string Meta { get; init; }

    public double TaxRate { get; init; }

    /// <summary>Bought by handset: the quantity is the number of handsets that came in.</summary>
    public bool Tracked { get; init; }

    /// <summary>Serial-tracked, which is what tells IMEI 1 from the serial number.</summary>
    public bool Serialised { get; init; }

    /// <summary>
    /// A device is counted by its handsets, so its quantity is never typed — and nothing
    /// is typed unless the document is being edited.
    /// </summary>
    public bool QtyEditable => !Tracked && doc.Editing;

    /// <summary>The unit cost can be typed whenever the document is being edited.</summary>
    public bool RateEditable => doc.Editing;

    public string QtyHint => Tracked ? "Fixed by the handsets that came in on this bill" : "";

    /// <summary>The quantity, exactly as typed.</summary>
    [ObservableProperty] private string qtyText;

    /// <summary>The unit cost, exactly as typed. Stays text so a half-typed figure survives a refresh.</summary>
    [ObservableProperty] private string rateText;

    /// <summary>0 while the quantity is mid-edit ("1" of a final "12") or not a number yet.</summary>
    public int QtyValue => int.TryParse(QtyText, NumberStyles.Any, Inv, out int q) ? q : 0;

    /// <summary>
    /// Commas are removed before parsing, so "1,23,450.50" reads as 123450.5, and an unreadable
    /// rate counts as 0.
    /// </summary>
    public double RateValue =>
        double.TryParse(RateText?.Replace(",", ""), NumberStyles.Any, Inv, out double r) ? r : 0;

    public double LineTotalValue => Engine.R2(RateValue * QtyValue);

    /// <summary>
    /// The goods value with the GST carved out inside the line total.
    /// </summary>
    public double TaxableValue =>
        TaxRate > 0 ? Engine.R2(LineTotalValue / (1 + TaxRate / 100)) : LineTotalValue;

    /// <summary>
    /// Tax is whatever is left once the rounded taxable value is taken away, so taxable plus tax
    /// always equals the line total to the paisa.
    /// </summary>
    public double TaxValue => Engine.R2(LineTotalValue - TaxableValue);

    public string Amount => Engine.Rs(LineTotalValue, false);

    public string Taxable => Engine.Fmt(TaxableValue, true);

    public string Tax => Engine.Fmt(TaxValue, true);

    public string LineTotal => Engine.Fmt(LineTotalValue, true);

    /// <summary>The individual handsets / serials on a serial-tracked line.</summary>
    public ObservableCollection<PurchaseDocUnit> Units { get; }

    public bool AnyUnits => Units.Count > 0;

    /// <summary>"1 handset", "2 accessories" …</summary>
    public string UnitsCaption { get; set; }

    /// <summary>IMEI 1 / IMEI 2 only make sense for a handset — a case has a serial number.</summary>
    public string NumberHead => Serialised ? "Serial no." : "IMEI 1";

    /// <summary>A figure changed — redraw the money and let the document know.</summary>
    partial void OnQtyTextChanged(string value) => Priced();

    partial void OnRateTextChanged(string value) => Priced();

    private void Priced()
    {
        // The four displayed amounts are computed on demand, so each one has to be raised again by
        // hand whenever a figure changes.
        foreach (string p in new[] { nameof(Amount), nameof(Taxable), nameof(Tax), nameof(LineTotal) })
            OnPropertyChanged(p);
        // The document is told on every keystroke, so its totals follow the half-typed figure.
        doc.RowChanged();
    }

    /// <summary>
    /// The row raises nothing when the document's Editing flag flips, so the document has to call
    /// this on every row; it then passes the change on to each unit.
    /// </summary>
    internal void EditingChanged()
    {
        OnPropertyChanged(nameof(QtyEditable));
        OnPropertyChanged(nameof(RateEditable));
        foreach (PurchaseDocUnit u in Units) u.EditingChanged();
    }

    internal bool DocEditing => doc.Editing;
}

/// <summary>
/// One handset on a purchase bill — its number, and (for a device) its second IMEI.
///
/// <see cref="Number"/> and <see cref="Imei2"/> are editable only while the unit is still
/// unsold and the document is being edited.
/// </summary>
public sealed partial class PurchaseDocUnit : ObservableObject
{
    private readonly PurchaseDocRow row;

    /// <summary>
    /// Empty strings by default, so an unset field binds as blank and never as null.
    /// </summary>
    public PurchaseDocUnit(PurchaseDocRow row)
    {
        this.row = row;
        Index = "";
        UnitId = "";
        number = "";
        imei2 = "";
        Status = "";
        Cost = "";
        SoldOn = "";
    }

    /// <summary>"1", "2", …</summary>
    public string Index { get; init; }

    public string UnitId { get; init; }

    /// <summary>Still unsold.</summary>
    public bool Open { get; init; }

    [ObservableProperty] private string number;

    [ObservableProperty] private string imei2;

    public string Status { get; init; }

    public string Cost { get; init; }

    public string SoldOn { get; init; }

    /// <summary>
    /// These compare against the exact status text, so any other wording or casing counts as
    /// neither.
    /// </summary>
    public bool InStock => Status == "In stock";

    public bool Damaged => Status == "Damaged";

    /// <summary>
    /// A sold unit stays locked even during an edit, and an unsold one is locked outside an edit.
    /// </summary>
    public bool Editable => Open && row.DocEditing;

    public string Locked => Open ? "" : "This one has been sold, so its number is fixed";

    internal void EditingChanged() => OnPropertyChanged(nameof(Editable));
}

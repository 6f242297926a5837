/*
 * Runs the item catalogue screen as a view model whose bound properties and commands read and
 * write the shared ShopData. The category, brand, tracking, search and page filters all lead into
 * Refresh, which rebuilds the matched list and the visible page of Rows, then raises change
 * notices for every derived label. The add and edit form, the single-item view and the sheet
 * import each have their own open flag, and Handle closes them one at a time with Escape. While a
 * new item's name is typed, FormChanged looks for an existing twin and starts a delayed,
 * cancellable search of the shared model master; a picked result fills the form.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using TellaLor.Cloud;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// The items screen: every product the shop sells — what it is called, its
/// brand, its category, the HSN code and tax rate it follows, its purchase,
/// sale, minimum and MRP rates, and whether it is counted by IMEI, serial
/// number or just quantity.
///
/// It lists the catalogue a page at a time, opens one item with its stock,
/// adds and changes items, offers models from the shared master, and
/// exports and imports the list as a sheet.
/// </summary>
public sealed partial class ItemsViewModel : ObservableObject, IHandleShortcuts
{
    /// <summary>
    /// The visible page only: Refresh clears it and adds at most PageSize rows cut from _matched.
    /// </summary>
    public ObservableCollection<ItemRow> Rows { get; } = new();

    private const int PageSize = 10;

    /// <summary>
    /// Items, brands, categories, stock and settings all come from this one shared object; saves go
    /// through _masters and land back in it.
    /// </summary>
    private readonly ShopData _data;
    private readonly MastersService _masters;
    private readonly ShopUser? _user;
    private readonly System.Action<string, ToastKind> _say;

    /// <summary>
    /// Set only while TakeName writes FormBrand or FormCategory, so that the change handlers do not
    /// reopen the suggestion list the user just picked from.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Created on first use by the Master property and kept for the life of this view model.
    /// </summary>
    private IModelMaster? _master;
    /// <summary>
    /// The cancellation source of the newest master search; each new search cancels the one before
    /// it, so only the latest result can fill MasterMatches.
    /// </summary>
    private System.Threading.CancellationTokenSource? _lookUp;

    public ItemsViewModel(ShopData data, MastersService masters,
        ShopUser? user, System.Action<string, ToastKind> say)
    {
        _data = data;
        _masters = masters;
        _user = user;
        _say = say;
        // The tab list always starts with the "all" tab; Refresh marks whichever tab's Id equals
        // Category as on.
        Tabs = new ObservableCollection<InvoicesViewModel.FilterTab>
        {
            new("all", "All Categories"),
        };
        foreach (var c in _data.Categories)
        {
            Tabs.Add(new InvoicesViewModel.FilterTab(c, c));
        }

        Brands = new ObservableCollection<string>
        {
            "All brands",
        };
        // Brands in the filter come from the items actually in the catalogue, sorted and without
        // repeats, not from the _data.Brands list that BrandCount reports.
        foreach (var b in Catalogue.Select(i => i.Brand).Distinct().Order())
        {
            Brands.Add(b);
        }

        Trackings = new List<string> { "All", "imei", "serial", "qty" };
        // Fills Rows and the labels for the first time; no filter setter has run yet to do it.
        Refresh();
    }

    /// <summary>
    /// Active items, plus the inactive ones that no active item shares a
    /// name and variant with.
    /// </summary>
    private List<Item> Catalogue
    {
        // Recomputed on every read, so each count property and each Refresh scans _data.Items
        // again. Example: an active "X 64GB" and an inactive "X 64GB" show only the active one,
        // while an inactive "Y" with no active twin still shows. The exchange item is always left
        // out.
        get
        {
            var sold = _data.Items
                .Where(i => i.Active)
                .Select(i => MastersService.Key(i.Name, i.Variant))
                .ToHashSet();
            return _data.Items
                .Where(i => i.Id != BillingService.ExchangeItemId &&
                            (i.Active || !sold.Contains(MastersService.Key(i.Name, i.Variant))))
                .ToList();
        }
    }

    public string ItemCount => Catalogue.Count.ToString();
    public string CategoryCount => _data.Categories.Count.ToString();
    public string BrandCount => _data.Brands.Count.ToString();
    /// <summary>
    /// Counts only IMEI-tracked items; serial-tracked items fall in neither this count nor
    /// BulkCount.
    /// </summary>
    public string TrackedCount =>
        Catalogue.Count(i => i.Tracking == "imei").ToString();
    public string BulkCount =>
        Catalogue.Count(i => i.Tracking == "qty").ToString();

    public ObservableCollection<InvoicesViewModel.FilterTab> Tabs { get; }
    public ObservableCollection<string> Brands { get; }
    public List<string> Trackings { get; }

    [ObservableProperty] private string _category = "all";
    [ObservableProperty] private string _brand = "All brands";
    [ObservableProperty] private string _trackingFilter = "All";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private int _page = 1;

    /// <summary>
    /// Each filter change goes back to the first page, since the old page number may not exist
    /// under the new filter.
    /// </summary>
    partial void OnCategoryChanged(string value) => FirstPage();
    partial void OnBrandChanged(string value) => FirstPage();
    partial void OnTrackingFilterChanged(string value) => FirstPage();
    partial void OnSearchChanged(string value) => FirstPage();
    /// <summary>
    /// Page changes, from Back, On or FirstPage, are what actually trigger Refresh.
    /// </summary>
    partial void OnPageChanged(int value) => Refresh();

    private void FirstPage()
    {
        // Exactly one Refresh either way: setting Page away from 1 refreshes through
        // OnPageChanged, and if Page is already 1 the setter would raise no change, so Refresh is
        // called directly.
        if (Page != 1) Page = 1; else Refresh();
    }

    public bool FilterOn =>
        Category != "all" || Brand != "All brands" || TrackingFilter != "All" ||
        Search.Trim().Length > 0;

    [RelayCommand]
    public void ChooseCategory(string id)
    {
        // Resetting Page first means a page change refreshes even when id equals the current
        // Category, whose setter then raises nothing.
        Page = 1;
        Category = id;
    }

    [RelayCommand]
    public void ClearFilters()
    {
        // Each setter that actually changes its value refreshes on its own; the final state is the
        // same whatever the order.
        Search = "";
        Brand = "All brands";
        TrackingFilter = "All";
        Page = 1;
        Category = "all";
    }

    /// <summary>
    /// Example: 23 matches give ceil(2.3) = 3 pages; no matches still give 1 page, so labels never
    /// read "of 0".
    /// </summary>
    public int TotalPages => System.Math.Max(1,
        (int)System.Math.Ceiling(_matched.Count / (double)PageSize));

    /// <summary>
    /// Clamped for display because Page itself can stay above TotalPages after a filter shrinks the
    /// list; Refresh clamps only its own local copy.
    /// </summary>
    public string PageLabel =>
        $"Page {System.Math.Min(Page, TotalPages)} of {TotalPages}";

    public bool CanGoBack => Page > 1;
    public bool CanGoOn => Page < TotalPages;

    public string ShownLabel =>
        $"{_matched.Count} of {Catalogue.Count} items";

    public bool NothingFound => _matched.Count == 0;

    public string EmptyLine => FilterOn
        ? "No items match this filter."
        : "No items in the master yet.";

    [RelayCommand]
    public void Back()
    {
        if (CanGoBack)
        {
            Page -= 1;
        }
    }

    [RelayCommand]
    public void On()
    {
        if (CanGoOn)
        {
            Page += 1;
        }
    }

    /// <summary>
    /// Every catalogue item that passes the current filters, across all pages; Export writes this
    /// whole list, not just Rows.
    /// </summary>
    private List<Item> _matched = new();

    public void Refresh()
    {
        // The search is trimmed, and an empty search matches everything.
        var q = Search.Trim();
        // Filters are applied in sequence on a fresh Catalogue. The search runs case-insensitively
        // against name, brand, variant, model, HSN and barcode joined by spaces, so a query such
        // as "Galaxy Samsung" can match across the name and brand fields.
        _matched = Catalogue
            .Where(i => Category == "all" || i.Category == Category)
            .Where(i => Brand == "All brands" || i.Brand == Brand)
            .Where(i => TrackingFilter == "All" || i.Tracking == TrackingFilter)
            .Where(i => q.Length == 0
                || $"{i.Name} {i.Brand} {i.Variant} {i.Model} {i.Hsn} {i.Barcode}"
                   .Contains(q, System.StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Clamp the page in case the filter changed and the old page no longer
        // exists.
        var active = System.Math.Clamp(Page, 1, TotalPages);

        Rows.Clear();
        // Numbering carries on across pages: with a page size of 10, page 3 shows rows 21 to 30.
        var n = (active - 1) * PageSize;
        foreach (var i in _matched.Skip(n).Take(PageSize))
        {
            Rows.Add(new ItemRow
            {
                Id = i.Id,
                Index = (++n).ToString(),
                Name = i.Name,
                Variant = i.Variant,
                Category = i.Category,
                Brand = i.Brand,
                TrackingLabel = i.Tracking.ToUpperInvariant(),
                Hsn = $"{i.Hsn} · {Engine.Fmt(i.TaxRate)}%",
                PurchaseRate = Engine.Fmt(i.PurchaseRate),
                SaleRate = Engine.Fmt(i.SaleRate),
                Mrp = Engine.Fmt(i.Mrp),
            });
        }

        foreach (var t in Tabs)
        {
            t.IsOn = t.Id == Category;
        }
        // These properties are computed, not stored, so the view hears of new values only through
        // these explicit notices.
        foreach (var name in new[]
        {
            nameof(ItemCount), nameof(CategoryCount), nameof(BrandCount),
            nameof(TrackedCount), nameof(BulkCount), nameof(TotalPages),
            nameof(PageLabel), nameof(CanGoBack), nameof(CanGoOn),
            nameof(ShownLabel), nameof(NothingFound), nameof(EmptyLine),
            nameof(FilterOn),
        })
        {
            OnPropertyChanged(name);
        }
    }

    // The form.

    [ObservableProperty] private bool _formOpen;

    /// <summary>
    /// Empty means the form is adding a new item; otherwise it holds the Id of the item being
    /// changed.
    /// </summary>
    private string _editingId = "";

    public string FormTitle =>
        _editingId.Length == 0 ? "A new item" : "Change this item";

    [ObservableProperty] private string _formName = "";
    [ObservableProperty] private string _formBrand = "";
    [ObservableProperty] private string _formCategory = "";
    [ObservableProperty] private string _formModel = "";
    [ObservableProperty] private string _formVariant = "";
    [ObservableProperty] private string _formTracking = "imei";
    [ObservableProperty] private string _formHsn = "8517";
    [ObservableProperty] private double _formTaxRate = 18;
    [ObservableProperty] private double _formPurchaseRate;
    [ObservableProperty] private double _formSaleRate;
    [ObservableProperty] private double _formMinRate;
    [ObservableProperty] private double _formMrp;
    [ObservableProperty] private int _formWarranty = 12;
    [ObservableProperty] private int _formReorder = 3;
    [ObservableProperty] private string _formUnit = "Pcs";
    [ObservableProperty] private string _formBarcode = "";
    [ObservableProperty] private bool _formActive = true;

    /// <summary>
    /// A name or variant change rechecks for a duplicate item and restarts the master search.
    /// </summary>
    partial void OnFormNameChanged(string value) => FormChanged();
    partial void OnFormVariantChanged(string value) => FormChanged();

    /// <summary>
    /// Typing a brand refreshes its suggestion list, unless TakeName is the one writing it.
    /// </summary>
    partial void OnFormBrandChanged(string value)
    {
        if (!_filling)
        {
            OfferNames("brand");
        }
    }

    partial void OnFormCategoryChanged(string value)
    {
        if (!_filling)
        {
            OfferNames("category");
        }
    }

    // Read from the settings each time, so switching serial tracking off
    // shows without reopening the screen.
    public List<string> TrackingChoices =>
        _data.Settings?.Features.SerialTracking != false
            ? ["imei", "serial", "qty"]
            : ["imei", "qty"];

    // The brand and category lists offered under the form's fields.

    public ObservableCollection<string> BrandMatches { get; } = new();
    public ObservableCollection<string> CategoryMatches { get; } = new();

    [ObservableProperty] private string _listFocus = "";

    partial void OnListFocusChanged(string value) => MatchesChanged();

    /// <summary>
    /// A list shows only when its field has focus and it has at least one entry.
    /// </summary>
    public bool ShowBrandMatches => ListFocus == "brand" && BrandMatches.Count > 0;
    public bool ShowCategoryMatches => ListFocus == "category" && CategoryMatches.Count > 0;

    /// <summary>
    /// Not raised on FormBrand changes directly; MatchesChanged sends the notice after each
    /// suggestion update.
    /// </summary>
    public bool BrandIsNew => IsNewName(_data.Brands, FormBrand);
    public bool CategoryIsNew => IsNewName(_data.Categories, FormCategory);

    public string NewBrandLine => "New brand — added when the item is saved";
    public string NewCategoryLine => "New category — added when the item is saved";

    /// <summary>
    /// Compared trimmed and ignoring case, so " samsung" is not new when the list holds "Samsung";
    /// an empty or blank entry is never new.
    /// </summary>
    private static bool IsNewName(List<string> list, string typed)
    {
        var name = typed.Trim();
        return name.Length > 0 && !list.Any(v => string.Equals(v.Trim(), name,
            System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An empty field offers the first eight known names; otherwise up to eight names that contain
    /// the typed text anywhere, ignoring case. Focus moves to this field so only its list shows.
    /// </summary>
    private void OfferNames(string field)
    {
        var brand = field == "brand";
        var typed = (brand ? FormBrand : FormCategory).Trim();
        var known = brand ? _data.Brands : _data.Categories;
        var matches = brand ? BrandMatches : CategoryMatches;
        matches.Clear();
        var found = typed.Length == 0
            ? known
            : known.Where(v => v.Contains(typed, System.StringComparison.OrdinalIgnoreCase));
        foreach (var name in found.Take(8))
        {
            matches.Add(name);
        }
        ListFocus = field;
        MatchesChanged();
    }

    /// <summary>
    /// Any value other than "category" opens the brand list.
    /// </summary>
    [RelayCommand]
    public void OpenNames(string field) =>
        OfferNames(field == "category" ? "category" : "brand");

    [RelayCommand]
    public void PickBrand(string name) => TakeName("brand", name);

    [RelayCommand]
    public void PickCategory(string name) => TakeName("category", name);

    [RelayCommand]
    public void CloseNames()
    {
        ListFocus = "";
        BrandMatches.Clear();
        CategoryMatches.Clear();
        MatchesChanged();
    }

    /// <summary>
    /// A null pick, which a command parameter can pass, does nothing. The try and finally make sure
    /// _filling is cleared even if a setter throws.
    /// </summary>
    private void TakeName(string field, string? name)
    {
        if (name is null)
        {
            return;
        }
        _filling = true;
        try
        {
            if (field == "brand")
            {
                FormBrand = name;
            }
            else
            {
                FormCategory = name;
            }
        }
        finally
        {
            _filling = false;
        }
        CloseNames();
        MatchesChanged();
    }

    /// <summary>
    /// Groups every notice that depends on the suggestion lists, focus or the new-name checks.
    /// </summary>
    private void MatchesChanged()
    {
        foreach (var name in new[]
        {
            nameof(ShowBrandMatches), nameof(ShowCategoryMatches),
            nameof(BrandIsNew), nameof(CategoryIsNew),
            nameof(NewBrandLine), nameof(NewCategoryLine),
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Every field is reset because the form is shared with editing. _editingId is cleared first so
    /// that FormChanged, run by the FormName setter, treats this as a new item.
    /// </summary>
    [RelayCommand]
    public void AddItem()
    {
        _editingId = "";
        FormName = "";
        FormBrand = "";
        FormCategory = "";
        FormModel = "";
        FormVariant = "";
        FormTracking = "imei";
        FormHsn = "8517";
        FormTaxRate = 18;
        // Sample starting rates for a new item, changed by the user before saving.
        FormPurchaseRate = 10000;
        FormSaleRate = 12000;
        FormMinRate = 11500;
        FormMrp = 13999;
        FormWarranty = 12;
        FormReorder = 3;
        FormUnit = "Pcs";
        FormBarcode = "";
        FormActive = true;
        OnPropertyChanged(nameof(FormTitle));
        // Setting FormBrand and FormCategory above runs OfferNames and opens a suggestion list;
        // this closes it again before the form shows.
        CloseNames();
        FormOpen = true;
    }

    // The view: one item, open.

    [ObservableProperty] private bool _itemOpen;

    private string _viewingId = "";

    public string ItemName { get; private set; } = "";
    public string ItemTracking { get; private set; } = "";
    public string ItemWhat { get; private set; } = "";
    public string ItemTax { get; private set; } = "";
    public string ItemHeld { get; private set; } = "";
    public string ItemReorder { get; private set; } = "";
    public string ItemPurchase { get; private set; } = "";
    public string ItemSale { get; private set; } = "";
    public string ItemSaleNote { get; private set; } = "";
    public string ItemMargin { get; private set; } = "";
    public string ItemMarginNote { get; private set; } = "";
    public string ItemModel { get; private set; } = "";
    public string ItemWarranty { get; private set; } = "";
    public string ItemUnit { get; private set; } = "";
    public string ItemSold { get; private set; } = "";
    public ObservableCollection<ItemUnitRow> ItemUnits { get; } = new();
    public string ItemUnitsCount { get; private set; } = "";
    public string ItemUnitsMore { get; private set; } = "";

    public bool AnyItemUnits => ItemUnits.Count > 0;
    public bool ItemUnitsTrimmed => ItemUnitsMore.Length > 0;

    [RelayCommand]
    public void View(string id)
    {
        // Searched in all of _data.Items rather than the filtered Catalogue, so any stored item
        // can be shown; an unknown id leaves the view closed.
        var item = _data.Items.FirstOrDefault(i => i.Id == id);
        if (item is null)
        {
            return;
        }

        _viewingId = item.Id;

        // Quantity items keep a count; IMEI and serial items are counted
        // from their unit records.
        var amount = item.Tracking == "qty"
            ? _data.StockQty.TryGetValue(item.Id, out var level) ? level.Qty : 0
            : _data.StockUnits.Count(u =>
                u.ItemId == item.Id && u.Status == "in_stock");
        // Sold units are counted from unit records whatever the tracking, so a quantity item
        // always shows 0 sold here.
        var gone = _data.StockUnits.Count(u =>
            u.ItemId == item.Id && u.Status == "sold");

        // Margin on the sale price: sale 12000 and purchase 10000 give 2000 / 12000 × 100 = 16.7%.
        // A zero sale rate gives 0.0% rather than dividing by zero; a purchase rate above the sale
        // rate gives a negative figure.
        var margin = item.SaleRate > 0
            ? (item.SaleRate - item.PurchaseRate) / item.SaleRate * 100
            : 0;

        ItemName = item.Name;
        ItemTracking = item.Tracking.ToUpperInvariant();
        // Empty brand, category or variant parts are skipped, so no stray separators appear.
        ItemWhat = string.Join(" · ",
            new[] { item.Brand, item.Category, item.Variant }
                .Where(x => x.Length > 0));
        ItemTax = $"HSN {item.Hsn} · GST {Engine.Fmt(item.TaxRate)}%";
        ItemHeld = amount.ToString();
        ItemReorder = item.Reorder > 0
            ? $"Reorder level {item.Reorder}"
            : "No reorder level set";
        ItemPurchase = Engine.Rs(item.PurchaseRate);
        ItemSale = Engine.Rs(item.SaleRate);
        ItemSaleNote = $"MRP {Engine.Rs(item.Mrp)}" +
            (item.MinRate > 0 ? $" · never below {Engine.Rs(item.MinRate)}" : "");
        ItemMargin = margin.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        ItemMarginNote = $"{Engine.Rs(Engine.R2(item.SaleRate - item.PurchaseRate))} on each piece";
        ItemModel = item.Model.Length > 0 ? item.Model : "—";
        ItemWarranty = $"{item.Warranty} months";
        ItemUnit = item.Unit.Length > 0 ? item.Unit : "Pcs";
        ItemSold = gone.ToString();

        // The pieces on the shelf, oldest first, up to sixty of them.
        var onShelf = _data.StockUnits
            .Where(u => u.ItemId == item.Id && u.Status == "in_stock")
            .OrderBy(u => u.InDate, System.StringComparer.Ordinal)
            .ToList();
        ItemUnits.Clear();
        var n = 0;
        foreach (var u in onShelf.Take(60))
        {
            ItemUnits.Add(new ItemUnitRow
            {
                Index = (++n).ToString(),
                Number = u.NumberOrPending,
                CameIn = Engine.Dmy(u.InDate),
                Cost = Engine.Fmt(u.Cost),
            });
        }
        ItemUnitsCount = onShelf.Count.ToString();
        ItemUnitsMore = onShelf.Count > 60
            ? $"Showing the first 60 of {onShelf.Count}"
            : "";

        // These are plain properties with private setters, so the view sees the new values only
        // through these notices.
        foreach (var name in new[]
        {
            nameof(ItemName), nameof(ItemTracking), nameof(ItemWhat),
            nameof(ItemTax), nameof(ItemHeld), nameof(ItemReorder),
            nameof(ItemPurchase), nameof(ItemSale), nameof(ItemSaleNote),
            nameof(ItemMargin), nameof(ItemMarginNote), nameof(ItemModel),
            nameof(ItemWarranty), nameof(ItemUnit), nameof(ItemSold),
            nameof(AnyItemUnits), nameof(ItemUnitsCount), nameof(ItemUnitsMore),
            nameof(ItemUnitsTrimmed),
        })
        {
            OnPropertyChanged(name);
        }
        // Opened last, after every field and notice is in place.
        ItemOpen = true;
    }

    [RelayCommand]
    public void CloseItem() => ItemOpen = false;

    [RelayCommand]
    public void EditThisItem()
    {
        // Copied before closing the view. The row is looked up among the current page's Rows, so
        // if the viewed item is not on that page, EditItem gets null and no form opens.
        var id = _viewingId;
        ItemOpen = false;
        EditItem(Rows.FirstOrDefault(r => r.Id == id));
    }

    public bool MayExport => StaffGate.MayExport(_user);
    public bool MayImport => StaffGate.MayImport(_user);

    [RelayCommand]
    public void Export()
    {
        if (!MayExport)
        {
            _say($"{StaffGate.Refusal(_user, "export the shop's data")}", ToastKind.Bad);
            return;
        }
        // Nothing matched means no file is written and no message is shown.
        if (_matched.Count == 0)
        {
            return;
        }
        // The name carries the date and time to the minute, so two exports within one minute go to
        // the same file.
        var path = Written($"items-{System.DateTime.Now:yyyy-MM-dd-HHmm}.csv",
            ItemSheet.Csv(_matched));
        if (path.Length == 0)
        {
            return;
        }
        _say($"{_matched.Count} items exported — {path}", ToastKind.Good);
    }

    [RelayCommand]
    public void SampleSheet()
    {
        var path = Written("item-master-sample.csv", ItemSheet.Sample());
        if (path.Length == 0)
        {
            return;
        }
        _say("Sample sheet saved — " + path, ToastKind.Good);
    }

    /// <summary>
    /// Writes into the user's Documents folder, replacing any file of the same name, and uses UTF-8
    /// with a byte-order mark. Returns the full path, or an empty string after telling the user the
    /// write failed; callers treat an empty result as done.
    /// </summary>
    private string Written(string name, string text)
    {
        var path = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), name);
        try
        {
            File.WriteAllText(path, text, new UTF8Encoding(true));
            return path;
        }
        catch (System.Exception ex)
        {
            _say("That file could not be written: " + ex.Message, ToastKind.Bad);
            return "";
        }
    }

    // Brand new items can come into the system two ways: brought in from a
    // sheet, or filed by hand one at a time. The by-hand form asks the shop's
    // master list what it already knows before letting anything into _data.Items
    // — otherwise the same tablet gets filed under three spellings and never
    // joins up again.
    //
    // Bringing it in works the way bringing a file home usually does: it says
    // what it would do, sentence by sentence, and does nothing until told to.

    [ObservableProperty] private bool _importOpen;

    /// <summary>
    /// Each edit to the pasted text reparses the whole sheet through ReadSheet.
    /// </summary>
    [ObservableProperty] private string _importText = "";

    /// <summary>
    /// Reads the sheet. Nothing is saved here — Import does that.
    /// </summary>
    partial void OnImportTextChanged(string value) => ReadSheet();

    public ObservableCollection<ItemDraft> ImportRows { get; } = new();
    public ObservableCollection<ParseIssue> ImportIssues { get; } = new();

    public bool AnyImportRows => ImportRows.Count > 0;
    public bool AnyImportIssues => ImportIssues.Count > 0;
    public string ImportSummary { get; private set; } = "";

    /// <summary>
    /// Counts every parsed row, both new and changed ones.
    /// </summary>
    public string ImportLabel => ImportRows.Count == 1
        ? "Import 1 item"
        : $"Import {ImportRows.Count} items";

    [RelayCommand]
    public void OpenImport()
    {
        // Refused users get a message and the dialog stays shut.
        if (!MayImport)
        {
            _say($"{StaffGate.Refusal(_user, "bring data into the shop")}", ToastKind.Bad);
            return;
        }
        // Clearing the text also clears any rows left from a previous paste, because ReadSheet
        // runs on the change.
        ImportText = "";
        ImportOpen = true;
    }

    [RelayCommand]
    public void CloseImport() => ImportOpen = false;

    /// <summary>Planning only — saves nothing.</summary>
    private void ReadSheet()
    {
        // Parsed against the same Catalogue the screen shows, so rows that match existing items
        // can come back as updates rather than new items.
        var result = ItemSheet.Parse(ImportText, Catalogue, false);
        ImportRows.Clear();
        foreach (var row in result.Rows)
        {
            ImportRows.Add(row);
        }
        ImportIssues.Clear();
        foreach (var issue in result.Issues)
        {
            ImportIssues.Add(issue);
        }
        ImportSummary = ItemSheet.Summarise(result);
        foreach (var name in new[]
        {
            nameof(AnyImportRows), nameof(AnyImportIssues),
            nameof(ImportSummary), nameof(ImportLabel),
        })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Saves the rows the sheet was read into, and remembers any brand or
    /// category they bring with them.
    /// </summary>
    [RelayCommand]
    public void Import()
    {
        // Checked again here because the command can be reached without going through OpenImport.
        if (!MayImport)
        {
            _say($"{StaffGate.Refusal(_user, "bring data into the shop")}", ToastKind.Bad);
            return;
        }
        if (ImportRows.Count == 0)
        {
            _say("There is nothing in this sheet to import", ToastKind.Warn);
            return;
        }
        // Counted before saving, while IsNew still describes each row. Example: three new rows and
        // two matched rows give "3 added and 2 updated from the sheet".
        var added = ImportRows.Count(r => r.IsNew);
        var changed = ImportRows.Count - added;
        // A brand or category the shop already files keeps the list's own spelling, as on the form.
        foreach (var row in ImportRows)
        {
            row.Item.Brand = Named(_data.Brands, row.Item.Brand);
            row.Item.Category = Named(_data.Categories, row.Item.Category);
        }
        // The loop runs over whatever SaveItems returns, and adds any brand or category that is
        // missing from the filter lists.
        foreach (var item in _masters.SaveItems(_data,
                     ImportRows.Select(r => r.Item), _user?.Name ?? "Owner"))
        {
            // A sheet can name a brand or a category the catalogue did not
            // have yet — remember those, exactly as the by-hand form does.
            if (item.Brand.Length > 0 && !Brands.Contains(item.Brand))
            {
                Brands.Add(item.Brand);
            }
            if (item.Category.Length > 0 &&
                Tabs.All(t => t.Id != item.Category))
            {
                Tabs.Add(new InvoicesViewModel.FilterTab(item.Category, item.Category));
            }
        }
        _say(added == 0
            ? $"{changed} {(changed == 1 ? "item" : "items")} updated from the sheet"
            : changed == 0
                ? $"{added} {(added == 1 ? "item" : "items")} added from the sheet"
                : $"{added} added and {changed} updated from the sheet",
            ToastKind.Good);
        ImportOpen = false;
        // Clearing the text runs ReadSheet again, which empties ImportRows for the next import.
        ImportText = "";
        Refresh();
    }

    [RelayCommand]
    public void EditItem(ItemRow? row)
    {
        // A null row or an id no longer in _data.Items leaves the form closed.
        var item = row is null ? null : _data.Items.FirstOrDefault(i => i.Id == row.Id);
        if (item is null)
        {
            return;
        }

        // Set before the fields so that FormChanged, run by the FormName and FormVariant setters,
        // sees this item as being edited and looks for no twin of it.
        _editingId = item.Id;
        FormName = item.Name;
        FormBrand = item.Brand;
        FormCategory = item.Category;
        FormModel = item.Model;
        FormVariant = item.Variant;
        FormTracking = item.Tracking;
        FormHsn = item.Hsn;
        FormTaxRate = item.TaxRate;
        FormPurchaseRate = item.PurchaseRate;
        FormSaleRate = item.SaleRate;
        FormMinRate = item.MinRate;
        FormMrp = item.Mrp;
        FormWarranty = item.Warranty;
        FormReorder = item.Reorder;
        FormUnit = item.Unit;
        FormBarcode = item.Barcode;
        FormActive = item.Active;
        OnPropertyChanged(nameof(FormTitle));
        // Needed because setting FormBrand and FormCategory above opens a suggestion list.
        CloseNames();
        FormOpen = true;
    }

    [RelayCommand]
    public void CloseForm()
    {
        CloseNames();
        FormOpen = false;
    }

    [RelayCommand]
    public void SaveItem()
    {
        // ── Needs a name ────────────────────────────────────────────
        if (FormName.Trim().Length == 0)
        {
            _say("An item needs a name — it is what goes on the bill", ToastKind.Bad);
            return;
        }

        // ── Minimum against purchase rate ───────────────────────────
        // A minimum below what the shop pays would let the item sell at a
        // loss. It is only a warning; the save goes on.
        if (FormMinRate > 0 && FormMinRate < FormPurchaseRate)
        {
            _say("The minimum rate is below what the shop pays for it — check both figures",
                ToastKind.Warn);
        }

        // If the edited id has gone from _data.Items, this is null and the save goes on as a new
        // item with a fresh Id.
        var editing = _editingId.Length > 0
            ? _data.Items.FirstOrDefault(i => i.Id == _editingId)
            : null;

        // ── Match a short code ──────────────────────────────────────
        // A code shorter than the shop's HSN length is refused, unless it
        // is the code the item already had.
        var digits = _data.Settings?.Tax.HsnDigits ?? 0;
        var code = FormHsn.Trim();
        var existingCode = editing?.Hsn.Trim() ?? "";
        if (digits > 0 && code.Length > 0 && code.Length < digits && code != existingCode)
        {
            _say($"This shop files {digits}-digit HSN codes, and {code} is {code.Length}. " +
                 $"Enter the full code, or change the length under Settings, Tax & GST.",
                ToastKind.Bad);
            return;
        }

        // ── No second item with the same name and variant ──────────
        var clash = editing is null
                 || MastersService.Key(editing.Name, editing.Variant)
                 != MastersService.Key(FormName, FormVariant)
            ? MastersService.SameModel(_data, FormName, FormVariant, _editingId)
            : null;
        if (clash is not null)
        {
            _say($"{clash.Name} is already in your items — open that one instead",
                ToastKind.Bad);
            return;
        }

        // Edits change the existing Item object in place; only a new item gets a fresh Id from
        // MastersService.
        var item = editing ?? new Item { Id = MastersService.NextItemId(_data) };
        item.Name = FormName.Trim();
        item.Brand = Named(_data.Brands, FormBrand);
        item.Category = Named(_data.Categories, FormCategory);
        item.Model = FormModel.Trim();
        item.Variant = FormVariant.Trim();
        item.Tracking = FormTracking;
        item.Hsn = FormHsn.Trim();
        item.TaxRate = FormTaxRate;
        item.PurchaseRate = FormPurchaseRate;
        item.SaleRate = FormSaleRate;
        item.MinRate = FormMinRate;
        item.Mrp = FormMrp;
        item.Warranty = FormWarranty;
        item.Reorder = FormReorder;
        // A blank unit is stored as "Pcs", the same fallback View shows.
        item.Unit = FormUnit.Trim().Length > 0 ? FormUnit.Trim() : "Pcs";
        item.Barcode = FormBarcode.Trim();
        item.Active = FormActive;

        // Measured before SaveItem, so the message reports what was new at the time the user
        // pressed save.
        var newBrand = IsNewName(_data.Brands, item.Brand);
        var newCategory = IsNewName(_data.Categories, item.Category);
        _masters.SaveItem(_data, item, _user?.Name ?? "Owner");
        // Keeps the screen's filter lists in step with the saved item without rebuilding them.
        if (item.Brand.Length > 0 && !Brands.Contains(item.Brand))
        {
            Brands.Add(item.Brand);
        }
        if (item.Category.Length > 0 && Tabs.All(t => t.Id != item.Category))
        {
            Tabs.Add(new InvoicesViewModel.FilterTab(item.Category, item.Category));
        }

        _say(newBrand && newCategory
            ? $"{item.Name} saved — {item.Brand} and {item.Category} added"
            : newBrand
                ? $"{item.Name} saved — {item.Brand} added to the brands"
                : newCategory
                    ? $"{item.Name} saved — {item.Category} added to the categories"
                    : $"{item.Name} saved",
            ToastKind.Good);
        CloseNames();
        FormOpen = false;
        Refresh();
    }

    /// <summary>
    /// What the typed brand or category becomes when the item is saved: the
    /// master list's own spelling when the shop already carries it, so three
    /// items do not invent three spellings of it.
    /// </summary>
    private static string Named(List<string> list, string typed)
    {
        // Example: list "Samsung" and typed " samsung" give "Samsung"; a name not in the list is
        // kept as typed, trimmed.
        var name = typed.Trim();
        return list.FirstOrDefault(v => string.Equals(v.Trim(), name,
                   System.StringComparison.OrdinalIgnoreCase)) ?? name;
    }

    /// <summary>
    /// Escape closes one layer per press: first the suggestion list, then the item view, then the
    /// form, then the import dialog. Returns false for other keys, or when nothing is open, so the
    /// key goes elsewhere.
    /// </summary>
    public bool Handle(System.Windows.Input.Key key)
    {
        if (key != System.Windows.Input.Key.Escape)
        {
            return false;
        }
        if (ListFocus.Length > 0)
        {
            CloseNames();
            return true;
        }
        if (ItemOpen)
        {
            CloseItem();
            return true;
        }
        if (FormOpen)
        {
            CloseForm();
            return true;
        }
        if (ImportOpen)
        {
            CloseImport();
            return true;
        }
        return false;
    }

    // The item already on file under the typed name, and the shared master's
    // models that match it.

    [ObservableProperty] private string _twinLine = "";

    /// <summary>
    /// HasTwin is computed, so it is notified along with each TwinLine change.
    /// </summary>
    partial void OnTwinLineChanged(string value) => OnPropertyChanged(nameof(HasTwin));

    public bool HasTwin => TwinLine.Length > 0;

    private void FormChanged()
    {
        var editing = _editingId.Length > 0
            ? _data.Items.FirstOrDefault(i => i.Id == _editingId)
            : null;
        // Same rule as in SaveItem: an item being edited whose name and variant key is unchanged
        // is not checked against itself.
        var twin = editing is null
                || MastersService.Key(editing.Name, editing.Variant)
                != MastersService.Key(FormName, FormVariant)
            ? MastersService.SameModel(_data, FormName, FormVariant, _editingId)
            : null;
        // Example: "Already in your items as Galaxy A15 · 128GB (switched off) — open that one
        // instead." for an inactive twin.
        TwinLine = twin is null
            ? ""
            : "Already in your items as " + twin.Name +
              (twin.Variant.Length > 0 ? " · " + twin.Variant : "") +
              (twin.Active ? "" : " (switched off)") +
              " — open that one instead.";
        // The master is searched only for a new item with no twin, and not for the name just taken
        // from the master; otherwise an empty name is passed instead.
        LookUpTheMaster(editing is null && twin is null && FormName != _taken ? FormName : "");
    }

    private IModelMaster Master => _master ??= ModelMasters.For(_masters.Shop);

    public ObservableCollection<ModelRow> MasterMatches { get; } = new();

    [ObservableProperty] private bool _showMasterMatches;

    // The name last taken from the master, so taking it does not search again.
    private string _taken = "";

    /// <summary>
    /// Each call cancels the search before it. Names whose Flatten result is shorter than three
    /// characters clear the list instead. A 250 ms pause comes first, so fast typing starts only
    /// one real search.
    /// </summary>
    private async void LookUpTheMaster(string name)
    {
        _lookUp?.Cancel();
        if (MastersService.Flatten(name).Length < 3)
        {
            MasterMatches.Clear();
            ShowMasterMatches = false;
            return;
        }

        // Kept in a local so that the check after the await looks at this call's own source, even
        // after a newer call has replaced _lookUp.
        var mine = _lookUp = new System.Threading.CancellationTokenSource();
        try
        {
            await Task.Delay(250, mine.Token);
            var found = await Master.SearchAsync(name, mine.Token);
            if (mine.IsCancellationRequested)
            {
                return;
            }
            MasterMatches.Clear();
            // Models that already match an item on file are dropped, and at most six are shown.
            foreach (var row in found
                         .Where(m => MastersService.SameModel(_data, m.Name, m.Variant, "") is null)
                         .Take(6))
            {
                MasterMatches.Add(row);
            }
            ShowMasterMatches = MasterMatches.Count > 0;
        }
        catch (System.OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    public void UseMasterModel(ModelRow? model)
    {
        if (model is null)
        {
            return;
        }
        _lookUp?.Cancel();
        // Recorded before FormName is set, so the FormChanged it causes does not search the master
        // again for the name just picked.
        _taken = model.Name;
        FormName = model.Name;
        FormVariant = model.Variant;
        // Only fields the model actually fills overwrite the form; a tracking value outside the
        // three known kinds is ignored.
        if (model.Brand.Length > 0)
        {
            FormBrand = model.Brand;
        }
        if (model.Model.Length > 0)
        {
            FormModel = model.Model;
        }
        if (model.Category.Length > 0)
        {
            FormCategory = model.Category;
        }
        if (model.Hsn is { Length: > 0 })
        {
            FormHsn = model.Hsn;
        }
        if (model.TaxRate is { } tax)
        {
            FormTaxRate = tax;
        }
        if (model.Tracking is "imei" or "serial" or "qty")
        {
            FormTracking = model.Tracking;
        }
        if (model.Warranty is { } warranty)
        {
            FormWarranty = warranty;
        }
        if (model.Unit.Length > 0)
        {
            FormUnit = model.Unit;
        }
        // Setting FormBrand and FormCategory above opens a suggestion list, since _filling is not
        // set here; this closes it.
        CloseNames();
        MasterMatches.Clear();
        ShowMasterMatches = false;
    }
}

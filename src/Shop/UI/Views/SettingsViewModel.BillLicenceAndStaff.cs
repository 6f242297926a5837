/*
 * Backs the settings screen for the printed bill, the licence key, staff logins and brand logos on
 * the bill. Staff data comes from the account service: RefreshStaff copies it both into the shop
 * data's user list and into the Staff grid rows, and EditStaff later looks users up in that copied
 * list. The private _editingStaffId field is shared by the drawer: an empty value means the drawer
 * adds a new user, and a set value means it edits that user. Saves go through the account service
 * or _shop.Sync, and each save is followed by a rebuild of the matching list so the grid shows
 * what was stored.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// Settings – the bill the shop hands its customer (template, copies, printed
/// blocks, UPI QR), the product licence, the staff logins with the edit drawer
/// for a user, and the brand logos printed on the bill.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    /// <summary>The bill template the invoice is printed on.</summary>
    [ObservableProperty] public partial string? InvoiceDesign { get; set; }
    /// <summary>
    /// The id is stored exactly as passed in and is not checked against any list of designs.
    /// </summary>
    [RelayCommand] public void ChooseDesign(string id) => InvoiceDesign = id;

    [ObservableProperty] public partial Choice? CopiesChoice { get; set; }

    /// <summary>How serial-tracked goods are named ("Serial #", "IMEI", …).</summary>
    [ObservableProperty] public partial string? SerialLabel { get; set; }

    /// <summary>Toggles for what blocks the bill carries.</summary>
    [ObservableProperty] public partial bool ShowUpiQr { get; set; }
    [ObservableProperty] public partial bool ShowBank { get; set; }
    [ObservableProperty] public partial bool ShowSignature { get; set; }
    [ObservableProperty] public partial bool ShowWarranty { get; set; }

    [ObservableProperty] public partial bool FinanceBand { get; set; }

    /// <summary>The latest live bill, or a sample one when there is none yet.</summary>
    private Invoice SampleBill()
    {
        // A real preview needs a bill that is not cancelled and has at least one line; the newest
        // is found by date and then by time, both descending.
        var bill = _data.Invoices.Where(i => i.Status != "cancelled" && i.Lines.Count > 0)
            .OrderByDescending(i => i.Date).ThenByDescending(i => i.Time).FirstOrDefault();
        if (bill is not null) return bill;

        // If there is no walk-in party, the sample bill gets an empty party id.
        var walkIn = _data.Parties.FirstOrDefault(p => p.WalkIn);
        // The sample prices are inclusive of 18% tax: 15999 / 1.18 = 13558.47 taxable and 2440.53
        // tax. The tax is split into CGST 1220.26 and SGST 1220.27 so the two halves add back to
        // 15999. The place of supply is the company's own state, which matches the CGST/SGST
        // split.
        return new Invoice
        {
            No = "INV-0001", Date = Engine.Today, Time = "11:30",
            PartyId = walkIn?.Id ?? "", PlaceOfSupply = _data.Company?.State ?? "",
            Lines = [new InvoiceLine { Name = "Sample handset", Hsn = "8517", TaxRate = 18, Qty = 1, Rate = 15999,
                Warranty = 12, Taxable = 13558.47, Tax = 2440.5300000000007, Cgst = 1220.26, Sgst = 1220.2700000000007, Total = 15999 }],
            Taxable = 13558.47, Cgst = 1220.26, Sgst = 1220.2700000000007, GrandTotal = 15999, NetPayable = 15999,
            TaxSummary = [new TaxSummaryRow { Rate = 18, Taxable = 13558.47, Cgst = 1220.26, Sgst = 1220.2700000000007 }],
            Payments = [new InvoicePayment { Mode = "cash", Amount = 15999 }],
        };
    }

    // --- Product licence ---------------------------------------------------

    public string LicenceEdition { get; private set; }
    public string LicenceActivated { get; private set; }
    public string LicenceRegistered { get; private set; }
    public string LicenceExpires { get; private set; }
    public string LicenceMachine { get; private set; }
    public string LicenceTerminals { get; private set; }
    public string SupportPhone { get; private set; }
    public string SupportEmail { get; private set; }
    public string LicenceNote =>
        $"This installation is authorized for {LicenceRegistered} under GSTIN {Gstin}. " +
        "The books are kept on Valvidor's server, so every counter and phone of this shop works from the same bills and stock; " +
        "a bill is saved only while this computer is online.";

    [ObservableProperty] public partial string? LicenceKey { get; set; }

    [RelayCommand]
    public void VerifyLicence()
    {
        // A key that is blank after trimming is rejected before anything is stored.
        if (LicenceKey.Trim().Length == 0) { _say("Please enter a valid product licence key", ToastKind.Bad); return; }
        // The settings object and its licence section are created on first use, so a fresh install
        // can record a key. The key is trimmed and upper-cased, so " ab12-cd " becomes "AB12-CD",
        // and then the whole settings object is synced.
        AppSettings settings = _data.Settings ??= new AppSettings();
        (settings.Licence ??= new LicenceSettings()).Key = LicenceKey.Trim().ToUpperInvariant();
        _shop.Sync(new SyncPayload { Settings = settings });
        _say("Licence key recorded against this installation", ToastKind.Good);
    }

    // --- Staff logins ------------------------------------------------------

    [ObservableProperty] public partial bool StaffLogins { get; set; }
    public ObservableCollection<StaffRow> Staff { get; } = [];

    private void RefreshStaff()
    {
        // Both lists are rebuilt from a single call to the account service so the grid and the
        // shop data's user list stay in step.
        Staff.Clear();
        List<ShopUserDetail> users = _accounts.Users();
        _data.Users.Clear();
        _data.Users.AddRange(users.Select(a => new ShopUser
        {
            Id = a.Id, Name = a.Name, Username = a.Username, Email = a.Email, Role = a.Role, Active = a.Active, Last = a.Last,
            Can = a.Can, Branches = a.Branches,
        }));
        foreach (ShopUserDetail a in users)
            Staff.Add(new StaffRow
            {
                Id = a.Id, Name = a.Name, Username = a.Username, Role = a.Role,
                Owner = a.Role == "Owner", Cashier = a.Role == "Cashier", Active = a.Active,
                Status = a.Active ? "Active" : "Inactive", Last = a.Last.Length > 0 ? a.Last : "—",
            });
        MarkTab();
    }

    // --- Staff edit/add drawer ---------------------------------------------

    [ObservableProperty] public partial bool StaffOpen { get; set; }
    [ObservableProperty] public partial string? StaffName { get; set; }
    [ObservableProperty] public partial string? StaffUsername { get; set; }
    [ObservableProperty] public partial bool StaffActive { get; set; }
    [ObservableProperty] public partial string? StaffPassword { get; set; }

    /// <summary>
    /// This is true while _editingStaffId is empty, which AddStaff sets and EditStaff replaces with
    /// a real id.
    /// </summary>
    public bool StaffIsNew => _editingStaffId.Length == 0;
    public List<Choice> RoleChoices { get; } =
    [
        new("Owner", "Owner · full administration of the shop"),
        new("Cashier", "Cashier · billing, stock and daily work"),
    ];

    [ObservableProperty] public partial Choice? StaffRole { get; set; }

    public string StaffTitle => _editingStaffId.Length > 0 ? "Edit User Operator" : "Add New Operator";

    [RelayCommand]
    public void AddStaff()
    {
        _editingStaffId = "";
        StaffName = ""; StaffUsername = ""; StaffPassword = "";
        // A new operator starts as an active Cashier, which is RoleChoices[1].
        StaffRole = RoleChoices[1]; StaffActive = true;
        LoadAccess(null);
        // StaffTitle and StaffIsNew are computed from _editingStaffId and are not observable, so
        // their change is announced by hand before the drawer opens.
        OnPropertyChanged(nameof(StaffTitle)); OnPropertyChanged(nameof(StaffIsNew));
        StaffOpen = true;
    }

    [RelayCommand]
    public void EditStaff(string? id)
    {
        ShopUser? user = _data.Users.FirstOrDefault(u => u.Id == id);
        if (user is null) return;
        _editingStaffId = user.Id;
        StaffName = user.Name; StaffUsername = user.Username;
        // A role outside the two choices, such as Super Admin, is kept as the person holds it.
        StaffRole = RoleChoices.FirstOrDefault(r => r.Id == user.Role) ?? new Choice(user.Role, user.Role);
        // The password box starts blank when editing, and the update call in SaveStaff does not
        // take StaffPassword.
        StaffActive = user.Active; StaffPassword = "";
        LoadAccess(user);
        OnPropertyChanged(nameof(StaffTitle)); OnPropertyChanged(nameof(StaffIsNew));
        StaffOpen = true;
    }

    [RelayCommand] public void CloseStaff() => StaffOpen = false;

    [RelayCommand]
    public void SaveStaff()
    {
        if (StaffName.Trim().Length == 0 || StaffUsername.Trim().Length == 0)
        { _say("Name and username are required", ToastKind.Bad); return; }
        // No branch ticked would be stored as an empty list, which reads as every branch.
        if (ShowStaffBranches && !StaffBranches.Any(t => t.On))
        { _say("Tick at least one branch", ToastKind.Bad); return; }

        // If no role is chosen, the user is saved as a Cashier.
        string role = StaffRole?.Id ?? "Cashier";
        // An update passes only the new name, role and active flag, so the stored username stays
        // as it is. A new user's username is trimmed and lower-cased, so "Counter2 " becomes
        // "counter2".
        AccountResult result = _editingStaffId.Length > 0
            ? _accounts.UpdateUser(_editingStaffId, StaffName.Trim(), null, role, StaffActive)
            : _accounts.CreateUser(StaffName.Trim(), StaffUsername.Trim().ToLowerInvariant(), StaffPassword, role, null);
        if (!result.Succeeded) { _say(result.Message, ToastKind.Bad); return; }

        // Permissions and branches are written only when the result carries a user. After that the
        // drawer closes and the staff lists are rebuilt from the service.
        if (result.User is { } saved) _accounts.SetAccess(saved.Id, TickedPermissions(role), TickedBranches());
        StaffOpen = false;
        RefreshStaff();
        _say("Operator details saved", ToastKind.Good);
    }

    // --- Brand logos on the bill -------------------------------------------
    //
    // Each brand's logo prints at the foot of the bill. A brand with no logo
    // keeps its name in words.

    public ObservableCollection<BrandRow> BrandMarks { get; } = [];

    /// <summary>True while no brand is recorded yet.</summary>
    public bool NoBrands => BrandMarks.Count == 0;

    /// <summary>"14 of 16 printed on the bill".</summary>
    public string BrandMarkCount =>
        $"{BrandMarks.Count(b => b.OnBill)} of {BrandMarks.Count} printed on the bill";

    private void RefreshBrandMarks()
    {
        BrandMarks.Clear();
        // Logos are keyed by trimmed brand name, ignoring case, so "Apple" and "apple " share one
        // entry. When several records match a brand, the first record's logo is used.
        Dictionary<string, string> logos = _data.BrandMarks
            .GroupBy(b => b.Brand.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Logo, StringComparer.OrdinalIgnoreCase);
        // A brand counts as hidden if any of its records is marked hidden.
        HashSet<string> hidden = _data.BrandMarks.Where(b => b.Hidden).Select(b => b.Brand.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Rows follow the order of the brand list and skip blank names. A brand with no record
        // gets an empty logo and is printed on the bill.
        foreach (string brand in _data.Brands.Where(b => b.Trim().Length > 0))
            BrandMarks.Add(new BrandRow
            {
                Brand = brand.Trim(),
                Logo = logos.GetValueOrDefault(brand.Trim(), ""),
                OnBill = !hidden.Contains(brand.Trim()),
            });
        // NoBrands and BrandMarkCount are computed from BrandMarks, so they are re-announced after
        // each rebuild.
        OnPropertyChanged(nameof(NoBrands));
        OnPropertyChanged(nameof(BrandMarkCount));
    }

    [RelayCommand]
    public void ChooseBrandLogo(string? brand)
    {
        // The owner check comes first. A blank brand name or a cancelled picker then ends the
        // command without any message.
        if (!MayEdit) { _say("Only an owner may change the brand logos on the bill", ToastKind.Bad); return; }
        if (string.IsNullOrWhiteSpace(brand)) return;
        string? picked = PickPicture("Choose the logo for " + brand);
        if (picked is null) return;
        SetBrandLogo(brand.Trim(), picked);
        _say(brand.Trim() + " logo saved - it prints at the foot of the bill.", ToastKind.Good);
    }

    [RelayCommand]
    public void RemoveBrandLogo(string? brand)
    {
        if (!MayEdit) { _say("Only an owner may change the brand logos on the bill", ToastKind.Bad); return; }
        if (string.IsNullOrWhiteSpace(brand)) return;
        string name = brand.Trim();
        // Every record for the brand is removed, ignoring case. The removal is then synced under
        // the trimmed name, and the rows are rebuilt so the brand shows no logo.
        _data.BrandMarks.RemoveAll(b => b.Brand.Equals(name, StringComparison.OrdinalIgnoreCase));
        _shop.Sync(new SyncPayload { BrandMarks = Delta<BrandMark>.Removing(name) });
        RefreshBrandMarks();
        _say(name + " logo removed - the band prints its name in words instead.", ToastKind.Warn);
    }
}

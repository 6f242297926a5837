/*
 * Backs the shop settings screen. The constructor keeps the shop data, repository, account admin,
 * signed-in user and the host's callbacks, then fills the fixed tab, palette and choice lists
 * before loading. Staff access editing works in two halves: LoadAccess turns a user, or a role's
 * preset when no user is given, into permission and branch ticks, and TickedPermissions and
 * TickedBranches turn the ticks back into lists. Permissions outside Permissions.Shown are held in
 * _hiddenCan between the two halves, so saving does not drop them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TellaLor.Cloud;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace TellaLor.Shop.UI.Views;

public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    private IStaffLogins _staffLogins;

    private List<string> _hiddenCan;
    private string? _editingBranchId;
    private ElecCloudClient.StaffLogin? _manager;
    private Task? _managerLookup;
    private string? _removingBranchId;
    private CloudSync? _cloud;
    private ShopBookResult? _read;
    private List<Sheet>? _sheets;
    private const int LogoLimitBytes = 1048576;
    private List<DesignCard>? _designCards;
    private string? _editingStaffId;
    private string? _editingFinanceId;
    private string? _editingGodownId;

    /// <summary>
    /// Dependencies and host callbacks are fixed at construction, and the readonly fields are never
    /// replaced afterwards.
    /// </summary>
    private readonly ShopData _data; private readonly ShopRepository _shop; private readonly AccountAdmin _accounts; private readonly ShopUser? _user;
    private readonly Action<string, ToastKind> _say; private readonly Action _rebranded, _reloaded; private readonly Action _backupNow;
    private readonly Func<string, bool> _restore;

    // The finance partner and godown open in their drawers.
    [ObservableProperty] private string financeName = "";
    [ObservableProperty] private string financeTenures = "";
    [ObservableProperty] private string financeMdr = "";
    [ObservableProperty] private string financeSettleDays = "";
    [ObservableProperty] private string financeLogo = "";
    [ObservableProperty] private bool financeOpen;
    [ObservableProperty] private string godownName = "";
    [ObservableProperty] private string godownAddress = "";
    [ObservableProperty] private bool godownActive;
    [ObservableProperty] private bool godownOpen;

    public SettingsViewModel(ShopData data, ShopRepository shop, AccountAdmin accounts, ShopUser? user,
        Action<string, ToastKind> say, Action rebranded, Action reloaded, Action backupNow, Func<string, bool> restore)
    {
        _data = data;
        _shop = shop;
        _accounts = accounts;
        _user = user;
        _say = say;
        _rebranded = rebranded;
        _reloaded = reloaded;
        _backupNow = backupNow;
        _restore = restore;
        _hiddenCan = [];
        // Blank is "adding", as AddStaff, AddFinance and AddGodown set them.
        _editingBranchId = _editingStaffId = _editingFinanceId = _editingGodownId = "";

        // MarkTab counts users on the eighth tab.
        Tabs =
        [
            new("shop", "Shop Details"), new("branding", "Branding & Look"), new("tax", "Tax & GST"),
            new("licence", "Licence"), new("invoice", "Invoice"), new("modules", "Modules"),
            new("bank", "Bank & UPI"), new("users", "Users & Roles"), new("database", "Database & Backup"),
            new("version", "Version"),
        ];
        // The first is the house colours ThemePainter falls back to.
        Palettes =
        [
            new("Ink & Brass", "#10303C", "#9A7434", "The house colours"),
            new("Ocean", "#0F4C75", "#3282B8", "Deep and light blue"),
            new("Forest", "#1E4D2B", "#C7A34B", "Green with gold"),
            new("Plum", "#4A2545", "#D98E04", "Plum with amber"),
        ];
        // Ids are what ThemePainter, the shell and the bill read back; a blank stored value takes
        // the first choice.
        RadiusChoices = [new("8px", "Standard"), new("4px", "Sharp", "sharp", "compact"), new("12px", "Rounded", "rounded", "round", "soft")];
        FontSizeChoices = [new("13px", "13 px"), new("14px", "14 px"), new("16px", "16 px"), new("18px", "18 px")];
        SidebarChoices = [new("expanded", "Expanded"), new("collapsed", "Collapsed")];
        SchemeChoices = [new("regular", "Regular"), new("composition", "Composition")];
        HsnChoices = [new("0", "Not checked"), new("4", "4 digits"), new("6", "6 digits"), new("8", "8 digits")];
        FilingChoices = [new("QRMP", "Quarterly (QRMP)"), new("Monthly", "Monthly")];
        TemplateChoices = [new("plain", "A4 Plain"), new("premium", "A4 Premium"), new("80mm", "80mm Thermal")];
        CopiesChoices = [new("1", "1 copy"), new("2", "2 copies"), new("3", "3 copies")];
        Load();
    }

    /// <summary>Whose groups can be ticked and which branches they work at. An Owner reaches every part of the till and every branch before this was asked, so a tick beside one would say more access than is given.</summary>
    public bool ShowStaffAccess => StaffLogins && !Roles.HasAtLeast(StaffRole?.Id ?? "Cashier", "Owner");
    /// <summary>
    /// Both this and ShowStaffAccess are false when StaffLogins is off. When no role is picked,
    /// Roles.HasAtLeast tests the Cashier fallback instead.
    /// </summary>
    public bool StaffIsAnOwner => StaffLogins && Roles.HasAtLeast(StaffRole?.Id ?? "Cashier", "Owner");
    public ObservableCollection<PermissionTick> StaffCan { get; } = new();
    public ObservableCollection<BranchTick> StaffBranches { get; } = new();
    /// <summary>
    /// Branch ticks show only when multi-branch is on, more than one branch exists, and the role is
    /// below Owner. The count covers whatever Branches.All returns, before the Active filter that
    /// LoadAccess applies.
    /// </summary>
    public bool ShowStaffBranches => MultiBranch && Branches.All(_data).Count > 1 && !StaffIsAnOwner;

    private void LoadAccess(ShopUser? user)
    {
        // The role comes from the user first, then the picked StaffRole, then Cashier, so a new
        // login with no role still gets a preset to start from.
        var role = user?.Role ?? StaffRole?.Id ?? "Cashier";
        IEnumerable<string> granted = user != null ? Permissions.For(user) : Permissions.Preset(role);
        var can = granted.ToHashSet();
        StaffCan.Clear();
        // The hidden list is built before the ticks are rebuilt from Shown. A granted key that is
        // absent from Shown lands here and is never displayed.
        _hiddenCan = can.Where(k => !Permissions.Shown.Contains(k)).ToList();
        foreach (var key in Permissions.Shown)
            StaffCan.Add(new PermissionTick(key) { On = can.Contains(key) });
        StaffBranches.Clear();
        var works = user?.Branches ?? new List<string>();
        foreach (var b in Branches.All(_data).Where(b => b.Active))
            StaffBranches.Add(new BranchTick(b.Id, b.Name) { On = works.Count == 0 || works.Contains(b.Id) });
        // These are raised by hand because the computed properties have no setter of their own to
        // announce a change.
        OnPropertyChanged(nameof(ShowStaffAccess));
        OnPropertyChanged(nameof(StaffIsAnOwner));
        OnPropertyChanged(nameof(ShowStaffBranches));
    }

    private List<string> TickedPermissions(string role)
    {
        var ticked = StaffCan.Where(t => t.On).Select(t => t.Key).Concat(_hiddenCan).Distinct().ToList();
        // For example, a Cashier whose ticks plus hidden keys equal the Cashier preset saves an
        // empty list, while one extra tick saves the full list. Order and repeats do not matter,
        // because the comparison is set equality.
        return ticked.ToHashSet().SetEquals(Permissions.Preset(role)) ? new List<string>() : ticked;
    }

    private List<string> TickedBranches()
    {
        var ticked = StaffBranches.Where(t => t.On).Select(t => t.Id).ToList();
        // The comparison covers only the listed active branches. With three active branches,
        // ticking all three saves an empty list, and ticking two saves those two ids.
        return ticked.Count == StaffBranches.Count ? new List<string>() : ticked;
    }

    /// <summary>
    /// NoBranches and BranchCount are computed from this list on each read and send no change
    /// notice of their own.
    /// </summary>
    public ObservableCollection<BranchRow> BranchesList { get; } = new();
    public bool NoBranches => BranchesList.Count == 0;
    /// <summary>"3 branches · 2 active" — how the list is read at a glance.</summary>
    public string BranchCount { get { int n = BranchesList.Count, a = BranchesList.Count(b => b.Active); return $"{n} {(n == 1 ? "branch" : "branches")} · {a} active"; } }
}

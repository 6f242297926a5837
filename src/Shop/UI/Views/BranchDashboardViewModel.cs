using System.Windows.Media;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// The home page once a shop runs branches.  It wraps the ordinary dashboard, so every figure keeps one meaning, and
/// what differs is only who is asking.  A manager who may see only their own store loads no switcher at all:
/// <see cref="ShowSwitcher"/> is false and <see cref="Home"/> is that one branch's own dashboard.  Whoever may see the
/// whole business switches between the consolidated view and each store, each built from the shop's data scoped to it
/// on one date.
/// </summary>
public sealed partial class BranchDashboardViewModel : ObservableObject
{
    private const string AllKey = "";          // "" is the consolidated view; a branch is keyed by its Godown id
    private const int LowShown = 5;            // the card shows the five most threatened items
    private const double SparkW = 90, SparkH = 26;

    private readonly ShopData _data;
    private readonly ShopUser? _user;
    private readonly Action<string> _open;
    private readonly string _today;
    private readonly Dictionary<string, (Analytics f, DashboardViewModel vm)> _views = [];

    public List<BranchChoice> Choices { get; } = [];
    public List<BranchRow> Rows { get; } = [];

    public BranchDashboardViewModel(ShopData data, Analytics figures, ShopUser? user, Action<string> open)
    {
        _data = data; _user = user; _open = open;
        _today = figures.Today;
        HasBranches = data.Settings?.Features.MultiBranch == true && Branches.InUse(data);
        SeesEveryBranch = Permissions.Has(user, "reports.allbranch");

        // Without branches the ordinary dashboard is shown on the figures passed in; no scoping or
        // caching takes place.
        if (!HasBranches) { Home = new DashboardViewModel(data, figures, open); return; }

        // A manager restricted to their own store has nothing to switch between.  They get their branch's dashboard on
        // its own — same figures, same look — and ShowSwitcher stays false.
        if (!SeesEveryBranch) { OwnBranchId = data.Branch; Home = View(OwnBranchId).vm; return; }

        var stores = Branches.All(data);
        for (int i = 0; i < stores.Count; i++)
        {
            var g = stores[i];
            var v = View(g.Id);
            var status = StatusOf(g, v.vm.OverdueTotal, v.f.Receivable());
            Rows.Add(new BranchRow(g.Id, g.Name, Palette(i), ManagerOf(data, g.Id) ?? "—",
                v.vm.TodaySaleText, v.vm.Bills, v.vm.MonthToDateText, v.vm.Receivable, v.vm.StockValue,
                Spark(v.f.Series(7)), status.text, status.brush));
        }

        // Built after the rows so its cache slot is filled alongside theirs; its sales figure
        // labels the consolidated choice.
        var combined = View(null);
        Choices.Add(new BranchChoice(AllKey, "All branches", Plural(stores.Count, "store", "stores") + " · consolidated",
            "Consolidated", combined.vm.TodaySaleText, Brush("Ink")));
        // Rows were added in the same order as stores, so zipping pairs each row with its own
        // store.
        foreach (var (row, store) in Rows.Zip(stores))
        {
            var place = store.Id == data.Branch ? "your store" : store.City;
            // A missing manager ("—") and a blank city are dropped, so the line never shows an
            // empty segment or a stray separator.
            var menuSub = string.Join(" · ", new[] { row.Manager == "—" ? "" : row.Manager, place }.Where(p => !string.IsNullOrWhiteSpace(p)));
            Choices.Add(new BranchChoice(store.Id, store.Name, menuSub, menuSub, row.Today, row.Dot));
        }

        Home = combined.vm; Mark();
    }

    /// <summary>True once the shop runs branches.</summary>
    public bool HasBranches { get; }
    /// <summary>True when the signed-in user may see every branch — the one who gets the switcher.</summary>
    public bool SeesEveryBranch { get; }
    /// <summary>True when the switcher between the consolidated view and each store shows.</summary>
    public bool ShowSwitcher => HasBranches && SeesEveryBranch;
    /// <summary>A manager confined to their own store is told which one they are reading; nobody else is.</summary>
    public bool ShowScope => HasBranches && !SeesEveryBranch;
    /// <summary>The branches card shows for whoever gets the switcher.</summary>
    public bool ShowBranchTable => ShowSwitcher;
    /// <summary>The branch a limited manager is confined to (null when the shop runs no branches or the user sees every branch).</summary>
    public string? OwnBranchId { get; }
    /// <summary>
    /// Empty for anyone not confined to a store, matching ShowScope being false.
    /// </summary>
    public string ScopeName => OwnBranchId is null ? "" : Branches.NameOf(_data, OwnBranchId);

    /// <summary>The branch's own dashboard, over its own books — the consolidated view when <c>IsAll</c>.</summary>
    [ObservableProperty] private DashboardViewModel home;
    /// <summary>Null is the consolidated view.</summary>
    [ObservableProperty] private string? selectedId;
    /// <summary>Whether the branch menu is open; every choice closes it.</summary>
    [ObservableProperty] private bool menuOpen;

    public bool IsAll => SelectedId is null;
    public bool ShowBranchTags => ShowSwitcher && IsAll;

    /// <summary>The menu entry of whichever view is showing.</summary>
    public BranchChoice? Selected => Choices.FirstOrDefault(c => c.Key == (SelectedId ?? AllKey));

    /// <summary>Raised after the view changes.</summary>
    public event Action? Changed;

    /// <summary>One line promising whichever view is showing: "All stores combined…", or the store and how it is doing.</summary>
    public string? Subtitle => !ShowSwitcher ? null : IsAll
        ? "All stores combined — switch a branch to see its own counter"
        : Selected?.Name + " store — sales velocity and stock health";

    /// <summary>The store being read, or "All branches" with the user's role for the consolidated view.</summary>
    public string? BrandLine => !HasBranches ? null : !ShowSwitcher || !IsAll
        ? BranchLine(_data, SelectedId ?? OwnBranchId ?? _data.Branch)
        : "All branches · " + RoleWord(_user?.Role);

    /// <summary>The store's name followed by the company tagline, or by the store's city when there is no tagline.</summary>
    public static string BranchLine(ShopData data, string branchId)
    {
        var tagline = data.Company?.Tagline;
        var place = string.IsNullOrEmpty(tagline) ? Branches.Find(data, branchId)?.City ?? "" : tagline;
        var name = Branches.NameOf(data, branchId);
        // The separator is added only when there is a place to follow it.
        return place.Length > 0 ? name + " · " + place : name;
    }

    /// <summary>Whether the user may open the branches page and that page is enabled.</summary>
    public bool CanManageBranches => PageCatalog.IsAllowed(_user, "branches") && PageCatalog.IsEnabled(_data.Settings, "branches");

    /// <summary>The selection.  Every control that can change it goes through here, and it reloads the one set of numbers.</summary>
    [RelayCommand]
    public void Choose(string? id)
    {
        // The menu closes even when the choice is refused below.
        MenuOpen = false;
        if (!ShowSwitcher) return;
        // An empty id means the consolidated view, the same as null, matching the empty key the
        // "All branches" choice carries.
        var key = string.IsNullOrEmpty(id) ? null : id;
        // An id matching no row is ignored, leaving the current view, so a stale or mistyped key
        // never builds a scope that is not shown in the table.
        if (key is not null && Rows.All(r => r.Id != key)) return;
        SelectedId = key;
        Home = View(key).vm;
        Mark();
        // These properties derive from SelectedId or Home and are not generated, so they must be
        // raised by hand; each one left out keeps showing the old view.
        OnPropertyChanged(nameof(IsAll)); OnPropertyChanged(nameof(ShowBranchTags));
        OnPropertyChanged(nameof(Selected)); OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(BrandLine));
        OnPropertyChanged(nameof(Low)); OnPropertyChanged(nameof(LowCount)); OnPropertyChanged(nameof(HasLow));
        // Raised last, after every property has been updated, so listeners read a consistent view.
        Changed?.Invoke();
    }

    [RelayCommand]
    public void ManageBranches() { MenuOpen = false; _open("branches"); }
    [RelayCommand]
    public void Open(string? page) => _open(page!);

    /// <summary>
    /// Exactly one choice ends up selected, the one whose key matches the current view.
    /// </summary>
    private void Mark() { foreach (var c in Choices) c.IsSelected = c.Key == (SelectedId ?? AllKey); }

    /// <summary>
    /// The closest-to-reorder card.  In the consolidated view the rows of every branch are gathered, labelled with the
    /// store they are at, and the five lowest by percent are shown; otherwise it is the showing dashboard's own list.
    /// </summary>
    public List<DashboardViewModel.LowRow> Low => ShowBranchTags
        ? Rows.SelectMany(r => View(r.Id).vm.Low.Select(l => l with { Branch = r.Name })).OrderBy(l => l.Percent).Take(LowShown).ToList()
        : Home.Low;

    public string LowCount => ShowBranchTags
        ? Plural(Rows.Sum(r => View(r.Id).f.LowStock().Count), "item", "items")
        : Home.LowCount;

    public bool HasLow => Low.Count > 0;

    /// <summary>One store — or the combination — on this date, built once and kept.</summary>
    private (Analytics f, DashboardViewModel vm) View(string? branchId)
    {
        // Null and the empty AllKey share one cache slot, so the consolidated view is built once
        // whichever way it is asked for.
        var key = branchId ?? AllKey;
        if (_views.TryGetValue(key, out var v)) return v;
        // Each view is built over data scoped to that branch with the shared date, so every store
        // and the combination are read on the same day.
        var data = Branches.Scope(_data, branchId);
        var f = new Analytics(data, _today);
        return _views[key] = (f, new DashboardViewModel(data, f, _open));
    }

    /// <summary>Who answers for a store: an active member assigned to it — the most narrowly assigned first, then by role order, then by name.</summary>
    public static string? ManagerOf(ShopData data, string branchId) => data.Users
        .Where(u => u.Active && u.Branches.Contains(branchId))
        .OrderBy(u => u.Branches.Count > 1 ? 1 : 0)
        .ThenBy(u => Array.IndexOf(Roles.All, u.Role) is < 0 ? int.MaxValue : Array.IndexOf(Roles.All, u.Role))
        .ThenBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
        .Select(u => u.Name).FirstOrDefault();

    /// <summary>Closed when the store is inactive; "Receivable high" when overdue money is more than half the receivable; otherwise Open.</summary>
    public static (string text, Brush brush) StatusOf(Godown branch, double overdueAmount, double receivable)
    {
        if (!branch.Active) return ("Closed", Brush("Tx3"));
        // Overdue under half a unit counts as none, so float rounding cannot flag a store; the
        // store is flagged only when overdue is more than half the receivable, e.g. 600 overdue of
        // 1000 receivable gives "Receivable high" and 500 of 1000 stays Open.
        return overdueAmount > 0.5 && overdueAmount * 2.0 > receivable ? ("Receivable high", Brush("Brass")) : ("Open", Brush("Pos"));
    }

    /// <summary>The sales-velocity sparkline, as frozen points in a 90×26 box.</summary>
    private static PointCollection? Spark(List<(string, double)> series)
    {
        var points = new PointCollection();
        // With fewer than two points no line can be drawn, so an empty collection is returned
        // rather than null.
        if (series.Count < 2) return points;
        // The floor of 1 keeps an all-zero series from dividing by zero; it then draws along the
        // bottom.
        var max = Math.Max(series.Max(p => p.Item2), 1);
        for (int i = 0; i < series.Count; i++)
            points.Add(new System.Windows.Point(Engine.R2(i * SparkW / (series.Count - 1)), Engine.R2(SparkH - 2 - series[i].Item2 / max * (SparkH - 4))));
        // Freezing makes the points read-only, so WPF may use them from any thread without
        // copying.
        points.Freeze();
        return points;
    }

    /// <summary>
    /// Colours repeat after six stores, so the seventh shares the first's dot.
    /// </summary>
    private static Brush Palette(int index) => Brush(new[] { "Brass", "Ink3", "Pos", "Warn", "Neg", "Ink2" }[index % 6]);
    private static Brush Brush(string key) => ThemeBrushes.Find(key);
    /// <summary>
    /// A null role reads as Owner.
    /// </summary>
    private static string RoleWord(string? role) => role switch { "Owner" => "Owner", "SuperAdmin" => "Super admin", _ => role ?? "Owner" };
    private static string Plural(int count, string one, string many) => $"{count} " + (count == 1 ? one : many);

    /// <summary>One row of the branches card: a store's figures on this date.</summary>
    public sealed record BranchRow(string Id, string Name, Brush Dot, string Manager, string Today, int Bills, string MonthToDate,
        string Receivable, string StockValue, PointCollection? Spark, string Status, Brush StatusBrush);

    /// <summary>One entry in the branch menu.  The figure is that branch's own sales today, the combined figure for the consolidated view.</summary>
    public sealed partial class BranchChoice(string key, string name, string sub, string menuSub, string amount, Brush dot) : ObservableObject
    {
        public string Key { get; } = key;
        public string Name { get; } = name;
        public string Sub { get; } = sub;
        /// <summary>The line shown under the name in the menu.</summary>
        public string MenuSub { get; } = menuSub;
        public string Amount { get; } = amount;
        public Brush Dot { get; } = dot;
        [ObservableProperty] private bool isSelected;
    }
}

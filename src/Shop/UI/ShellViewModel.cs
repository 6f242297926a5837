using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TellaLor.Cloud;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TellaLor.Shop.UI.Views;
using System.IO;

namespace TellaLor.Shop.UI;

/// <summary>The Cloud build's whole window: shell, page catalog, and one owner of the books.</summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly ShopRepository _shop;
    private readonly AccountAdmin _accounts;
    private readonly AuthService _auth;
    private readonly HeldBills _held = new();
    private readonly PurchaseDrafts _drafts = new(null);
    private readonly BackupService _backups;
    private DispatcherTimer? _backupClock;
    private string? _correctingBill;                 // the invoice a pencil click asked to change, waiting for Billing to open
    private CloudSync? _sync;
    private DispatcherTimer? _cloudClock;
    private bool _screenStale;
    internal static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(45);

    // What a redrawn register keeps of the one it replaces: its tab, filters, selection and page.
    private static readonly string[] CarriedOver = { "Tab", "Filter", "Brand", "Category", "TrackingFilter", "City", "DuesOnly", "From", "To", "SelectedId", "Search", "Page" };

    /// <summary>How long a notice lingers before it clears itself. A good one needs no acting on.</summary>
    private static TimeSpan Lifetime(ToastKind kind) => kind == ToastKind.Bad ? TimeSpan.FromSeconds(8) : TimeSpan.FromSeconds(4);
    /// <summary>true to clear notices on their own. Off under test, so an assert still finds its notice.</summary>
    public static bool AutoDismissToasts { get; set; }

    public string Today { get; }
    public ObservableCollection<RailEntry> Rail { get; } = new();
    public ObservableCollection<Toast> Toasts { get; } = new();

    public ShellViewModel(ShopRepository shop, AuthService auth, AccountAdmin accounts, string? today = null)
    {
        Today = today ?? Engine.Today;
        _shop = shop;
        _accounts = accounts;
        _auth = auth;
        _backups = new BackupService(shop.Connection);
        Data = shop.Bootstrap();
        ConnectToTheServer();
        MendBranches();
        Figures = new Analytics(Data, Today);
        ThemePainter.Apply(Data.Settings?.Theme);
        BuildRail();
        Open(FirstPage());
        Access.Changed += AccessChanged;
        Updates.Changed += AccessChanged;
        StartBackups();
    }

    // The first screen to come up - Billing for a sales form, the dashboard for an office.
    private string FirstPage()
    {
        var railLinks = Rail.OfType<RailLink>().ToList();
        // Billing comes first when the role has it. Otherwise the first link in the rail opens. An
        // empty rail throws here.
        return (railLinks.FirstOrDefault(l => l.Page.Id == "billing") ?? railLinks.First()).Page.Id;
    }

    [ObservableProperty] private ShopData data = null!;

    public ShopUser? CurrentUser => _auth.CurrentUser;
    public string ShopName => Data.Company?.Name is { Length: > 0 } n ? n : "Shop name";

    // Under the name sits one useful line — the shop, and where it is.
    public string ShopWhere
    {
        get
        {
            var place = string.Join(" · ", new[] { Data.Company?.City, Data.Company?.Tagline }.Where(p => !string.IsNullOrWhiteSpace(p)));
            // The line is the board's one statement of where it is looking, so it is taken from the
            // page itself rather than assembled twice.
            if (OpenDashboard?.BrandLine is { } line) return line;
            // With more than one branch the dashboard is about a branch, and so is the name against it.
            if (Data.Settings?.Features.MultiBranch == true && Branches.InUse(Data))
                return BranchDashboardViewModel.BranchLine(Data, Data.Branch);
            return place.Length > 0 ? place : "Shop address";
        }
    }
    /// <summary>Repaint everything that reads the shop's name, after Settings has changed it.</summary>
    private void Rebrand()
    {
        BuildRail();
        MarkRail(ActivePage);
        OnPropertyChanged(nameof(ShopName));
        OnPropertyChanged(nameof(ShopWhere));
        OnPropertyChanged(nameof(ShopMonogram));
        OnPropertyChanged(nameof(StaffLogins));
        OnPropertyChanged(nameof(TextScale));     // the font setting repaints the app
        OnPropertyChanged(nameof(ScreenScale));   // and the screen-proportion setting
        ThemePainter.Apply(Data.Settings?.Theme); // repaint NOW - the new brand has to show without leaving the screen
    }

    // The top bar shows the ACTUAL logged-in user, not a fixed "Admin".
    public string UserInitials => !string.IsNullOrWhiteSpace(CurrentUser?.Name)
        ? string.Concat(CurrentUser.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])))
        : "U";

    /// <summary>"AB" from the shop's own name, shown on the logo.</summary>
    public string ShopMonogram
    {
        get
        {
            var name = Data.Company?.Name;
            return string.IsNullOrWhiteSpace(name) ? ""
                : string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
        }
    }
    public string UserLine => CurrentUser is { } u ? u.Name + " (" + u.Role + ")" : "";

    [ObservableProperty] private ShopPage activePage = PageCatalog.All[0];
    [ObservableProperty] private object? screen;

    // Screen-proportion setting: the measure behind the work.
    public double ScreenScale => 1.0;

    /// <summary>The open page's title.</summary>
    public string Title => ActivePage.Title;
    /// <summary>The one line under the top-bar title. A branch is the subject of the work on a branch
    /// dashboard, so while that page is open this says which one — the ledger's own subtitle steps aside.</summary>
    public string Sub => OpenDashboard?.Subtitle ?? ActivePage.Sub;

    /// <summary>Bottom rail STATUS footer: product + version.</summary>
    public string VersionLine => $"Cloud · version {typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3) ?? "?"}";

    /// <summary>What last became of the backup - surfaced on the Backup card.</summary>
    public string BackupLine
    {
        get
        {
            var b = Data.Settings?.Backup;
            if (b == null || !b.Auto) return "Backup not switched on";
            // A LastAt that does not parse is treated the same as none, and the card says a backup
            // is due.
            var last = BackupService.Parse(b.LastAt);
            if (last is null) return "Backup due today";
            // A backup from an earlier day shows its date as well. One from today shows only the
            // time.
            return last.Value.Date == DateTime.Today ? $"Backup taken {last:HH:mm}" : $"Backup taken {last:d MMM, HH:mm}";
        }
    }

    private void StartBackups()
    {
        // Once a minute is close enough to the set time; BackupIfDue takes at most one a day.
        _backupClock = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background, BackupClockTicked, Dispatcher.CurrentDispatcher);
        _backupClock.Start();
    }

    private void BackupClockTicked(object? sender, EventArgs e)
    {
        BackupIfDue();
    }

    /// <summary>Take a backup, quietly, when one is due.</summary>
    public bool BackupIfDue()
    {
        var settings = Data.Settings;
        // The && chain stops early. With no settings, or nothing due, no backup is attempted and
        // false comes back.
        return settings != null && BackupService.Due(settings.Backup, DateTime.Now) && TakeBackup(quietly: true);
    }

    /// <summary>
    /// Shut the books, copy them as they now stand, and open them again. The one screen for it, since a backup
    /// nobody knows how to get at is one that is never going to be there when it is needed.
    /// </summary>
    public bool TakeBackup(bool quietly = false)
    {
        var settings = Data.Settings;
        if (settings == null) return false;
        var backup = settings.Backup;
        var now = DateTime.Now;
        try
        {
            // Made HERE, where the screen is open, so a failure lands where its cause is already on screen.
            var path = _backups.TakeNow(backup.Path, now);
            // The sweep runs after the new file is written, so the backup just taken is never
            // among those cleared for age.
            BackupService.Sweep(backup.Path, backup.KeepDays, now);
            // A copy off the machine, where a fire will not take the shop's books and the backup with them.
            var copied = BackupService.CopyToCloud(path, backup.CloudFolder);
            // LastAt is stamped and saved only after the copy and sweep succeed. A failure leaves
            // the last good time showing.
            backup.LastAt = now.ToString("o");
            // Saved as the program, so a role that may not change settings still records its
            // backup time.
            using (ShopRepository.AsTheProgram()) _shop.Sync(new SyncPayload { Settings = settings });
            OnPropertyChanged(nameof(BackupLine));
            if (!quietly)
                Toast(copied is null ? $"Backup written to {path}" : $"Backup written, and a copy put in {Path.GetDirectoryName(copied)}");
            return true;
        }
        catch (Exception ex) { Toast($"Backup failed: {ex.Message}", ToastKind.Bad); return false; }
    }

    /// <summary>
    /// Put the books back to the state they were in at the time of the backup. What is there now is kept beside it, so an
    /// ill-judged restore is not the end of the working day.
    /// </summary>
    public bool RestoreBackup(string file)
    {
        var settings = Data.Settings;
        try
        {
            // RestoreFrom comes before ReloadBooks, so the screens are rebuilt from the restored
            // file and not from the books it replaced.
            var keptAs = _backups.RestoreFrom(file, settings?.Backup.Path, DateTime.Now);
            ReloadBooks();
            OnPropertyChanged(nameof(BackupLine));
            Toast($"Restored from {Path.GetFileName(file)}. The books that were open are kept as {Path.GetFileName(keptAs)}");
            return true;
        }
        catch (Exception ex) { Toast("Could not restore: " + ex.Message, ToastKind.Bad); return false; }
    }

    /// <summary>
    /// Open an invoice in Billing with it loaded for correction, at its own money and its own number. The next save makes
    /// another row with the same number, so the money is corrected, not added to.
    /// </summary>
    public void EditBill(string invoiceNo)
    {
        // Held until Billing is built. If Open refuses the page, the number stays held for the
        // next time Billing opens.
        _correctingBill = invoiceNo;
        Open("billing");
    }

    /// <summary>Hidden while Billing is open, since a new bill is started there.</summary>
    public bool ShowNewBill => ActivePage.Id != "billing";

    /// <summary>
    /// Billing has its own pane (the bill, the totals, the summary), so it takes the whole window; the other forms keep
    /// their reading column.
    /// </summary>
    private bool FillsWindow => ActivePage.Id == "billing";

    /// <summary>Hide the rail: first click fades it out and the grid column widens, second brings it back.</summary>
    [ObservableProperty] private bool railHidden;
    /// <summary>Set once the boss has used the toggle himself.</summary>
    public bool RailChosenByHand { get; private set; }
    [RelayCommand] private void ToggleRail() { RailChosenByHand = true; RailHidden = !RailHidden; }
    public Thickness ScreenPadding => FillsWindow ? new Thickness(20, 10, 20, 0) : new Thickness(20, 10, 20, 14);

    public Thickness TopbarMargin => new Thickness(20, 12, 20, 0);

    // Hands over a held value once, and clears it.
    private static string? Take(ref string? held) { var v = held; held = null; return v; }

    private object BuildScreen(ShopPage page)
    {
        // Every screen reads its numbers from the books as they are now.
        Figures = new Analytics(Data, Today);
        // A page without a screen of its own yet gets the shared placeholder.
        return page.Id switch
        {
            "dashboard"   => BranchDashboard(),
            "branches"    => new BranchesView { DataContext = SettingsModel() },
            "staff"       => SettingsOn("users"),
            "salereturn"  => new SaleReturnView { DataContext = new SaleReturnViewModel(Data, new ReturnsService(_shop), CurrentUser, Toast) },
            "reports"     => new ReportsView { DataContext = new ReportsViewModel(Data, Figures, new PurchasingService(_shop), CurrentUser, Toast, _shop) },
            "settings"    => new SettingsView { DataContext = SettingsModel() },
            "purchase"    => new PurchaseView { DataContext = new PurchaseViewModel(Data, new PurchasingService(_shop), new ReturnsService(_shop), new MastersService(_shop), new MoneyService(_shop), _drafts, CurrentUser, Toast) },
            "payments"    => new PaymentsView { DataContext = new PaymentsViewModel(Data, new MoneyService(_shop), CurrentUser, Today, Toast) },
            "parties"     => new PartiesView  { DataContext = new PartiesViewModel (Data, new MastersService(_shop), new MoneyService(_shop), CurrentUser, Toast) },
            // a phone's full history by its IMEI.
            "imei"        => new ImeiSearchView { DataContext = new ImeiSearchViewModel(Data, new StockOpsService(_shop), CurrentUser, Today, Open, Toast) },
            // Catalog + Stock div screens - real register UIs, NOT the generic PlaceholderView.
            "items"       => new ItemsView      { DataContext = new ItemsViewModel(Data, new MastersService(_shop), CurrentUser, Toast) },
            "stock"       => new CloudStockView { DataContext = new StockViewModel (Data, Figures, new StockOpsService(_shop), new PurchasingService(_shop), CurrentUser, Toast, Open) },
            "invoices"    => new CloudInvoicesView { DataContext = new InvoicesViewModel(Data, new BillingService(_shop), CurrentUser, Toast, Open, EditBill, new MoneyService(_shop), 100) },
            "billing"     => new CloudBillingView { DataContext = new BillingViewModel(Data, new CartRules(Data), new BillingService(_shop), CurrentUser, Toast, _held, PrintBill, Take(ref _correctingBill)) },
            _             => new ScreenPending(page),
        };
    }


    /// <summary>The dashboard's model, while the branch dashboard is the open screen.</summary>
    private BranchDashboardViewModel? OpenDashboard => Screen is System.Windows.FrameworkElement f ? f.DataContext as BranchDashboardViewModel : null;

    /// <summary>The branch switcher, shown in the top bar while a dashboard with branches is open.</summary>
    public object? TopbarTool => OpenDashboard is { HasBranches: true } dash ? new BranchSwitcher { DataContext = dash } : null;

    private object BranchDashboard()
    {
        var dash = new BranchDashboardViewModel(Data, Figures, CurrentUser, Open);
        // A move of branch is a change the line under the page's name has to reflect - the switcher is at the
        // dashboard, not in the workspace header, so nothing else would say which shop every number now reads.
        dash.Changed += () => { OnPropertyChanged(nameof(Sub)); OnPropertyChanged(nameof(ShopWhere)); };
        return new BranchDashboardView { DataContext = dash };
    }

    /// <summary>
    /// The settings model, on the shell's own server link when there is one, so a restore of a
    /// server copy and the 45-second refresh never run at once.
    /// </summary>
    private SettingsViewModel SettingsModel()
    {
        var settings = new SettingsViewModel(Data, _shop, _accounts, CurrentUser, Toast, Rebrand, ReloadBooks, () => TakeBackup(), RestoreBackup);
        if (_sync != null) settings.UseCloudSync(_sync);
        return settings;
    }

    private object SettingsOn(string tab)
    {
        // Reuses the Settings branch of BuildScreen, so the Staff pill opens the same screen as
        // Settings, on its users tab.
        var screen = (SettingsView)BuildScreen(PageCatalog.Find("settings"));
        ((SettingsViewModel)screen.DataContext).ChooseTab(tab);
        return screen;
    }

    // The reading measure: the text point size over 14 point, on its setting.
    public double TextScale => double.TryParse(new string((Data.Settings?.Theme.FontSize ?? "").TakeWhile(char.IsDigit).ToArray()),
        out var px) && px is >= 10 and <= 28 ? px / 14 : 16.0 / 14;

    public Analytics Figures { get; private set; }

    /// <summary>The financial year the shop keeps its books to - April to March.</summary>
    public string FinancialYear
    {
        get
        {
            var now = DateTime.Today;
            // January to March belong to the year that started the April before. February 2025
            // gives "FY 2024–25".
            var start = now.Month >= 4 ? now.Year : now.Year - 1;
            // The end year is kept to two digits, so 2099 gives "FY 2099–00".
            return $"FY {start}–{(start + 1) % 100:00}";
        }
    }

    [RelayCommand]   // every rail click lands here
    public void Open(string pageId)
    {
        var page = PageCatalog.Find(pageId);
        // A staff login opens only what it was given - the same check the rail is built by.
        if (CurrentUser != null && !PageCatalog.IsAllowed(CurrentUser, page.Id))
        {
            Toast($"A {CurrentUser.Role.ToLowerInvariant()} login cannot open that screen", ToastKind.Bad);
            return;
        }
        // A switched-off screen is reachable only by typing its id in - and its pill is gone, so it is not.
        if (!PageCatalog.IsEnabled(Data.Settings, page.Id)) { Toast($"{page.Label} is switched off in Settings", ToastKind.Bad); return; }
        // ActivePage changes only after both checks pass. A refused click leaves the rail and
        // screen where they were.
        ActivePage = page;
        Show(page);
    }

    /// <summary>Put a screen back on the server's books and rebuild every figure that was read off the old
    /// ones.</summary>
    public void ReloadBooks()
    {
        Data = _shop.Bootstrap();
        Figures = new Analytics(Data, Today);
        // Show comes before Rebrand, so the rail is marked against the page that is now open.
        Show(ActivePage);
        // The rail is rebuilt even here, and not only on a brand change, so a shop that comes to need its
        // branches now (or stops needing them) gets them in the rail at once, however the books arrived.
        Rebrand();
    }

    public bool StaffLogins => Data.Settings?.Features.MultiUser == true;

    /// <summary>The label on the button that leaves the counter.</summary>
    public string LeaveLabel => "Sign out";
    public string LeaveTip => LeavesTheAccount ? "Sign out of your Valvidor account on this computer" : "Sign out of the counter and hand it to the next person";
    /// <summary>True when what is being put down is the account itself, and not somebody's few hours at the counter.</summary>
    public bool LeavesTheAccount => !StaffLogins || CurrentUser == null || Roles.HasAtLeast(CurrentUser.Role, "Owner");
    public bool LeftTheAccount { get; private set; }
    public void SignOutOfAccount()
    {
        LeftTheAccount = true;
        SignOutOfCounter();
    }
    /// <summary>Fires on both. The login screen comes back and both options are there again to take a turn on the counter.</summary>
    public event System.Action? SignOutRequested;
    public void SignOutOfCounter()
    {
        _auth.SignOut();
        SignOutRequested?.Invoke();
    }

    private void Show(ShopPage page)
    {
        MarkRail(page);
        Screen = BuildScreen(page);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Sub));
        OnPropertyChanged(nameof(ShowNewBill));
        OnPropertyChanged(nameof(ScreenPadding));
        OnPropertyChanged(nameof(TopbarMargin));
        OnPropertyChanged(nameof(TopbarTool));
        OnPropertyChanged(nameof(ShopWhere));
    }

    private void MarkRail(ShopPage page) { foreach (var l in Rail.OfType<RailLink>()) l.IsActive = l.Page.Id == page.Id; }

    private void BuildRail()
    {
        Rail.Clear();
        string? group = null;
        // A role that was handed sales and stock gets sales and stock, in the order the till uses them - and
        // a role built in Settings gets exactly the rail it was given, which is the whole point of building it.
        foreach (var p in PageCatalog.For(CurrentUser, Data.Settings))
        {
            // A group heading is added only where the group changes from the last grouped page.
            // Ungrouped pages leave the current group as it was.
            if (p.Group != null && p.Group != group) Rail.Add(new RailGroup(p.Group));
            if (p.Group != null) group = p.Group;
            Rail.Add(new RailLink { Page = p });
        }
    }

    private void AccessChanged(object? sender, EventArgs e)
    {
        void Announce()
        {
            OnPropertyChanged(nameof(ViewOnly));
            OnPropertyChanged(nameof(ViewOnlyNote));
            OnPropertyChanged(nameof(UpdateAvailable));
            OnPropertyChanged(nameof(UpdateNote));
        }
        // A background sweep may change these, and a notice raised off a background thread is one nobody
        // sees go up - so it is put back on the one thread the window is owned by before anything shows.
        var dispatcher = Application.Current?.Dispatcher;
        // With no application, as under test, or when already on the UI thread, the change is
        // announced straight away.
        if (dispatcher == null || dispatcher.CheckAccess()) Announce();
        else dispatcher.BeginInvoke((Action)Announce);
    }

    public bool ViewOnly => !Access.CanWrite;
    public string ViewOnlyNote => Access.Reason;
    public bool UpdateAvailable => Updates.Available is not null;
    public string UpdateNote => Updates.Available ?? string.Empty;
    /// <summary>
    /// Unhooks the static Access and Updates events. Without that, those static events would keep
    /// this shell alive after its window closes.
    /// </summary>
    public void Dispose() { Access.Changed -= AccessChanged; Updates.Changed -= AccessChanged; _cloudClock?.Stop(); _backupClock?.Stop(); GC.SuppressFinalize(this); }

    public void Toast(string message, ToastKind kind = ToastKind.Good)
    {
        var toast = new Toast(message, kind);
        Toasts.Add(toast);
        // With auto-dismiss off, notices pile up until Dismiss is called.
        if (!AutoDismissToasts) return;
        // Each notice gets its own one-shot timer, which stops itself before dismissing, so a
        // notice is removed only once.
        new DispatcherTimer(Lifetime(kind), DispatcherPriority.Normal, (sender, _) => { ((DispatcherTimer)sender!).Stop(); Dismiss(toast); }, Dispatcher.CurrentDispatcher).Start();
    }

    /// <summary>Print the saved bill on the default printer, in its own setting's size. A printer that fails is
    /// reported, but NEVER un-saves the bill - the counter prints again or reprints from History.</summary>
    private void PrintBill(Models.Invoice invoice, string? copy)
    {
        try
        {
            var doc = TellaLor.Shop.UI.Print.PrintDoc.Build(invoice, Data, copy);
            // the bill's own page: the thermal is a narrow sheet sized for the roll; Classic/Legal are a real A4/Legal page
            System.Windows.FrameworkElement content = Data.Settings?.Invoice.Template == "80mm"
                ? new TellaLor.Shop.UI.Print.ThermalSheet { DataContext = doc }
                : TellaLor.Shop.UI.Print.InvoiceDesigns.A4(doc, Data);
            // PrintService handles the copy count itself.
            var copies = Math.Max(1, Data.Settings?.Invoice.Copies ?? 1);
            // When Print returns false nothing is announced. Only an exception is reported as a
            // failure.
            if (TellaLor.Shop.UI.Print.PrintService.Print(content, "Invoice " + invoice.No, copies))
                Toast("Sent to printer");
        }
        catch (Exception ex) { Toast("Saved, but could not print: " + ex.Message, ToastKind.Bad); }
    }

    [RelayCommand]
    public void Dismiss(Toast toast) => Toasts.Remove(toast);

    /// <summary>Set when the server could not be reached; OfflineLine says since when.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OfflineLine))]
    public partial bool Offline { get; set; }

    public string OfflineLine => _sync?.Now().LastSyncAt is { } at
        ? "Internet not connected - nothing can be saved until it is back. The books on screen are as they were at "
          + at.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + "."
        : "Internet not connected - nothing can be saved until it is back.";

    private void ConnectToTheServer()
    {
        // Under test there is no server and no 45 second clock. _sync stays null, so RefreshAsync
        // and OfflineLine fall back to their offline-free paths.
        if (App.UnderTest) return;
        UseServer(CloudSync.For(_shop));
        // The timer result is discarded because RefreshAsync handles its own exceptions. A fault
        // in it cannot reach the dispatcher.
        _cloudClock = new DispatcherTimer(RefreshEvery, DispatcherPriority.Background, (_, _) => _ = RefreshAsync(), Dispatcher.CurrentDispatcher);
        _cloudClock.Start();
    }

    /// <summary>Every write goes through the server; a refusal says whether the line is down.</summary>
    internal void UseServer(CloudSync sync)
    {
        _sync = sync;
        _shop.RequireOnline = true;
        _shop.Online = change =>
        {
            try
            {
                // A successful write clears Offline. A NotSavedException sets Offline from its own
                // flag and is rethrown, so the save fails where it was called.
                var written = sync.Write(change);
                Offline = false;
                return written;
            }
            catch (NotSavedException ex)
            {
                Offline = ex.Offline;
                throw;
            }
        };
        _shop.NotSaved = FromTheCopy;
        sync.BooksChanged = FromTheCopy;
        // The dispatcher is captured here, on the thread building the shell. A CopyBehind call
        // from another thread would otherwise find a different dispatcher.
        var dispatcher = Dispatcher.CurrentDispatcher;
        // A late copy is queued on the window's dispatcher at Background priority, so the refresh
        // runs on the UI thread and after any pending input.
        sync.CopyBehind = () => dispatcher.BeginInvoke(DispatcherPriority.Background, new Func<Task>(RefreshAsync));
    }

    private void FromTheCopy()
    {
        // TakeFrom fills the existing Data instance in place, so screens still bound to it see the
        // server's copy without being rebuilt.
        Data.TakeFrom(_shop.Bootstrap());
        Figures = new Analytics(Data, Today);
    }

    internal async Task RefreshAsync()
    {
        // A sweep still running makes this a no-op, so the 45 second clock and the CopyBehind
        // callback never overlap two runs.
        if (_sync == null || _sync.Running) return;
        CloudSync.Outcome outcome;
        try
        {
            // An exception is swallowed and the Offline flag is left as it was. Only an outcome
            // that comes back sets it.
            outcome = await _sync.RunAsync(default);
        }
        catch (Exception)
        {
            return;
        }
        Offline = outcome.Offline;
        // A sweep that failed leaves the screen stale as it was, so the next good sweep can redraw
        // it.
        if (!outcome.Ok) return;
        // Marks the screen stale only when the sweep actually brought rows or fresh books. An
        // empty sweep leaves an open register alone.
        if (outcome.Pulled > 0 || outcome.BroughtDown) _screenStale = true;
        // A branch mend that saved changes the rail and the brand line too, so the rail is rebuilt
        // and the screen is redrawn.
        if (MendBranches())
        {
            _screenStale = true;
            Rebrand();
        }
        RedrawOpenScreen();
    }

    internal bool BooksArrived()
    {
        _screenStale = true;
        return RedrawOpenScreen();
    }

    internal bool MendBranches()
    {
        // A null result means the branches need no mending, so nothing is written and the caller
        // leaves the rail alone.
        var fix = Branches.Mend(Data);
        if (fix == null) return false;
        try
        {
            // The mend is written as the program, not as the signed-in user, so a role without
            // write rights does not block it.
            using (ShopRepository.AsTheProgram()) _shop.Sync(fix);
            return true;
        }
        catch (NotSavedException) { return false; }
        catch (Exception) { return true; }
    }

    // The screens that only list what is in the books, and so may be redrawn under the user.
    private static bool IsRegister(string pageId) => pageId switch
    {
        "dashboard" or "invoices" or "payments" or "stock" or "items" or "parties" or "reports" or "imei" => true,
        _ => false,
    };

    /// <summary>Redraw a register whose books have moved, unless someone is typing in it or has a panel open,
    /// carrying its tab, filters and selection across.</summary>
    private bool RedrawOpenScreen()
    {
        if (!_screenStale) return false;
        // Forms such as Billing, Purchase and Settings hold unsaved work, and only the listing
        // pages are rebuilt under the user.
        if (!IsRegister(ActivePage.Id)) return false;
        // With no screen, or a screen without a model, there is nothing to carry over, so the
        // redraw waits.
        if (Screen is not FrameworkElement { DataContext: { } before } screen) return false;
        // A redraw under a focused text box or an open panel would throw away what is being typed,
        // so it waits for a later sweep.
        if (Busy(screen)) return false;
        // The stale mark is cleared only once a redraw is certain. A skipped redraw leaves it set,
        // so the next sweep or arrival tries again.
        _screenStale = false;
        Figures = new Analytics(Data, Today);
        Show(ActivePage);
        // Values are copied only when the new model is the same type as the old one; a different
        // model could give the same property name another meaning.
        if (Screen is FrameworkElement { DataContext: { } after } && after.GetType() == before.GetType())
        {
            foreach (var name in CarriedOver)
            {
                var prop = before.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (prop == null || !prop.CanRead || !prop.CanWrite) continue;
                // Only strings, ints and bools are carried over. Any other type under one of these
                // names is left at the new screen's default.
                if (prop.PropertyType != typeof(string) && prop.PropertyType != typeof(int) && prop.PropertyType != typeof(bool)) continue;
                var value = prop.GetValue(before);
                // The setter runs only when the value differs, so a register that reloads or
                // refilters in its setter does no extra work for values that already match.
                if (!Equals(value, prop.GetValue(after))) prop.SetValue(after, value);
            }
        }
        return true;
    }

    private static bool Busy(FrameworkElement screen)
    {
        if (Keyboard.FocusedElement is TextBox box && box.IsVisible && IsInside(box, screen)) return true;
        var scrim = screen.TryFindResource("ScrimGround");
        var modal = screen.TryFindResource("Modal");
        var shade = screen.TryFindResource("Scrim");
        return AnyVisible(screen, e =>
            (scrim != null && ReferenceEquals(e.Style, scrim)) ||
            (modal != null && ReferenceEquals(e.Style, modal)) ||
            (shade != null && e is Panel panel && ReferenceEquals(panel.Background, shade)));
    }

    private static bool IsInside(DependencyObject child, DependencyObject parent)
    {
        // Falls back to the logical parent where the visual tree ends, so a box inside a popup
        // still counts as inside the screen.
        for (var node = child; node != null; node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node))
            if (ReferenceEquals(node, parent)) return true;
        return false;
    }

    private static bool AnyVisible(DependencyObject at, Func<FrameworkElement, bool> match)
    {
        if (at is FrameworkElement element)
        {
            // A collapsed or hidden element hides its whole subtree, so no descendant of it can
            // count as an open panel.
            if (element.Visibility != Visibility.Visible) return false;
            if (match(element)) return true;
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(at); i++)
            if (AnyVisible(VisualTreeHelper.GetChild(at, i), match)) return true;
        return false;
    }
}

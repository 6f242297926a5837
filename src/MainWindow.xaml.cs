using System.Windows;
using TellaLor.Cloud;
using TellaLor.Data;
using TellaLor.Shop;
using TellaLor.Shop.Auth;
using TellaLor.Shop.UI;

namespace TellaLor;

public partial class MainWindow : System.Windows.Window
{
    private bool _opened;

    public MainWindow()
    {
        InitializeComponent();
        Title = "SolneTix";
        SwitchShopButton.Visibility = Visibility.Collapsed;
        RecordsBox.Visibility = Visibility.Collapsed;
        // ContentRendered can fire more than once; _opened makes the automatic open run only the
        // first time.
        ContentRendered += async (_, _) => { if (_opened) return; _opened = true; await RunCloudAsync(); };
        Refresh();
    }

    /// <summary>
    /// The cloud edition is the shop opened to the server rather than to a file.
    /// Closing the shop closes this window, a shop that could not be opened
    /// brings this window back, and signing out returns all the way to the
    /// account - a desk that has lost the right to a shop should not be
    /// stranded holding a till open behind it.
    /// </summary>
    private async Task RunCloudAsync()
    {
        // The loop runs until a shop is opened and then closed. A handover opens again straight
        // away, and signing out of the account needs a fresh sign-in first.
        while (true)
        {
            switch (await OpenShopAsync())
            {
                case Left.Closed:
                    Close();
                    return;
                case Left.HandedOver:
                    continue;
                case Left.SignedOutOfAccount:
                    App.Licence!.SignOut();
                    var signIn = new SignInWindow();
                    if (signIn.ShowDialog() != true) { Close(); return; }
                    Refresh();
                    continue;
            }
            // Only reached on NotOpened: the window comes back so the problem text can be read and
            // the user can try again.
            Show();
            Activate();
            return;
        }
    }

    private void Refresh()
    {
        ShowPlan();
        ShopNameText.Text = KnownShops.All
            .FirstOrDefault(s => KnownShops.SameFolder(s.Folder, PortablePaths.BooksFolder))?.Name
            ?? "This shop";
        DbPathText.Text = AppDatabase.DefaultPath;
    }

    /// <summary>
    /// Asks for a shop and opens it. Where its sign-in is cancelled, the shop
    /// that was open before is opened again - so backing out of account setup
    /// cannot leave the shop changed underneath the window that still claims
    /// to be showing the old one.
    /// </summary>
    private void SwitchShop(object sender, RoutedEventArgs e)
    {
        var chooser = new ShopChooserWindow { Owner = this };
        if (chooser.ShowDialog() != true) return;

        // The folder is noted before OpenBooks changes it, so a cancelled sign-in can go back to
        // it.
        var before = PortablePaths.BooksFolder;
        App.OpenBooks(chooser.ChosenFolder);

        if (App.NeedsSignIn(App.Licence!))
        {
            var signIn = new SignInWindow { Owner = this };
            if (signIn.ShowDialog() != true)
            {
                App.OpenBooks(before);
                Refresh();
                return;
            }
        }

        Refresh();
    }

    private void ShowPlan()
    {
        var entitlement = App.Licence!.Current();
        PlanText.Text = entitlement.Summary;
        EmailText.Text = App.Licence.SignedInEmail;
        PlanBannerText.Text = entitlement.Warning ?? string.Empty;
        PlanBanner.Visibility = entitlement.Warning is null ? Visibility.Collapsed : Visibility.Visible;

        var signedIn = App.Licence.IsSignedIn;
        SignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // Sign in again stays visible unless the seat is signed in and can also bill.
        SignInAgainButton.Visibility = signedIn && entitlement.CanBill ? Visibility.Collapsed : Visibility.Visible;

        ReadyTitle.Text = "Opening your shop…";
        ReadyNote.Text = "Your shop's books are kept on Valvidor's server and brought down as the counter opens. "
                       + "If it does not open, the reason is written below.";
    }

    private void SignInAgain(object sender, RoutedEventArgs e)
    {
        var signIn = new SignInWindow { Owner = this };
        if (signIn.ShowDialog() == true) Refresh();
    }

    private enum Left { NotOpened, Closed, HandedOver, SignedOutOfAccount }

    /// <summary>
    /// The button restarts the same open loop used on first showing, for example after a shop could
    /// not be opened.
    /// </summary>
    private async void OpenShop(object sender, RoutedEventArgs e)
        => await RunCloudAsync();

    /// <summary>
    /// Opens the shop from the server: brings a fresh copy of its books down,
    /// shows the ordinary sign-in, and hands the open shop to the same window
    /// the desktop app uses.
    /// </summary>
    private async Task<Left> OpenShopAsync()
    {
        ShopProblem.Visibility = Visibility.Collapsed;
        try
        {
            var shop = new ShopRepository(App.Db!);

            if (CloudKeyStore.Read() is not null)
            {
                // Where the device is linked to a cloud shop, that shop's books
                // are brought down to THIS one first and the counter waits for
                // them.
                ShopProblem.Text = shop.IsEmpty()
                    ? "Bringing your shop's books down from the server…"
                    : "Bringing the books up to date from the server…";
                ShopProblem.Visibility = Visibility.Visible;
                IsEnabled = false;
                CloudSync.Outcome refreshed;
                // The window is disabled while syncing, and finally turns it back on even if the
                // sync throws.
                try { refreshed = await CloudSync.For(shop).RunAsync(); }
                finally { IsEnabled = true; }

                // A failed sync stops the opening when the books belong to another shop, or when
                // the server answered but there are no local books yet. When offline, an existing
                // local copy still opens.
                if (!refreshed.Ok &&
                    (refreshed.WrongShop || !refreshed.Offline && shop.IsEmpty()))
                {
                    ShopProblem.Text = refreshed.Message;
                    return Left.NotOpened;
                }
                ShopProblem.Visibility = Visibility.Collapsed;
            }

            // Who may serve counter is decided by this shop's arrangement, the
            // same as at a file-path shop.
            shop.Branch = CounterBranch.Load(App.Db!, shop.ReadGodowns());
            var auth = new AuthService(App.Db!) { AskTheServer = App.Licence!.CheckOwnerPassword };
            var users = new AccountAdmin(App.Db!, shop);
            auth.CounterBranch = shop.Branch;

            if (users.CounterLoginNotSetUpYet())
            {
                var setup = new SignInWindow(confirmPassword: true) { Owner = this };
                // Cancelling setup is let through if at least one user already exists.
                if (setup.ShowDialog() != true && users.Users().Count == 0)
                    return Left.NotOpened;
            }

            var multiUser = shop.ReadSettings()?.Features.MultiUser ?? false;
            // Where the shop is run by more than one person, the owner passes
            // through the same picker as everyone else rather than opening as
            // them silently, so the log shows who did what. Where it is run by
            // one, there is no one else to be recorded as.
            if (App.Licence.SignedInAsStaff)
            {
                // A staff member opens the shop as themselves. The owner's
                // password is the one thing they do not have, so no prompt.
                var result = auth.OpenAsStaff(App.Licence.SignedInEmail!);
                if (!result.Ok)
                {
                    ShopProblem.Text = result.Message;
                    ShopProblem.Visibility = Visibility.Visible;
                    return Left.NotOpened;
                }
            }
            else if (multiUser || !auth.OpenAsOwner().Ok)
            {
                var login = new ShopSignInWindow(
                    new ShopSignInViewModel(auth, shop.Branding())) { Owner = this };
                if (login.ShowDialog() != true) return Left.NotOpened;
            }

            shop.Actor = auth.CurrentUser;
            var vm = new ShellViewModel(shop, auth, users);
            // What happened cannot be read off the window afterwards: leaving a
            // shop means wanting another, not going away.
            var signOutRequested = false;
            // The event sets a flag, because once the dialog closes, a sign-out and an ordinary
            // close leave the window in the same state.
            vm.SignOutRequested += () => signOutRequested = true;
            var win = new ShopWindow(vm) { Owner = this, WindowState = WindowState.Maximized };

            // This window is hidden, not closed, so RunCloudAsync can show it again.
            Hide();
            win.ShowDialog();
            return signOutRequested ? (vm.LeftTheAccount ? Left.SignedOutOfAccount : Left.HandedOver) : Left.Closed;
        }
        catch (Exception ex)
        {
            // Surface the real error to the user instead of a bare "Problem"
            // page - this is the most useful first diagnostic on a new machine.
            for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
                ex = inner;
            ShopProblem.Text = $"The shop could not be opened: {ex.Message}";
            ShopProblem.Visibility = Visibility.Visible;
            return Left.NotOpened;
        }
    }

    /// <summary>
    /// Signing out frees THIS computer's seat so the account can be used on
    /// another machine; it is not the same as closing the shop.
    /// </summary>
    private void SignOut(object sender, RoutedEventArgs e)
    {
        var choice = MessageBox.Show(
            "Sign out of this computer?\n\nYour bills, customers and stock stay exactly where they are - "
            + "signing out only frees this computer's seat so the account can be used on another machine.",
            "Sign out", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (choice != MessageBoxResult.Yes) return;

        // The seat is freed before the sign-in prompt. Cancelling the prompt closes the app
        // instead of leaving a window with no one signed in.
        App.Licence!.SignOut();
        Hide();
        var signIn = new SignInWindow();
        if (signIn.ShowDialog() != true) { Close(); return; }
        Refresh();
        Show();
    }
}

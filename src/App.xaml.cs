using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TellaLor.Cloud;
using TellaLor.Data;
using TellaLor.Services.Activation;
using TellaLor.Shop;
using TellaLor.Shop.Auth;
using TellaLor.Shop.UI;

namespace TellaLor;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Db and Licence are replaced together whenever books are opened, so the licence always reads
    /// the database that is currently open.
    /// </summary>
    public static AppDatabase? Db { get; private set; }
    public static ActivationService? Licence { get; private set; }

    /// <summary>
    /// Billing permission lives in Access; this property only forwards to it so callers need not
    /// know where it is kept.
    /// </summary>
    public static bool CanBill
    {
        get => Access.CanWrite;
        set => Access.CanWrite = value;
    }

    internal static bool UnderTest { get; set; }

    internal static void UseDatabase(AppDatabase db)
    {
        Db = db;
        Licence = new ActivationService(db);
    }

    internal static void OpenBooks(string folder)
    {
        // The old database is released before the books folder changes, so two shops are never
        // open on one App at once.
        Db?.Dispose();
        PortablePaths.UseBooks(folder);
        // The folder opened becomes the current shop in shops.json, so the next start and the
        // shop chooser find it.
        KnownShops.Remember(folder);
        Db = AppDatabase.OpenForEdition();
        Licence = new ActivationService(Db);
        // The device identity is read from the new database before the verdict is applied, because
        // it belongs to the shop just opened.
        DeviceIdentity.Load(Db);
        Apply(Licence.Verdict());
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        if (UnderTest) return;

        ShellViewModel.AutoDismissToasts = true;

        // Some Windows machines - typically ones with no graphics hardware of
        // their own, including those reached through a remote-desktop / hosting
        // session - cannot run the DirectX renderer and either produce no window
        // at all or a black one. Falling back to software rendering costs
        // nothing here (a till screen is nothing like graphics-bound) and makes
        // the application run on hardware that otherwise shows nothing.
        if (e.Args.Any(a => string.Equals(a, "--software-render", StringComparison.OrdinalIgnoreCase)))
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        // Only the two shop-rule exceptions are marked handled and shown as messages; any other
        // exception is left to the default unhandled path.
        DispatcherUnhandledException += (_, args) =>
        {
            if (args.Exception is NotSavedException problem)
            {
                MessageBox.Show(problem.Message, "Not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
                args.Handled = true;
            }
            else if (args.Exception is ViewOnlyException locked)
            {
                MessageBox.Show(locked.Message, "View only", MessageBoxButton.OK, MessageBoxImage.Information);
                args.Handled = true;
            }
        };

        OpenBooks(KnownShops.Current);

        // Licence is set by OpenBooks just above, so it is never null here. A build too old to run
        // shows only the update window and then exits.
        if (Licence.TooOldToRun)
        {
            // With no main window yet, closing a dialog must not end the application on its own,
            // so shutdown is made explicit until the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new UpdateRequiredWindow(Licence.Update).ShowDialog();
            Shutdown();
            return;
        }

        // Where the shop has been set up elsewhere, there is no local account
        // desk, and signing in is what makes this machine the one the server
        // holds its sales and returns for.
        if (NeedsSignIn(Licence))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var signIn = new SignInWindow();
            if (signIn.ShowDialog() != true) { Shutdown(); return; }
            // Once sign-in succeeds, closing the main window is again what ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // The server is asked in the background, not before the window opens -
        // a shop that cannot reach the licence server must still be able to bill.
        _ = Task.Run(async () =>
        {
            // force: true asks the server even if a recent answer is held. Cancelling _closing on
            // exit stops both the recheck and the watch.
            await Licence.RecheckAsync(force: true, _closing.Token);
            Apply(Licence.Verdict());

            // Every later change of verdict from the watch is applied in the same way as the first
            // one.
            await Licence.WatchAsync((can, why) => Apply((can, why)), _closing.Token);
        });
    }

    /// <summary>
    /// A seat already signed in never needs sign-in. Otherwise it is needed when this licence was
    /// never activated, or when this machine has never signed in.
    /// </summary>
    internal static bool NeedsSignIn(ActivationService licence)
        => !licence.IsSignedIn
           && (!licence.HasBeenActivated || !TokenStore.MachineHasSignedInBefore);

    private static void Apply((bool Can, string Reason) verdict)
    {
        // The reason is stored before CanBill changes, so anything reacting to CanBill reads the
        // matching reason.
        Access.Reason = verdict.Reason;
        CanBill = verdict.Can;
        Announce(Licence!);
    }

    internal static void Announce(ActivationService licence)
    {
        var update = licence.Update;
        Updates.Where = update?.Where ?? "https://downloads.example/mobile-Electronics/#download";
        // The update line is only read when an update is reported as available, and the code
        // assumes Update is set in that case.
        Updates.Available = licence.UpdateAvailable ? update!.Line : null;
        Plan.Branches = licence.Current().StoreLimit;
    }

    private readonly CancellationTokenSource _closing = new();

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _closing.Cancel();
        _closing.Dispose();
        Db?.Dispose();
        base.OnExit(e);
    }
}

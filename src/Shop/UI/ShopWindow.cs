using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace TellaLor.Shop.UI;

/// <summary>The shop's main window.</summary>
public partial class ShopWindow : Window
{
  private readonly ShellViewModel _shell;
  /// <summary>
  /// The width below which the rail folds, measured in unscaled units.
  /// </summary>
  private const double NarrowWidth = 1150;

  public ShopWindow(ShellViewModel shell)
  {
    _shell = shell;
    InitializeComponent();
    DataContext = shell;
    // The shell is disposed when the window closes, so it must not be used again after that.
    Closed += (_, _) => shell.Dispose();
    // A sign-out from the shell closes this window.
    shell.SignOutRequested += Close;
    SizeChanged += FoldRailOnNarrowWindow;
  }

  /// <summary>
  /// Hides the rail on a narrow window, unless the rail was shown or hidden by hand - see <see cref="ShellViewModel.RailChosenByHand"/>.
  /// </summary>
  private void FoldRailOnNarrowWindow(object sender, SizeChangedEventArgs e)
  {
    if (_shell.RailChosenByHand) return;
    // The width is divided by the text scale, so larger text folds the rail sooner. For example,
    // 1400 wide at scale 1.25 gives 1120, which is below 1150, so the rail hides.
    _shell.RailHidden = e.NewSize.Width / _shell.TextScale < NarrowWidth;
  }

  /// <summary>Opens the download page in the browser.</summary>
  private void DownloadUpdate(object sender, RoutedEventArgs e)
  {
    try
    {
      Process.Start(new ProcessStartInfo(Updates.Where) { UseShellExecute = true });
      _shell.Toast("The download page is open in your browser.", ToastKind.Good);
    }
    catch (Exception)
    {
      // Any failure to start the browser becomes a warning toast naming the page, rather than an
      // unhandled error.
      _shell.Toast("Could not open the browser - go to updates.example/mobile-downloads", ToastKind.Warn);
    }
  }

  /// <summary>
  /// Opens the sign-in window over this one and reports whether the counter is open again.
  /// </summary>
  private void SignInAgain(object sender, RoutedEventArgs e)
  {
    var login = new SignInWindow(false, true) { Owner = this };
    // Dismissed without signing in: nothing to report.
    if (login.ShowDialog() != true) return;

    // A completed sign-in can still leave the counter view-only, so the toast checks that state
    // after the dialog closes.
    _shell.Toast(
      _shell.ViewOnly ? "Signed in, but the counter is still shut - see the note above" : "Signed in. The counter is open again.",
      _shell.ViewOnly ? ToastKind.Warn : ToastKind.Good);
  }

  /// <summary>Asks before signing out of the account or out of the counter.</summary>
  private void SignOut(object sender, RoutedEventArgs e)
  {
    if (_shell.LeavesTheAccount)
    {
      if (MessageBox.Show(
            "Sign out of this computer?\n\nAnything on the bill in front of you is not saved. Your shop's books stay on the server - sign in again on this computer or any other to carry on.",
            "Sign out",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return;
      // Signing out of the account returns here at once and skips the counter prompt, so the user
      // is asked only one question.
      _shell.SignOutOfAccount();
      return;
    }

    // Without staff logins the counter is closed rather than signed out of.
    string question;
    string action;
    if (!_shell.StaffLogins)
    {
      question = "Close the counter?\n\nAnything on the bill in front of you is not saved. You stay signed in to your Valvidor account - the start screen behind this is where you sign out of that.";
      action = "Close the counter";
    }
    else
    {
      question = "Sign out of the counter?\n\nAnything on the bill in front of you is not saved.";
      action = "Sign out";
    }

    if (MessageBox.Show(question, action, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
    _shell.SignOutOfCounter();
  }

  /// <summary>
  /// Lets the page on screen handle a key first (its own <see cref="IHandleShortcuts"/>), then opens a page on F1–F4, F7, F9 and F10.
  /// </summary>
  protected override void OnPreviewKeyDown(KeyEventArgs e)
  {
    // The page gets the key before the function-key map, so a page that handles F1–F10 itself
    // overrides navigation.
    if (_shell.Screen is FrameworkElement page && page.DataContext is IHandleShortcuts shortcuts && shortcuts.Handle(e.Key))
    {
      e.Handled = true;
      return;
    }

    var target = e.Key switch
    {
      Key.F1 => "dashboard",
      Key.F2 => "billing",
      Key.F3 => "stock",
      Key.F4 => "invoices",
      Key.F7 => "reports",
      Key.F9 => "imei",
      Key.F10 => "settings",
      _ => null,
    };
    if (target is null)
    {
      // Keys that open no page go on to normal handling, so typing and other shortcuts keep
      // working.
      base.OnPreviewKeyDown(e);
      return;
    }

    _shell.Open(target);
    e.Handled = true;
  }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI;

public sealed record Toast(string Message, ToastKind Kind);
public sealed record ScreenPending(ShopPage Page);

/// <summary>The state behind the sign-in window: username, password, and the change-password card shown when the account still has to replace its issued password.</summary>
public sealed partial class ShopSignInViewModel : ObservableObject
{
  private readonly AuthService _auth;

  public ShopSignInViewModel(AuthService auth, Branding branding)
  {
    _auth = auth;
    // Blank fields are left out rather than shown.
    var shop = branding.ShopName.Length > 0 ? branding.ShopName : branding.Name;
    ShopName = shop.Length > 0 ? shop : "Shop name";
    Initial = shop.Length > 0 ? shop.Substring(0, 1).ToUpperInvariant() : "";
    Tagline = branding.Tagline;
    // The PIN only gets its prefix when there is one, so an empty PIN drops out with the other
    // blank parts instead of leaving a bare "PIN ".
    var parts = new[] { branding.Address, branding.City, branding.Pin.Length > 0 ? "PIN " + branding.Pin : "" }.Where(p => p.Length > 0).ToList();
    // A part is dropped when an earlier kept or dropped part already contains it, ignoring case.
    // For example, address "12 Main Rd, Pune" and city "pune" gives "12 Main Rd, Pune", not a
    // repeated city.
    Address = string.Join(", ", parts.Where((part, i) => !parts.Take(i).Any(earlier => earlier.Contains(part, StringComparison.OrdinalIgnoreCase))));
    Region = string.Join(" · ", new[] { branding.District, branding.State }.Where(p => p.Length > 0));
    Gstin = branding.Gstin;
    Mobile = branding.Mobile;
    Email = branding.Email;
    Strip = branding.Strip;
    // The owner's own account first, then the issued one, so the username box starts filled in.
    FirstAccount = auth.OwnersOwnLogin;
    // The issued account is looked up only when the owner has no account of their own, and
    // FirstSignInNote picks its wording by whether this is null.
    IssuedAccount = string.IsNullOrWhiteSpace(FirstAccount) ? auth.IssuedLogin : null;
    // When neither account is known, the username box keeps its empty start.
    var start = string.IsNullOrWhiteSpace(FirstAccount) ? IssuedAccount : FirstAccount;
    if (!string.IsNullOrWhiteSpace(start))
      Username = start;
  }

  /// <summary>
  /// The shop owner's own account, when the auth service knows one.
  /// </summary>
  public string? FirstAccount { get; }

  /// <summary>The account the program issued, offered only when there is no owner's account.</summary>
  public string? IssuedAccount { get; }

  /// <summary>True while the sign-in card is shown and there is an account to suggest.</summary>
  public bool IsFirstSignIn => (!string.IsNullOrWhiteSpace(FirstAccount) || !string.IsNullOrWhiteSpace(IssuedAccount)) && SigningIn;

  /// <summary>
  /// What the explanation under the button says, depending on whose account the screen is about.
  /// </summary>
  public string FirstSignInNote => IssuedAccount is null
    ? "Use your Valvidor account — the same email and password you signed up with. There is no second password to remember here, and resetting it on our website changes this one too the next time the program signs in."
    : "This counter has not been set up yet. Sign in as “" + IssuedAccount + "” with " +
      "the password <issued-password>, and it will ask you to choose " +
      "your own straight after.";

  /// <summary>The shop's name or the name it is set to show as. Never blank - it falls back to a stand-in.</summary>
  public string ShopName { get; }

  /// <summary>The first letter of the name, upper-cased.</summary>
  public string Initial { get; }

  /// <summary>The shop's tagline.</summary>
  public string Tagline { get; }

  /// <summary>The street, city and PIN as one line, skipping blanks and any part an earlier one already contains.</summary>
  public string Address { get; }

  /// <summary>The district and state under the street, if the shop gave them.</summary>
  public string Region { get; }

  public string Gstin { get; }
  public string Mobile { get; }
  public string Email { get; }

  public string Strip { get; }

  /// <summary>True when there is a strip to show.</summary>
  public bool HasStrip => Strip.Length > 0;
  [ObservableProperty] private bool changing;

  /// <summary>True while the sign-in card is what is shown.</summary>
  public bool SigningIn => !Changing;

  /// <summary>The card's heading — "Sign in" or "Choose a new password".</summary>
  public string Title => Changing ? "Choose a new password" : "Sign in";

  /// <summary>The line of type under the heading.</summary>
  public string Lede => Changing ? "One more step before you can start billing." : "Billing & Stock — use your counter login.";

  /// <summary>The first field's label — "Password" when signing in, "Current password" when changing.</summary>
  public string PasswordLabel => Changing ? "Current password" : "Password";

  /// <summary>The button's caption — "Sign in" or "Save password".</summary>
  public string ConfirmLabel => Changing ? "Save password" : "Sign in";

  /// <summary>The caption under the change-password card.</summary>
  public string SeededNote => _auth.CurrentUser is { } u
    ? $"{u.Name}, this account is still using the password it was issued with. Set your own before you start billing."
    : "This account is still using the password it was issued with. Set your own before you start billing.";

  /// <summary>Switching between the two states clears whatever complaint was showing over the card it has just left.</summary>
  partial void OnChangingChanged(bool value)
  {
    // Properties computed from Changing carry no notification of their own, so each is raised
    // here. A property added to that set must be added here, or the bound text stays stale.
    Problem = "";
    OnPropertyChanged(nameof(SigningIn));
    OnPropertyChanged(nameof(Title));
    OnPropertyChanged(nameof(Lede));
    OnPropertyChanged(nameof(PasswordLabel));
    OnPropertyChanged(nameof(ConfirmLabel));
    OnPropertyChanged(nameof(SeededNote));
    OnPropertyChanged(nameof(IsFirstSignIn));
  }

  [ObservableProperty] private string username = "";
  [ObservableProperty] private string password = "";
  [ObservableProperty] private string newPassword = "";
  [ObservableProperty] private string confirm = "";
  [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasProblem))] private string problem = "";

  /// <summary>True when there is a complaint to show over the card.</summary>
  public bool HasProblem => Problem.Length > 0;

  /// <summary>Fired once the session is signed in and any required change has been made, so the window can close itself.</summary>
  public event Action? Done;

  [RelayCommand]
  public void Submit()
  {
    // Any earlier complaint is cleared first, so only the result of this attempt is shown.
    Problem = "";
    if (Changing)
    {
      ChangePassword();
      return;
    }

    // Only the username is trimmed. The password is sent exactly as typed, spaces included.
    var result = _auth.SignIn(Username.Trim(), Password);
    if (!result.Ok)
    {
      Problem = result.Message;
      return;
    }

    // An issued password has to be replaced before the app opens.
    if (_auth.MustChangePassword)
    {
      // The new-password boxes start empty each time the change card opens. Password keeps its
      // value, because ChangePassword sends it as the current password.
      NewPassword = "";
      Confirm = "";
      Changing = true;
      return;
    }

    Done?.Invoke();
  }

  private void ChangePassword()
  {
    // The cheap local checks run first, so the service is called only with a matching and
    // acceptable new password.
    if (NewPassword != Confirm)
    {
      Problem = "The two new passwords do not match.";
      return;
    }

    var weak = AuthService.DescribeWeakness(NewPassword);
    if (weak is not null)
    {
      Problem = weak;
      return;
    }

    var result = _auth.ChangePassword(Password, NewPassword);
    if (!result.Succeeded)
    {
      Problem = result.Message;
      return;
    }

    // Done fires only after the change succeeds, so the window never closes while an issued
    // password is still in use.
    Done?.Invoke();
  }

  /// <summary>Ends the session and goes back to the sign-in card.</summary>
  [RelayCommand]
  public void SignInAsSomeoneElse()
  {
    _auth.SignOut();
    // Username is kept so the next sign-in starts from the same name. Setting Changing last clears
    // any complaint through OnChangingChanged.
    Password = "";
    NewPassword = "";
    Confirm = "";
    Changing = false;
  }
}

/// <summary>The counter's sign-in window.</summary>
public partial class ShopSignInWindow : Window
{
  private readonly ShopSignInViewModel _model;

  public ShopSignInWindow(ShopSignInViewModel model)
  {
    InitializeComponent();
    Title = "Sign in — SolneTix";
    _model = model;
    DataContext = model;
    // The DialogResult is set before the window closes, so the caller's ShowDialog returns true
    // only on a completed sign-in.
    model.Done += () => { DialogResult = true; Close(); };
    Loaded += (_, _) => UserBox.Focus();
  }

  /// <summary>Copies the masked box's contents into the view-model on every keystroke.</summary>
  private void OnPasswordChanged(object sender, RoutedEventArgs e) => _model.Password = ((PasswordBox)sender).Password;

  /// <summary>The same for the plain-text box shown while the password is revealed.</summary>
  private void OnPlainChanged(object sender, TextChangedEventArgs e) => _model.Password = ((TextBox)sender).Text;

  /// <summary>Swaps between the masked box and the plain-text box, carrying the text across.</summary>
  private void TogglePassword(object sender, RoutedEventArgs e)
  {
    if (PasswordPlain.Visibility == Visibility.Visible)
    {
      // Both boxes write the same view-model property, so the visible box's text is copied into
      // the one being shown to keep them in step.
      PasswordBox.Password = PasswordPlain.Text;
      PasswordPlain.Visibility = Visibility.Collapsed;
      PasswordBox.Visibility = Visibility.Visible;
      ShowPassword.Content = "SHOW";
      PasswordBox.Focus();
      return;
    }

    PasswordPlain.Text = PasswordBox.Password;
    PasswordPlain.Visibility = Visibility.Visible;
    PasswordBox.Visibility = Visibility.Collapsed;
    ShowPassword.Content = "HIDE";
    PasswordPlain.Focus();
    // The caret goes to the end, so typing carries on after the revealed text.
    PasswordPlain.CaretIndex = PasswordPlain.Text.Length;
  }

  private void OnNewChanged(object sender, RoutedEventArgs e) => _model.NewPassword = ((PasswordBox)sender).Password;

  private void OnConfirmChanged(object sender, RoutedEventArgs e) => _model.Confirm = ((PasswordBox)sender).Password;
}

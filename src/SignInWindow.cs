using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

using TellaLor.Services.Activation;

namespace TellaLor;

/// <summary>
/// The very first window. Sign in with the email and password from valvidor.com. Nothing opens first - that is the point.
///
/// <paramref name="confirmPassword"/> is for a shop whose counter has no login of its own yet: the Valvidor password is
/// typed once here and that login then opens the counter too.
/// </summary>
public partial class SignInWindow
{
    /// <summary>
    /// Both modes may be on at once; confirmPassword runs after fromTheCounter, so its Lede wins.
    /// Each adds its own Loaded handler. These run in order, so the last focus call decides where
    /// the caret lands.
    /// </summary>
    public SignInWindow(bool confirmPassword = false, bool fromTheCounter = false)
    {
        InitializeComponent();
        Loaded += (_, _) => EmailBox.Focus();
        Title = "SolneTix";
        // Shown from the start here, so ChooseShop can be reached; the fromTheCounter branch
        // hides it again.
        OtherShopButton.Visibility = Visibility.Visible;
        EditionMark.Text = "ELECTRONICS CLOUD";
        EditionWhat.Text = "Billing and stock for mobile and electronics shops. IMEI and serial numbers, warranty and repairs - on every counter in the shop.";
        PromiseHead.Text = "WORKS OFFLINE, CATCHES UP AFTER";
        Promise.Text = "Sign in once, with internet. After that every screen goes on working with the line down. "
                     + "When it comes back, this counter and every other one in your shop are brought into step, "
                     + "and a copy of your books is kept on our servers.";

        // A build pointed at a development server says so, so nobody signs into it thinking it is the live one.
        if (ApiConfig.IsPointedAtADevServer)
        {
            DevServerBanner.Visibility = Visibility.Visible;
            DevServerNote.Text = "Development build. This is NOT our live server - it is talking to " + ApiConfig.BaseUrl
                                 + ", with that server's own accounts and plans. Nothing you do here reaches a real customer, "
                                 + "and a real customer's login will not work.";
        }

        // The counter, not the welcome card: the email is already known, so asking for it again is noise.
        if (fromTheCounter)
        {
            OtherShopButton.Visibility = Visibility.Collapsed;
            EmailBox.Text = App.Licence.SignedInEmail;
            Lede.Text = "Sign in again to open the counter. This is the Valvidor account this shop pays with - nothing already recorded is touched.";
            Loaded += (_, _) => PasswordBox.Focus();
        }

        if (confirmPassword)
        {
            EmailBox.Text = App.Licence.SignedInEmail;
            Lede.Text = "This shop's counter has no login of its own yet. "
                      + "Type your password once and your Valvidor login opens the counter too.";
            Loaded += (_, _) => PasswordBox.Focus();
        }

        // Remembered from a good sign-in, and only used when it belongs to the email already in the box (or the box is empty).
        var saved = SavedLogin.Read();
        // A remembered login is used only when the box is empty or holds the same email, ignoring
        // case and outer spaces. It never replaces an email the counter already put in. When it is
        // used, its handler is added last, so focus goes to the Sign in button.
        if (saved is not null && (EmailBox.Text.Length == 0 || string.Equals(EmailBox.Text.Trim(), saved.Value.Item1, StringComparison.OrdinalIgnoreCase)))
        {
            EmailBox.Text = saved.Value.Item1;
            PasswordBox.Password = saved.Value.Item2;
            Loaded += (_, _) => SignInButton.Focus();
        }

        // The Sign in button has IsDefault off, so Enter is handled here instead. The IsEnabled
        // check stops a second Enter from starting another sign-in while the first is still
        // waiting.
        KeyDown += (_, e) => { if (e.Key == Key.Enter && SignInButton.IsEnabled) SignIn(this, new RoutedEventArgs()); };
    }

    private async void SignIn(object sender, RoutedEventArgs e)
    {
        // Taken before anything that awaits, while the boxes still hold what was typed.
        var email = EmailBox.Text.Trim();
        var password = TypedPassword;

        // Both fields are refused if empty before any check or network call. The email has been
        // trimmed, but the password is taken exactly as typed.
        if (email.Length == 0 || password.Length == 0)
        {
            Fail("Please fill in both your email and your password.");
            return;
        }

        // These records belong to the shop they were started with; a sign-in that would mix two shops into one set of books is refused.
        if (!App.Licence.BooksBelongTo(email))
        {
            Fail("This computer already holds another shop's records. Signing in as somebody else would mix two shops into one set of books.\n\n"
               + "Nothing here needs deleting. To run a second shop, give it a folder of its own: press “Running more than one shop?” below. "
               + "Otherwise use the account these records were started with.");
            return;
        }

        // The button is disabled across the await so it cannot be pressed again mid-call. It is
        // enabled again before the result is looked at, so every failure path leaves it usable.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        ErrorText.Visibility = Visibility.Collapsed;

        var result = await App.Licence.SignInAsync(email, password);

        SignInButton.IsEnabled = true;
        SignInButton.Content = "Sign in";

        if (!result.Ok)
        {
            Fail(WithTheTwoPasswordsExplained(result.Message));
            return;
        }

        // The books are claimed for this email only after the server accepts the sign-in. A failed
        // attempt never ties this computer's records to an account.
        App.Licence.ClaimBooks(email);

        // Kept between visits on this computer, so the account is not typed in every morning.
        // Only after a sign-in that worked, and only where the person asked for it.
        if (RememberBox.IsChecked == true) SavedLogin.Write(email, password);
        else SavedLogin.Clear();

        // A staff result syncs a member with its name, permissions and branch. Any other result
        // syncs the owner. Both happen before the verdict is taken, so the local login exists even
        // when the copy ends up view-only.
        var admin = new Shop.Auth.AccountAdmin(App.Db, new Shop.ShopRepository(App.Db));
        if (result.Staff is not null)
        {
            admin.SyncMemberFromValvidor(email, password, result.Staff.Name, result.Staff.Permissions, result.Staff.BranchId);
        }
        else
        {
            admin.SyncOwnerFromValvidor(email, password);
        }

        // Whether this copy may take new entries, and the words for why not when it may not.
        var (canAdd, reason) = App.Licence.Verdict();
        Shop.Access.Reason = reason;
        App.CanBill = canAdd;

        DialogResult = true;
    }

    /// <summary>
    /// Another shop on this computer: its own folder of records is opened, and the sign-in is asked for only if
    /// that shop still needs one.
    /// </summary>
    private void ChooseShop(object sender, RoutedEventArgs e)
    {
        var chooser = new ShopChooserWindow { Owner = this };
        if (chooser.ShowDialog() != true)
        {
            return;
        }

        // The chosen shop's records are opened before asking whether a sign-in is needed. That
        // question is then answered for the newly opened shop, not the one shown before.
        App.OpenBooks(chooser.ChosenFolder);
        ErrorText.Visibility = Visibility.Collapsed;

        if (!App.NeedsSignIn(App.Licence))
        {
            DialogResult = true;
            return;
        }

        // Both password controls are cleared and the masked one shown again. This stops a password
        // typed for the previous shop carrying over to the next.
        EmailBox.Text = App.Licence.SignedInEmail;
        PasswordBox.Clear();
        PasswordPlain.Clear();
        HidePassword();
        EmailBox.Focus();
    }

    /// <summary>
    /// "Wrong email or password" is correct but it is not enough. This window asks for the Valvidor password - the one
    /// chosen when the shop signed up - and not the counter login typed to start billing. So when a sign-in fails for
    /// that reason, explain the difference instead of only repeating the failure.
    /// </summary>
    private static string WithTheTwoPasswordsExplained(string? message)
    {
        var text = message ?? "Wrong email or password.";
        // The hint is added only when the message contains this phrase, in any case. A null
        // message gets the phrase as well, so it always gets the hint.
        if (!text.Contains("Wrong email or password", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        return text + "\n\n"
            + "This is the Valvidor account you made on our website when you signed up - not the counter login you type to "
            + "start billing. If you cannot remember it, press “Forgotten your password?” below and we will email you a code.";
    }

    /// <summary>
    /// Sends a person to the website to reset their password - because that is where they set it in the first place.
    /// </summary>
    private void ForgotPassword(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://valvidor.com/account.html") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Fail("Open valvidor.com/account.html to reset it. (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Either the asterisk box or, once the SHOW button has been pressed, the plain text box beside it.
    /// They always carry the same characters - <see cref="TogglePassword"/> copies across before it
    /// swaps, because they are separate controls and neither one knows what the other holds.
    /// </summary>
    private string TypedPassword =>
        PasswordPlain.Visibility == Visibility.Visible ? PasswordPlain.Text : PasswordBox.Password;

    /// <summary>
    /// Shows what is being typed instead of the usual row of asterisks, so a mis-typed password can be
    /// seen before it is tried. Pressed again, it hides it.
    /// </summary>
    private void TogglePassword(object sender, RoutedEventArgs e)
    {
        // Whichever box is about to be hidden copies its text across first. This keeps
        // TypedPassword right whichever box is visible.
        if (PasswordPlain.Visibility == Visibility.Visible)
        {
            PasswordBox.Password = PasswordPlain.Text;
            HidePassword();
            PasswordBox.Focus();
            return;
        }

        PasswordPlain.Text = PasswordBox.Password;
        PasswordPlain.Visibility = Visibility.Visible;
        PasswordBox.Visibility = Visibility.Collapsed;
        ShowPassword.Content = "HIDE";
        PasswordPlain.Focus();
        // Focus alone would leave the caret at the start. Placing it at the end lets typing carry
        // on after what was already entered.
        PasswordPlain.CaretIndex = PasswordPlain.Text.Length;
    }

    private void HidePassword()
    {
        PasswordPlain.Visibility = Visibility.Collapsed;
        PasswordBox.Visibility = Visibility.Visible;
        ShowPassword.Content = "SHOW";
    }

    private void Fail(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}

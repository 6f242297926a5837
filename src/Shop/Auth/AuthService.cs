using System.Globalization;
using TellaLor.Data;
using TellaLor.Shop.Models;
using Microsoft.Data.Sqlite;

namespace TellaLor.Shop.Auth;

/// <summary>
/// Sign in, sign out and the permissions behind every screen and button.
///
/// One copy of this check answers for every page that touches money, stock or a
/// customer, so the rule lives in exactly one place and a new page cannot forget it.
/// <see cref="CurrentUser"/> is a property, never a cached flag, so a CanExecute that
/// reads it sees the account that is signed in now.
/// </summary>
public sealed class AuthService
{
    // Five bad passwords for a username, then it is locked for fifteen minutes.
    // Counted from login_history, where every kind of sign-in attempt already lands.
    private const int MaxAttempts = 5;
    /// <summary>
    /// A locked username stays locked until fewer than five failures fall inside this window. Each
    /// attempt refused as locked is itself recorded as a failure, so retrying during a lock keeps
    /// it in place.
    /// </summary>
    private const int LockoutMinutes = 15;
    private const int MinimumPasswordLength = 8;

    private readonly SqliteConnection _connection;

    /// <summary>
    /// The branch this counter serves. Settled before sign-in, because a login may
    /// only use the branches it has been given.
    /// </summary>
    public string CounterBranch { get; set; } = "MAIN";

    public AuthService(AppDatabase database)
    {
        _connection = database.Connection;
    }

    /// <summary>
    /// Asks the server whether a password is the one on the owner's account.
    ///
    /// Only asked for a SuperAdmin login that has an email. A refusal from the server
    /// refuses the sign-in; a confirmation lets it in and brings the stored password up
    /// to date; when the server cannot be reached, or nothing is wired here, the local
    /// password check decides, so an owner whose connection is down is not locked out.
    /// </summary>
    public Func<string, string, OwnerCheck>? AskTheServer { get; set; }

    /// <summary>The account currently at the counter. Null when signed out.</summary>
    public ShopUser? CurrentUser { get; private set; }

    /// <summary>True while the account must change its password before it goes on.</summary>
    public bool MustChangePassword { get; private set; }

    public bool IsSignedIn => CurrentUser is not null;

    /// <summary>
    /// The owner's email while the owner's is the only login on this computer; null
    /// once there is any other login, or none at all.
    /// </summary>
    public string? OwnersOwnLogin
    {
        get
        {
            // Zero logins or several both give null. Only a single login can be the owner's own.
            if (Sql.Count(_connection, "shop_users") != 1) return null;

            using var cmd = Sql.Command(_connection, "SELECT email FROM shop_users WHERE role = $role");
            Sql.Bind(cmd, "$role", "SuperAdmin");
            // This is null when the only login is not a SuperAdmin, or is one whose email column
            // is NULL.
            return cmd.ExecuteScalar() as string;
        }
    }

    /// <summary>
    /// The username of an owner login that has never been used, has no email yet and
    /// still carries the password it was issued with; null when there is none.
    /// </summary>
    public string? IssuedLogin
    {
        get
        {
            using var cmd = Sql.Command(_connection,
                "SELECT username, password FROM shop_users WHERE role = $role AND last_login_at IS NULL AND COALESCE(email, '') = '' LIMIT 1");
            Sql.Bind(cmd, "$role", "SuperAdmin");

            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;

            // This is true only while the stored hash still matches the fixed issued password. The
            // first password change makes this property null.
            return PasswordHasher.Verify("Counter@2026", Sql.Str(r, "password")) ? Sql.Str(r, "username") : null;
        }
    }

    // ---------- Sign in ----------

    /// <summary>
    /// Check a username or email and a password. Every attempt - the right one, a
    /// mistyped one, an unknown account, a locked account - lands in login_history.
    /// A failure does not say which of the two was wrong: that would tell a thief a
    /// username is real and leave them to guess only the password.
    /// </summary>
    public SignInResult SignIn(string identifier, string password)
    {
        // A null identifier is treated as empty. Surrounding spaces are dropped, so lockout and
        // lookup both see the same text.
        var typed = (identifier ?? "").Trim();
        if (typed.Length == 0 || string.IsNullOrEmpty(password))
            return SignInResult.Refused("Type a username and a password.");

        // The lock is checked before the account is looked up and is keyed on the typed text.
        // Unknown names can lock too, and a username and its email are counted apart.
        if (IsLockedOut(typed))
        {
            Record(typed, userId: null, success: false, reason: "locked");
            return SignInResult.Refused(
                $"Too many failed attempts. Try again in {LockoutMinutes} minutes.", "locked");
        }

        // An empty or unknown identifier never reaches the password check, so no hashing happens
        // for it. An email is stored lowercased, so text that finds nobody is looked up again lowercased.
        var account = FindForSignIn(typed) ?? FindForSignIn(typed.ToLowerInvariant());
        if (account is null)
        {
            Record(typed, userId: null, success: false, reason: "unknown_user");
            return SignInResult.Refused(NoSuchAccount(typed), "unknown_user");
        }

        // What the server says about the password, asked only for a SuperAdmin login
        // that has an email to ask about.
        var owner = account.User.Role == "SuperAdmin"
                    && !string.IsNullOrWhiteSpace(account.User.Email)
            ? AskTheServer?.Invoke(account.User.Email!, password) ?? OwnerCheck.NoLine
            : OwnerCheck.NoLine;

        // A refusal from the server wins even when the local hash would match, so an old password
        // stops working here once it has been reset elsewhere.
        if (owner == OwnerCheck.Refused)
        {
            Record(typed, account.User.Id, success: false, reason: "bad_password");
            return SignInResult.Refused(
                "That is not the password on your Valvidor account. If you have just reset it, use the new one.", "bad_password");
        }

        // A confirmation skips the local check entirely, so the stored hash cannot block an owner
        // the server has accepted.
        if (owner == OwnerCheck.Confirmed)
        {
            // The password the server accepted is the current one; whatever this shop
            // still holds may be the copy from before the last reset.
            if (!PasswordHasher.Verify(password, account.Password))
                Rewrite(account.User.Id, password);
        }
        else if (!PasswordHasher.Verify(password, account.Password))
        {
            Record(typed, account.User.Id, success: false, reason: "bad_password");
            return SignInResult.Refused("Incorrect username or password.", "bad_password");
        }

        // Being active is checked only after the password. The "disabled" message is therefore
        // only ever shown to someone who knew the password.
        if (!account.User.Active)
        {
            Record(typed, account.User.Id, success: false, reason: "inactive");
            return SignInResult.Refused("This account has been disabled.", "inactive");
        }

        // A staff login does not open until the shop's own owner has signed in to this
        // computer once. This is checked rather than done on the spot: a staff login
        // that stood in for the owner would open the shop under the owner's name
        // without the owner's password.
        if (account.User.Role != "SuperAdmin" && OwnerHasNotOpenedThisShopYet())
        {
            Record(typed, account.User.Id, success: false, reason: "owner_first");
            return SignInResult.Refused(
                "The shop owner has to sign in on this computer first. Ask them to sign in once, sign out, and then this login will work.",
                "owner_first");
        }

        // A counter login only works at the branches it has been given. Refused, not
        // redirected: a till that quietly moves counter is the one that takes money in
        // the wrong place. The owner is not refused here, because the owner signs in to
        // decide what the other counters are.
        if (account.User.Role != "SuperAdmin" && !MayWorkAt(account.User.Id, CounterBranch))
        {
            Record(typed, account.User.Id, success: false, reason: "wrong_branch");
            return SignInResult.Refused(
                $"This login is not for the {BranchName(CounterBranch)} branch. Ask the owner to add it on the staff screen.",
                "wrong_branch");
        }

        Record(typed, account.User.Id, success: true, reason: null);
        // The database is updated before CurrentUser is set. Anything that reads the user list
        // after sign-in sees the new last_login_at.
        MarkSignedIn(account.User.Id, account.Password, password);

        CurrentUser = account.User;
        MustChangePassword = account.MustChangePassword;
        // The in-memory label is set to match what Stamp has just written, so the screen shows the
        // same text without reloading the row.
        CurrentUser.Last = LastSeenLabel(DateTime.Now);

        return SignInResult.Allowed(CurrentUser, MustChangePassword);
    }

    /// <summary>
    /// Open the shop as its active owner account, without a password.
    ///
    /// It does what a sign-in does, so the record and the screen agree about who is at
    /// the shop: the attempt lands in login_history and last_login_at moves, which is
    /// what the owner's first-run check reads to tell a shop that has opened from one
    /// that has not.
    /// </summary>
    public SignInResult OpenAsOwner()
    {
        using var cmd = Sql.Command(_connection, "SELECT * FROM shop_users WHERE role = $role AND active = 1 LIMIT 1");
        Sql.Bind(cmd, "$role", "SuperAdmin");

        ShopUser? owner;
        using (var r = cmd.ExecuteReader())
            owner = r.Read() ? RowMapper.ToUser(r) : null;

        if (owner is null)
            return SignInResult.Refused("This shop has no owner account yet.", "no_owner");

        // A success row also ends any failure streak for this username, because IsLockedOut only
        // counts failures after the latest success.
        Record(owner.Username, owner.Id, success: true, reason: "valvidor");
        Stamp(owner.Id);

        CurrentUser = owner;
        CurrentUser.Last = LastSeenLabel(DateTime.Now);
        MustChangePassword = false;

        return SignInResult.Allowed(CurrentUser, false);
    }

    /// <summary>
    /// Open the shop as one of the staff logins on this computer, found by its email,
    /// without typing a password.
    ///
    /// Still refused for an unknown or owner account, for an inactive account, and for
    /// a counter that is not one of the branches the account was given.
    /// </summary>
    public SignInResult OpenAsStaff(string? email)
    {
        var account = FindForSignIn((email ?? "").Trim().ToLowerInvariant());
        // An owner account is refused here, so this path can never open the shop as the owner
        // without a password.
        if (account is null || account.User.Role == "SuperAdmin")
            return SignInResult.Refused("Sign in again - this computer has no counter login for that account.", "unknown_user");

        if (!account.User.Active)
        {
            Record(account.User.Username, account.User.Id, success: false, reason: "inactive");
            return SignInResult.Refused("This account has been disabled.", "inactive");
        }

        if (!MayWorkAt(account.User.Id, CounterBranch))
        {
            Record(account.User.Username, account.User.Id, success: false, reason: "wrong_branch");
            return SignInResult.Refused($"This login is not for the {BranchName(CounterBranch)} branch.", "wrong_branch");
        }

        Record(account.User.Username, account.User.Id, success: true, reason: "valvidor");
        Stamp(account.User.Id);

        CurrentUser = account.User;
        CurrentUser.Last = LastSeenLabel(DateTime.Now);
        MustChangePassword = false;

        return SignInResult.Allowed(CurrentUser, false);
    }

    /// <summary>
    /// The one message for a name that matched nothing.
    ///
    /// When an email was typed and no account on this counter has an email, saying so
    /// points at the username the logins were made under.
    /// </summary>
    private string NoSuchAccount(string typed)
    {
        // The fuller hint is given only when an email was typed and no login has an email.
        // Otherwise the generic message keeps unknown accounts indistinguishable.
        if (!typed.Contains('@') || AnyEmailLogins())
            return "Incorrect username or password.";

        return "Incorrect username or password. No account on this counter signs in by email address - it wants the username the shop's logins were made under.";
    }

    private bool AnyEmailLogins()
    {
        using var cmd = Sql.Command(_connection, "SELECT 1 FROM shop_users WHERE COALESCE(email, '') != '' LIMIT 1");
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Put the account down. Every screen reads CanExecute afterwards, so they all close up.</summary>
    public void SignOut()
    {
        CurrentUser = null;
        MustChangePassword = false;
    }

    // ---------- Permission, enforced ----------

    /// <summary>
    /// Can the current account reach something that needs this much access?
    ///
    /// The single check every command runs before it does anything.
    /// </summary>
    /// <returns>
    /// <see cref="AccessResult.MustChangePassword"/> carries its own answer, rather than
    /// leaving a caller to ask <see cref="MustChangePassword"/> after it: that property
    /// is overwritten by the next sign-in.
    /// </returns>
    public AccessResult Authorise(string role)
    {
        // The user is read once into a local, so every check below judges the same account.
        var user = CurrentUser;
        if (user is null)
            return AccessResult.Refused("Not signed in.");

        // A pending password change refuses every rank, the lowest included, before the rank is
        // even looked at.
        if (MustChangePassword)
            return AccessResult.Refused("Set a new password before continuing.", mustChangePassword: true);

        if (!user.Active)
            return AccessResult.Refused("This account has been disabled.");

        if (!Roles.HasAtLeast(user.Role, role))
            return AccessResult.Refused($"This action needs {role} access.");

        return AccessResult.Allowed();
    }

    /// <summary>Shorthand for the condition a CanExecute binds to.</summary>
    public bool Can(string role) => Authorise(role).Ok;

    // ---------- Own password ----------

    /// <summary>
    /// Check the current password, then replace it. How an account takes over the day a
    /// default or a reset password was handed to it.
    /// </summary>
    public OperationResult ChangePassword(string currentPassword, string newPassword)
    {
        var user = CurrentUser;
        if (user is null)
            return OperationResult.Failed("Not signed in.");

        var stored = ReadPassword(user.Id);
        if (!PasswordHasher.Verify(currentPassword, stored))
            return OperationResult.Failed("Your current password is not correct.");

        // A new password is compared against the stored hash, because the old plain text is not
        // kept anywhere.
        if (PasswordHasher.Verify(newPassword, stored))
            return OperationResult.Failed("The new password must be different from the current one.");

        var weakness = DescribeWeakness(newPassword);
        if (weakness is not null) return OperationResult.Failed(weakness);

        // The hash is new and carries its own salt, so the same password typed again still
        // produces a different stored string.
        WritePassword(user.Id, PasswordHasher.Hash(newPassword), mustChange: false);
        MustChangePassword = false;
        return OperationResult.Ok();
    }

    /// <summary>
    /// What is wrong with a password, or null when there is nothing: it needs a minimum
    /// length, at least one letter and at least one digit. Symbols are not required.
    /// </summary>
    public static string? DescribeWeakness(string password)
    {
        // Length counts UTF-16 characters. Any Unicode letter or digit satisfies the two checks
        // below.
        if (string.IsNullOrEmpty(password) || password.Length < MinimumPasswordLength)
            return $"A password has to be at least {MinimumPasswordLength} characters.";

        if (!password.Any(char.IsLetter))
            return "A password has to have at least one letter.";

        if (!password.Any(char.IsDigit))
            return "A password has to have at least one number.";

        return null;
    }

    // ---------- Reading what is stored ----------

    private bool IsLockedOut(string username)
    {
        // This counts failures in the last fifteen minutes that come after this name's most recent
        // success. For example, four failures, then a success, then one failure gives a count of
        // 1. With no success at all, every row since id 0 counts.
        using var cmd = Sql.Command(_connection,
            @"SELECT COUNT(*) FROM login_history
              WHERE username = $username
                AND success = 0
                AND created_at >= datetime('now', $window)
                AND id > COALESCE(
                      (SELECT MAX(id) FROM login_history
                       WHERE username = $username AND success = 1),
                      0)");
        Sql.Bind(cmd, "$username", username);
        Sql.Bind(cmd, "$window", $"-{LockoutMinutes} minutes");
        // The fifth failure in the window is what locks, so the sixth attempt is refused before
        // its password is looked at.
        return Convert.ToInt32(cmd.ExecuteScalar()) >= MaxAttempts;
    }

    /// <summary>
    /// Every attempt lands, with who, from which computer and how it went. Nothing
    /// here updates or deletes a row.
    /// </summary>
    private void Record(string username, string? userId, bool success, string? reason)
    {
        using var cmd = Sql.Command(_connection,
            "INSERT INTO login_history (username, user_id, success, reason, device) " +
            "VALUES ($username, $userId, $success, $reason, $device)");
        Sql.Bind(cmd, "$username", username);
        Sql.Bind(cmd, "$userId", userId);
        Sql.Bind(cmd, "$success", success);
        Sql.Bind(cmd, "$reason", reason);
        Sql.Bind(cmd, "$device", Environment.MachineName);
        cmd.ExecuteNonQuery();
    }

    private bool MayWorkAt(string userId, string branchId)
    {
        // Having no branch rows at all is treated differently from having rows that leave out this
        // branch, so the total is read first.
        using var rows = Sql.Command(_connection, "SELECT COUNT(*) FROM user_branches WHERE user_id = $u");
        Sql.Bind(rows, "$u", userId);

        // No rows at all is an account made before this rule. Refusing it would mean
        // every shop that is already in the field cannot get anyone in the day after
        // the update lands, until somebody visits every counter to set it up.
        if (Convert.ToInt32(rows.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return true;

        using var one = Sql.Command(_connection,
            "SELECT COUNT(*) FROM user_branches WHERE user_id = $u AND godown_id = $g");
        // Sql.Bind returns the command, so the two bindings chain.
        Sql.Bind(Sql.Bind(one, "$u", userId), "$g", branchId);
        return Convert.ToInt32(one.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private string BranchName(string branchId)
    {
        using var cmd = Sql.Command(_connection, "SELECT name FROM godowns WHERE id = $g");
        Sql.Bind(cmd, "$g", branchId);
        var name = cmd.ExecuteScalar() as string;
        // An unknown branch, or one with an empty name, is shown by its id so the message never
        // reads blank.
        return string.IsNullOrEmpty(name) ? branchId : name;
    }

    /// <summary>
    /// Whether there is an owner account that has never signed in to this computer.
    ///
    /// "There is an owner account" alone says nothing about whether anyone has opened
    /// the place; <c>last_login_at</c> is what separates the two.
    /// </summary>
    private bool OwnerHasNotOpenedThisShopYet()
    {
        using var cmd = Sql.Command(_connection,
            "SELECT COUNT(*), COUNT(last_login_at) FROM shop_users WHERE role = $role");
        Sql.Bind(cmd, "$role", "SuperAdmin");
        using var r = cmd.ExecuteReader();
        // COUNT always yields one row; this guard only covers a reader that returns nothing.
        if (!r.Read()) return false;

        var rows = r.GetInt32(0);
        var opened = r.GetInt32(1);
        // For example, one owner row with a NULL last_login_at gives rows 1 and opened 0, which is
        // true. With no owner row the result is false, so staff are not held back.
        return rows > 0 && opened == 0;
    }

    /// <summary>
    /// Store the password the server has just accepted, for an account whose local copy
    /// is out of date.
    /// </summary>
    private void Rewrite(string id, string password)
    {
        using var cmd = Sql.Command(_connection,
            "UPDATE shop_users SET password = $password, must_change_password = 0, updated_at = datetime('now') WHERE id = $id");
        // The server's password counts as chosen by the owner, so any pending forced change is
        // cleared with it.
        Sql.Bind(Sql.Bind(cmd, "$password", PasswordHasher.Hash(password)), "$id", id);
        cmd.ExecuteNonQuery();
    }

    private Account? FindForSignIn(string identifier)
    {
        using var cmd = Sql.Command(_connection,
            "SELECT * FROM shop_users WHERE username = $id OR email = $id LIMIT 1");
        Sql.Bind(cmd, "$id", identifier);

        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        return new Account(RowMapper.ToUser(r), Sql.Str(r, "password"), Sql.Bool(r, "must_change_password"));
    }

    private string ReadPassword(string userId)
    {
        using var cmd = Sql.Command(_connection, "SELECT password FROM shop_users WHERE id = $id");
        Sql.Bind(cmd, "$id", userId);
        // A missing row gives an empty string, which Verify always rejects.
        return cmd.ExecuteScalar() as string ?? "";
    }

    private void WritePassword(string userId, string hash, bool mustChange)
    {
        using var cmd = Sql.Command(_connection,
            "UPDATE shop_users SET password = $password, must_change_password = $mustChange, updated_at = datetime('now') WHERE id = $id");
        Sql.Bind(cmd, "$password", hash);
        Sql.Bind(cmd, "$mustChange", mustChange);
        Sql.Bind(cmd, "$id", userId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Move the last-login timestamp, and rewrite an old-format password hash into the
    /// current one once the real password is known again - so an upgraded shop's
    /// stored passwords quietly become the stronger format, one login per account.
    /// </summary>
    private void MarkSignedIn(string userId, string storedHash, string typedPassword)
    {
        Stamp(userId);

        // A stored hash that is empty or null is never rehashed, because NeedsRehash answers false
        // for it.
        if (PasswordHasher.NeedsRehash(storedHash))
            using (var cmd = Sql.Command(_connection, "UPDATE shop_users SET password = $password WHERE id = $id"))
            {
                Sql.Bind(Sql.Bind(cmd, "$password", PasswordHasher.Hash(typedPassword)), "$id", userId);
                cmd.ExecuteNonQuery();
            }
    }

    /// <summary>Move the last-login timestamp and the label shown for it.</summary>
    private void Stamp(string userId)
    {
        var now = DateTime.Now;
        using var cmd = Sql.Command(_connection,
            "UPDATE shop_users SET last_login_at = $at, last = $label, updated_at = datetime('now') WHERE id = $id");
        // The round-trip "O" format keeps the full local time with its offset and sorts as text.
        Sql.Bind(cmd, "$at", now.ToString("O", CultureInfo.InvariantCulture));
        Sql.Bind(cmd, "$label", LastSeenLabel(now));
        Sql.Bind(cmd, "$id", userId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The result is a two-digit day, a three-letter month, the year and a 12-hour time, with am or
    /// pm in lower case.
    /// </summary>
    private static string LastSeenLabel(DateTime at) =>
        at.ToString("dd MMM yyyy, hh:mm ", CultureInfo.InvariantCulture) +
        at.ToString("tt", CultureInfo.InvariantCulture).ToLowerInvariant();

    private sealed record Account(ShopUser User, string Password, bool MustChangePassword);
}

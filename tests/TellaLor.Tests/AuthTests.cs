/*
 * Exercises counter sign-in against a real store. Each test gets a new Books, an AccountAdmin that
 * creates logins in it, and an AuthService pinned to the MAIN counter branch; the books are
 * disposed afterwards. Logins are set up through AccountAdmin, and sign-in, password change,
 * lockout and branch access are then checked through AuthService. Counts in the login_history
 * table show which attempts were recorded. The server check for an owner with an email is replaced
 * by a delegate whose answer the test changes between calls.
 */
using TellaLor.Shop;
using TellaLor.Shop.Auth;

namespace TellaLor.Tests;

/// <summary>Counter sign-in (job 5): AuthService over logins made by AccountAdmin, as MainWindow joins them.</summary>
public class AuthTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from empty books and shares
    /// no logins with any other.
    /// </summary>
    readonly Books _books = new();
    readonly AccountAdmin _users;
    readonly AuthService _auth;

    public AuthTests()
    {
        _users = new AccountAdmin(_books.Db, _books.Shop);
        // Sign-ins are judged for this branch; the wrong-branch test later switches it to B2.
        _auth = new AuthService(_books.Db) { CounterBranch = "MAIN" };
    }

    public void Dispose() => _books.Dispose();

    /// <summary>
    /// Runs a scalar query and casts the result to long, so the query must return a 64-bit integer
    /// or the cast throws.
    /// </summary>
    long Count(string sql) => (long)_books.Db.Connection.Command(sql).ExecuteScalar()!;

    /// <summary>The owner has opened the shop once, so staff logins may sign in.</summary>
    void OwnerHasSignedIn()
    {
        // Staff sign-ins are refused with "owner_first" until the owner has opened the shop, so
        // the helper opens it and then signs out to leave no session behind.
        _users.EnsureFirstAccount(AccountAdmin.FirstAccountName, AccountAdmin.FirstAccountUsername, AccountAdmin.FirstAccountPassword);
        Assert.True(_auth.OpenAsOwner().Ok);
        _auth.SignOut();
    }

    /// <summary>
    /// The default password has eight characters with letters and digits, which meets the weakness
    /// rule. The User! dereference assumes the create succeeds.
    /// </summary>
    string Cashier(string username = "ravi")
        => _users.CreateUser("Ravi", username, "Ravi2026a", "Cashier").User!.Id;

    [Fact]
    public void The_first_account_signs_in_with_its_issued_password_and_must_replace_it()
    {
        Assert.True(_users.CounterLoginNotSetUpYet());
        var owner = _users.EnsureFirstAccount(AccountAdmin.FirstAccountName, AccountAdmin.FirstAccountUsername, AccountAdmin.FirstAccountPassword);
        Assert.Equal("SuperAdmin", owner!.Role);
        // Only ever one first account.
        Assert.Null(_users.EnsureFirstAccount("Other", "other", "Other2026a"));
        // Creating the account alone does not count as set up; only a sign-in does, as checked
        // further down.
        Assert.True(_users.CounterLoginNotSetUpYet());
        // The issued username stays on show until the issued password is replaced, after which it
        // becomes null.
        Assert.Equal("owner", _auth.IssuedLogin);

        var signedIn = _auth.SignIn("owner", AccountAdmin.FirstAccountPassword);
        Assert.True(signedIn.Ok);
        Assert.True(signedIn.MustChangePassword);
        // While a password change is pending, Authorise refuses even a role the account holds.
        var refused = _auth.Authorise("Cashier");
        Assert.True(refused.MustChangePassword);
        Assert.False(refused.Ok);
        // Having signed in, the first account no longer counts as not set up.
        Assert.False(_users.CounterLoginNotSetUpYet());

        // The checks run in order: current password, then sameness, then strength.
        Assert.Equal("Your current password is not correct.", _auth.ChangePassword("wrong", "Shop2026ok").Message);
        Assert.Equal("The new password must be different from the current one.", _auth.ChangePassword(AccountAdmin.FirstAccountPassword, AccountAdmin.FirstAccountPassword).Message);
        Assert.Contains("at least 8", _auth.ChangePassword(AccountAdmin.FirstAccountPassword, "a1").Message);
        Assert.True(_auth.ChangePassword(AccountAdmin.FirstAccountPassword, "Shop2026ok").Succeeded);
        Assert.False(_auth.MustChangePassword);
        Assert.True(_auth.Authorise("Owner").Ok);
        Assert.Null(_auth.IssuedLogin);

        _auth.SignOut();
        // This refusal of the replaced password is the single failure counted below; the two
        // successes are the first sign-in and the one that follows.
        Assert.False(_auth.SignIn("owner", AccountAdmin.FirstAccountPassword).Ok);
        var again = _auth.SignIn("owner", "Shop2026ok");
        Assert.True(again.Ok);
        Assert.False(again.MustChangePassword);
        // Every attempt lands in the history: two successes and one failure.
        Assert.Equal(2L, Count("SELECT COUNT(*) FROM login_history WHERE success = 1"));
        Assert.Equal(1L, Count("SELECT COUNT(*) FROM login_history WHERE success = 0"));
    }

    [Fact]
    public void A_weak_password_is_named_for_what_it_lacks()
    {
        Assert.Contains("at least 8", AuthService.DescribeWeakness("abc1"));
        Assert.Contains("one letter", AuthService.DescribeWeakness("12345678"));
        Assert.Contains("one number", AuthService.DescribeWeakness("abcdefgh"));
        // Exactly eight characters with one digit passes, so the length bound is inclusive.
        Assert.Null(AuthService.DescribeWeakness("abcdefg1"));
        // A login cannot even be made with one.
        Assert.False(_users.CreateUser("Ravi", "ravi", "abcdefgh", "Cashier").Succeeded);
    }

    [Fact]
    public void A_wrong_password_and_an_unknown_name_get_the_same_answer_an_email_signs_in_in_any_case_and_a_disabled_login_is_refused()
    {
        OwnerHasSignedIn();
        var id = Cashier();

        var wrong = _auth.SignIn("ravi", "Ravi2026b");
        var unknown = _auth.SignIn("nobody", "Ravi2026a");
        // The reasons differ for the history, but the shown message is the same, so the screen
        // does not reveal which names exist.
        Assert.Equal(("bad_password", "unknown_user"), (wrong.Reason, unknown.Reason));
        Assert.Equal(wrong.Message, unknown.Message);
        Assert.False(_auth.IsSignedIn);

        Assert.True(_auth.SignIn("ravi", "Ravi2026a").Ok);
        Assert.Equal(id, _auth.CurrentUser!.Id);
        _auth.SignOut();

        // A member synced from the account is stored lowercased and signs in however the address is typed.
        _users.SyncMemberFromValvidor("Ravi.K@Shop.example", "Ravi2026k", "Ravi K", [], null);
        Assert.True(_auth.SignIn("Ravi.K@Shop.example", "Ravi2026k").Ok);
        _auth.SignOut();

        // A deactivated login is refused with its own reason even when the password is right.
        _users.UpdateUser(id, active: false);
        var disabled = _auth.SignIn("ravi", "Ravi2026a");
        Assert.Equal("inactive", disabled.Reason);
        Assert.False(_auth.IsSignedIn);
    }

    [Fact]
    public void Five_failures_lock_a_name_and_a_success_ends_the_streak()
    {
        OwnerHasSignedIn();
        Cashier();

        // Four failures and then a success leave the name unlocked, which shows that the success
        // resets the count.
        for (var i = 0; i < 4; i++) Assert.Equal("bad_password", _auth.SignIn("ravi", "nope").Reason);
        Assert.True(_auth.SignIn("ravi", "Ravi2026a").Ok);
        _auth.SignOut();

        for (var i = 0; i < 5; i++) Assert.Equal("bad_password", _auth.SignIn("ravi", "nope").Reason);
        // Locked: even the right password is refused, and the refusal is recorded.
        var locked = _auth.SignIn("ravi", "Ravi2026a");
        Assert.Equal("locked", locked.Reason);
        Assert.Contains("15 minutes", locked.Message);
        Assert.False(_auth.IsSignedIn);
        // The refused attempt on a locked name is itself written to the history, once.
        Assert.Equal(1L, Count("SELECT COUNT(*) FROM login_history WHERE reason = 'locked'"));
        // The lock is on that name only.
        Assert.True(_auth.SignIn("owner", AccountAdmin.FirstAccountPassword).Ok);
    }

    [Fact]
    public void A_staff_login_waits_for_the_owner_and_works_only_at_its_own_branches()
    {
        _users.EnsureFirstAccount(AccountAdmin.FirstAccountName, AccountAdmin.FirstAccountUsername, AccountAdmin.FirstAccountPassword);
        var id = Cashier();
        // Staff cannot sign in before the owner has opened the shop, even with the right password.
        Assert.Equal("owner_first", _auth.SignIn("ravi", "Ravi2026a").Reason);

        Assert.True(_auth.OpenAsOwner().Ok);
        _auth.SignOut();
        // The login is limited to branch B2, while this counter is MAIN; the refusal message names
        // the counter's branch.
        _users.SetAccess(id, [], ["B2"]);
        var elsewhere = _auth.SignIn("ravi", "Ravi2026a");
        Assert.Equal("wrong_branch", elsewhere.Reason);
        Assert.Contains("the Main branch", elsewhere.Message);

        _auth.CounterBranch = "B2";
        Assert.True(_auth.SignIn("ravi", "Ravi2026a").Ok);
    }

    [Fact]
    public void The_server_decides_for_an_owner_with_an_email_and_the_local_password_when_it_cannot_be_asked()
    {
        _users.SyncOwnerFromValvidor("owner@shop.example", "Owner2026a");
        var answer = OwnerCheck.Refused;
        // The lambda captures the local answer, so reassigning it changes what every later sign-in
        // hears.
        _auth.AskTheServer = (_, _) => answer;
        // A refusal from the server wins over a local password that matches.
        Assert.Equal("bad_password", _auth.SignIn("owner@shop.example", "Owner2026a").Reason);

        // A password reset on the server is taken on here.
        answer = OwnerCheck.Confirmed;
        Assert.True(_auth.SignIn("owner@shop.example", "Reset2026b").Ok);
        _auth.SignOut();

        answer = OwnerCheck.NoLine;
        Assert.False(_auth.SignIn("owner@shop.example", "Owner2026a").Ok);
        // With no line to the server, the local password decides, and it is now the one the server
        // confirmed, so the old one fails.
        Assert.True(_auth.SignIn("owner@shop.example", "Reset2026b").Ok);
    }
}

/*
 * Checks the licence verdict using settings in an in-memory database and a token path that never
 * exists. An untouched copy can bill. A stored ended plan makes it view only, and so does a stored
 * signed-in email without a seat. Without an app key, a recheck and a sign-in leave both the
 * settings and the token file unchanged.
 */
using System.Text.Json;
using TellaLor.Services.Activation;
using TellaLor.Shop;

namespace TellaLor.Tests;

/// <summary>The licence gate: this build has no app key, so it never gets past sign-in.</summary>
public class LicenceTests : IDisposable
{
    readonly Books _books = new();
    readonly ActivationService _licence;
    /// <summary>
    /// A new GUID folder per test instance means no token from another run is found here. Nothing
    /// in these tests creates the file.
    /// </summary>
    readonly string _token = Path.Combine(Path.GetTempPath(), $"token-{Guid.NewGuid():N}", "activation.bin");

    /// <summary>
    /// PathOverride is process-wide, so it is set before the service is built and reset in Dispose.
    /// The assembly runs tests one at a time, so no other test sees it.
    /// </summary>
    public LicenceTests()
    {
        // No token file: this computer never signed in.
        TokenStore.PathOverride = _token;
        _licence = new ActivationService(_books.Db);
    }

    public void Dispose()
    {
        TokenStore.PathOverride = null;
        _books.Dispose();
    }

    /// <summary>
    /// Joins every setting into one key=value string and serialises it to JSON, so two snapshots
    /// compare with Assert.Equal. A null result from an empty table also serialises.
    /// </summary>
    string Settings() => JsonSerializer.Serialize(_books.Db.Connection.Command("SELECT group_concat(key || '=' || value) FROM settings").ExecuteScalar());

    [Fact]
    public void A_copy_never_signed_in_holds_no_seat_and_no_plan_to_deny_it()
    {
        Assert.False(_licence.IsSignedIn);
        Assert.False(_licence.HasBeenActivated);
        Assert.False(_licence.SeatMissing);
        Assert.True(_licence.Verdict().CanBill);
    }

    [Fact]
    public void A_stored_plan_that_denies_billing_makes_the_copy_view_only()
    {
        _books.Db.SetSetting("entitlement", JsonSerializer.Serialize(Entitlement.Ended("Plan ended")));
        var (canBill, message) = _licence.Verdict();
        Assert.False(canBill);
        Assert.Contains("plan is not active", message);
    }

    [Fact]
    public void A_seat_gone_missing_makes_the_copy_view_only()
    {
        _books.Db.SetSetting("signed_in_email", "owner@shop.example");
        // Only a signed-in email is stored and there is no token file, and that combination reads
        // as a missing seat.
        Assert.True(_licence.SeatMissing);
        var (canBill, message) = _licence.Verdict();
        Assert.False(canBill);
        Assert.Contains("not signed in to the plan", message);
    }

    [Fact]
    public async Task Without_the_app_key_a_recheck_and_a_sign_in_change_nothing()
    {
        Assert.False(ApiConfig.HasAppKey);
        var before = Settings();

        // force: true asks for a recheck, yet the settings snapshot taken above must still match
        // afterwards.
        await _licence.RecheckAsync(force: true, CancellationToken.None);
        var result = await _licence.SignInAsync("owner@shop.example", "secret");

        Assert.False(result.Ok);
        Assert.Contains("without its app key", result.Message);
        Assert.Equal(before, Settings());
        Assert.False(File.Exists(_token));
    }
}

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TellaLor.Data;
using TellaLor.Shop.Auth;

namespace TellaLor.Services.Activation
{
    /// <summary>
    /// Talks to the server about whether this install may be used.
    /// </summary>
    public sealed partial class ActivationService
    {
        private const string PackageName = "com.bramemex.valvidor.electronics";

        /// <remarks>
        /// How long a copy may go without confirming the plan with the server before
        /// the counter is held back.
        /// </remarks>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

        private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(2);

        /// <summary>
        /// One client is shared by all instances, as HttpClient is meant to be reused; calls that
        /// need a shorter limit set their own.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(20),
        };

        private readonly AppDatabase _db;

        public ActivationService(AppDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Does this copy hold a token?
        /// </summary>
        public bool IsSignedIn => TokenStore.Read() is not null;

        public bool HasBeenActivated => !string.IsNullOrWhiteSpace(_db.GetSetting("signed_in_email"));

        public string SignedInEmail => _db.GetSetting("signed_in_email") ?? string.Empty;

        /// <summary>
        /// The last known answer, without going to the network.
        ///
        /// <see cref="LicenceState"/> wins whenever it holds something.
        /// </summary>
        public Entitlement Current()
        {
            // A held state wins outright, even when it denies billing, so a stored sign-out or
            // lapsed plan is reported as it stands rather than replaced by Unknown.
            LicenceState? held = LicenceState.Read(_db);
            if (held is not null)
            {
                return held.Entitlement;
            }

            // Falls back to the plain setting only when no combined state has been written, for
            // example before the first Stamp after an earlier install.
            Entitlement plain = Plain();
            // A plain cached entitlement is only trusted when it denies billing.
            if (plain is not null && !plain.CanBill)
            {
                return plain;
            }

            // Unknown is returned both when nothing is cached and when the cached plain
            // entitlement would allow billing.
            return Entitlement.Unknown;
        }

        private Entitlement? Plain()
        {
            // Written by Remember and emptied by SignOut, so an empty value means never remembered
            // or signed out.
            string? json = _db.GetSetting("entitlement");
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // Malformed JSON yields null, which Current then treats like an absent setting.
                return JsonSerializer.Deserialize<Entitlement>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The server's answer to a sign in.
        /// </summary>
        private sealed record LoginResponse(
            [property: JsonPropertyName("token")] string Token,
            [property: JsonPropertyName("entitlement")] Entitlement Entitlement,
            [property: JsonPropertyName("message")] string? Message,
            // Present only on a successful sign in; carries the shop's sync key.
            // Null against a server that predates it.
            [property: JsonPropertyName("shop")] LoginShop? Shop = null);

        /// <summary>
        /// <c>role</c> and <c>permissions</c> may be absent, so this reads the answer leniently.
        /// </summary>
        private sealed record LoginShop(
            [property: JsonPropertyName("shopId")] string ShopId,
            [property: JsonPropertyName("syncKey")] string SyncKey,
            [property: JsonPropertyName("role")] string? Role = null,
            [property: JsonPropertyName("permissions")] List<string>? Permissions = null,
            [property: JsonPropertyName("branchId")] string? BranchId = null,
            // The name of the staff member who signed in.
            [property: JsonPropertyName("memberName")] string? MemberName = null);

        private sealed record VerifyResponse(
            [property: JsonPropertyName("token")] string? Token,
            [property: JsonPropertyName("entitlement")] Entitlement? Entitlement,
            // Older servers omit this.
            [property: JsonPropertyName("config")] UpdatePolicy? Config = null);

        /// <summary>
        /// Asks the server whether the typed email and password are the owner's.
        /// Answers <see cref="OwnerCheck.NoLine"/> when this build has no app key or
        /// the server cannot be reached.
        /// </summary>
        public OwnerCheck CheckOwnerPassword(string email, string password)
        {
            // Without the build's key the server cannot be asked at all.
            if (!ApiConfig.HasAppKey)
            {
                return OwnerCheck.NoLine;
            }

            try
            {
                using HttpRequestMessage request = Request(HttpMethod.Post, "/activation/password/check",
                    new { email = email.Trim(), password });
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(6));
                using HttpResponseMessage response = Http.Send(request, cts.Token);
                // Only 401 means the password was refused; any other failing status is treated
                // like no connection.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return OwnerCheck.Refused;
                }

                return response.IsSuccessStatusCode ? OwnerCheck.Confirmed : OwnerCheck.NoLine;
            }
            catch (Exception)
            {
                // Could not be reached at all.
                return OwnerCheck.NoLine;
            }
        }

        /// <summary>
        /// Signs this computer in. Stores the token and stamps the confirmation time to
        /// "now", so a fresh seat does not immediately trip the confirmation check.
        ///
        /// There is no offline fallback for the very first sign in.
        /// </summary>
        public async Task<LoginResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            if (!ApiConfig.HasAppKey)
            {
                return new LoginResult(
                    false,
                    Entitlement.Unknown,
                    "This build cannot reach our server: it was made without its app key. "
                        + "Please report this - it is a mistake in the build, not in your details.");
            }

            try
            {
                using HttpRequestMessage request = Request(HttpMethod.Post, "/activation/login", new
                {
                    email = email.Trim(),
                    password,
                    deviceId = DeviceIdentity.Load(_db),
                    device = Environment.MachineName,
                    os = Environment.OSVersion.VersionString,
                    version = AppVersion,
                    versionCode = "1",
                    package = PackageName,
                });

                using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);
                LoginResponse? body = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken);

                if (!string.IsNullOrEmpty(body?.Token))
                {
                    // The token is written before the entitlement and the check time, and SignOut
                    // clears it first.
                    TokenStore.Write(body.Token);
                    Remember(body.Entitlement);

                    // The sync key is saved only when it is non-empty; an absent shop ID is stored
                    // as an empty string.
                    if (body.Shop is { SyncKey: { Length: > 0 } } shop)
                    {
                        TellaLor.Cloud.CloudKeyStore.Write(
                            new TellaLor.Cloud.CloudKeyStore.Held(shop.SyncKey, shop.ShopId ?? ""));
                    }

                    // Any role other than the owner signs in as a named staff member.
                    StaffSignIn? staff = body.Shop is { Role.Length: > 0 } who
                        && !string.Equals(who.Role, "Owner", StringComparison.OrdinalIgnoreCase)
                            ? new StaffSignIn(who.Role!, who.MemberName ?? "",
                                                   who.Permissions ?? [], who.BranchId)
                            : null;
                    // Always written on success, so a staff flag left over from an earlier sign in
                    // is cleared when the owner signs in.
                    _db.SetSetting("signed_in_staff", staff is null ? "" : "1");
                    if (!string.IsNullOrEmpty(staff?.BranchId))
                    {
                        TellaLor.Shop.CounterBranch.Save(_db, staff.BranchId!);
                    }

                    // Written after the token, so HasBeenActivated never becomes true here without
                    // a stored token.
                    _db.SetSetting("signed_in_email", email.Trim());
                    // Stamping at sign in starts the fortnight of grace from now.
                    Stamp();

                    return new LoginResult(true, body.Entitlement ?? Entitlement.Unknown, null) { Staff = staff };
                }

                // A failed sign in leaves the stored token, plan and check time untouched.
                Entitlement entitlement = body?.Entitlement ?? Entitlement.Unknown;
                // The server's message wins, then the entitlement's message, then a generic
                // wording.
                return new LoginResult(false, entitlement, body?.Message ?? entitlement.Message ?? "Wrong email or password.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return new LoginResult(false, Entitlement.Unknown,
                    "Could not reach our server. Signing in needs internet just this once - "
                        + "everything after it works offline.");
            }
        }

        /// <summary>
        /// A refusal is still stamped, so ConfirmationOverdue does not stack a second reason on top
        /// of SignedOut.
        /// </summary>
        internal void Refused()
        {
            Remember(Entitlement.SignedOut(null));
            Stamp();
        }

        // A null entitlement is "please write things down as you had them", not "forget
        // everything you knew". The verify may legitimately come back with only a new token.
        internal void Accepted(string? token, Entitlement? entitlement, UpdatePolicy? update = null)
        {
            if (!string.IsNullOrEmpty(token))
            {
                TokenStore.Write(token!);
            }

            if (entitlement is not null)
            {
                Remember(entitlement);
            }
            else if (Current().Status == "SignedOut")
            {
                Remember(Entitlement.Unknown);
            }

            if (update is not null)
            {
                RememberUpdate(update);
            }

            // Stamps even when only a token came back, so any accepted verify restarts the offline
            // grace.
            Stamp();
        }

        /// <summary>
        /// Detaches this machine and frees the shop's seat for another one.
        ///
        /// The local half happens regardless of whether the server heard it, because a
        /// shop being unable to reach us must never be what stops it from signing in
        /// somewhere else.
        /// </summary>
        public void SignOut()
        {
            // The seat is released while the token is still stored, because ReleaseSeat reads it
            // to authorise the call.
            ReleaseSeat();

            TokenStore.Clear();
            LicenceState.Clear(_db);
            _db.SetSetting("entitlement", string.Empty);
            // Clearing the check time along with the held state means ConfirmationOverdue stays
            // false until the next sign in.
            _db.SetSetting("last_checked_at", string.Empty);
            // Who was signed in is cleared; whose books are <i>here</i> is not.
            _db.SetSetting("signed_in_staff", string.Empty);
            // books_owner is left in place, so a later sign in by someone else does not take over
            // the claim.
            _db.SetSetting("signed_in_email", string.Empty);
        }

        /// <summary>
        /// Whether what is signed in right now is a staff member rather than the
        /// platform account. Set at sign in, cleared at sign out.
        /// </summary>
        public bool SignedInAsStaff => _db.GetSetting("signed_in_staff") == "1";

        /// <summary>
        /// Always true: ownership of the books is not decided here.
        /// </summary>
        public bool BooksBelongTo(string email)
        {
            return true;
        }

        /// <summary>
        /// Records who owns the books in this database, once.
        /// </summary>
        public void ClaimBooks(string email)
        {
            // Only an <em>empty</em> marker is claimed here - once set, it stays.
            if (string.IsNullOrWhiteSpace(_db.GetSetting("books_owner")))
            {
                // Stored trimmed and lower-cased, so later comparisons do not depend on letter
                // case or spacing.
                _db.SetSetting("books_owner", email.Trim().ToLowerInvariant());
            }
        }

        /// <summary>True once it has been a fortnight since the plan was last confirmed.</summary>
        public bool ConfirmationOverdue =>
            (IsSignedIn || HasBeenActivated) && DateTime.UtcNow - LastChecked > OfflineGrace;

        /// <summary>
        /// True once this machine has been signed in at least once and no longer holds
        /// a token.
        /// </summary>
        public bool SeatMissing => HasBeenActivated && !IsSignedIn;

        /// <summary>
        /// What the server last said about this copy's software, or null until it has
        /// answered at least once.
        /// </summary>
        public UpdatePolicy? Update => LicenceState.Read(_db)?.Update;

        /// <summary>True when there is a newer build to download.</summary>
        public bool UpdateAvailable => Update?.NewerThan(UpdatePolicy.Running) == true;

        /// <summary>True when this build may no longer run at all.</summary>
        public bool TooOldToRun => Update?.ShutsOut(UpdatePolicy.Running) == true;

        /// <summary>
        /// Whether the counter may bill, and the message to show when it may not.
        /// </summary>
        public (bool CanBill, string Message) Verdict()
        {
            // Checks run in a fixed order and the first failing one supplies the message: plan,
            // then seat, then build age, then offline grace.
            Entitlement now = Current();
            if (!now.CanBill)
            {
                // "SignedOut" describes having no plan answer at all, not a lapsed plan.
                return now.Status == "SignedOut"
                    ? (false, "This copy is in view-only mode because this computer is not signed in to the plan any more - its seat may have been freed for another machine, or the plan may have ended. Everything already recorded is still here and can still be read, printed and exported. Sign in again and the counter opens straight away.")
                    : (false, "This copy is in view-only mode because the plan is not active. Everything already recorded is still here and can still be read, printed and exported - only new entries are held back. Renew the plan and the counter opens again straight away.");
            }

            // A machine that once signed in but has lost its token is held back even when the
            // cached plan still allows billing.
            if (SeatMissing)
            {
                return (false, "This copy is in view-only mode because this computer is not signed in to the plan any more - its seat may have been freed for another machine, or the plan may have ended. Everything already recorded is still here and can still be read, printed and exported. Sign in again and the counter opens straight away.");
            }

            if (TooOldToRun)
            {
                return (false, Update!.Refusal);
            }

            // Applies only after a sign in; a copy never activated has no check date and is not
            // held back here.
            if (ConfirmationOverdue)
            {
                return (false, "This copy is in view-only mode because it has not been able to confirm the plan with Valvidor for two weeks. Everything already recorded is still here and can still be read, printed and exported. Put this computer online for a moment and the counter opens again by itself.");
            }

            // The message is returned with a true verdict, so callers should read it only when
            // CanBill is false.
            return (true, "This copy is in view-only mode because the plan is not active. Everything already recorded is still here and can still be read, printed and exported - only new entries are held back. Renew the plan and the counter opens again straight away.");
        }

        /// <summary>
        /// Keeps this copy's idea of its own entitlement honest for as long as it
        /// is open, rechecking with the server on a timer and reporting the verdict.
        ///
        /// Offline the timer carries on and <see cref="ConfirmationOverdue"/> is what decides.
        /// </summary>
        public async Task WatchAsync(Action<bool, string> apply, CancellationToken cancellationToken)
        {
            using PeriodicTimer timer = new(CheckEvery);
            try
            {
                // The first check comes one interval after the call, not at once; a cancelled
                // token ends the loop through the catch below.
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    // A forced recheck every two hours keeps a connected copy well inside the
                    // fourteen day grace.
                    await RecheckAsync(force: true, cancellationToken);
                    (bool canBill, string message) = Verdict();
                    // Runs after every tick, whether or not the recheck reached the server.
                    apply(canBill, message);
                }
            }
            catch (OperationCanceledException)
            {
                // The copy is closing.
            }
        }

        private DateTime LastChecked
        {
            get
            {
                LicenceState? held = LicenceState.Read(_db);
                if (held is not null)
                {
                    return held.CheckedAt;
                }

                // An absent or unparsable value gives DateTime.MinValue, so a signed-in copy with
                // no recorded check counts as overdue straight away.
                return long.TryParse(_db.GetSetting("last_checked_at"), out long epoch)
                    ? DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime
                    : DateTime.MinValue;
            }
        }

        private void Stamp()
        {
            DateTime now = DateTime.UtcNow;
            // Kept in Unix seconds as well as in the combined state, so LastChecked still has a
            // value when no combined state exists.
            _db.SetSetting("last_checked_at", new DateTimeOffset(now).ToUnixTimeSeconds().ToString());
            // Keeps what the server last said about the software.
            LicenceState.Write(_db, new LicenceState(Current(), now, Update));
        }

        private void Remember(Entitlement entitlement)
        {
            if (entitlement is null)
            {
                return;
            }

            _db.SetSetting("entitlement", JsonSerializer.Serialize(entitlement));
            // Reuses the last check time, so remembering an entitlement does not count as
            // confirming it; only Stamp moves that time.
            LicenceState.Write(_db, new LicenceState(entitlement, LastChecked, Update));
        }

        private void RememberUpdate(UpdatePolicy update) =>
            LicenceState.Write(_db, new LicenceState(Current(), LastChecked, update));

        /// <summary>
        /// Three parts of the assembly version, for example 2.4.1, are sent with every sign in.
        /// </summary>
        private static string AppVersion =>
            typeof(ActivationService).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

        private void ReleaseSeat()
        {
            string? token = TokenStore.Read();
            if (token is null)
            {
                return;
            }

            try
            {
                using HttpRequestMessage request = Request(HttpMethod.Post, "/activation/sign-out", new { });
                // Unlike the other calls, this one identifies the shop by its token as well as by
                // the app key.
                request.Headers.Add("Authorization", $"Bearer {token}");

                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
                // Blocks for at most five seconds so that signing out stays quick when offline;
                // the response is ignored.
                Http.Send(request, cts.Token).Dispose();
            }
            catch
            {
                // Best effort: signing out goes on locally either way.
            }
        }

        /// <summary>
        /// Every call to the server goes through here, so the app key header is
        /// impossible to forget at any one call site.
        /// </summary>
        private static HttpRequestMessage Request(HttpMethod method, string path, object body)
        {
            // BaseUrl has no trailing slash and every path starts with one, so the two join by
            // plain concatenation.
            return new HttpRequestMessage(method, ApiConfig.BaseUrl + path)
            {
                Content = JsonContent.Create(body),
                Headers = { { ApiConfig.AppKeyHeader, ApiConfig.AppKey } },
            };
        }
    }
}

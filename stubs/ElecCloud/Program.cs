// ElecCloud: a small working stand-in for the shop's cloud server, for tests and tries.
// It keeps one shop in memory (nothing is stored on disk) and answers exactly the calls that
// src/Cloud/ElecCloudClient.cs makes, with the JSON its records read. Every request must carry
// the shop's key in x-shop-key, or it is refused with 401. A staff login's one-time code is not
// mailed: it is written to the console, and a test reads it with ElecCloudServer.CodeFor.
//
//   dotnet run --project stubs/ElecCloud -- --urls http://127.0.0.1:5199 --key shop-key
//
// In a test: using var cloud = ElecCloudServer.Start("http://127.0.0.1:0", "shop-key");
//            then talk to cloud.Root (port 0 takes a free one).

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Arg(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

await using var server = ElecCloudServer.Start(Arg("--urls", "http://127.0.0.1:5199"), Arg("--key", "shop-key"));
Console.WriteLine($"ElecCloud: shop {server.ShopId} at {server.Root}; x-shop-key must be {server.ShopKey}. Ctrl+C stops it.");
await server.WaitForShutdownAsync();

/// <summary>The stand-in server: one shop, held in memory for as long as it runs.</summary>
public sealed partial class ElecCloudServer : IDisposable, IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly CloudShop _shop;

    private ElecCloudServer(WebApplication app, CloudShop shop, string shopKey)
    {
        _app = app;
        _shop = shop;
        ShopKey = shopKey;
    }

    /// <summary>
    /// Starts the server on <paramref name="url"/> (a port of 0 takes a free one) for a shop
    /// whose key is <paramref name="shopKey"/>. <paramref name="clock"/> decides the day, which
    /// decides when a daily copy of the books is taken; the machine's clock when left out.
    /// </summary>
    public static ElecCloudServer Start(string url, string shopKey, TimeProvider? clock = null)
    {
        // No watching of settings files: a test may start many of these, and each watch holds an inotify instance.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = ["--hostBuilder:reloadConfigOnChange=false"] });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var shop = new CloudShop(clock ?? TimeProvider.System);

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["x-shop-key"] != shopKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "This shop key is not known here." });
                return;
            }
            await next();
        });
        app.MapGet("/elec/shop", shop.Summary);
        app.MapPost("/elec/sync", shop.Push);
        app.MapGet("/elec/sync", shop.Pull);
        app.MapPost("/elec/device", shop.Register);
        app.MapGet("/elec/staff", shop.Staff);
        app.MapPost("/elec/staff", shop.Invite);
        app.MapPost("/elec/staff/{id:guid}/confirm", shop.Confirm);
        app.MapPost("/elec/staff/{id:guid}/resend", shop.Resend);
        app.MapGet("/elec/models", shop.Models);
        app.MapPost("/elec/models", shop.AddModel);
        app.MapGet("/elec/backups", shop.Copies);
        app.MapPost("/elec/backups/{id:guid}/restore", shop.Restore);

        app.StartAsync().GetAwaiter().GetResult();
        return new ElecCloudServer(app, shop, shopKey);
    }

    /// <summary>The root the client is given, e.g. http://127.0.0.1:5199, with the port actually taken.</summary>
    public string Root => _app.Urls.First();

    public string ShopKey { get; }

    public Guid ShopId => _shop.ShopId;

    /// <summary>The one-time code a staff login is waiting on, or null once it is confirmed.</summary>
    public string? CodeFor(Guid staffId) => _shop.CodeFor(staffId);

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ---- What the client's records read ----

    private sealed record PushBody(string InstallId, List<PushChange> Changes);
    private sealed record PushChange(long Id, JsonObject? Payload);
    private sealed record DeviceBody(string InstallId, string? GodownId, string? Kind);
    private sealed record InviteBody(string? Name, string? Email, string? Password, string? Role, string? BranchId);
    private sealed record CodeBody(string? Code);

    /// <summary>One row of the books as a pull hands it out (the client's PullRow).</summary>
    private sealed record BookRow(string Table, string Key, string GodownId, JsonNode? Data, bool Deleted, long Version);
    private sealed record StaffLogin(Guid Id, string Name, string Email, string Role, string Status, bool IsOwner, string? BranchId);
    private sealed record ModelEntry(Guid Id, string Name, string Brand, string Model, string Variant, string Category,
        string? Hsn, double? TaxRate, string Tracking, int? Warranty, string Unit);
    private sealed record CopyInfo(Guid Id, DateTime TakenAt, string Kind, int Rows, long SizeBytes, long BooksVersion);
    private sealed record Device(string Prefix, string GodownId);

    // #BILL{tag}#{lead}#{pad}#, as BillNumbers writes it.
    [GeneratedRegex(@"#BILL([A-Za-z0-9._-]{1,40})#([^#""\\]{0,40})#([1-9])#", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    private static string Str(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static string Flat(string? text) => new((text ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static IResult Refused(string error) => Results.BadRequest(new { error });

    private static IResult Missing(string error) => Results.NotFound(new { error });

    /// <summary>The shop's books and everything else the server holds for it. Every call takes the one lock.</summary>
    private sealed class CloudShop(TimeProvider clock)
    {
        private readonly Lock _lock = new();
        private Dictionary<(string Table, string Key), BookRow> _rows = [];
        private long _version;
        private int _epoch = 1;
        private DateTime? _lastChangeAt;
        // The numbers each change was given, by install and change id, so a resend is answered alike.
        private readonly Dictionary<(string Install, long Id), Dictionary<string, string>> _held = [];
        private readonly Dictionary<string, int> _lastNumber = [];
        private readonly Dictionary<string, Device> _devices = [];
        private readonly List<StaffLogin> _staff = [];
        private readonly Dictionary<Guid, string> _codes = [];
        private readonly List<ModelEntry> _models = [];
        private readonly List<(CopyInfo Info, List<BookRow> Books)> _copies = [];
        private DateOnly _copiedOn;

        public Guid ShopId { get; } = Guid.NewGuid();

        private DateTime Now => clock.GetUtcNow().UtcDateTime;

        public object Summary()
        {
            lock (_lock)
            {
                var live = _rows.Values.Count(r => !r.Deleted);
                var name = Str(_rows.GetValueOrDefault(("company", "company"))?.Data?["name"]);
                return new
                {
                    shopId = ShopId, name = name.Length > 0 ? name : "Stand-in shop", hasBooks = live > 0,
                    version = _version, epoch = _epoch, rows = live, lastChangeAt = _lastChangeAt, starterOnly = false,
                };
            }
        }

        public IResult Push(PushBody body)
        {
            lock (_lock)
            {
                var applied = new List<long>();
                var numbers = new Dictionary<string, string>();
                foreach (var change in body.Changes)
                {
                    if (!_held.TryGetValue((body.InstallId, change.Id), out var given))
                    {
                        // A handset number stands on one unit only, as on every counter's books.
                        if (NumberTaken(change.Payload) is { } taken)
                            return Results.Conflict(new { error = $"{taken} is already on another handset in the shop's books." });
                        var today = DateOnly.FromDateTime(Now);
                        if (today != _copiedOn && _rows.Values.Any(r => !r.Deleted)) TakeCopy("daily");
                        _copiedOn = today;
                        given = [];
                        GiveNumbers(change.Payload, given);
                        if (change.Payload is { } payload) Apply(body.InstallId, change.Id, payload);
                        _held[(body.InstallId, change.Id)] = given;
                    }
                    applied.Add(change.Id);
                    foreach (var (placeholder, number) in given) numbers[placeholder] = number;
                }
                return Results.Ok(new { applied, version = _version, epoch = _epoch, numbers });
            }
        }

        /// <summary>The first IMEI or serial of the change's handsets that another unit already holds, or that stands twice in the change.</summary>
        private string? NumberTaken(JsonObject? payload)
        {
            var units = payload?["stockUnits"]?["upsert"] as JsonArray ?? [];
            foreach (var unit in units)
                foreach (var field in new[] { "imei1", "imei2", "serial" })
                {
                    var number = Str(unit?[field]);
                    if (number.Length > 0 && (_rows.Values.Any(r => r.Table == "stockUnits" && !r.Deleted
                            && Str(r.Data?["id"]) != Str(unit?["id"]) && Str(r.Data?[field]) == number)
                        || units.Any(other => other != unit && Str(other?[field]) == number)))
                        return number;
                }
            return null;
        }

        /// <summary>Every placeholder in every string of the change becomes the next number of its lead.</summary>
        private void GiveNumbers(JsonNode? node, Dictionary<string, string> given)
        {
            var children = node switch { JsonObject o => o.Select(p => p.Value).ToList(), JsonArray a => a.ToList(), _ => [] };
            foreach (var child in children)
            {
                if (child is JsonValue value && value.TryGetValue(out string? text))
                {
                    if (text.Contains("#BILL", StringComparison.Ordinal))
                        value.ReplaceWith(Placeholder().Replace(text, m => given.TryGetValue(m.Value, out var number)
                            ? number
                            : given[m.Value] = NextNumber(m.Groups[2].Value, int.Parse(m.Groups[3].Value))));
                }
                else GiveNumbers(child, given);
            }
        }

        /// <summary>One past the last number given under the lead, and past any bill the books already hold under it, from the shop's opening number on.</summary>
        private string NextNumber(string lead, int pad)
        {
            var inBooks = _rows.Values
                .Where(r => r.Table == "invoices" && !r.Deleted)
                .Select(r => Str(r.Data?["no"]))
                .Where(no => no.Length > lead.Length && no.Length - lead.Length <= 9
                    && no.StartsWith(lead, StringComparison.Ordinal) && no[lead.Length..].All(char.IsAsciiDigit))
                .Select(no => int.Parse(no[lead.Length..]))
                .DefaultIfEmpty(0)
                .Max();
            var next = Math.Max(_lastNumber.GetValueOrDefault(lead), inBooks) + 1;
            // An opening number the shop set for the lead (settings.invoice.startAt) only lifts the series.
            if (_rows.GetValueOrDefault(("settings", "settings"))?.Data?["invoice"]?["startAt"]?[lead] is JsonValue start
                && start.TryGetValue(out int opening))
                next = Math.Max(next, opening);
            _lastNumber[lead] = next;
            return lead + next.ToString().PadLeft(pad, '0');
        }

        /// <summary>Files each section of the change (CloudChanges.ForServer's shape) under the table names CloudBooks.Apply reads.</summary>
        private void Apply(string install, long changeId, JsonObject payload)
        {
            var newAccounts = new HashSet<string>();
            foreach (var (name, node) in payload.ToList())
            {
                switch (name)
                {
                    case "company" or "settings":
                        Put(name, name, "", node);
                        break;
                    case "brands" or "categories" or "units":
                        Put(name, name, "", new JsonObject { ["values"] = node?.DeepClone() });
                        break;
                    case "adjustments" or "audit":
                        // Keyed by install first, so the counter that sent them skips its own.
                        var list = node as JsonArray ?? [];
                        for (var i = 0; i < list.Count; i++)
                            Put(name, $"{install}:{changeId}:{i}", Str(list[i]?["godownId"]), list[i]);
                        break;
                    case "stockMoves" or "accountMoves":
                        break; // below, once the rows they move are filed
                    default:
                        if (node is not JsonObject section) break;
                        foreach (var row in (section["upsert"] as JsonArray ?? []).ToList())
                        {
                            var key = name switch
                            {
                                "stockQty" => Str(row?["itemId"]) + ":" + Str(row?["godownId"]),
                                "brandMarks" => Str(row?["brand"]),
                                "saleReturns" or "purchaseReturns" => Str(row?["no"]),
                                _ => Str(row?["id"]),
                            };
                            // The balance held here stands; the change moves it through accountMoves.
                            // An account new here comes with its balance, the change's move in it.
                            if (name == "accounts" && row is JsonObject account)
                            {
                                if (_rows.TryGetValue(("accounts", key), out var held) && !held.Deleted)
                                    account["balance"] = held.Data?["balance"]?.DeepClone();
                                else newAccounts.Add(key);
                            }
                            Put(name, key, Str(row?["godownId"]), row);
                        }
                        foreach (var key in section["delete"] as JsonArray ?? [])
                            Put(name, Str(key), _rows.GetValueOrDefault((name, Str(key)))?.GodownId ?? "", null, deleted: true);
                        break;
                }
            }

            foreach (var move in payload["stockMoves"] as JsonArray ?? [])
            {
                var item = Str(move?["itemId"]);
                var godown = Str(move?["godownId"]);
                var level = _rows.GetValueOrDefault(("stockQty", item + ":" + godown));
                var qty = level is { Deleted: false, Data: { } data } ? (int)(data["qty"] ?? 0) : 0;
                Put("stockQty", item + ":" + godown, godown, new JsonObject
                {
                    ["itemId"] = item, ["godownId"] = godown,
                    ["qty"] = qty + (int)(move?["delta"] ?? 0), ["avgCost"] = move?["avgCost"]?.DeepClone(),
                });
            }

            foreach (var move in payload["accountMoves"] as JsonArray ?? [])
            {
                var id = Str(move?["accountId"]);
                if (newAccounts.Contains(id) || _rows.GetValueOrDefault(("accounts", id)) is not { Deleted: false, Data: { } data }) continue;
                var moved = data.DeepClone();
                moved["balance"] = Math.Round((double)(data["balance"] ?? 0) + (double)(move?["delta"] ?? 0), 2);
                Put("accounts", id, _rows[("accounts", id)].GodownId, moved);
            }
        }

        private void Put(string table, string key, string godown, JsonNode? data, bool deleted = false)
        {
            _rows[(table, key)] = new BookRow(table, key, godown, data?.DeepClone(), deleted, ++_version);
            _lastChangeAt = Now;
        }

        public object Pull(long since, int limit)
        {
            lock (_lock)
            {
                var after = _rows.Values.Where(r => r.Version > since).OrderBy(r => r.Version).ToList();
                var rows = after.Take(Math.Max(limit, 1)).ToList();
                var more = after.Count > rows.Count;
                return new { rows, version = more ? rows[^1].Version : _version, more, epoch = _epoch };
            }
        }

        public object Register(DeviceBody body)
        {
            lock (_lock)
            {
                // A device keeps its prefix; the godown it registers with again is the one it was moved to.
                var prefix = _devices.TryGetValue(body.InstallId, out var known) ? known.Prefix : "D" + (_devices.Count + 1);
                var godown = string.IsNullOrEmpty(body.GodownId) ? known?.GodownId ?? "MAIN" : body.GodownId;
                var device = _devices[body.InstallId] = new Device(prefix, godown);
                return new { prefix = device.Prefix, godownId = device.GodownId, liveDevices = _devices.Count };
            }
        }

        public object Staff()
        {
            lock (_lock) return new { staff = _staff.ToList() };
        }

        public IResult Invite(InviteBody body)
        {
            lock (_lock)
            {
                var email = (body.Email ?? "").Trim().ToLowerInvariant();
                if (!email.Contains('@')) return Refused("That is not an email address.");
                if (_staff.Any(s => s.Email == email)) return Refused("That email already has a login.");
                var login = new StaffLogin(Guid.NewGuid(), body.Name ?? "", email, body.Role ?? "Manager", "PendingOtp", false, body.BranchId);
                _staff.Add(login);
                SendCode(login);
                return Results.Ok(login);
            }
        }

        public IResult Confirm(Guid id, CodeBody body)
        {
            lock (_lock)
            {
                var at = _staff.FindIndex(s => s.Id == id);
                if (at < 0) return Missing("There is no such login.");
                if (!_codes.TryGetValue(id, out var code) || code != body.Code?.Trim()) return Refused("That code is not right.");
                _codes.Remove(id);
                return Results.Ok(_staff[at] = _staff[at] with { Status = "Active" });
            }
        }

        public IResult Resend(Guid id)
        {
            lock (_lock)
            {
                var login = _staff.FirstOrDefault(s => s.Id == id);
                if (login is null) return Missing("There is no such login.");
                if (login.Status != "PendingOtp") return Refused("That login is already confirmed.");
                SendCode(login);
                return Results.NoContent();
            }
        }

        // In place of the mail: the console, and CodeFor for a test.
        private void SendCode(StaffLogin login)
        {
            var code = Random.Shared.Next(1_000_000).ToString("D6");
            _codes[login.Id] = code;
            Console.WriteLine($"ElecCloud: the one-time code for {login.Email} is {code}");
        }

        public string? CodeFor(Guid id)
        {
            lock (_lock) return _codes.GetValueOrDefault(id);
        }

        public object Models(string? q, int? limit)
        {
            lock (_lock)
            {
                var want = Flat(q);
                return _models
                    .Where(m => new[] { m.Name, m.Brand, m.Model, m.Variant }.Any(t => Flat(t).Contains(want)))
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(Math.Max(limit ?? 8, 1))
                    .ToList();
            }
        }

        public object AddModel(ModelEntry model)
        {
            lock (_lock)
            {
                var held = _models.FirstOrDefault(m => Flat(m.Name) == Flat(model.Name) && Flat(m.Variant) == Flat(model.Variant));
                if (held is not null) return new { model = held, alreadyThere = true };
                var added = model with { Id = Guid.NewGuid() };
                _models.Add(added);
                return new { model = added, alreadyThere = false };
            }
        }

        public object Copies()
        {
            lock (_lock) return _copies.Select(c => c.Info).OrderByDescending(c => c.TakenAt).ToList();
        }

        /// <summary>Puts a copy's rows back under a new epoch, so every counter brings the books down again.</summary>
        public IResult Restore(Guid id)
        {
            lock (_lock)
            {
                var (restored, books) = _copies.FirstOrDefault(c => c.Info.Id == id);
                if (restored is null) return Missing("There is no such copy.");
                var before = TakeCopy("before-restore");
                _rows = books.OrderBy(r => r.Version)
                    .Select(r => r with { Data = r.Data?.DeepClone(), Version = ++_version })
                    .ToDictionary(r => (r.Table, r.Key));
                _epoch++;
                _lastChangeAt = Now;
                return Results.Ok(new { restored, before, epoch = _epoch, version = _version });
            }
        }

        private CopyInfo TakeCopy(string kind)
        {
            var books = _rows.Values.Where(r => !r.Deleted).Select(r => r with { Data = r.Data?.DeepClone() }).ToList();
            var info = new CopyInfo(Guid.NewGuid(), Now, kind, books.Count,
                books.Sum(r => (long)(r.Data?.ToJsonString().Length ?? 0)), _version);
            _copies.Add((info, books));
            return info;
        }
    }
}

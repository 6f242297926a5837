using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using TellaLor.Cloud;
using TellaLor.Data;
using TellaLor.Shop.Models;
using Microsoft.Data.Sqlite;

namespace TellaLor.Shop;

/// <summary>
/// The shop's saved work, read back from the database and written there one
/// change at a time.
/// </summary>
public sealed class ShopRepository
{
    private readonly SqliteConnection _connection;
    private readonly AppDatabase _database;

    /// <summary>
    /// These are the tables WipeDomainTables empties, in this order.
    /// </summary>
    private static readonly string[] DomainTables =
    [
        "app_singleton", "master_lists", "brand_marks", "salespersons", "finance_companies", "payment_accounts",
        "items", "parties", "stock_qty", "stock_units", "purchases", "purchase_lines", "invoices", "invoice_lines",
        "invoice_payments", "payments", "sale_returns", "purchase_returns", "adjustments", "audit_logs", "transfers",
    ];

    /// <summary>
    /// These are the only counter names that AllocateSeq and SetSeq accept.
    /// </summary>
    private static readonly string[] SeqCounterNames = ["inv", "pur", "cn", "dn", "pay", "unit"];

    public ShopRepository(AppDatabase database)
    {
        // The connection is taken once here. Every read and write in this class, and every
        // transaction it opens, uses it.
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        _connection = database.Connection;
    }

    /// <summary>How many audit entries <see cref="Bootstrap"/> reads, newest first.</summary>
    public int AuditLimit { get; set; } = 1000;

    /// <summary>The branch this counter is bound to.</summary>
    public string Branch { get; set; } = "MAIN";

    /// <summary>The database this counter talks to, for the few places still beside the repository.</summary>
    public AppDatabase Database => _database;

    public SqliteConnection Connection => _connection;

    /// <summary>The shopkeeper whose permissions a save is checked against.</summary>
    public ShopUser? Actor { get; set; }

    /// <summary>Bind this counter to a branch; a blank one means the main branch.</summary>
    public void BindCounterTo(string branchId)
    {
        // The id is saved as given. Only the in-memory Branch is trimmed and falls back to MAIN.
        CounterBranch.Save(_database, branchId);
        Branch = string.IsNullOrWhiteSpace(branchId) ? "MAIN" : branchId.Trim();
    }

    /// <summary>Read a whole shop data file written as JSON.</summary>
    public static ShopData ReadDataFile(string path)
    {
        string text = File.ReadAllText(path);
        return ShopJson.Read<ShopData>(text, null)
            ?? throw new InvalidDataException($"'{path}' is not a shop data file - it did not read back as one.");
    }

    /// <summary>Write the staff-readable form of everything this counter may see.</summary>
    public void WriteDataFile(string path) =>
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(Bootstrap(), ShopJson.Readable));

    /// <summary>Everything this counter may see, in the shape the counter's own code reads it.</summary>
    public ShopData Bootstrap()
    {
        var purchaseLines = ReadGrouped("SELECT * FROM purchase_lines ORDER BY purchase_id, line_no",
            "purchase_id", RowMapper.ToPurchaseLine);
        var invoiceLines = ReadGrouped("SELECT * FROM invoice_lines ORDER BY invoice_id, idx",
            "invoice_id", RowMapper.ToInvoiceLine);
        var invoiceLegs = ReadGrouped("SELECT * FROM invoice_payments ORDER BY invoice_id, leg_no",
            "invoice_id", RowMapper.ToInvoicePayment);

        // Every branch's levels are kept in StockQtyAll. Only this counter's branch goes into
        // StockQty, keyed by item.
        var levels = ReadAll("SELECT * FROM stock_qty ORDER BY item_id, godown_id", RowMapper.ToStockQty);
        var stock = new Dictionary<string, StockLevel>();
        // Rows for other branches are left out of the per-item map here.
        foreach (var row in levels.Where(r => r.GodownId == Branch))
            stock[row.ItemId] = new StockLevel { Qty = row.Qty, AvgCost = row.AvgCost };

        // An invoice or purchase with no child rows gets an empty list instead of null.
        return new ShopData
        {
            Company = ReadCompany(),
            Settings = ReadSettings(),
            Seq = ReadSeq(),
            Users = WithBranches(ReadAll("SELECT * FROM shop_users WHERE role != 'SuperAdmin' ORDER BY id",
                RowMapper.ToUser)),
            Brands = MasterList("brand"),
            Categories = MasterList("category"),
            Units = MasterList("unit"),
            BrandMarks = ReadAll("SELECT * FROM brand_marks ORDER BY brand", RowMapper.ToBrandMark),
            Salespersons = ReadAll("SELECT * FROM salespersons ORDER BY id", RowMapper.ToSalesperson),
            Finance = ReadAll("SELECT * FROM finance_companies ORDER BY id", RowMapper.ToFinance),
            Godowns = ReadGodowns(),
            Accounts = ReadAll("SELECT * FROM payment_accounts ORDER BY id", RowMapper.ToAccount),
            Items = ReadAll("SELECT * FROM items ORDER BY id", RowMapper.ToItem),
            Parties = ReadAll("SELECT * FROM parties ORDER BY id", RowMapper.ToParty),
            StockUnits = ReadAll("SELECT * FROM stock_units ORDER BY id", RowMapper.ToUnit),
            // Shop stock is the place this counter is bound to - see BindCounterTo.
            StockQty = stock,
            StockQtyAll = levels,
            Branch = Branch,
            Transfers = ReadAll("SELECT * FROM transfers ORDER BY date DESC, created_at DESC", RowMapper.ToTransfer),
            DevicePrefix = CloudState().DevicePrefixKnown ? CloudState().DevicePrefix : null,
            JoinedToServer = CloudState().Joined,
            Purchases = ReadAll("SELECT * FROM purchases ORDER BY date, id", r =>
                RowMapper.ToPurchase(r, purchaseLines.GetValueOrDefault(Sql.Str(r, "id"), new()))),
            Invoices = ReadAll("SELECT * FROM invoices ORDER BY date, id", r =>
                RowMapper.ToInvoice(r, invoiceLines.GetValueOrDefault(Sql.Str(r, "id"), new()),
                    invoiceLegs.GetValueOrDefault(Sql.Str(r, "id"), new()))),
            Payments = ReadAll("SELECT * FROM payments ORDER BY date DESC, id DESC", RowMapper.ToPayment),
            Adjustments = ReadAll("SELECT * FROM adjustments ORDER BY id DESC", RowMapper.ToAdjustment),
            // Only the newest entries; older ones are read a page at a time through Audit.
            Audit = ReadAll("SELECT * FROM audit_logs ORDER BY id DESC LIMIT " + AuditLimit, RowMapper.ToAudit),
            SaleReturns = ReadAll("SELECT * FROM sale_returns ORDER BY date, no", RowMapper.ToSaleReturn),
            PurchaseReturns = ReadAll("SELECT * FROM purchase_returns ORDER BY date, no", RowMapper.ToPurchaseReturn),
        };
    }

    /// <summary>
    /// When the settings give no shop name, or an empty one, the company name is used.
    /// </summary>
    public Branding Branding()
    {
        // With no saved company, every field comes from a blank Company.
        Company company = ReadCompany() ?? new Company();
        string shopName = ReadSettings()?.Branding.ShopName ?? "";
        return new Branding
        {
            Name = company.Name, Legal = company.Legal, Tagline = company.Tagline,
            Address = company.Address, City = company.City, District = company.District,
            State = company.State, Pin = company.Pin, Gstin = company.Gstin,
            Mobile = company.Mobile, Email = company.Email, Strip = company.Strip,
            ShopName = string.IsNullOrEmpty(shopName) ? company.Name : shopName,
        };
    }

    /// <summary>The newest entries first, one screenful at a time.</summary>
    public AuditPage Audit(int limit = 200, int offset = 0)
    {
        // A page holds 1 to 5000 entries. A negative offset reads from the newest entry.
        limit = Math.Clamp(limit, 1, 5000);
        offset = Math.Max(offset, 0);
        using var command = Sql.Command(_connection,
            "SELECT * FROM audit_logs ORDER BY id DESC LIMIT $limit OFFSET $offset");
        Sql.Bind(command, "$limit", limit);
        Sql.Bind(command, "$offset", offset);
        var rows = new List<AuditEntry>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) rows.Add(RowMapper.ToAudit(reader));
        // Total counts every entry, not just this page's.
        return new AuditPage { Rows = rows, Total = Sql.Count(_connection, "audit_logs") };
    }

    /// <summary>
    /// Take the next numbers from a counter - read and advance in one transaction.
    /// Returns the first number taken.
    /// </summary>
    /// <param name="counter">One of inv, pur, cn, dn, pay, unit</param>
    /// <param name="count">How many numbers to take (a unit takes its packing in one go)</param>
    public int AllocateSeq(string counter, int count = 1) =>
        AllocateSeq(new Dictionary<string, int> { [counter] = count }).Allocated[counter];

    /// <summary>
    /// Set a counter - the Settings screen's way of saying "the next <i>inv</i> is
    /// 1042" when a shop opens its books.
    /// </summary>
    public void SetSeq(string counter, int value)
    {
        Access.RequireWritable();
        if (!SeqCounterNames.Contains(counter))
            throw new ArgumentException(
                $"There is no '{counter}' counter. The counters are: {string.Join(", ", SeqCounterNames)}.",
                nameof(counter));
        // Counters start at 1. Zero and negative values are refused before anything is written.
        if (value < 1) throw new ArgumentOutOfRangeException(nameof(value), value, "A counter starts at 1.");

        using var transaction = _connection.BeginTransaction();
        var seq = ReadSeq();
        switch (counter)
        {
            case "inv": seq.Inv = value; break;
            case "pur": seq.Pur = value; break;
            case "cn": seq.Cn = value; break;
            case "dn": seq.Dn = value; break;
            case "pay": seq.Pay = value; break;
            // The default case is "unit", because the name was checked against SeqCounterNames
            // above.
            default: seq.Unit = value; break;
        }
        WriteSingleton("seq", seq);
        transaction.Commit();
    }

    /// <summary>
    /// Every name and count is checked before the transaction opens, so one bad entry refuses the
    /// whole request and takes no numbers. A count may be 0 to 100000 for "unit" and 0 to 1000 for
    /// every other counter.
    /// </summary>
    public SeqAllocation AllocateSeq(IReadOnlyDictionary<string, int> request)
    {
        Access.RequireWritable();
        foreach (var (name, count) in request)
        {
            if (!SeqCounterNames.Contains(name))
                throw new ArgumentException($"There is no '{name}' counter. The counters are: {string.Join(", ", SeqCounterNames)}.", nameof(request));
            int ceiling = name == "unit" ? 100000 : 1000;
            if (count < 0 || count > ceiling)
                throw new ArgumentOutOfRangeException(nameof(request), count,
                    $"A request for '{name}' numbers has to be between 0 and {ceiling}.");
        }

        // Reading and advancing happen in one transaction, so two allocations on this connection
        // cannot hand out the same number.
        using var transaction = _connection.BeginTransaction();
        var seq = ReadSeq();
        var allocated = new Dictionary<string, int>();
        foreach (var (name, count) in request)
        {
            // A count of 0 takes nothing and puts no entry in Allocated. The single-counter
            // overload indexes Allocated by the name, so it finds no key for a count of 0.
            if (count <= 0) continue;
            // The stored value is the next number to give out. For example, inv at 1042 with a
            // count of 3 returns 1042 and leaves 1045.
            int first = Read(seq, name);
            allocated[name] = first;
            Write(seq, name, first + count);
        }
        WriteSingleton("seq", seq);
        transaction.Commit();
        return new SeqAllocation { Allocated = allocated, Seq = seq };

        static int Read(SeqCounters s, string name) => name switch
        {
            "inv" => s.Inv, "pur" => s.Pur, "cn" => s.Cn, "dn" => s.Dn, "pay" => s.Pay, _ => s.Unit,
        };
        static void Write(SeqCounters s, string name, int value)
        {
            switch (name)
            {
                case "inv": s.Inv = value; break;
                case "pur": s.Pur = value; break;
                case "cn": s.Cn = value; break;
                case "dn": s.Dn = value; break;
                case "pay": s.Pay = value; break;
                default: s.Unit = value; break;
            }
        }
    }

    /// <summary>
    /// Apply one save. Every section of the payload is a set of row upserts (and
    /// deletions, where the whole list comes down at once); the whole payload is
    /// one transaction, so a failure part-way through leaves the saved work exactly
    /// as it was.
    ///
    /// When a server is behind this counter, the save is numbered on the server
    /// first; a save the server rejects touches nothing on this side.
    /// </summary>
    /// <exception cref="NotSavedException">The server is not reachable, so the
    /// change was <b>not</b> saved.</exception>
    public SyncCounts Sync(SyncPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // View-only holds back this counter's own saves, not the server's rows being applied.
        if (!CloudChanges.Applying_) Access.RequireWritable();
        // Stamping runs before the permission check and before the server sees the payload. Blank
        // branch ids are already filled in by then, so the server gets the same rows that are
        // written here.
        StampBranch(payload);
        RequirePermitted(payload);

        // Nothing here talks to the server while CloudChanges.Applying_ is set, and the
        // RequireOnline refusal is skipped too. The server is asked before any transaction opens,
        // so a NotSavedException leaves the database untouched.
        if (!CloudChanges.Applying_ && Online is { } online)
        {
            // MovesIn and MoneyMovesIn compare the payload with the rows held now. They must run
            // before the transaction below upserts anything, or every difference would read as
            // zero.
            string? change = CloudChanges.ForServer(payload, MovesIn(payload), MoneyMovesIn(payload));
            if (change != null)
            {
                // The server gives this change its bill numbers.
                IReadOnlyDictionary<string, string>? numbers;
                try { numbers = online(change); }
                catch (NotSavedException) { NotSaved?.Invoke(); throw; }
                // The server's numbers are written into the payload before it is stored, so the
                // rows saved here carry them.
                BillNumbers.Give(payload, numbers);
            }
        }
        else if (!CloudChanges.Applying_ && RequireOnline)
        {
            NotSaved?.Invoke();
            throw new NotSavedException("This counter is not connected to the server, " +
                "so nothing can be saved. Close it and open it again.", true);
        }

        var counts = new SyncCounts();
        using var transaction = _connection.BeginTransaction();

        if (payload.Company is { } company) { WriteSingleton("company", company); counts.Bump("company", 1); }
        if (payload.Settings is { } settings) { WriteSingleton("settings", settings); counts.Bump("settings", 1); }
        if (payload.Seq is { } sequences) { WriteSingleton("seq", sequences); counts.Bump("seq", 1); }

        ReplaceMasterList(counts, "brands", "brand", payload.Brands);
        ReplaceMasterList(counts, "categories", "category", payload.Categories);
        ReplaceMasterList(counts, "units", "unit", payload.Units);

        SyncUsers(counts, payload.Users);
        SyncKeyed(counts, "brandMarks", "brand_marks", "brand", RowMapper.BrandMarkColumns, payload.BrandMarks,
            b => RowMapper.ToRow(b));
        SyncKeyed(counts, "salespersons", "salespersons", "id", RowMapper.SalespersonColumns, payload.Salespersons,
            s => RowMapper.ToRow(s));
        SyncKeyed(counts, "finance", "finance_companies", "id", RowMapper.FinanceColumns, payload.Finance,
            f => RowMapper.ToRow(f));
        SyncKeyed(counts, "godowns", "godowns", "id", RowMapper.GodownColumns, payload.Godowns, g => RowMapper.ToRow(g));
        SyncKeyed(counts, "accounts", "payment_accounts", "id", RowMapper.AccountColumns, payload.Accounts,
            a => RowMapper.ToRow(a));
        SyncKeyed(counts, "items", "items", "id", RowMapper.ItemColumns, payload.Items, i => RowMapper.ToRow(i));
        SyncKeyed(counts, "parties", "parties", "id", RowMapper.PartyColumns, payload.Parties, p => RowMapper.ToRow(p));
        SyncKeyed(counts, "stockUnits", "stock_units", "id", RowMapper.UnitColumns, payload.StockUnits,
            u => RowMapper.ToRow(u));
        SyncKeyed(counts, "stockQty", "stock_qty", ["item_id", "godown_id"], RowMapper.StockQtyColumns, payload.StockQty,
            s => RowMapper.ToRow(s));
        SyncKeyed(counts, "payments", "payments", "id", RowMapper.PaymentColumns, payload.Payments, p => RowMapper.ToRow(p));
        SyncKeyed(counts, "saleReturns", "sale_returns", "no", RowMapper.SaleReturnColumns, payload.SaleReturns, s => RowMapper.ToRow(s));
        SyncKeyed(counts, "purchaseReturns", "purchase_returns", "no", RowMapper.PurchaseReturnColumns, payload.PurchaseReturns, p => RowMapper.ToRow(p));

        SyncPurchases(counts, payload.Purchases);
        SyncInvoices(counts, payload.Invoices);
        SyncKeyed(counts, "transfers", "transfers", "id", RowMapper.TransferColumns, payload.Transfers,
            t => RowMapper.ToRow(t));

        if (payload.Adjustments is { Count: > 0 } adjustments)
            using (var writer = RowWriter.Inserting(_connection, "adjustments", RowMapper.AdjustmentColumns))
                counts.Bump("adjustments", writer.WriteAll(payload.Adjustments.Select(a => RowMapper.ToRow(a))));

        // Every audit entry is a new row - entries are never edited.
        if (payload.Audit is { Count: > 0 } entries)
            using (var writer = RowWriter.Inserting(_connection, "audit_logs", RowMapper.AuditColumns))
                counts.Bump("audit", writer.WriteAll(payload.Audit.Select(a => RowMapper.ToRow(a))));

        transaction.Commit();
        return counts;
    }

    /// <summary>The server behind this counter, or nothing (no server, or no answer).</summary>
    public Func<string, IReadOnlyDictionary<string, string>>? Online { get; set; }

    /// <summary>Told when the server could not be reached, so the screen says so.</summary>
    public Action? NotSaved { get; set; }

    /// <summary>
    /// The server is behind this counter and a save cannot be taken over any other way.
    /// </summary>
    public bool RequireOnline { get; set; }

    /// <summary>A server is behind this counter, so numbers are given out there, not here.</summary>
    public bool NumbersFromServer => Online != null;

    /// <summary>How the stock levels in this save differ from the ones held here.</summary>
    private List<StockMove> MovesIn(SyncPayload payload)
    {
        var moves = new List<StockMove>();
        // Only stock rows that are being upserted can move stock. A payload with no stock rows
        // gives an empty list.
        if (payload.StockQty is not { Upsert: { Count: > 0 } levels }) return moves;
        foreach (var row in levels)
        {
            // A blank branch means this counter's branch, the same rule StampBranch applies.
            string godown = row.GodownId.Length > 0 ? row.GodownId : Branch;
            using var command = Sql.Command(_connection,
                "SELECT qty, avg_cost FROM stock_qty WHERE item_id = $item AND godown_id = $place");
            Sql.Bind(command, "$item", row.ItemId);
            Sql.Bind(command, "$place", godown);
            // An item with no row at that branch counts as 0 held at cost 0. For example, a new
            // row with qty 8 becomes a move of +8.
            int held = 0; double cost = 0;
            using (var reader = command.ExecuteReader())
                if (reader.Read()) { held = reader.GetInt32(0); cost = reader.GetDouble(1); }
            // A row is no move when the qty is equal and the cost differs by less than half a
            // paisa. For example, held 5 and saved 8 gives a move of +3 at the saved average cost.
            if (row.Qty == held && Math.Abs(row.AvgCost - cost) < 0.005) continue;
            moves.Add(new StockMove(row.ItemId, godown, row.Qty - held, row.AvgCost));
        }
        return moves;
    }

    private List<AccountMove> MoneyMovesIn(SyncPayload payload)
    {
        var moves = new List<AccountMove>();
        if (payload.Accounts is not { Upsert: { Count: > 0 } rows }) return moves;
        foreach (var row in rows)
        {
            using var command = Sql.Command(_connection, "SELECT balance FROM payment_accounts WHERE id = $id");
            Sql.Bind(command, "$id", row.Id);
            object? before = command.ExecuteScalar();
            // An account with no row here yet is new and makes no money move. Its opening balance
            // is not counted.
            if (before is null or DBNull) continue;
            // The difference is rounded to 2 places. For example, 1200.50 saved over 1000 held
            // gives +200.50, and differences under 0.005 are dropped.
            double delta = Engine.R2(row.Balance - Convert.ToDouble(before, CultureInfo.InvariantCulture));
            if (Math.Abs(delta) >= 0.005) moves.Add(new AccountMove(row.Id, delta));
        }
        return moves;
    }

    private CloudState CloudState() => new(_connection);

    private void ReplaceMasterList(SyncCounts counts, string name, string kind, IReadOnlyList<string>? values)
    {
        // A null list leaves the stored list as it is. An empty list clears it. sort_order is the
        // position in the list, so the order sent is the order read back.
        if (values == null) return;
        using (var clear = Sql.Command(_connection, "DELETE FROM master_lists WHERE kind = $kind"))
        { Sql.Bind(clear, "$kind", kind); clear.ExecuteNonQuery(); }

        using var writer = RowWriter.Inserting(_connection, "master_lists", ["kind", "value", "sort_order"]);
        int written = 0;
        for (int i = 0; i < values.Count; i++)
            written += writer.Write(new Dictionary<string, object?> { ["kind"] = kind, ["value"] = values[i], ["sort_order"] = i });
        counts.Bump(name, written);
    }

    /// <summary>
    /// A counter may only change what the shopkeeper has switched it on for.
    /// A change that asks for something not switched on is refused whole, by name,
    /// while nothing has been written.
    /// </summary>
    private void RequirePermitted(SyncPayload payload)
    {
        // With no actor, or inside AsTheProgram on this thread, no permission is checked.
        if (Actor == null || _actingAsTheProgram) return;

        var asked = new (bool Has, string Key, string ToDo)[]
        {
            (Rows(payload.Invoices), "sale", "write a bill"),
            (Rows(payload.SaleReturns), "sale.return", "take a sale back"),
            (Rows(payload.Purchases), "purchase", "enter a purchase"),
            (Rows(payload.PurchaseReturns), "purchase", "send stock back"),
            (payload.Adjustments is { Count: > 0 }, "stock.adjust", "correct the stock"),
            (Rows(payload.Items), "items", "change the item list"),
            (Rows(payload.Parties), "parties", "change a customer or supplier"),
            (payload.Company != null, "settings", "change the shop's details"),
            (payload.Settings != null, "settings", "change the settings"),
            (Rows(payload.Godowns), "settings", "change the branches"),
            (Rows(payload.Users), "settings", "change the staff"),
            (Rows(payload.Transfers), "transfer", "move stock between branches"),
        };
        // The check stops at the first switch that is off, so the message names only that one
        // thing.
        foreach (var (has, key, toDo) in asked)
            if (has && !Permissions.Has(Actor, key)) throw Refused(toDo);

        // Money is the one place two switches overlap: a shopkeeper may take a
        // customer's money while bills are off.
        foreach (var payment in payload.Payments?.Upsert ?? [])
        {
            // Money of type "payment" goes out to a supplier and falls under "purchase". Any other
            // type falls under "sale". The "payments" switch covers both.
            string needed = payment.Type == "payment" ? "purchase" : "sale";
            if (!Permissions.Has(Actor, "payments") && !Permissions.Has(Actor, needed))
                throw Refused("record money");
        }
        // Removing a payment needs the "payments" switch itself; the sale or purchase switch is
        // not enough.
        if (payload.Payments is { Delete.Count: > 0 } && !Permissions.Has(Actor, "payments"))
            throw Refused("remove a payment");

        // A section counts as asked for when it has upserts or deletions. An empty delta asks for
        // nothing.
        static bool Rows<T>(Delta<T>? delta) => delta is { Upsert.Count: > 0 } or { Delete.Count: > 0 };
    }

    private NotAllowedException Refused(string what) =>
        new($"{Actor!.Name} is not allowed to {what}. The shop owner can change that on the staff screen in Settings.");

    /// <summary>
    /// Dispose puts back the value the flag had before, so nested AsTheProgram scopes unwind
    /// correctly.
    /// </summary>
    private sealed class ProgramScope(bool was) : IDisposable
    {
        public void Dispose() => _actingAsTheProgram = was;
    }

    /// <summary>
    /// A thread beyond a shopkeeper's say-so: the seed over an empty database,
    /// the server reading on its own thread, the tests building a database. Checks
    /// do not apply there - yet every change is still stamped with its branch,
    /// because stamping is arithmetic and not a permission.
    ///
    /// Only ever on the thread that asked: a shared flag would let one counter's
    /// save wave another one's checks away on a server that serves them together.
    /// </summary>
    [ThreadStatic]
    private static bool _actingAsTheProgram;

    /// <summary>
    /// Use this in a using block. The flag stays set on this thread until the scope is disposed.
    /// </summary>
    public static IDisposable AsTheProgram()
    {
        bool was = _actingAsTheProgram;
        _actingAsTheProgram = true;
        return new ProgramScope(was);
    }

    /// <summary>Stamp every shop-owned row this change writes with the branch it was written at.</summary>
    private void StampBranch(SyncPayload payload)
    {
        // Only rows with an empty branch id are stamped, so a row that already names a branch
        // keeps it. Rows are changed in place on the caller's objects.
        string place = Branch;
        if (payload.Invoices != null) foreach (var row in payload.Invoices.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.Purchases != null) foreach (var row in payload.Purchases.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.SaleReturns != null) foreach (var row in payload.SaleReturns.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.PurchaseReturns != null) foreach (var row in payload.PurchaseReturns.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.Payments != null) foreach (var row in payload.Payments.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.StockUnits != null) foreach (var row in payload.StockUnits.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.StockQty != null) foreach (var row in payload.StockQty.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
        // Adjustments are a plain list, not a delta, so they have no deletions.
        if (payload.Adjustments != null) foreach (var row in payload.Adjustments) if (row.GodownId.Length == 0) row.GodownId = place;
        if (payload.Transfers != null) foreach (var row in payload.Transfers.Upsert) if (row.GodownId.Length == 0) row.GodownId = place;
    }

    /// <summary>Upsert (and optionally delete) rows in a keyed table.</summary>
    private void SyncKeyed<T>(SyncCounts counts, string name, string table, string key, string[] columns, Delta<T>? delta, Func<T, Dictionary<string, object?>> toRow) =>
        SyncKeyed(counts, name, table, [key], columns, delta, toRow);

    private void SyncKeyed<T>(SyncCounts counts, string name, string table, string[] keys, string[] columns, Delta<T>? delta, Func<T, Dictionary<string, object?>> toRow)
    {
        // A null delta leaves the table alone. Upserts are written before deletions, so an id in
        // both lists ends up deleted.
        if (delta == null) return;
        if (delta.Upsert.Count > 0)
            using (var writer = RowWriter.Upserting(_connection, table, keys, columns))
                counts.Bump(name, writer.WriteAll(delta.Upsert.Select(toRow)));
        if (delta.Delete.Count > 0)
        {
            // Deletion goes by a single key column. A table keyed on more columns, such as
            // stock_qty, accepts upserts only.
            if (keys.Length != 1)
                throw new NotSupportedException($"{table} is keyed on {keys.Length} columns and cannot be deleted from by key.");
            counts.Bump(name + ":deleted", Sql.DeleteIn(_connection, table, keys[0], delta.Delete));
        }
    }

    private void SyncUsers(SyncCounts counts, Delta<ShopUser>? delta)
    {
        if (delta == null) return;
        if (delta.Upsert.Count > 0)
        {
            using (var writer = RowWriter.Upserting(_connection, "shop_users", ["id"], RowMapper.UserColumns))
                counts.Bump("users", writer.WriteAll(delta.Upsert.Select(u => RowMapper.ToRow(u))));

            // The allowed branches arrive as names on each user and are kept apart.
            Sql.DeleteIn(_connection, "user_branches", "user_id", delta.Upsert.Select(u => u.Id).ToList());
            // Every upserted user's branch rows were removed above. A user sent with no branches
            // therefore ends with none, and duplicate names are written once.
            var withBranches = delta.Upsert.Where(u => u.Branches.Count > 0).ToList();
            if (withBranches.Count > 0)
                using (var writer = RowWriter.Inserting(_connection, "user_branches", ["user_id", "godown_id"]))
                    foreach (var user in withBranches)
                        foreach (string godown in user.Branches.Distinct())
                            writer.Write(new Dictionary<string, object?> { ["user_id"] = user.Id, ["godown_id"] = godown });
        }
        if (delta.Delete.Count > 0)
        {
            // Branch rows go before the user rows they belong to.
            Sql.DeleteIn(_connection, "user_branches", "user_id", delta.Delete);
            counts.Bump("users:deleted", Sql.DeleteIn(_connection, "shop_users", "id", delta.Delete));
        }
    }

    /// <summary>Put each user's branches on the rows a counter reads.</summary>
    private List<ShopUser> WithBranches(List<ShopUser> users)
    {
        // A user with no user_branches rows keeps whatever Branches the mapper gave it.
        if (users.Count == 0) return users;
        var byUser = new Dictionary<string, List<string>>();
        using (var command = Sql.Command(_connection, "SELECT user_id, godown_id FROM user_branches ORDER BY user_id, godown_id"))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                string user = Sql.Str(reader, "user_id");
                if (!byUser.TryGetValue(user, out var list)) byUser[user] = list = [];
                list.Add(Sql.Str(reader, "godown_id"));
            }
        foreach (var user in users)
            if (byUser.TryGetValue(user.Id, out var list)) user.Branches = list;
        return users;
    }

    private void SyncPurchases(SyncCounts counts, Delta<Purchase>? delta)
    {
        if (delta == null) return;
        if (delta.Upsert.Count > 0)
        {
            using (var writer = RowWriter.Upserting(_connection, "purchases", ["id"], RowMapper.PurchaseColumns))
                counts.Bump("purchases", writer.WriteAll(delta.Upsert.Select(p => RowMapper.ToRow(p))));

            // Lines are a whole: replace, do not merge (editing a bill removes a
            // line, and a merge would leave it behind).
            Sql.DeleteIn(_connection, "purchase_lines", "purchase_id", delta.Upsert.Select(p => p.Id).ToList());
            // The position in Items becomes the line number, so lines read back in the order they
            // were sent.
            using (var writer = RowWriter.Inserting(_connection, "purchase_lines", RowMapper.PurchaseLineColumns))
                foreach (var purchase in delta.Upsert)
                    for (int i = 0; i < purchase.Items.Count; i++)
                        writer.Write(RowMapper.ToRow(purchase.Id, purchase.Items[i], i));
        }
        if (delta.Delete.Count > 0)
        {
            Sql.DeleteIn(_connection, "purchase_lines", "purchase_id", delta.Delete);
            counts.Bump("purchases:deleted", Sql.DeleteIn(_connection, "purchases", "id", delta.Delete));
        }
    }

    private void SyncInvoices(SyncCounts counts, Delta<Invoice>? delta)
    {
        if (delta == null) return;
        if (delta.Upsert.Count > 0)
        {
            using (var writer = RowWriter.Upserting(_connection, "invoices", ["id"], RowMapper.InvoiceColumns))
                counts.Bump("invoices", writer.WriteAll(delta.Upsert.Select(i => RowMapper.ToRow(i))));

            // Both child tables are replaced for every upserted invoice. Lines and payment legs
            // both follow the order of their lists.
            var ids = delta.Upsert.Select(i => i.Id).ToList();
            Sql.DeleteIn(_connection, "invoice_lines", "invoice_id", ids);
            Sql.DeleteIn(_connection, "invoice_payments", "invoice_id", ids);
            using (var writer = RowWriter.Inserting(_connection, "invoice_lines", RowMapper.InvoiceLineColumns))
                foreach (var invoice in delta.Upsert)
                    for (int i = 0; i < invoice.Lines.Count; i++)
                        writer.Write(RowMapper.ToRow(invoice.Id, invoice.Lines[i], i));
            using (var writer = RowWriter.Inserting(_connection, "invoice_payments", RowMapper.InvoicePaymentColumns))
                foreach (var invoice in delta.Upsert)
                    for (int i = 0; i < invoice.Payments.Count; i++)
                        writer.Write(RowMapper.ToRow(invoice.Id, invoice.Payments[i], i));
        }
        if (delta.Delete.Count > 0)
        {
            // Child rows are deleted before their invoices.
            Sql.DeleteIn(_connection, "invoice_lines", "invoice_id", delta.Delete);
            Sql.DeleteIn(_connection, "invoice_payments", "invoice_id", delta.Delete);
            counts.Bump("invoices:deleted", Sql.DeleteIn(_connection, "invoices", "id", delta.Delete));
        }
    }

    /// <summary>
    /// Empty every domain table of this database, in one transaction, reset
    /// their row numbering, and put back the rows a new shop starts with.
    /// </summary>
    public void WipeDomainTables()
    {
        // Only the tables in DomainTables are emptied. shop_users, user_branches and godowns are
        // kept.
        using var transaction = _connection.BeginTransaction();
        foreach (string table in DomainTables)
            Sql.Execute(_connection, "DELETE FROM " + table);
        string named = string.Join(", ", DomainTables.Select(t => "'" + t + "'"));
        // Removing these tables' rows from sqlite_sequence starts their AUTOINCREMENT ids again
        // from 1.
        Sql.Execute(_connection, "DELETE FROM sqlite_sequence WHERE name IN (" + named + ")");
        // The emptied books are a new shop's: a bring-down then replaces these rows wherever the
        // server holds them.
        _database.SeedShopRows(DomainTables);
        transaction.Commit();
    }

    /// <summary>
    /// Copy a whole data set into this database (the one-time migration of an old
    /// data file, and a clean database's first seed): the tables are wiped first,
    /// then everything goes in as one payload.
    /// </summary>
    public SyncCounts SeedFrom(ShopData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The wipe commits in its own transaction before Sync opens another one. If Sync then
        // fails, the tables stay empty.
        WipeDomainTables();
        // Sync still checks permissions here, unless Actor is null or the caller is inside
        // AsTheProgram.
        return Sync(new SyncPayload
        {
            Company = data.Company,
            Settings = data.Settings,
            Seq = data.Seq,
            Brands = data.Brands,
            BrandMarks = new Delta<BrandMark> { Upsert = data.BrandMarks },
            Categories = data.Categories,
            Units = data.Units,
            Salespersons = new Delta<Salesperson> { Upsert = data.Salespersons },
            Finance = new Delta<FinanceCompany> { Upsert = data.Finance },
            Accounts = new Delta<PaymentAccount> { Upsert = data.Accounts },
            Items = new Delta<Item> { Upsert = data.Items },
            Parties = new Delta<Party> { Upsert = data.Parties },
            StockUnits = new Delta<StockUnit> { Upsert = data.StockUnits },
            StockQty = new Delta<StockQtyRow>
            {
                Upsert = data.StockQty.Select(kv => new StockQtyRow
                {
                    ItemId = kv.Key, Qty = kv.Value.Qty, AvgCost = kv.Value.AvgCost,
                }).ToList(),
            },
            Purchases = new Delta<Purchase> { Upsert = data.Purchases },
            Invoices = new Delta<Invoice> { Upsert = data.Invoices },
            Payments = new Delta<PaymentTransaction> { Upsert = data.Payments },
            SaleReturns = new Delta<SaleReturn> { Upsert = data.SaleReturns },
            PurchaseReturns = new Delta<PurchaseReturn> { Upsert = data.PurchaseReturns },
            // Both are read newest first; put them back oldest first.
            Adjustments = [.. Enumerable.Reverse(data.Adjustments)],
            Audit = [.. Enumerable.Reverse(data.Audit)],
        });
    }

    // ---------------------------------------------------------------- reading rows

    public List<Godown> ReadGodowns() => ReadAll("SELECT * FROM godowns ORDER BY id", RowMapper.ToGodown);

    private T? ReadSingleton<T>(string key) where T : class
    {
        using var command = Sql.Command(_connection, "SELECT v FROM app_singleton WHERE k = $k");
        Sql.Bind(command, "$k", key);
        // A missing key, or a value that is not text, reads as null.
        if (command.ExecuteScalar() is not string text) return null;
        return ShopJson.Read<T>(text, null);
    }

    private void WriteSingleton<T>(string key, T value)
    {
        using var command = Sql.Command(_connection,
            "INSERT INTO app_singleton (k, v, updated_at) VALUES ($k, $v, datetime('now')) " +
            "ON CONFLICT (k) DO UPDATE SET v = excluded.v, updated_at = excluded.updated_at");
        Sql.Bind(command, "$k", key);
        Sql.Bind(command, "$v", ShopJson.Write(value));
        command.ExecuteNonQuery();
    }

    public Company? ReadCompany() => ReadSingleton<Company>("company");
    public AppSettings? ReadSettings() => ReadSingleton<AppSettings>("settings");
    /// <summary>
    /// A database with no saved counters reads as fresh SeqCounters.
    /// </summary>
    public SeqCounters ReadSeq() => ReadSingleton<SeqCounters>("seq") ?? new SeqCounters();

    /// <summary>Does this database hold a saved work yet (decides whether to migrate)?</summary>
    public bool IsEmpty() => Sql.Count(_connection, "app_singleton") == 0;

    private List<T> ReadAll<T>(string sql, Func<SqliteDataReader, T> map)
    {
        var result = new List<T>();
        using var command = Sql.Command(_connection, sql);
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(map(reader));
        return result;
    }

    /// <summary>
    /// Rows are grouped under their parent id, keeping the query's order within each group.
    /// </summary>
    private Dictionary<string, List<T>> ReadGrouped<T>(string sql, string parentColumn, Func<SqliteDataReader, T> map)
    {
        var result = new Dictionary<string, List<T>>();
        using var command = Sql.Command(_connection, sql);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string parent = Sql.Str(reader, parentColumn);
            if (!result.TryGetValue(parent, out var list)) result[parent] = list = [];
            list.Add(map(reader));
        }
        return result;
    }

    private List<string> MasterList(string kind)
    {
        // Entries with the same sort_order are ordered by their value.
        using var command = Sql.Command(_connection, "SELECT value FROM master_lists WHERE kind = $kind ORDER BY sort_order, value");
        Sql.Bind(command, "$kind", kind);
        var result = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Sql.Str(reader, "value"));
        return result;
    }
}

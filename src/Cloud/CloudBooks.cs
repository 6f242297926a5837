using System.Text.Json;
using System.Text.RegularExpressions;
using TellaLor.Shop;
using TellaLor.Shop.Models;
using static TellaLor.Cloud.ElecCloudClient;

namespace TellaLor.Cloud;

/// <summary>
/// Moves the shop's data between this computer and the server account: the whole shop cut into payloads
/// for upload, and rows from the server applied back to this shop.
/// </summary>
internal static partial class CloudBooks
{
    /// <summary>
    /// The most rows one payload carries for a table, so every table is cut up small enough
    /// to be sent and applied one piece at a time.
    /// </summary>
    public const int Chunk = 400;

    /// <summary>
    /// The whole shop, every folder a few hundred rows at most. The first payload carries only the small tables;
    /// the counters are not sent. Stock adjustments and the audit log are sent oldest first.
    /// </summary>
    public static IEnumerable<SyncPayload> WholeShop(ShopRepository shop)
    {
        var data = shop.Bootstrap();
        // The first payload sets no Seq, so an upload never carries the counters.
        yield return new SyncPayload
        {
            Company = data.Company,
            Settings = data.Settings,
            Brands = data.Brands,
            Categories = data.Categories,
            Units = data.Units,
        };

        foreach (var s in Parts(data.BrandMarks)) yield return new SyncPayload { BrandMarks = s };
        foreach (var s in Parts(data.Salespersons)) yield return new SyncPayload { Salespersons = s };
        foreach (var s in Parts(data.Finance)) yield return new SyncPayload { Finance = s };
        foreach (var s in Parts(data.Godowns)) yield return new SyncPayload { Godowns = s };
        foreach (var s in Parts(data.Accounts)) yield return new SyncPayload { Accounts = s };
        foreach (var s in Parts(data.Items)) yield return new SyncPayload { Items = s };
        foreach (var s in Parts(data.Parties)) yield return new SyncPayload { Parties = s };
        foreach (var s in Parts(data.StockUnits)) yield return new SyncPayload { StockUnits = s };
        foreach (var s in Parts(data.StockQtyAll)) yield return new SyncPayload { StockQty = s };
        foreach (var s in Parts(data.Purchases)) yield return new SyncPayload { Purchases = s };
        foreach (var s in Parts(data.Invoices)) yield return new SyncPayload { Invoices = s };
        foreach (var s in Parts(data.Payments)) yield return new SyncPayload { Payments = s };
        foreach (var s in Parts(data.SaleReturns)) yield return new SyncPayload { SaleReturns = s };
        foreach (var s in Parts(data.PurchaseReturns)) yield return new SyncPayload { PurchaseReturns = s };

        // Reversed so adjustments go out oldest first, as the summary states.
        foreach (var slice in Enumerable.Reverse(data.Adjustments).Chunk(Chunk))
            yield return new SyncPayload { Adjustments = [.. slice] };

        var log = new List<AuditEntry>();
        // A page shorter than 5000 ends the loop. A full last page costs one more call, which
        // returns fewer rows, possibly none.
        for (var skip = 0; ; skip += 5000)
        {
            var page = shop.Audit(5000, skip);
            log.AddRange(page.Rows);
            if (page.Rows.Count < 5000) break;
        }
        // The whole log is reversed once, after every page is gathered, so the order runs oldest
        // first across page boundaries too. Reversing page by page would not do that.
        log.Reverse();
        foreach (var slice in log.Chunk(Chunk))
            yield return new SyncPayload { Audit = [.. slice] };
    }

    /// <summary>
    /// Each table becomes upsert-only deltas of at most Chunk rows. An empty table yields no
    /// payload.
    /// </summary>
    private static IEnumerable<Delta<T>> Parts<T>(List<T> rows) =>
        rows.Chunk(Chunk).Select(part => new Delta<T> { Upsert = part.ToList() });

    /// <summary>
    /// Applies rows from the server through <see cref="ShopRepository.Sync"/> as the program, with no
    /// changes recorded (they came from the cloud).
    /// <para>
    /// <paramref name="ownInstall"/> is given when this is a sync from the cloud account and means: an
    /// "adjustments" or "audit" row whose key begins with <c>"{ownInstall}:"</c> is this installation's own
    /// and is skipped.
    /// </para>
    /// </summary>
    public static void Apply(ShopRepository shop, IReadOnlyList<PullRow> rows, string? ownInstall = null)
    {
        // An empty pull makes no call to Sync.
        if (rows.Count == 0) return;
        var payload = new SyncPayload();
        foreach (var row in rows)
        {
            // a row this computer wrote itself
            if (ownInstall is not null
                && row.Table is "adjustments" or "audit"
                && row.Key.StartsWith(ownInstall + ":", StringComparison.Ordinal))
                continue;
            switch (row.Table)
            {
                // These tables are ignored on purpose, and their rows are dropped without error.
                case "stockMoves": break;
                case "accountMoves": break;
                case "imeiClashes": break;
                case "users": break;
                case "transfers": Add(payload.Transfers ??= new(), row); break;
                // A deleted company or settings row is ignored, so the local one stays.
                case "company": if (!row.Deleted) payload.Company = Read<Company>(row); break;
                case "settings":
                    // The licence and the backup folder stay this computer's own.
                    if (!row.Deleted) payload.Settings = KeepThisComputers(shop, Read<AppSettings>(row));
                    break;
                // The whole list is replaced. A row without "values" leaves an empty list.
                case "brands": payload.Brands = ListOf(row); break;
                case "categories": payload.Categories = ListOf(row); break;
                case "units": payload.Units = ListOf(row); break;
                case "brandMarks": Add(payload.BrandMarks ??= new(), row); break;
                case "salespersons": Add(payload.Salespersons ??= new(), row); break;
                case "finance": Add(payload.Finance ??= new(), row); break;
                case "godowns": Add(payload.Godowns ??= new(), row); break;
                case "accounts": Add(payload.Accounts ??= new(), row); break;
                case "items": Add(payload.Items ??= new(), row); break;
                case "parties": Add(payload.Parties ??= new(), row); break;
                case "stockUnits": Add(payload.StockUnits ??= new(), row); break;
                case "payments": Add(payload.Payments ??= new(), row); break;
                case "saleReturns": Add(payload.SaleReturns ??= new(), row); break;
                case "purchaseReturns": Add(payload.PurchaseReturns ??= new(), row); break;
                case "purchases": Add(payload.Purchases ??= new(), row); break;
                case "invoices": Add(payload.Invoices ??= new(), row); break;
                case "stockQty":
                    // Deleted stockQty, adjustment and audit rows are dropped, so these tables
                    // only ever grow or update here.
                    if (!row.Deleted) (payload.StockQty ??= new()).Upsert.Add(Read<StockQtyRow>(row));
                    break;
                case "adjustments":
                    // The property is set to a List just before, so the cast holds.
                    if (!row.Deleted) ((List<StockAdjustment>)(payload.Adjustments ??= new List<StockAdjustment>())).Add(Read<StockAdjustment>(row));
                    break;
                case "audit":
                    if (!row.Deleted) ((List<AuditEntry>)(payload.Audit ??= new List<AuditEntry>())).Add(Read<AuditEntry>(row));
                    break;
                // Throwing here leaves the shop untouched, because nothing is synced until every
                // row has been sorted.
                default:
                    throw new ElecCloudException(
                        $"The server sent \"{row.Table}\", which this version of the program does not know. Update the program and try again.");
            }
        }

        // Both scopes wrap the sync, so the applied rows are written as the program and are not
        // recorded as local changes to send back.
        using (CloudChanges.Applying())
        using (ShopRepository.AsTheProgram())
            shop.Sync(payload);
    }

    /// <summary>
    /// Sets every party's balance to what the ledger books against it, rounded to two places, and
    /// returns how many parties changed.
    /// </summary>
    public static int SettlePartyBalances(ShopRepository shop)
    {
        var data = shop.Bootstrap();
        var changed = new List<Party>();
        foreach (var party in data.Parties)
        {
            var owed = Engine.R2(Ledger.Balance(data, party));
            // The test is negated so that a NaN balance on either side counts as changed and is
            // overwritten. Differences under half a paisa are ignored: 100.004 against 100.00 is
            // left alone.
            if (!(Math.Abs(owed - party.Balance) < 0.005))
            {
                party.Balance = owed;
                changed.Add(party);
            }
        }
        // Nothing is synced when every balance already matches.
        if (changed.Count == 0) return 0;
        using (CloudChanges.Applying())
        using (ShopRepository.AsTheProgram())
            shop.Sync(new SyncPayload { Parties = new Delta<Party> { Upsert = changed } });
        return changed.Count;
    }

    private static T Read<T>(PullRow row) =>
        row.Data.Deserialize<T>(ShopJson.Options)
        ?? throw new ElecCloudException($"A row of {row.Table} from the server could not be read.");

    private static void Add<T>(Delta<T> delta, PullRow row)
    {
        // A deletion carries only the key, and the row data is not read.
        if (row.Deleted) delta.Delete.Add(row.Key);
        else delta.Upsert.Add(Read<T>(row));
    }

    private static List<string> ListOf(PullRow row) =>
        row.Data.TryGetProperty("values", out var value)
            ? value.Deserialize<List<string>>(ShopJson.Options) ?? []
            : [];

    // The licence and the backup folder are this computer's; the incoming settings take them from the settings
    // already saved here.
    private static AppSettings KeepThisComputers(ShopRepository shop, AppSettings incoming)
    {
        var here = shop.ReadSettings();
        // With no saved settings here, the licence becomes null and the backup path "".
        incoming.Licence = here?.Licence;
        incoming.Backup.Path = here?.Backup.Path ?? "";
        return incoming;
    }

    /// <summary>
    /// Raises each document counter to at least one past the highest number the books already hold,
    /// so a new document never repeats a number in use. Counters are only ever raised, never lowered.
    /// </summary>
    public static void SetCountersPastTheBooks(ShopRepository shop)
    {
        var data = shop.Bootstrap();
        var held = data.Seq;
        // Math.Max keeps any held counter that is already higher, so a counter is never lowered.
        // For example, held Inv 50 with highest invoice 42 stays 50. Credit notes, debit notes and payments are
        // numbered 100 + their counter (sequence 1 gives CN-101), so their next counter is the highest number less 99.
        var floor = new SeqCounters
        {
            Inv = Math.Max(held.Inv, Highest(data.Invoices.Select(i => i.No)) + 1),
            Pur = Math.Max(held.Pur, Highest(data.Purchases.Select(p => p.Id)) + 1),
            Cn = Math.Max(held.Cn, Highest(data.SaleReturns.Select(r => r.No)) - 99),
            Dn = Math.Max(held.Dn, Highest(data.PurchaseReturns.Select(r => r.No)) - 99),
            Pay = Math.Max(held.Pay, Highest(data.Payments.Select(p => p.Id)) - 99),
            Unit = Math.Max(held.Unit, Highest(data.StockUnits.Select(u => u.Id)) + 1),
        };
        using (CloudChanges.Applying())
        using (ShopRepository.AsTheProgram())
            shop.Sync(new SyncPayload { Seq = floor });
    }

    /// <summary>
    /// The run of digits at the end of a document number, before an optional suffix of a dash and up to four
    /// letters or digits. Only a run of nine digits or fewer is read as a count.
    /// </summary>
    [GeneratedRegex(@"\d+(?=(-[A-Z0-9]{1,4})?$)")]
    private static partial Regex TrailingNumber();

    /// <summary>
    /// Reads the digits at the end of each number, ahead of any "-XXXX" suffix: "INV-0042" gives 42
    /// and "S/17-B2" gives 17. A run that ends the number and starts a word is the count whatever
    /// digits its lead holds, so "B2-0042" and "INV-26-0042" both give 42.
    /// A run over nine digits is skipped so int.Parse cannot overflow. A null number counts as "".
    /// With no match the result is 0, so the counter floor becomes 1.
    /// </summary>
    private static int Highest(IEnumerable<string> numbers) =>
        numbers
            .Select(n => TrailingNumber().Matches(n ?? "").OrderBy(m => m.Index + m.Length < n.Length || m.Index > 0 && char.IsLetter(n[m.Index - 1])).FirstOrDefault())
            .Where(m => m is { Success: true } && m.Value.Length <= 9)
            .Select(m => int.Parse(m.Value))
            .DefaultIfEmpty(0)
            .Max();
}

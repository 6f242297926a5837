using System.IO;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Modals;

/// <summary>
/// The export of the day's books for the accountant's Tally — a voucher type and a ledger
/// for everything on this device, and the choice to write a ledger or trust what is already
/// there, because a company whose masters came from the GST portal does not want ours
/// created beside them.
///
/// kind: 0 sales, 1 purchases.
/// </summary>
public sealed partial class TallyExportDoc : ObservableObject
{
    /// <summary>
    /// Which export this screen builds decides whether the sales or the purchase list is read; the
    /// other list is always empty.
    /// </summary>
    private readonly TallyKind _kind;
    /// <summary>
    /// Settings are read from and written back onto this one, so a saved mapping outlives the
    /// screen.
    /// </summary>
    private readonly ShopData _book;
    private readonly ShopData _data;
    private readonly IReadOnlyList<Invoice> _sales;
    private readonly IReadOnlyList<Purchase> _purchases;
    /// <summary>
    /// Null means there is nowhere to sync to; Keep then reports success after setting the mapping
    /// locally.
    /// </summary>
    private readonly ShopRepository? _shop;
    private readonly Action _close;
    private readonly Action<string, ToastKind> _say;

    /// <summary>Where the file went to, once there is one.</summary>
    public string? Written { get; private set; }

    /// <summary>The folder the file is written to — advanced, so it rests in Documents.</summary>
    public string Folder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    private TallyExportDoc(TallyKind kind, ShopData book, ShopData data,
        IReadOnlyList<Invoice> sales, IReadOnlyList<Purchase> purchases, ShopRepository? shop, Action close, Action<string, ToastKind> say)
    {
        _kind = kind;
        _book = book;
        _data = data;
        _sales = sales;
        _purchases = purchases;
        _shop = shop;
        _close = close;
        _say = say;

        // A shop with no settings yet opens with a blank company, the default voucher type and
        // ledgers written.
        var saved = book.Settings?.Tally;
        Company = saved?.Company ?? "";
        VoucherType = TallyExport.VoucherTypeOf(saved, kind);
        CreateLedgers = saved?.CreateLedgers ?? true;

        // Rows are grouped by section in the order the ledgers come back, so each section appears
        // where its first ledger does.
        var ledgers = kind == TallyKind.Sales ? TallyExport.Ledgers(data, sales) : TallyExport.Ledgers(data, purchases);
        Sections = [.. ledgers.GroupBy(l => l.Section).Select(g => new TallyMapSection(
            g.Key, SectionNote(g.Key),
            [.. g.Select(l => new TallyMapRow(l, TallyExport.NameOf(saved, l)))]))];
    }

    public static TallyExportDoc ForSales(ShopData book, ShopData data, IReadOnlyList<Invoice> bills, ShopRepository? shop, Action close, Action<string, ToastKind> say) =>
        new(TallyKind.Sales, book, data, bills, [], shop, close, say);

    public static TallyExportDoc ForPurchases(ShopData book, ShopData data, IReadOnlyList<Purchase> bills, ShopRepository? shop, Action close, Action<string, ToastKind> say) =>
        new(TallyKind.Purchases, book, data, [], bills, shop, close, say);

    private static string SectionNote(string section) => section switch
    {
        "Customers" => "Each customer's own ledger under Sundry Debtors. Walk-in bills have no account of their own, so they go to one ledger - Cash, unless yours is called something else.",
        "Suppliers" => "Each supplier's own ledger under Sundry Creditors.",
        "Sales ledgers" => "One per GST rate, kept apart within the state and across it, as the return is.",
        "Purchase ledgers" => "One per GST rate, kept apart within the state and across it, as the return is.",
        "GST ledgers" => "Give every rate the same name if your Tally keeps one ledger per tax head - \"Output CGST\" for all of them, say.",
        _ => "",
    };

    public bool IsSales => _kind == TallyKind.Sales;
    public string Title => IsSales ? "Export for Tally — Sales Register" : "Export for Tally — Purchase Register";
    public int BillCount => IsSales ? _sales.Count : _purchases.Count;

    public string Sub
    {
        get
        {
            // Empty dates are dropped and the rest sorted as plain strings, so the first and last
            // are the span only while dates sort that way as text.
            var dates = (IsSales ? _sales.Select(i => i.Date) : _purchases.Select(p => p.Date))
                .Where(d => d.Length > 0).OrderBy(d => d, StringComparer.Ordinal).ToList();
            double total = IsSales ? _sales.Sum(i => i.NetPayable) : _purchases.Sum(p => p.Total);
            var n = BillCount == 1 ? "1 bill" : $"{BillCount} bills";
            // One distinct date shows alone; two or more show as "first to last"; none shows no
            // span at all.
            var span = dates.Count == 0 ? "" : dates[0] == dates[^1] ? $" · {Engine.Dmy(dates[0])}" : $" · {Engine.Dmy(dates[0])} to {Engine.Dmy(dates[^1])}";
            return $"{n}{span} · {Engine.Rs(Engine.R2(total), true)} · " +
                   "the bills the register is showing, filter and all";
        }
    }

    public string VoucherTypeLabel => IsSales ? "Sales voucher type" : "Purchase voucher type";

    [ObservableProperty]
    public partial string Company { get; set; }

    [ObservableProperty]
    public partial string VoucherType { get; set; }

    [ObservableProperty]
    public partial bool CreateLedgers { get; set; }

    public List<TallyMapSection> Sections { get; }

    private IEnumerable<TallyMapRow> Rows => Sections.SelectMany(s => s.Rows);

    public string LedgerCount => Rows.Count() == 1 ? "1 ledger" : $"{Rows.Count()} ledgers";

    [RelayCommand]
    public void Close() => _close();

    /// <summary>The shop's naming, with every row back where it began — the way out of a
    /// pile of edits that somewhere along the way stopped being the shop's naming.</summary>
    [RelayCommand]
    public void UseDefaults()
    {
        foreach (var row in Rows)
        {
            row.Name = row.Default;
        }
    }

    /// <summary>What is on screen, as a <see cref="TallySettings"/> block — the voucher
    /// types, the company and whether ledgers are written, with every name that still
    /// matches the shop's left off so only what was actually decided is remembered.</summary>
    public TallySettings Mapping()
    {
        var saved = _book.Settings?.Tally;
        // A voucher type equal to the default ("Sales" or "Purchase") is stored as empty, so only
        // a real choice is remembered.
        var chosen = VoucherType.Trim();
        var defaultName = IsSales ? "Sales" : "Purchase";
        var map = new TallySettings
        {
            Company = Company.Trim(),
            // What the shop calls the other export stays what it was: one mapping screen
            // should not be able to change a name behind the back of the other.
            SalesVoucherType = IsSales ? chosen == defaultName ? "" : chosen : saved?.SalesVoucherType ?? "",
            PurchaseVoucherType = IsSales ? saved?.PurchaseVoucherType ?? "" : chosen == defaultName ? "" : chosen,
            CreateLedgers = CreateLedgers ? null : false,
            Ledgers = new Dictionary<string, string>(saved?.Ledgers ?? [], StringComparer.Ordinal),
            Extra = saved?.Extra,
        };

        foreach (var row in Rows)
        {
            // A row put back to its default is removed rather than saved, so a later change to the
            // shop's own naming still reaches it.
            if (row.Changed)
            {
                map.Ledgers[row.Ledger.Key] = row.Name.Trim();
            }
            else
            {
                map.Ledgers.Remove(row.Ledger.Key);
            }
        }

        return map;
    }

    [RelayCommand]
    public void SaveMapping()
    {
        if (Keep(Mapping()))
        {
            _say("Tally mapping saved for next time", ToastKind.Good);
        }
    }

    [RelayCommand]
    public void Export()
    {
        // Nothing is written and the mapping is not saved when there are no bills.
        if (BillCount == 0)
        {
            _say("There are no bills to send to Tally", ToastKind.Bad);
            return;
        }

        var map = Mapping();
        var xml = IsSales ? TallyExport.Xml(_data, _sales, map) : TallyExport.Xml(_data, _purchases, map);
        // Minutes in the name mean two exports in the same minute write to the same path, and the
        // later replaces the earlier.
        var path = Path.Combine(Folder, $"tally-{(IsSales ? "sales" : "purchases")}-{DateTime.Now:yyyy-MM-dd-HHmm}.xml");
        try
        {
            Directory.CreateDirectory(Folder);
            // No byte order mark: Tally's reader takes one, other importers of the same file do not.
            File.WriteAllText(path, xml, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _say("Could not write the Tally file — " + ex.Message, ToastKind.Bad);
            return;
        }

        // The file is already on disk here, so a refused save of the mapping still closes the
        // screen, only with a warning.
        Written = path;
        var saved = Keep(map);
        var n = BillCount == 1 ? "1 bill" : $"{BillCount} bills";
        _say(saved
                ? "Tally file saved — " + n + " — " + path
                : $"Tally file saved — {n} — {path}. The mapping was not remembered.",
            saved ? ToastKind.Good : ToastKind.Warn);
        _close();
    }

    /// <summary>Remembered against this shop's account, so the next export starts from it.</summary>
    private bool Keep(TallySettings map)
    {
        // Creates the settings block on first use so there is somewhere to keep the mapping.
        var s = _book.Settings ?? (_book.Settings = new AppSettings());
        TallySettings? before = s.Tally;
        s.Tally = map;
        // With no repository the mapping lives only in memory and is counted as saved.
        if (_shop == null)
        {
            return true;
        }

        try
        {
            _shop.Sync(new SyncPayload { Settings = s });
            return true;
        }
        catch (Exception ex) when (Refused(ex))
        {
            // Puts the previous mapping back so memory matches what the account refused; other
            // exceptions are not caught and leave the new mapping in place.
            s.Tally = before;
            _say(ex.Message, ToastKind.Bad);
            return false;
        }
    }

    private static bool Refused(Exception e) =>
        e is ViewOnlyException or NotAllowedException or NotSavedException;
}

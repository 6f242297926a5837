/*
 * Exercises the backup path against a test server and counter: a due check decides whether a
 * backup runs, TakeNow writes a time-stamped file, Sweep prunes old stamped files, CopyToCloud
 * copies it to a second folder, and RestoreFrom keeps a safety copy before putting a file's books
 * back. Other tests carry the whole shop through a workbook into an empty shop, import the bundled
 * demo data through the server, and expect a server copy that does not exist, or a key for another
 * shop, to be refused. Each test builds and disposes its own server and counter, and files go into
 * a TempFolder that is deleted afterwards.
 */
using Microsoft.Data.Sqlite;
using TellaLor.Cloud;
using TellaLor.Shop;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

/// <summary>
/// The books kept safe and brought back (jobs 40 to 43): backup files, the whole shop as one
/// workbook, the demo shop, and the server's copies.
/// </summary>
public class BackupTests
{
    /// <summary>
    /// Builds a bare IMEI-tracked item; only the id and name vary between calls.
    /// </summary>
    static Item Phone(string id, string name) => new() { Id = id, Name = name, Brand = "Samsung", Model = name, Tracking = "imei" };

    /// <summary>A folder of its own under the temp folder, removed with everything in it.</summary>
    sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The folder is created as soon as the instance is made, and the GUID in "N" form keeps
        /// tests from sharing one. System.IO.Path is spelled out because this property's own name
        /// hides the type.
        /// </summary>
        public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tellalor-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Describe and RestoreFrom open the files through the connection pool.
            SqliteConnection.ClearAllPools();
            // Pooled SQLite connections can keep a file open, so without the clear above this
            // recursive delete could fail on a backup file.
            Directory.Delete(Path, recursive: true);
        }
    }

    [Fact]
    public void A_due_backup_is_taken_copied_off_site_stamped_and_put_back_with_a_safety_copy()
    {
        using var folder = new TempFolder();
        // Both folders sit inside the temp folder, so Dispose removes the backups and the off-site
        // copy together.
        string kept = Path.Combine(folder.Path, "Backups"), offSite = Path.Combine(folder.Path, "My Drive", "Valvidor Backups");
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        // Daily backups at 22:00, kept seven days, with no LastAt yet.
        var settings = new AppSettings { Backup = { Auto = true, Time = "22:00", KeepDays = 7, Path = kept, CloudFolder = offSite } };
        // The backup described below is expected to hold exactly this one item and no invoices.
        counter.Shop.Sync(new SyncPayload { Company = new Company { Name = "Asha Mobiles" }, Settings = settings, Items = Delta<Item>.Of(Phone("I1", "Galaxy A15")) });

        // ShellViewModel.BackupIfDue / TakeBackup, as the backup clock runs them.
        var now = new DateTime(2026, 12, 13, 22, 5, 0);
        // At 21:05 the 22:00 time has not come, so nothing is due. At 22:05, with no LastAt
        // recorded, a backup is due.
        Assert.False(BackupService.Due(settings.Backup, now.AddHours(-1)));
        Assert.True(BackupService.Due(settings.Backup, now));
        var backups = new BackupService(counter.Shop.Connection);
        // The file name is the prefix plus the time as year-month-day-hourminute, which the first
        // assertion below checks.
        var path = backups.TakeNow(settings.Backup.Path, now);
        // The sweep runs right after the new file is written, and that file is well inside seven
        // days, so it survives.
        BackupService.Sweep(settings.Backup.Path, settings.Backup.KeepDays, now);
        var copied = BackupService.CopyToCloud(path, settings.Backup.CloudFolder);
        // Recording LastAt is what turns the next check to not due. AsTheProgram is held only for
        // the length of this one sync.
        settings.Backup.LastAt = now.ToString("o");
        using (ShopRepository.AsTheProgram()) counter.Shop.Sync(new SyncPayload { Settings = settings });

        Assert.Equal(Path.Combine(kept, "valvidor-backup-2026-12-13-2205.sqlite"), path);
        Assert.True(File.Exists(copied));
        // With LastAt at 22:05, an hour later is not due but a day later is.
        Assert.False(BackupService.Due(counter.Data.Settings.Backup, now.AddHours(1)));
        Assert.True(BackupService.Due(counter.Data.Settings.Backup, now.AddDays(1)));
        // Describe reads the file without restoring it. The tuple checks the shop name, item count
        // and invoice count in one comparison.
        var described = BackupService.Describe(path)!;
        Assert.Equal(("Asha Mobiles", 1, 0), (described.Shop, described.Items, described.Invoices));

        // ShellViewModel.RestoreBackup: a safety copy first, then the file's books in place of these.
        counter.Shop.Sync(new SyncPayload { Items = Delta<Item>.Of(Phone("I2", "Redmi 13")) });
        // The books now hold I1 and I2. RestoreFrom is expected to save those two items as a
        // safety copy first and then put back the file's single item. The stamp one minute later
        // keeps the safety copy's name apart from the backup's.
        var safety = backups.RestoreFrom(path, settings.Backup.Path, now.AddMinutes(1));
        Assert.Equal(["I1"], counter.Data.Items.Select(i => i.Id));
        Assert.Equal(2, BackupService.Describe(safety)!.Items);
        // Kept lists the newer safety copy ahead of the original backup.
        Assert.Equal([safety, path], BackupService.Kept(kept));
    }

    [Fact]
    public void A_file_that_is_no_backup_is_refused_and_the_sweep_only_takes_stamped_copies_past_their_days()
    {
        using var folder = new TempFolder();
        using var books = new Books();
        books.Shop.Sync(new SyncPayload { Items = Delta<Item>.Of(Phone("I1", "Galaxy A15")) });

        var notOne = Path.Combine(folder.Path, "notes.sqlite");
        // The file carries the .sqlite extension but holds plain text.
        File.WriteAllText(notOne, "not a database");
        // Describe answers null both for a file that is not a database and for a path with no
        // file.
        Assert.Null(BackupService.Describe(notOne));
        Assert.Null(BackupService.Describe(Path.Combine(folder.Path, "gone.sqlite")));
        // RestoreFrom throws instead. The next two assertions check that the books still hold
        // their one item and that no safety copy was left behind.
        Assert.Throws<InvalidOperationException>(() => new BackupService(books.Shop.Connection).RestoreFrom(notOne, folder.Path, DateTime.Now));
        Assert.Single(books.Shop.Bootstrap().Items);
        Assert.Empty(BackupService.Kept(folder.Path));

        var now = new DateTime(2026, 12, 10, 9, 0, 0);
        // Counted back from 09:00, the first stamp is seven days and ten hours old, the second
        // seven days and eight hours, and the third eleven hours.
        foreach (var stamp in new[] { "2026-12-02-2300", "2026-12-03-0100", "2026-12-09-2200" })
            File.WriteAllText(Path.Combine(folder.Path, BackupService.Prefix + stamp + ".sqlite"), "");
        // This name has the prefix but no readable stamp.
        var odd = Path.Combine(folder.Path, BackupService.Prefix + "copy.sqlite");
        File.WriteAllText(odd, "");

        // A keep of zero days removes nothing rather than everything.
        Assert.Equal(0, BackupService.Sweep(folder.Path, 0, now));
        // Only the oldest file goes, although the second is also more than seven days old by the
        // clock, so the age is expected to count in whole days.
        Assert.Equal(1, BackupService.Sweep(folder.Path, 7, now));
        // The odd file survives. The ordering puts stamped names first, newest first, so the check
        // does not rest on the order Kept returns.
        Assert.Equal(["valvidor-backup-2026-12-09-2200.sqlite", "valvidor-backup-2026-12-03-0100.sqlite", "valvidor-backup-copy.sqlite"],
            BackupService.Kept(folder.Path).Select(Path.GetFileName).OrderByDescending(n => n.Contains("2026")).ThenByDescending(n => n));
    }

    [Fact]
    public void Everything_written_to_a_workbook_is_read_back_into_an_empty_shop_as_the_same_books()
    {
        using var folder = new TempFolder();
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        DemoData.LoadInto(counter.Shop);
        // The placeholder stands in as both Id and No of the bill below, and the server gives the
        // real number once the bill is saved.
        var placeholder = BillingService.ServerNumberFor(counter.Data);
        var asha = counter.Data.Parties.Single(p => p.Id == "P2");
        // Setting an email means a party field beyond the demo data has to survive the round trip.
        asha.Email = "asha@example.in";
        counter.Shop.Sync(new SyncPayload
        {
            Parties = Delta<Party>.Of(asha),
            // A bill of another branch, paid by finance with its instalment and fee.
            Invoices = Delta<Invoice>.Of(new Invoice
            {
                Id = placeholder, No = placeholder, GodownId = "B2", Date = "2026-12-13", PartyId = "P2", GrandTotal = 1299, NetPayable = 1299,
                Lines = [new InvoiceLine { ItemId = "I3", Name = "boAt Airdopes 141", Hsn = "8518", TaxRate = 18, Qty = 1, Rate = 1299, Total = 1299 }],
                Payments = [new InvoicePayment { Mode = "finance", Amount = 1299, FinanceId = "F1", EmiMonths = 6, EmiAmount = 2950, ExtraAmount = 499 }],
            }),
        });
        var before = counter.Data;

        // ExportEverythingTo, then ReadFile and ImportEverything on a shop with nothing in it.
        var path = Path.Combine(folder.Path, ShopBook.FileName(before));
        // ShopBook.Write turns the books into sheets, and Workbook.Write puts them all in one file
        // whose name comes from the books.
        Workbook.Write(path, ShopBook.Write(before));
        // A second server, so the import starts from a shop with nothing in it.
        using var otherServer = Counter.Server();
        using var empty = new Counter(otherServer).Open();
        var read = ShopBook.Read(Workbook.Read(path), empty.Data, true);
        // Item rows without a Code are numbered as the counter numbers its own items.
        var sheets = Workbook.Read(path);
        // Clearing column 0 empties every item's code, so the read has to number the items itself.
        foreach (var row in sheets.Single(s => s.Name == "Items").Rows) row[0] = "";
        // The expected ids are I01 to I03 passed through DeviceIds.Mark with the empty shop's
        // books.
        Assert.Equal(new[] { "I01", "I02", "I03" }.Select(id => DeviceIds.Mark(empty.Data, id)),
            ShopBook.Read(sheets, empty.Data).Payload.Items!.Upsert.Select(i => i.Id));
        // Something was read, and no issue is fatal.
        Assert.True(read.Anything);
        Assert.DoesNotContain(read.Issues, i => i.Fatal);
        // The read only builds a payload. Nothing is stored until this sync.
        empty.Shop.Sync(read.Payload);

        var after = empty.Data;
        // Each part is compared as JSON text, so any field that is lost or altered on the way
        // through fails the test.
        Assert.Equal(ShopJson.Write(before.Company), ShopJson.Write(after.Company));
        Assert.Equal(ShopJson.Write(before.Items), ShopJson.Write(after.Items));
        Assert.Equal(ShopJson.Write(before.Parties), ShopJson.Write(after.Parties));
        Assert.Equal(ShopJson.Write(before.StockUnits), ShopJson.Write(after.StockUnits));
        Assert.Equal(ShopJson.Write(before.StockQtyAll), ShopJson.Write(after.StockQtyAll));
        Assert.Equal(ShopJson.Write(before.Finance), ShopJson.Write(after.Finance));
        Assert.Equal(ShopJson.Write(before.Accounts), ShopJson.Write(after.Accounts));
        Assert.Equal(ShopJson.Write(before.Invoices), ShopJson.Write(after.Invoices));

        // Read again over the books it made, every row is one it already holds: nothing is added twice.
        var again = ShopBook.Read(Workbook.Read(path), after, true);
        // Every row matches one already held, so nothing is added and the matched rows count as
        // changed.
        Assert.Equal(0, again.Added);
        Assert.True(again.Changed > 0);
    }

    [Fact]
    public void The_demo_shop_shipped_with_the_program_is_imported_through_the_server()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        var accounts = new AccountAdmin(counter.Db, counter.Shop);

        Assert.True(DemoData.IsBundled);
        // A path with no file behind it throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => accounts.ImportDataFrom(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
        var data = accounts.ImportDataFrom(DemoData.DefaultPath);
        Assert.Equal("Demo Mobiles", data.Company.Name);

        // A second counter opened on the same server sees the demo books, so the import went
        // through the server and not only into local memory.
        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        Assert.Equal(("Demo Mobiles", "29"), (books.Company.Name, books.Company.StateCode));
        Assert.Equal(["I1", "I2", "I3"], books.Items.Select(i => i.Id).Order());
        Assert.Equal(3, books.StockUnits.Count(u => u.Status == "in_stock"));
        Assert.Equal(10, books.StockQty["I3"].Qty);
        Assert.Contains(books.Parties, p => p.WalkIn);
        Assert.Equal(["A1", "A2", "A3", "A4", "A5"], books.Accounts.Select(a => a.Id).Order());
    }

    [Fact]
    public async Task A_copy_the_server_does_not_have_is_refused_and_the_books_here_are_left_as_they_were()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        counter.Shop.Sync(new SyncPayload { Items = Delta<Item>.Of(Phone("I1", "Galaxy A15")) });

        // A fresh server holds no copies.
        Assert.Empty(await counter.Sync.CopiesAsync());
        // Restoring an id the server never issued is refused. The books keep their item, and no
        // restore is left marked unfinished.
        var refused = await counter.Sync.RestoreCopyAsync(Guid.NewGuid());
        Assert.False(refused.Ok);
        Assert.Equal(["I1"], counter.Data.Items.Select(i => i.Id));
        Assert.False(counter.Sync.Now().RestoreUnfinished);

        // A key for another shop puts nothing back over these books.
        var otherShops = new CloudSync(counter.Shop, new HttpClient(), ElecCloudClient.RootOf(server.Root), "counter-1",
            () => new CloudKeyStore.Held(server.ShopKey, Guid.NewGuid().ToString()));
        // A sync built with the server's shop key but a fresh random second value in the key store
        // reports WrongShop.
        Assert.True((await otherShops.RestoreCopyAsync(Guid.NewGuid())).WrongShop);
    }
}

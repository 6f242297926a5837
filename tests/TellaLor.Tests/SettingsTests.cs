using TellaLor.Shop;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

/// <summary>
/// Settings and administration (jobs 36 to 39) through the window-free parts SettingsViewModel
/// calls. The name and state-code refusals of Save are plain checks inside the view-model itself;
/// what is window-free is the bill-number check (BillingService.Start / HighestUnder) and the save.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void The_shops_details_and_its_next_bill_number_are_saved_through_the_server_and_a_used_number_is_refused()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();

        // What Save reads off the typed number, before anything is written.
        Assert.Null(BillingService.Start("BM/2026-27/"));
        Assert.Null(BillingService.Start("BM/2026-27/0"));
        var start = BillingService.Start("BM/2026-27/0056")!.Value;
        Assert.Equal(("BM/2026-27/", 56, 4), (start.Prefix, start.Next, start.Pad));
        Assert.Equal(0, BillingService.HighestUnder(counter.Data, start.Prefix));

        // Save's push: the company, the settings and the audit entry in one change, then the counter.
        var company = new Company { Name = "Asha Mobiles", State = "Karnataka", StateCode = "29", Gstin = "29ABCDE1234F1Z5" };
        var settings = new AppSettings();
        settings.Invoice.NumberPrefix = start.Prefix;
        settings.Invoice.NumberPad = start.Pad;
        settings.Invoice.StartAt = new() { [start.Prefix] = start.Next };
        var audit = new AuditEntry { Date = "2026-12-13", User = "Owner", Module = "Settings", Action = "Changed the shop's details and settings" };
        counter.Shop.Sync(new SyncPayload { Company = company, Settings = settings, Audit = [audit] });
        counter.Shop.SetSeq("inv", start.Next);
        Assert.Equal(56, counter.Data.Seq.Inv);

        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        Assert.Equal(("Asha Mobiles", "29"), (books.Company.Name, books.Company.StateCode));
        Assert.Equal("BM/2026-27/0056", BillingService.NextServerNumber(books));
        Assert.Contains(books.Audit, a => a.Module == "Settings");

        // Once a number of the series is billed, Save refuses any number at or below it; other
        // series do not count.
        var placeholder = BillingService.ServerNumberFor(books);
        second.Shop.Sync(new SyncPayload { Invoices = Delta<Invoice>.Of(
            new Invoice { Id = placeholder, No = placeholder, Date = "2026-12-13", GrandTotal = 999 },
            new Invoice { Id = "INV-0900", No = "INV-0900", Date = "2026-12-13", GrandTotal = 999 }) });
        // The server numbers the bill from the opening number the shop set.
        Assert.Equal("BM/2026-27/0056", second.Data.Invoices.Single(i => i.No != "INV-0900").No);
        var billed = BillingService.Start(second.Data.Invoices.Single(i => i.No != "INV-0900").No)!.Value;
        Assert.Equal(start.Prefix, billed.Prefix);
        Assert.Equal(billed.Next, BillingService.HighestUnder(second.Data, start.Prefix));
    }

    [Fact]
    public void The_main_shop_is_seeded_as_a_branch_once_and_the_plan_has_room_for_only_so_many()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        counter.Shop.Sync(new SyncPayload { Company = new Company { Name = "Asha Mobiles", City = "Mysuru", State = "Karnataka", StateCode = "29" } });

        // SeedFirstBranch: MAIN stands in a new shop's books as a plain godown until it is made a branch.
        var data = counter.Data;
        Assert.Empty(Branches.All(data));
        Assert.True(Branches.MakeMainABranch(data));
        Assert.False(Branches.MakeMainABranch(data));
        var main = data.Godowns.Single(g => g.Id == "MAIN");
        counter.Shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of(main) });
        counter.Shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of(new Godown { Id = "G1", Name = "Asha Mobiles Hebbal", Code = "HBL", IsBranch = true, Active = true }) });

        using var second = new Counter(server, "counter-2").Open();
        var branches = Branches.All(second.Data);
        Assert.Equal([("MAIN", "Asha Mobiles", "Mysuru"), ("G1", "Asha Mobiles Hebbal", "")], branches.OrderBy(b => b.Id != "MAIN").Select(b => (b.Id, b.Name, b.City)));
        Assert.Equal("HBL", Branches.CodeOf(second.Data, "G1"));

        // A counter bound to G1 stays there through its next sync, and so bills in G1's series once it opens again.
        counter.Shop.BindCounterTo("G1");
        Assert.True(counter.Sync.RunAsync().GetAwaiter().GetResult().Ok);
        counter.Shop.Branch = CounterBranch.Load(counter.Db, counter.Shop.ReadGodowns());
        Assert.Equal("HBL-", BillingService.SeriesLead(counter.Data));

        // SaveBranch asks the plan before a new branch is made.
        try
        {
            Plan.Branches = 2;
            Assert.False(Plan.RoomForAnotherBranch(branches.Count));
            Plan.Branches = 3;
            Assert.True(Plan.RoomForAnotherBranch(branches.Count));
            Plan.Branches = null;
            Assert.True(Plan.RoomForAnotherBranch(99));
        }
        finally { Plan.Branches = null; }
    }

    [Fact]
    public void Godowns_finance_partners_and_brand_marks_are_kept_and_removed_through_the_server()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();

        counter.Shop.Sync(new SyncPayload
        {
            Godowns = Delta<Godown>.Of(new Godown { Id = "G1", Name = "Back room", Address = "First floor", Active = true }),
            Finance = Delta<FinanceCompany>.Of([new FinanceCompany { Id = "F1", Name = "Bajaj Finserv", Mdr = 2.5, SettleDays = 3, Tenures = [3, 6, 9] },
                                                new FinanceCompany { Id = "F2", Name = "HDFC", Tenures = [6] }]),
            BrandMarks = Delta<BrandMark>.Of([new BrandMark { Brand = "Samsung", Logo = "aGVsbG8=", Hidden = true }]),
        });
        counter.Shop.Sync(new SyncPayload { Finance = Delta<FinanceCompany>.Removing(["F2"]), BrandMarks = Delta<BrandMark>.Removing("Samsung") });

        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        var godown = Assert.Single(books.Godowns, g => g.Id == "G1");
        Assert.Equal(("Back room", "First floor", true, false), (godown.Name, godown.Address, godown.Active, godown.IsBranch));
        var finance = Assert.Single(books.Finance);
        Assert.Equal(("F1", 2.5, 3), (finance.Id, finance.Mdr, finance.SettleDays));
        Assert.Equal([3, 6, 9], finance.Tenures);
        Assert.Empty(books.BrandMarks);
    }

    [Fact]
    public void A_staff_login_is_made_changed_and_given_its_permissions_and_branches()
    {
        using var books = new Books();
        var accounts = new AccountAdmin(books.Db, books.Shop);
        var boss = accounts.EnsureFirstAccount(AccountAdmin.FirstAccountName, AccountAdmin.FirstAccountUsername, AccountAdmin.FirstAccountPassword)!;

        var made = accounts.CreateUser("Ravi", "ravi", "Counter@123", "Cashier");
        Assert.True(made.Succeeded, made.Message);
        Assert.True(made.User!.MustChangePassword);
        var id = made.User.Id;

        // The refusals come back as messages and make no account.
        Assert.False(accounts.CreateUser("Ravi again", "ravi", "Counter@123", "Cashier").Succeeded);
        Assert.False(accounts.CreateUser("Meena", "meena k", "Counter@123", "Cashier").Succeeded);
        Assert.False(accounts.CreateUser("Meena", "meena", "abc", "Cashier").Succeeded);
        Assert.False(accounts.CreateUser("Meena", "meena", "Counter@123", "Boss").Succeeded);
        Assert.Equal(2, accounts.Users().Count);

        // SaveStaff: the ticks, then what the staff list reads back for the drawer.
        Assert.True(accounts.SetAccess(id, [Permissions.Sale, Permissions.Stock, "no-such-key"], ["MAIN", "G1", "G1", " "]).Succeeded);
        var ravi = accounts.Users().Single(u => u.Id == id);
        Assert.Equal([Permissions.Sale, Permissions.Stock], ravi.Can);
        Assert.Equal(["G1", "MAIN"], ravi.Branches);
        Assert.Equal(["G1", "MAIN"], books.Shop.Bootstrap().Users.Single(u => u.Id == id).Branches);

        Assert.True(accounts.UpdateUser(id, "Ravi Kumar", null, "Owner", false).Succeeded);
        Assert.False(accounts.UpdateUser(id, role: "Boss").Succeeded);
        Assert.False(accounts.UpdateUser("no-such-id", name: "Nobody").Succeeded);
        ravi = accounts.Users().Single(u => u.Id == id);
        Assert.Equal(("Ravi Kumar", "Owner", false), (ravi.Name, ravi.Role, ravi.Active));

        // Every branch ticked is stored as none, which reads back as every branch.
        Assert.True(accounts.SetAccess(id, [], []).Succeeded);
        Assert.Empty(accounts.Users().Single(u => u.Id == id).Branches);

        // The one Super Admin cannot be switched off or demoted.
        Assert.False(accounts.UpdateUser(boss.Id, active: false).Succeeded);
        Assert.False(accounts.UpdateUser(boss.Id, role: "Cashier").Succeeded);
    }
}

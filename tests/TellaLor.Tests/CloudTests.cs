/*
 * Runs counters against one test server: saves go to the server and are numbered there, and a
 * counter opened later brings the books down, even when view-only. Saves are refused when the
 * server is gone or the key is wrong. A change whose answer was lost is sent again and stored
 * once, a daily copy is kept and put back on every counter, and a staff invitation waits on a
 * code. Access.CanWrite is static state, so Dispose puts it back after every test.
 */
using TellaLor.Cloud;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

public class CloudTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the instance after each test, so a view-only test cannot leave the next one
    /// read-only.
    /// </summary>
    public void Dispose() => Access.CanWrite = true;

    static Item Phone(string id, string name) => new() { Id = id, Name = name, Brand = "Samsung", Model = name };

    [Fact]
    public void A_counter_joins_an_empty_shop_its_bill_takes_the_servers_number_and_a_second_counter_brings_the_books_down_even_view_only()
    {
        using var server = Counter.Server();
        using var first = new Counter(server, "counter-1").Open();
        // A placeholder number. After the sync the stored bill reads INV-0001, the number the
        // server gave.
        var placeholder = BillNumbers.For("INV-", 4);
        first.Shop.Sync(new SyncPayload
        {
            Items = Delta<Item>.Of(Phone("I1", "Galaxy A15"), Phone("I2", "Redmi 13")),
            Parties = Delta<Party>.Of(new Party { Id = "P1", Type = "customer", Name = "Asha" }),
            Invoices = Delta<Invoice>.Of(new Invoice { Id = placeholder, No = placeholder, Date = "2026-12-13", PartyId = "P1", GrandTotal = 14999 }),
        });
        Assert.Equal("INV-0001", Assert.Single(first.Data.Invoices).No);

        // A fresh counter (or this one after a restart) starts from empty in-memory books; view-only
        // holds back its own saves, not the server's rows.
        Access.CanWrite = false;
        // View-only is switched on before the second counter opens. It still loads the server's
        // rows, and only its own save below throws ViewOnlyException.
        using var second = new Counter(server, "counter-2").Open();
        var books = second.Data;
        Assert.Equal(["Galaxy A15", "Redmi 13"], books.Items.Select(i => i.Name));
        Assert.Equal("Asha", Assert.Single(books.Parties).Name);
        Assert.Equal("INV-0001", Assert.Single(books.Invoices).No);
        Assert.Throws<ViewOnlyException>(() => second.Shop.Sync(new SyncPayload { Invoices = Delta<Invoice>.Of(new Invoice { Id = placeholder, No = placeholder, Date = "2026-12-13", PartyId = "P1", GrandTotal = 14999 }) }));
    }

    [Fact]
    public void A_counter_that_brings_the_books_down_numbers_its_next_receipt_one_past_the_books()
    {
        using var server = Counter.Server();
        using var first = new Counter(server, "counter-1").Open();
        // Takes 100 in cash from the walk-in party into account A1 and returns the receipt id.
        string Receive(Counter at)
        {
            var data = at.Data;
            return new MoneyService(at.Shop).Receive(data, data.Parties.Single(p => p.WalkIn).Id, 100, "A1", "cash", "Ravi").Id;
        }
        // The first counter's first receipt starts at RCP-101-.
        Assert.StartsWith("RCP-101-", Receive(first));
        // A bill whose prefix holds the year: the 26 is not the count.
        first.Shop.Sync(new SyncPayload { Invoices = Delta<Invoice>.Of(new Invoice { Id = "INV-26-0042", No = "INV-26-0042", Date = "2026-12-13", PartyId = first.Data.Parties.Single(p => p.WalkIn).Id }) });
        using var second = new Counter(server, "counter-2").Open();
        // The second counter numbers one past the receipt it brought down.
        Assert.StartsWith("RCP-102-", Receive(second));
        // The count is read from the trailing 0042, so the next bill is 43 and not a number taken
        // from the 26.
        Assert.Equal(43, second.Data.Seq.Inv);
    }

    [Fact]
    public void A_save_while_the_server_is_down_is_refused_and_leaves_the_books_as_they_were()
    {
        // The server is not in a using block because it is disposed by hand below, before the
        // save.
        var server = Counter.Server();
        using var counter = new Counter(server).Open();
        server.Dispose();

        // The refusal is flagged Offline, and the item never reaches the counter's books.
        var refused = Assert.Throws<NotSavedException>(() => counter.Shop.Sync(new SyncPayload { Items = Delta<Item>.Of(Phone("I1", "Galaxy A15")) }));
        Assert.True(refused.Offline);
        Assert.Empty(counter.Data.Items);
    }

    /// <summary>Lets every request reach the server, then loses its answers while <see cref="Losing"/> is set.</summary>
    sealed class LostAnswers() : DelegatingHandler(new SocketsHttpHandler())
    {
        public bool Losing { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request really reaches the server, which stores it and answers.
            var answer = await base.SendAsync(request, cancellationToken);
            // The answer is dropped and a timeout-style exception is thrown, so the client cannot
            // tell whether the change was stored.
            if (Losing) { answer.Dispose(); throw new TaskCanceledException("The answer never came."); }
            return answer;
        }
    }

    [Fact]
    public void A_change_whose_answer_never_came_is_sent_again_and_stored_once()
    {
        using var server = Counter.Server();
        var line = new LostAnswers();
        using var counter = new Counter(server, "counter-1", line: line).Open();

        line.Losing = true;
        var unsure = Assert.Throws<NotSavedException>(() => counter.Shop.Sync(new SyncPayload
        {
            Items = Delta<Item>.Of(Phone("I1", "Galaxy A15")),
            Audit = [new AuditEntry { Date = "2026-12-13", User = "owner", Module = "Items", Action = "Added Galaxy A15" }],
        }));
        Assert.True(unsure.Offline);
        // Unsure records that the last change's outcome is not known.
        Assert.True(counter.Sync.Now().Unsure);

        line.Losing = false;
        // RunAsync sends the change again. Once it succeeds, Unsure is cleared.
        Assert.True(counter.Sync.RunAsync().GetAwaiter().GetResult().Ok);
        Assert.False(counter.Sync.Now().Unsure);

        // Sent four times under one id, the change stands once on the server.
        using var other = new Counter(server, "counter-2").Open();
        // One item and one audit entry on another counter show the server stored the repeated
        // change once.
        Assert.Single(other.Data.Items);
        Assert.Single(other.Data.Audit);
    }

    sealed class Days(DateTimeOffset start) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = start;
        /// <summary>
        /// A clock moved by hand. Only GetUtcNow is overridden, and the server reads it.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void A_copy_of_the_books_is_listed_and_put_back_and_every_counter_comes_back_to_it_with_a_new_shops_tills_and_walk_in()
    {
        var days = new Days(new DateTimeOffset(2026, 12, 12, 9, 0, 0, TimeSpan.Zero));
        using var server = Counter.Server(days);
        using var first = new Counter(server, "counter-1").Open();
        using var second = new Counter(server, "counter-2").Open();
        first.Shop.Sync(new SyncPayload { Items = BillingTests.Shop().Items, StockQty = BillingTests.Shop().StockQty });
        string CashBill(Counter at)
        {
            var data = at.Data;
            return new BillingService(at.Shop).Save(data, BillingTests.Bill(data, data.Parties.Single(p => p.WalkIn).Id, "full", 0, BillingTests.Charger, BillingTests.Charger), "Meena").No;
        }

        // The first change of the next day keeps a copy of the books as they stood.
        days.Now = days.Now.AddDays(1);
        // This first change on the new day is what leaves the daily copy behind.
        CashBill(first);
        Assert.Equal(1180, first.Data.Accounts.Single(a => a.Id == "A1").Balance);
        // Exactly one copy of kind "daily" is listed. It was taken before the bill that raised A1
        // to 1,180.
        var copy = Assert.Single(first.Sync.CopiesAsync().GetAwaiter().GetResult(), c => c.Kind == "daily");

        Assert.True(first.Sync.RestoreCopyAsync(copy.Id).GetAwaiter().GetResult().Ok);
        // The second counter picks up the restore on its next run.
        Assert.True(second.Sync.RunAsync().GetAwaiter().GetResult().Ok);
        foreach (var books in new[] { first.Data, second.Data })
        {
            // On both counters the books are as the copy held them: no bills, all five accounts at
            // zero and one walk-in party.
            Assert.Empty(books.Invoices);
            Assert.Equal(["A1", "A2", "A3", "A4", "A5"], books.Accounts.Where(a => a.Balance == 0).Select(a => a.Id));
            Assert.Single(books.Parties, p => p.WalkIn);
        }

        var no = CashBill(second);
        Assert.True(first.Sync.RunAsync().GetAwaiter().GetResult().Ok);
        Assert.Equal(no, Assert.Single(first.Data.Invoices).No);
        // A1 is back to 1,180, so the new bill counts from the restored zero and does not stack on
        // the bill that was wiped.
        Assert.Equal(1180, first.Data.Accounts.Single(a => a.Id == "A1").Balance);
    }

    [Fact]
    public void A_wrong_shop_key_is_refused()
    {
        using var server = Counter.Server();
        // The counter is made with the wrong key and is not opened.
        using var counter = new Counter(server, key: "not-the-key");
        var outcome = counter.Sync.RunAsync().GetAwaiter().GetResult();
        Assert.False(outcome.Ok);
        // Not Offline: the server answered, and the failure is the key.
        Assert.False(outcome.Offline);
        Assert.Throws<NotSavedException>(() => counter.Shop.Sync(new SyncPayload { Items = Delta<Item>.Of(Phone("I1", "Galaxy A15")) }));
    }

    [Fact]
    public async Task A_staff_login_waits_on_its_code_until_confirmed_and_the_code_can_be_sent_again()
    {
        using var server = Counter.Server();
        using var counter = new Counter(server).Open();
        IStaffLogins staff = counter.Sync;

        // The invitation stays PendingOtp until it is confirmed.
        var invited = await staff.InviteManagerAsync("Ravi", "ravi@shop.example", "Counter@123", "MAIN");
        Assert.Equal("PendingOtp", invited.Status);
        await staff.ResendStaffCodeAsync(invited.Id);
        // A wrong code throws ElecCloudException and leaves the invitation pending.
        await Assert.ThrowsAsync<ElecCloudException>(() => staff.ConfirmStaffAsync(invited.Id, "000000"));

        // CodeFor reads the code the test server issued for this invitation.
        var confirmed = await staff.ConfirmStaffAsync(invited.Id, server.CodeFor(invited.Id)!);
        Assert.NotEqual("PendingOtp", confirmed.Status);
        Assert.Equal("Ravi", Assert.Single(await staff.StaffAsync(), s => s.Id == invited.Id).Name);
    }
}

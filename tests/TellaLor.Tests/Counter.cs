using TellaLor.Cloud;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Tests;

/// <summary>
/// A counter joined to the cloud server's replacement the way the program joins it: its own
/// in-memory books, a CloudSync to the server, and ShopRepository.Online and RequireOnline set as
/// ShellViewModel.UseServer sets them, so every save goes through the server.
/// </summary>
internal sealed class Counter : IDisposable
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly Books _books = new();

    public ShopRepository Shop => _books.Shop;
    public TellaLor.Data.AppDatabase Db => _books.Db;
    public CloudSync Sync { get; }

    public Counter(ElecCloudServer server, string installId = "counter-1", string? key = null, HttpMessageHandler? line = null)
    {
        Sync = new CloudSync(Shop, line is null ? Http : new HttpClient(line), ElecCloudClient.RootOf(server.Root), installId,
            () => new CloudKeyStore.Held(key ?? server.ShopKey, server.ShopId.ToString()));
        Shop.RequireOnline = true;
        Shop.Online = Sync.Write;
    }

    /// <summary>Opens the counter: brings the books down and registers the device (MainWindow.OpenShopAsync).</summary>
    public Counter Open()
    {
        var outcome = Sync.RunAsync().GetAwaiter().GetResult();
        Assert.True(outcome.Ok, outcome.Message);
        return this;
    }

    /// <summary>What the counter's screens read.</summary>
    public ShopData Data => Shop.Bootstrap();

    public void Dispose() => _books.Dispose();

    /// <summary>The replacement server on a free port of this machine.</summary>
    public static ElecCloudServer Server(TimeProvider? clock = null) =>
        ElecCloudServer.Start("http://127.0.0.1:0", "shop-key-" + Guid.NewGuid().ToString("N"), clock);
}

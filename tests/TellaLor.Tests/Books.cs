using TellaLor.Data;
using TellaLor.Shop;

// Access, CloudSync.Factory and the token path are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TellaLor.Tests;

/// <summary>A fresh in-memory shop, opened the way the program opens its books.</summary>
internal sealed class Books : IDisposable
{
    public AppDatabase Db { get; } = AppDatabase.OpenInMemory();
    public ShopRepository Shop { get; }

    public Books() => Shop = new ShopRepository(Db);

    public void Dispose() => Db.Dispose();
}

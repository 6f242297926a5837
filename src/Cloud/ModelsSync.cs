using TellaLor.Shop;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI;

namespace TellaLor.Cloud;

/// <summary>
/// The product master: searched by the counter, and items shared to it.
/// </summary>
internal interface IModelMaster
{
    Task<List<ModelRow>> SearchAsync(string query, CancellationToken cancellationToken = default);
    Task ShareAsync(Item item, CancellationToken cancellationToken = default);
}

/// <summary>Where the counter gets a product master from.</summary>
internal static class ModelMasters
{
    /// <summary>
    /// Left null, For uses the cloud sync; set it to put a different product master in front.
    /// </summary>
    internal static Func<ShopRepository, IModelMaster>? Factory { get; set; }

    /// <summary>
    /// A factory that returns null for this shop also falls back to CloudSync.For.
    /// </summary>
    public static IModelMaster For(ShopRepository shop)
        => Factory?.Invoke(shop) ?? CloudSync.For(shop);

    /// <summary>The payload an item is shared as.</summary>
    public static System.Text.Json.Nodes.JsonObject Shared(Item item) => new()
    {
        ["name"] = item.Name, ["brand"] = item.Brand, ["model"] = item.Model,
        ["variant"] = item.Variant == "—" ? "" : item.Variant, ["category"] = item.Category,
        ["hsn"] = item.Hsn, ["taxRate"] = item.TaxRate, ["tracking"] = item.Tracking,
        ["warranty"] = item.Warranty, ["unit"] = item.Unit,
    };
}

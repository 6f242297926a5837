using TellaLor.Cloud;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// The one way a product or a party changes. The product screen, the buy-in screen
/// and the party screen all use it, so an edit made anywhere shows everywhere and
/// the audit line names whoever made it.
/// </summary>
public sealed class MastersService 
{
    private ShopRepository _shop;

    public MastersService(ShopRepository shop)
    {
        _shop = shop;
    }

    /// <summary>Records one product saved by hand, remembering its brand/category too.</summary>
    public void SaveItem(ShopData data, Item item, string by)
    {
        Tidy(item);
        var existing = data.Items.FirstOrDefault(i => i.Id == item.Id);
        // Only a product not yet in the catalogue is shared; replacing one under a known id shares
        // nothing.
        if (existing == null) Share(item);
        if (existing == null) data.Items.Add(item);
        else data.Items[data.Items.IndexOf(existing)] = item;
        // Each returns the whole list only when a new name was added, so the sync carries Brands
        // or Categories only when they grew.
        var brand = Remembered(data.Brands, item.Brand);
        var category = Remembered(data.Categories, item.Category);
        var entry = Trail(data, by, "Item", "Saved item " + item.Name);
        _shop.Sync(new SyncPayload
        {
            Items = Delta<Item>.Of(item), Brands = brand, Categories = category,
            Audit = [entry],
        });
    }

    /// <summary>
    /// Records goods added to the catalogue from outside — a purchase row the cashier
    /// typed, or a supplier's sheet. Each keeps its own id or gets a fresh one; one
    /// whose id is already known replaces the product under that id.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Item> SaveItems(
        ShopData data, System.Collections.Generic.IEnumerable<Item> items, string by)
    {
        var made = new System.Collections.Generic.List<Item>();
        System.Collections.Generic.IReadOnlyList<string>? brands = null, categories = null;
        foreach (var item in items)
        {
            // A blank id gets the next free one; a row that keeps an id already in use replaces
            // that product instead.
            if (item.Id.Length == 0) item.Id = NextItemId(data);
            Tidy(item);
            var existing = data.Items.FirstOrDefault(i => i.Id == item.Id);
            if (existing == null) Share(item);
            if (existing == null) data.Items.Add(item);
            else data.Items[data.Items.IndexOf(existing)] = item;
            // The "?? brands" keeps the last full list once any row has added a name, so a later
            // row with a known brand does not wipe it out.
            brands = Remembered(data.Brands, item.Brand) ?? brands;
            categories = Remembered(data.Categories, item.Category) ?? categories;
            made.Add(item);
        }
        // An empty input changes nothing, so no audit line is written and nothing is synced.
        if (made.Count == 0) return made;
        // One audit line covers the whole batch, e.g. "Imported 3 items from a sheet".
        var entry = Trail(data, by, "Item", $"Imported {made.Count} {(made.Count == 1 ? "item" : "items")} from a sheet");
        _shop.Sync(new SyncPayload
        {
            Items = new Delta<Item> { Upsert = made }, Brands = brands, Categories = categories,
            Audit = [entry],
        });
        return made;
    }
    internal ShopRepository Shop => _shop;

    /// <summary>
    /// Lends a new product to the shared model directory, so the next shop with the
    /// same model finds it. Only the description goes — no prices, no stock. Runs off
    /// this thread so the save does not wait on a server.
    /// </summary>
    private void Share(Item item)
    {
        // The copy leaves out prices and stock, and it is taken before the background task starts,
        // so later edits to the item do not reach the shared copy.
        var copy = new Item 
        { 
            Name = item.Name, Brand = item.Brand, Model = item.Model, Variant = item.Variant,
            Category = item.Category, Hsn = item.Hsn, TaxRate = item.TaxRate,
            Tracking = item.Tracking, Warranty = item.Warranty, Unit = item.Unit,
        };
        var master = ModelMasters.For(_shop);
        // The task is not awaited: the save never waits on it, and a failure there does not reach
        // the caller.
        Task.Run(() => master.ShareAsync(copy));
    }

    /// <summary>
    /// Adds a brand or category to the list when it is new (ignoring case and outer
    /// spaces) and hands back the whole list; null when nothing was added.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string>? Remembered(System.Collections.Generic.List<string> list, string value)
    {
        var name = value.Trim();
        if (name.Length == 0) return null;
        // Stored names are trimmed before the compare, so " Sony " already in the list stops
        // "sony" from being added.
        if (list.Any(v => string.Equals(v.Trim(), name, StringComparison.OrdinalIgnoreCase))) return null;
        list.Add(name);
        // A fresh copy is returned, so the payload does not share the live list that later saves
        // add to.
        return [.. list];
    }

    /// <summary>
    /// A product already filed under the same name and variant, other than the one
    /// given by id; an active one is preferred.
    /// </summary>
    public static TellaLor.Shop.Models.Item? SameModel(ShopData data, string name, string variant, string exceptId = "")
        => SameModel(data.Items, name, variant, exceptId);

    /// <summary>The same, over whatever list the caller has in hand.</summary>
    public static TellaLor.Shop.Models.Item? SameModel(
        System.Collections.Generic.IEnumerable<Item> items, string name, string variant, string exceptId = "")
    {
        // A name made only of spaces or punctuation matches nothing at all.
        if (Flatten(name).Length == 0) return null;
        var key = Key(name, variant);
        // The exchange item is always left out of the match. Ordering by Active, descending, puts an
        // active product ahead of an inactive one.
        return items.Where(i => i.Id != exceptId && i.Id != BillingService.ExchangeItemId && Key(i.Name, i.Variant) == key)
                    .OrderByDescending(i => i.Active)
                    .FirstOrDefault();
    }

    /// <summary>
    /// The key two products are matched by: name and variant flattened, a lone dash
    /// counting as no variant.
    /// </summary>
    public static string Key(string name, string variant) => Flatten(name) + Flatten(variant?.Trim() == "—" ? "" : variant);

    /// <summary>
    /// The catalogue's one shape of a product's name and variant: every word
    /// joined by single spaces. Also the brand, model and category.
    /// </summary>
    public static void Tidy(Item item)
    {
        item.Name = Tidy(item.Name);
        item.Variant = Tidy(item.Variant);
        item.Brand = Tidy(item.Brand);
        item.Model = Tidy(item.Model);
        item.Category = Tidy(item.Category);
    }

    /// <summary>
    /// A null splitter splits on any whitespace, so "  LED   TV " becomes "LED TV", and null
    /// becomes "".
    /// </summary>
    public static string Tidy(string text)
        => string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The catalogue's one notion of "the same word": lower case letters and digits
    /// only — a space, a dot or a dash says nothing.
    /// </summary>
    public static string Flatten(string text)
        => new string((text ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The first ID not yet in use — IDs are not reused.</summary>
    public static string NextItemId(ShopData data)
    {
        var used = data.Items.Select(i => i.Id).ToHashSet();
        // Tries I01, I02 and so on, through I9999. DeviceIds.Mark may change each candidate, so
        // the check uses the marked id.
        for (var n = 1; n < 10000; n++)
        {
            var id = DeviceIds.Mark(data, "I" + n.ToString("00"));
            // HashSet.Add returns false for an id already in use, so the first free one is
            // returned.
            if (used.Add(id)) return id;
        }
        // Only once all 9999 numbered ids are taken: "I" plus six hex characters from a new GUID.
        return "I" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }
    /// <summary>Records a customer or supplier saved by hand; party type decides which.</summary>
    public void SaveParty(ShopData data, Party party, string by)
    {
        var existing = data.Parties.FirstOrDefault(p => p.Id == party.Id);
        if (existing == null) data.Parties.Add(party);
        else data.Parties[data.Parties.IndexOf(existing)] = party;
        // Any type other than "customer" is written to the trail as a supplier.
        var what = party.Type == "customer" ? "customer" : "supplier";
        var entry = Trail(data, by, "Party", "Saved " + what + " " + party.Name);
        _shop.Sync(new SyncPayload { Parties = Delta<Party>.Of(party), Audit = [entry] });
    }



    public static string NextPartyId(ShopData data, string type)
    {
        // "customer" gets C ids; every other type gets P, following the same scheme as item ids.
        var prefix = type == "customer" ? "C" : "P";
        var used = data.Parties.Select(p => p.Id).ToHashSet();
        for (var n = 1; n < 10000; n++)
        {
            var id = DeviceIds.Mark(data, prefix + n.ToString("00"));
            if (used.Add(id)) return id;
        }
        return prefix + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }

    private static Models.AuditEntry Trail(ShopData data, string by, string module, string action)
    {
        var entry = new Models.AuditEntry { Date = Engine.Today, User = by, Module = module, Action = action };
        // Newest first: each audit line goes in at the top of the list.
        data.Audit.Insert(0, entry);
        return entry;
    }
}

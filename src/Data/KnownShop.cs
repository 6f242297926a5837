using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TellaLor.Data;

/// <summary>
/// One shop's books, as this copy of the app remembers them. The folder is
/// where the shop keeps its database; the name is what its own label says.
/// </summary>
public sealed class KnownShop
{
    /// <summary>The shop's own words, shown in the switcher.</summary>
    public string Name { get; set; } = "";

    /// <summary>Where the shop's database is. Any folder this copy can see.</summary>
    public string Folder { get; set; } = "";
}

/// <summary>
/// The shops this copy of the app knows about, and which one it is keeping.
/// </summary>
public static class KnownShops
{
    /// <summary>The folder the books live in right now.</summary>
    public static string Current
    {
        get
        {
            // A missing or unreadable index gives null here.
            var current = Read().Current;
            // A drive letter can move between sessions, so fall back to
            // somewhere real rather than to a folder that is no longer there.
            return !string.IsNullOrWhiteSpace(current) && Directory.Exists(current)
                ? current
                : PortablePaths.RootFolder;
        }
    }

    /// <summary>The shops this copy remembers.</summary>
    public static IReadOnlyList<KnownShop> All => Read().Shops;

    /// <summary>
    /// Whether a folder holds a shop's database already.
    /// </summary>
    public static bool HoldsBooks(string folder) =>
        !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, PortablePaths.DatabaseName));

    /// <summary>Why a folder cannot hold a shop's books, or null when it can.
    /// A folder that already holds books or that a remembered shop uses, an
    /// empty folder, or one that does not exist yet are all fine; a folder
    /// with other files in it is refused rather than adopted.
    /// </summary>
    public static string? WhyNot(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "Please choose a folder.";
        string full;
        try { full = Path.GetFullPath(folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "That is not a folder this computer can use.";
        }

        // Checked first, so a folder with books and other files beside them is still accepted. A remembered
        // shop's folder holds its own files (shops.json, the sync key) while its books are kept in memory.
        if (HoldsBooks(full) || All.Any(s => SameFolder(s.Folder, full))) return null;

        // A folder that does not exist yet is created later, so it is accepted.
        if (!Directory.Exists(full)) return null;

        // One enumerator's first entry, not a count.
        if (!Directory.EnumerateFileSystemEntries(full).Any()) return null;
        return "That folder already has other files in it. Choose an empty folder for a new shop, or the folder a shop's books are already in.";
    }

    /// <summary>Remember a shop's books, and make them the current ones.</summary>
    public static void Remember(string folder, string? name = null)
    {
        var full = Path.GetFullPath(folder);
        var index = Read();
        // Matched on the normalised path, so "D:\Shop" and "d:\shop\" are one shop and not two
        // entries.
        var shop = index.Shops.FirstOrDefault(s => SameFolder(s.Folder, full));
        if (shop is null) index.Shops.Add(shop = new KnownShop { Folder = full });
        // A name given now replaces the old one; without one, an existing name is kept and only a
        // blank one falls back to the folder's name.
        if (!string.IsNullOrWhiteSpace(name)) shop.Name = name.Trim();
        else if (string.IsNullOrWhiteSpace(shop.Name)) shop.Name = FolderName(full);
        index.Current = full;

        Write(index);
    }

    private static string FolderName(string folder)
    {
        // The folder's own name, or the whole path when it has none.
        var name = new DirectoryInfo(folder).Name;
        return string.IsNullOrWhiteSpace(name) ? folder : name;
    }

    /// <summary>Whether two paths name the same folder ignoring case and the
    /// trailing separator. A path the OS refuses to normalise matches
    /// nothing.</summary>
    public static bool SameFolder(string a, string b)
    {
        // GetFullPath also resolves relative segments, so "a\..\b" and "b" compare equal.
        try { return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }

    private static Index Read()
    {
        try
        {
            var path = PortablePaths.ShopsIndexPath;
            if (!File.Exists(path)) return new Index();
            // A file holding the JSON literal null deserialises to null and is treated as no list.
            return JsonSerializer.Deserialize<Index>(File.ReadAllText(path), Json) ?? new Index();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable index loses the list, never the shop: the books
            // are still where they were, and adding the folder again finds them.
            return new Index();
        }
    }

    private static void Write(Index index)
    {
        try
        {
            // Written atomically, so a stop mid-write leaves the previous list readable.
            AtomicFile.WriteAllText(PortablePaths.ShopsIndexPath, JsonSerializer.Serialize(index, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Remembering the shop is a convenience; finding it next time
            // costs one folder picker.
        }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class Index
    {
        public string? Current { get; set; }
        public List<KnownShop> Shops { get; set; } = [];
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace TellaLor.Shop;

/// <summary>
/// The one JSON shape the shop writes everywhere: the database's JSON columns, its singletons,
/// data files and the cloud payload, so each reads back what another wrote.
/// </summary>
public static class ShopJson
{
    /// <summary>
    /// camelCase names; RowMapper strips "mode", "amount" and "accountId" by these names. Nulls are
    /// left out, so an unset payload section is absent rather than null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The same, indented, for files a person may open.</summary>
    public static readonly JsonSerializerOptions Readable = new(Options) { WriteIndented = true };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Blank or unreadable text gives <paramref name="fallback"/>, so one bad column never stops a
    /// whole load.
    /// </summary>
    public static T? Read<T>(string text, T? fallback = default)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        try
        {
            return JsonSerializer.Deserialize<T>(text, Options) ?? fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}

/*
 * Fixed string names used as keys for stored settings, such as the device id, signed-in identity,
 * entitlement, licence state, books owner and counter branch. Callers share these constants so
 * reads and writes use the same key.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace TellaLor.Data;

/// <summary>
/// Settings keys.
/// </summary>
public static class SettingKeys
{
    public const string DeviceId = "device_id";
    public const string SignedInEmail = "signed_in_email";
    public const string SignedInStaff = "signed_in_staff";
    public const string Entitlement = "entitlement";
    public const string LastCheckedAt = "last_checked_at";
    public const string LicenceState = "licence_state";
    public const string BooksOwner = "books_owner";
    public const string CounterBranch = "counter_branch";
}

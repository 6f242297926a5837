using System.Globalization;
using TellaLor.Shop;
using Microsoft.Data.Sqlite;

namespace TellaLor.Cloud;

// This device's record of itself with its server, as keys and values in
// cloud_state, read and written on the connection it is given.
internal sealed class CloudState(SqliteConnection connection)
{
	// The server's shop this device has joined.
	public string ShopId
	{
		get => Get("shop_id");
		set => Set("shop_id", value);
	}

	public bool Joined
	{
		// Only the exact text "1" counts as joined; a missing key reads as false.
		get => Get("joined") is "1";
		set => Set("joined", value ? "1" : "0");
	}

	// The last change received: the pull's bookmark.
	public long Pulled
	{
		get => long.TryParse(Get("pulled"), out long id) ? id : 0;
		set => Set("pulled", Value(value));
	}

	// The server's data epoch; 1 until one is recorded.
	public int Epoch
	{
		// Epoch defaults to 1, not 0, so a device with nothing recorded matches a server still on
		// its first epoch.
		get => int.TryParse(Get("epoch"), out int epoch) ? epoch : 1;
		set => Set("epoch", Value(value));
	}

	// Invoice prefix assigned on joining. Setting it also records that one is known.
	public string DevicePrefix
	{
		get => Get("device_prefix");
		// Both keys are written, so DevicePrefixKnown becomes true even when the prefix set is
		// empty.
		set { Set("device_prefix", value); Set("device_prefix_known", "1"); }
	}

	/// <summary>The live device limit as last recorded; 0 until one is.</summary>
	public int LiveDevices
	{
		get => int.TryParse(Get("live_devices"), out int v) ? v : 0;
		set => Set("live_devices", Value(value));
	}

	/// <summary>Whether this counter has recorded a server-assigned prefix before.</summary>
	public bool DevicePrefixKnown => Get("device_prefix_known") is "1";

	// When this device last synced.
	public DateTime? LastSyncAt
	{
		get => When("last_sync_at");
		// Round-trip "O" format keeps the DateTimeKind, which When reads back with RoundtripKind;
		// null is stored as an empty string and reads back as null.
		set => Set("last_sync_at", value?.ToString("O") ?? "");
	}

	// When this device last tried to sync, whether or not it succeeded.
	public DateTime? LastAttemptAt
	{
		get => When("last_attempt_at");
		set => Set("last_attempt_at", value?.ToString("O") ?? "");
	}

	// What the last sync attempt failed against.
	public string LastError
	{
		get => Get("last_error");
		set => Set("last_error", value);
	}

	// Set while a restore has not yet been completed with the server.
	public bool RestoreUnfinished
	{
		get => Get("restore_unfinished") is "1";
		set => Set("restore_unfinished", value ? "1" : "0");
	}

	// The last of this device's change ids the server has taken.
	public long LastChangeId
	{
		get => long.TryParse(Get("last_change_id"), out long id) ? id : 0;
		set => Set("last_change_id", Value(value));
	}

	// The change id an upload in progress was built from.
	public long UploadBase
	{
		get => long.TryParse(Get("upload_base"), out long id) ? id : 0;
		set => Set("upload_base", Value(value));
	}

	// A payload that was sent and never answered, kept with its change id so the
	// next flush can send exactly these bytes again rather than a fresh copy.
	// Null while nothing is in doubt.
	public (long Id, string Payload)? Unsure
	{
		get
		{
			// An id of 0 or below, or an empty value after clearing, means nothing is in doubt; a
			// stored payload without a positive id is ignored.
			if (!long.TryParse(Get("unsure_id"), out long id) || id <= 0) return null;

			return (id, Get("unsure_payload"));
		}
		set
		{
			// Setting null writes empty strings rather than deleting the keys, so the rows stay in
			// cloud_state.
			Set("unsure_id", value is null ? "" : Value(value.Value.Id));
			Set("unsure_payload", value?.Payload ?? "");
		}
	}

	/// <summary>
	/// Invariant culture keeps numbers free of local digit grouping, so the TryParse calls above
	/// read them back.
	/// </summary>
	private static string Value(long value) => value.ToString(CultureInfo.InvariantCulture);

	private DateTime? When(string key) => DateTime.TryParse(
		Get(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime at) ? at : null;

	private string Get(string key)
	{
		using SqliteCommand command = Sql.Command(connection, "SELECT v FROM cloud_state WHERE k = $k");
		Sql.Bind(command, "$k", key);

		// A missing key and a non-text value both come back as the empty string, never null.
		return command.ExecuteScalar() as string ?? "";
	}

	private void Set(string key, string value)
	{
		using SqliteCommand command = Sql.Command(connection, """
			INSERT INTO cloud_state (k, v, updated_at) VALUES ($k, $v, datetime('now'))
			ON CONFLICT (k) DO UPDATE SET v = excluded.v, updated_at = excluded.updated_at
			""");

		Sql.Bind(Sql.Bind(command, "$k", key), "$v", value);
		command.ExecuteNonQuery();
	}
}

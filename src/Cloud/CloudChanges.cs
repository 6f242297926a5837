using System.Text.Json;
using System.Text.Json.Nodes;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Cloud;

// The local half of bidirectional sync. It marks the writes made while a server
// payload is being applied, and it shapes a local changeset into what the server
// is sent.
internal static class CloudChanges
{
	// True while an Applying scope is open on this thread. It is thread-static, so
	// writes made on other threads are not marked.
	[ThreadStatic]
	private static bool applying;

	// Opens a scope in which this thread's writes count as applied from the server.
	// Disposing it restores whatever was set before.
	public static IDisposable Applying()
	{
		// Each call must be disposed on the thread that opened it, since the flag it restores is
		// this thread's alone.
		return new ApplyScope();
	}

	public static bool Applying_ => applying;

	// The payload as the server is sent it:
	//   seq          - removed
	//   stockQty     - removed, unless keepLevels asks for the levels to stay
	//   stockMoves   - the stock deltas, one object per move
	//   accountMoves - the money deltas, one object per move
	//   settings     - the licence and backup.path are this machine's and stay here
	// A section whose upsert and delete lists are both empty is dropped. If nothing
	// remains, there is nothing to send and the answer is null.
	public static string? ForServer(
		SyncPayload payload,
		IReadOnlyList<StockMove> moves,
		IReadOnlyList<AccountMove> money,
		bool keepLevels = false)
	{
		// The payload goes through ShopJson first so the field names match what the rest of the
		// app writes.
		if (JsonNode.Parse(ShopJson.Write(payload)) is not JsonObject root) return null;

		root.Remove("seq");

		// The levels in a pre-versioned snapshot may already be THIS machine's.
		if (!keepLevels) root.Remove("stockQty");

		// The deltas straight from TellaLor.Shop, beside the rows: the server
		// wants each delta exactly once, and reconstructing one from a snapshot's
		// endpoints loses updates.
		if (moves.Count > 0)
		{
			// Each move becomes its own object, so two moves of the same item and godown stay two
			// deltas rather than being merged.
			root["stockMoves"] = new JsonArray([.. moves.Select(m => new JsonObject
			{
				["itemId"] = m.ItemId,
				["godownId"] = m.GodownId,
				["delta"] = m.Delta,
				["avgCost"] = m.AvgCost,
			})]);
		}

		if (money.Count > 0)
		{
			root["accountMoves"] = new JsonArray([.. money.Select(m => new JsonObject
			{
				["accountId"] = m.AccountId,
				["delta"] = m.Delta,
			})]);
		}

		if (root["settings"] is JsonObject settings)
		{
			settings.Remove("licence");
			if (settings["backup"] is JsonObject backup) backup.Remove("path");
		}

		// A copy of the entries is walked, because removing from root while enumerating it
		// directly would fail.
		foreach (KeyValuePair<string, JsonNode?> pair in root.ToList())
		{
			// Only a section with exactly the two keys upsert and delete is a candidate; a section
			// carrying anything else is kept even when both lists are empty.
			if (pair.Value is not JsonObject section || section.Count != 2) continue;
			if (section["upsert"] is JsonArray { Count: 0 }
				&& section["delete"] is JsonArray { Count: 0 })
			{
				root.Remove(pair.Key);
			}
		}

		// An object emptied by the steps above returns null, so the caller can skip the upload
		// entirely.
		return root.Count is 0 ? null : root.ToJsonString();
	}

	private sealed class ApplyScope : IDisposable
	{
		// Saved rather than set: Apply can be reached while we are already inside
		// one, and a nested scope that reset rather than restored would undo an
		// outer scope's answer the moment it ended.
		private readonly bool _was = applying;

		public ApplyScope() => applying = true;

		public void Dispose() => applying = _was;
	}
}

using System.IO;
using TellaLor.Shop;
using Microsoft.Data.Sqlite;

namespace TellaLor.Cloud;

// This service's own tables, in the same database TellaLor.Shop keeps its own
// migrations in (AppDatabase.Migrate). Never there: that table is what TellaLor.Shop
// has to stay identical to the browser app's, and a local outbox or a held sync code is not.
internal static class CloudSchema
{
	// The tables Reset erases. One list, because two hand-written copies of it
	// disagreeing is how one of them stops being the whole story.
	public static readonly string[] Tables =
	[
		"cloud_outbox",
		"cloud_state",
		"user_branches",
		"transfers",
		"cloud_imei_clashes",
	];

	private const int Version = 3;
	private const string VersionKey = "schema_version";

	public static void Apply(SqliteConnection connection)
	{
		// Created before anything else: the schema version itself is kept in this table.
		Sql.Execute(connection, """
			CREATE TABLE IF NOT EXISTS cloud_state (
			    k          TEXT NOT NULL PRIMARY KEY,
			    v          TEXT NOT NULL,
			    updated_at TEXT NOT NULL DEFAULT (datetime('now'))
			);
			""");

		// A missing or unparsable version reads as 0, so every step runs, which the IF NOT EXISTS
		// guards in step 1 tolerate.
		int at = ReadVersion(connection);
		// Returning here for a higher stored version means a database touched by a newer build is
		// left as it is.
		if (at >= Version) return;

		// Before any step runs: a crash mid-upgrade still leaves a copy of the file as the shop had it.
		CopyBefore(connection, at);

		// The steps and the version they reach commit together.
		using SqliteTransaction transaction = connection.BeginTransaction();

		// Each step is guarded by the version it brings the database to, so a database at 1 runs
		// only steps 2 and 3, and one at 2 runs only step 3.
		if (at < 1)
		{
			Sql.Execute(connection, """
			-- What this machine has changed and the server has not yet acknowledged.
			--
			-- One row per SyncPayload - the same changeset the screens already hand to
			-- ShopRepository.Sync - written inside that write's own transaction. A bill that
			-- is saved and whose outbox row is lost to a power cut is a bill the server never
			-- hears about and nothing afterwards would notice, which is the whole reason this
			-- is a table in this database rather than a queue anywhere else.
			CREATE TABLE IF NOT EXISTS cloud_outbox (
			    id         INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
			    payload    TEXT    NOT NULL,
			    queued_at  TEXT    NOT NULL DEFAULT (datetime('now')),
			    tries      INTEGER NOT NULL DEFAULT 0,
			    last_error TEXT    NOT NULL DEFAULT ''
			);
			""");
		}

		// AddPlaces uses plain ALTER TABLE ADD COLUMN and CREATE TABLE stock_qty_new without IF
		// NOT EXISTS, so it must run at most once; the version written with it in the same
		// transaction is what keeps it from running again.
		if (at < 2) AddPlaces(connection);
		if (at < 3) AddSyncAcrossCounters(connection);

		// The version is written inside the transaction, so a failed step rolls it back along with
		// the schema changes and the next open retries from the same point.
		WriteVersion(connection, Version);
		transaction.Commit();
	}

	// Where this counter sells, as a fact the database holds. Godowns becomes a
	// place - whether it bills, the bill's prefix and its address - and every
	// document is filed under the place that issued it.
	private static void AddPlaces(SqliteConnection connection)
	{
		Sql.Execute(connection, """
			-- Whether this place bills. Only a branch may be bound to a counter, carry a series,
			-- or have its name at the head of a bill.
			ALTER TABLE godowns ADD COLUMN is_branch  INTEGER NOT NULL DEFAULT 0;

			-- The branch's bill series. Unique among branches by index, not by a screen check:
			-- two branches on one code write each other's numbers (device-invoice-prefixes).
			ALTER TABLE godowns ADD COLUMN code       TEXT NOT NULL DEFAULT '';

			ALTER TABLE godowns ADD COLUMN legal      TEXT NOT NULL DEFAULT '';
			ALTER TABLE godowns ADD COLUMN city       TEXT NOT NULL DEFAULT '';
			ALTER TABLE godowns ADD COLUMN district   TEXT NOT NULL DEFAULT '';
			ALTER TABLE godowns ADD COLUMN state      TEXT NOT NULL DEFAULT '';
			ALTER TABLE godowns ADD COLUMN state_code TEXT NOT NULL DEFAULT '';
			ALTER TABLE godowns ADD COLUMN pin        TEXT NOT NULL DEFAULT '';

			-- Blank means the shop's own. Whichever is printed is the one the bill is filed under,
			-- so its state - not the head office's - decides CGST/SGST against IGST.
			ALTER TABLE godowns ADD COLUMN gstin      TEXT NOT NULL DEFAULT '';

			ALTER TABLE godowns ADD COLUMN mobile     TEXT NOT NULL DEFAULT '';
			ALTER TABLE godowns ADD COLUMN email      TEXT NOT NULL DEFAULT '';

			CREATE UNIQUE INDEX IF NOT EXISTS godowns_code_unique ON godowns (code) WHERE code != '';

			ALTER TABLE invoices         ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN';
			ALTER TABLE purchases        ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN';
			ALTER TABLE sale_returns     ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN';
			ALTER TABLE purchase_returns ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN';
			ALTER TABLE payments         ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN';
			ALTER TABLE adjustments      ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN';

			CREATE INDEX IF NOT EXISTS invoices_godown_id_index  ON invoices (godown_id);
			CREATE INDEX IF NOT EXISTS purchases_godown_id_index ON purchases (godown_id);

			-- Counted stock gains the place it stands in: a new primary key, which in SQLite is a
			-- new table. The old rows are carried into MAIN before the old table goes.
			CREATE TABLE stock_qty_new (
			    item_id   TEXT    NOT NULL,
			    godown_id TEXT    NOT NULL DEFAULT 'MAIN',
			    qty       INTEGER NOT NULL DEFAULT 0,
			    avg_cost  REAL    NOT NULL DEFAULT 0,
			    PRIMARY KEY (item_id, godown_id)
			);

			INSERT INTO stock_qty_new (item_id, godown_id, qty, avg_cost)
			SELECT item_id, 'MAIN', qty, avg_cost FROM stock_qty;

			DROP TABLE stock_qty;
			ALTER TABLE stock_qty_new RENAME TO stock_qty;

			-- What a login may do (empty = what the role says) and where (no rows = every
			-- branch), so nobody's access narrows the day this arrives.
			ALTER TABLE shop_users ADD COLUMN permissions TEXT NOT NULL DEFAULT '';

			CREATE TABLE IF NOT EXISTS user_branches (
			    user_id   TEXT NOT NULL,
			    godown_id TEXT NOT NULL,
			    PRIMARY KEY (user_id, godown_id)
			);

			CREATE INDEX IF NOT EXISTS user_branches_godown_id_index ON user_branches (godown_id);
			""");
	}

	// Sync across counters. A step of its own after AddPlaces: a counter already at
	// step 2 must still reach it, and adding to AddPlaces's block would never run there.
	private static void AddSyncAcrossCounters(SqliteConnection connection)
	{
		Sql.Execute(connection, """
			-- Held for its number: saved, stock taken, money taken, and not printed until the
			-- server has numbered it. See Cloud-Design-2026-09-15.md section 7.
			ALTER TABLE invoices ADD COLUMN number_pending INTEGER NOT NULL DEFAULT 0;

			-- Stock sent from one branch or godown to another. Its own document: recorded as an
			-- adjustment at each end it would read as stock destroyed here and found there.
			CREATE TABLE IF NOT EXISTS transfers (
			    id           TEXT NOT NULL PRIMARY KEY,
			    date         TEXT NOT NULL DEFAULT '',
			    godown_id    TEXT NOT NULL DEFAULT 'MAIN',
			    to_godown_id TEXT NOT NULL DEFAULT '',
			    lines        TEXT NOT NULL DEFAULT '[]',
			    note         TEXT NOT NULL DEFAULT '',
			    by           TEXT NOT NULL DEFAULT '',
			    created_at   TEXT NOT NULL DEFAULT (datetime('now'))
			);

			CREATE INDEX IF NOT EXISTS transfers_date_index ON transfers (date);

			-- Handsets the server found on two bills, as it wrote them. Not the shop's books: the
			-- server's report to the shop, and whether this counter has shown it yet.
			CREATE TABLE IF NOT EXISTS cloud_imei_clashes (
			    k    TEXT NOT NULL PRIMARY KEY,
			    v    TEXT NOT NULL,
			    seen INTEGER NOT NULL DEFAULT 0
			);
			""");
	}

	// The database as it stood before this service's steps, copied beside it.
	//
	// A step that fails mid-way could otherwise leave the only copy of the shop's
	// data half-built. The copy is taken once: a retry finds it and copies nothing,
	// so the state kept is the one the first failed attempt met.
	//
	// An in-memory or missing file, or a fresh database with no shop in it, has
	// nothing to preserve.
	private static void CopyBefore(SqliteConnection connection, int at)
	{
		string source = connection.DataSource;
		// Only a real file on disk can be copied this way.
		if (string.IsNullOrEmpty(source) || source == ":memory:" || !File.Exists(source)) return;

		// At 0 with no app_singleton rows there is no shop yet, so a fresh install skips the copy;
		// from version 1 onwards the copy is always taken.
		if (at < 1 && Sql.Count(connection, "app_singleton") is 0) return;

		string beside = Path.Combine(
			Path.GetDirectoryName(source)!,
			$"{Path.GetFileNameWithoutExtension(source)}.before-cloud-step{Version}.db");
		// The file name carries the target version, so an upgrade to a later version makes a new
		// copy rather than finding this one.
		if (File.Exists(beside)) return;

		try
		{
			using SqliteConnection target = new($"Data Source={beside};Pooling=False");
			target.Open();
			// The SQLite online backup copies a consistent image even while this connection is
			// open.
			connection.BackupDatabase(target);
		}
		catch (Exception)
		{
			// A failed copy must not stop the counter from opening: the half-written
			// file is removed if it can be, and the upgrade goes on without it.
			try { File.Delete(beside); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	private static int ReadVersion(SqliteConnection connection)
	{
		using SqliteCommand command = Sql.Command(connection, "SELECT v FROM cloud_state WHERE k = $k");
		Sql.Bind(command, "$k", VersionKey);

		// A value stored as anything but text, or text that is not a whole number, counts as 0.
		return command.ExecuteScalar() is string text && int.TryParse(text, out int version) ? version : 0;
	}

	private static void WriteVersion(SqliteConnection connection, int version)
	{
		using SqliteCommand command = Sql.Command(connection, """
			INSERT INTO cloud_state (k, v, updated_at) VALUES ($k, $v, datetime('now'))
			ON CONFLICT (k) DO UPDATE SET v = excluded.v, updated_at = excluded.updated_at
			""");

		Sql.Bind(Sql.Bind(command, "$k", VersionKey), "$v", version.ToString());
		command.ExecuteNonQuery();
	}
}

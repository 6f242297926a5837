using System.IO;
using System.Reflection;
using TellaLor.Cloud;
using Microsoft.Data.Sqlite;

namespace TellaLor.Data;

/// <summary>
/// The single SQLite connection, and the only place the schema lives.
/// </summary>
public sealed class AppDatabase : IDisposable
{
    /// <summary>
    /// The schema this build writes and understands. Bump it and add a
    /// migration step when a table changes.
    /// </summary>
    private const int SchemaVersion = 8;

    /// <summary>
    /// The only connection; every command and transaction in this class runs on it, so no two
    /// writers here can interleave.
    /// </summary>
    private readonly SqliteConnection _connection;

    private AppDatabase(SqliteConnection connection) => _connection = connection;

    public SqliteConnection Connection => _connection;

    /// <summary>See <see cref="PortablePaths"/> for where this is.</summary>
    public static string DefaultPath => PortablePaths.DatabasePath;

    /// <summary>A disposable in-memory database.</summary>
    public static AppDatabase OpenForEdition() => OpenInMemory();

    /// <param name="path">null selects <see cref="DefaultPath"/>.</param>
    public static AppDatabase Open(string? path = null)
    {
        // The folder may not exist on a first run or a fresh portable copy, so it is created
        // before SQLite is asked to make the file.
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Checked before opening, because ReadWriteCreate makes the file and it would always look
        // existing afterwards.
        var fresh = !File.Exists(path);

        // No pooling, so disposing really closes the file and a portable copy can be moved or the
        // shop switched right after.
        var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString());
        connection.Open();

        using (var pragma = connection.CreateCommand())
        {
            // A portable copy keeps its database to one file, so it rolls
            // back through a journal truncated at every commit instead of a
            // -wal file beside it. FULL, because a shop's books cannot lose a
            // committed sale to a power cut.
            pragma.CommandText = "PRAGMA journal_mode = " + (PortablePaths.IsPortable ? "TRUNCATE" : "WAL")
                + "; PRAGMA synchronous = FULL; PRAGMA foreign_keys = ON;";
            pragma.ExecuteNonQuery();
        }

        // Order matters: the full schema first on a new file, then migrations, then the cloud
        // tables, which are applied on every open whatever the version.
        var db = new AppDatabase(connection);
        if (fresh) db.CreateSchema();
        db.Migrate();
        db.ApplyCloudSchema();
        return db;
    }

    /// <summary>
    /// The cloud tables, applied on every open.
    /// </summary>
    private void ApplyCloudSchema()
    {
        CloudSchema.Apply(_connection);
    }

    internal static AppDatabase OpenInMemory()
    {
        // Each in-memory connection is its own empty database, gone once it closes.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA foreign_keys = ON;";
            pragma.ExecuteNonQuery();
        }

        var db = new AppDatabase(connection);
        db.CreateSchema();
        db.Migrate();
        db.ApplyCloudSchema();
        return db;
    }

    /// <summary>Bring a database created by an older build up to date.</summary>
    private void Migrate()
    {
        // A brand-new file was just given the whole schema; this reads whatever user_version that
        // schema sets, and below 2 the shop tables are treated as absent.
        var current = UserVersion;
        if (current >= SchemaVersion) return;

        // The steps below can rewrite a table, so an existing database is
        // copied first.
        if (current >= 2) CopyBeforeMigrating();

        // Below 2 the shop tables are created whole from their own script, and every step below is
        // skipped because each requires 2 or more.
        if (current < 2)
        {
            Apply("TellaLor.schema-shop.sql");
        }

        if (current >= 2 && current < 3)
        {
            WidenUnitStatuses();
        }

        if (current >= 2 && current < 4)
        {
            // One ALTER, not a rebuild: a table can grow a column safely.
            Run("ALTER TABLE finance_companies ADD COLUMN logo TEXT NOT NULL DEFAULT ''");
        }

        if (current >= 2 && current < 5)
        {
            // Artwork for the brands the books already know.
            Run(@"CREATE TABLE IF NOT EXISTS brand_marks (
    brand TEXT NOT NULL PRIMARY KEY,
    logo  TEXT NOT NULL DEFAULT ''
)");
        }

        if (current >= 2 && current < 6)
        {
            Run("ALTER TABLE brand_marks ADD COLUMN hidden INTEGER NOT NULL DEFAULT 0");
        }

        if (current >= 2 && current < 7)
        {
            Run("ALTER TABLE parties ADD COLUMN email TEXT NOT NULL DEFAULT ''");
        }

        // Recorded before the godowns step, so that if it fails the next open resumes at 8 and
        // does not re-run the ALTERs above, which would fail on a column that already exists.
        if (current >= 2 && current < 7) UserVersion = 7;

        if (current >= 2 && current < 8)
        {
            AddGodowns();
        }

        // A database that started below 2 is stamped straight to the current version here.
        UserVersion = SchemaVersion;
    }

    /// <summary>
    /// Add the godowns table with a 'MAIN' godown, and a godown column on
    /// every unit that defaults to 'MAIN'.
    ///
    /// Within one transaction, so the shop is at 7 or at 8 and never
    /// between: the user_version write can only follow the DDL it describes.
    /// </summary>
    private void AddGodowns()
    {
        using var work = _connection.BeginTransaction();

        Run(@"CREATE TABLE IF NOT EXISTS godowns (
    id      TEXT    NOT NULL PRIMARY KEY,
    name    TEXT    NOT NULL,
    address TEXT    NOT NULL DEFAULT '',
    active  INTEGER NOT NULL DEFAULT 1
)", work);
        // OR IGNORE lets the step be re-run without a duplicate-key failure on 'MAIN'.
        Run("INSERT OR IGNORE INTO godowns (id, name) VALUES ('MAIN', 'Main')", work);

        // SQLite writes a new column's default into the rows it already has.
        Run("ALTER TABLE stock_units ADD COLUMN godown_id TEXT NOT NULL DEFAULT 'MAIN'", work);
        Run("CREATE INDEX IF NOT EXISTS stock_units_godown_id_index ON stock_units (godown_id)", work);

        // Written inside the same transaction, so it commits or rolls back together with the table
        // and column.
        Run("PRAGMA user_version = 8", work);
        work.Commit();
    }

    /// <summary>
    /// Keep the shop's books as they were, in a file beside them, before
    /// this build migrates them. One copy per schema version, however many
    /// times the app is opened afterwards.
    ///
    /// Best-effort by design: a PC that cannot make the copy (read-only
    /// media, a full disk) must still open the books, migrated.
    /// </summary>
    private void CopyBeforeMigrating()
    {
        var live = _connection.DataSource;
        // An in-memory database or a path that is no longer a file has nothing on disk to copy.
        if (string.IsNullOrEmpty(live) || live == ":memory:" || !File.Exists(live)) return;

        // Only when there is something to preserve.
        using (var any = _connection.CreateCommand())
        {
            any.CommandText = "SELECT COUNT(*) FROM app_singleton";
            // An empty app_singleton is taken to mean no shop has been set up yet, so there is
            // nothing worth copying.
            if (Convert.ToInt64(any.ExecuteScalar()) == 0) return;
        }

        // For example electronics.sqlite becomes electronics.before-step8.db in the same folder.
        var backup = Path.Combine(Path.GetDirectoryName(live)!,
            Path.GetFileNameWithoutExtension(live) + ".before-step" + SchemaVersion + ".db");
        // An existing copy is kept as it is, so a later open never overwrites the pre-migration
        // state.
        if (File.Exists(backup)) return;
        try
        {
            using var destination = new SqliteConnection(
                new SqliteConnectionStringBuilder { DataSource = backup, Pooling = false }.ToString());
            destination.Open();
            // The online backup API copies a consistent snapshot, including pages still held in a
            // -wal file, which a plain file copy could miss.
            _connection.BackupDatabase(destination);
        }
        catch (Exception)
        {
            // A half copy saved under the final name would make this method
            // look done on the next open.
            try { File.Delete(backup); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Bring the status constraint forward to the database. A table's CHECK
    /// cannot be changed in place, so the whole table moves across in one
    /// transaction. Foreign keys are turned off for the swap and brought
    /// back on after.
    /// </summary>
    private void WidenUnitStatuses()
    {
        Run("PRAGMA foreign_keys = OFF");
        using var work = _connection.BeginTransaction();

        Run(@"CREATE TABLE stock_units_new (
    id            TEXT NOT NULL PRIMARY KEY,
    item_id       TEXT NOT NULL,
    imei1         TEXT,
    imei2         TEXT,
    serial        TEXT,
    source        TEXT NOT NULL DEFAULT 'purchase'
                  CHECK (source IN ('purchase', 'opening', 'exchange')),
    purchase_id   TEXT NOT NULL DEFAULT '',
    cost          REAL NOT NULL DEFAULT 0,
    status        TEXT NOT NULL DEFAULT 'in_stock'
                  CHECK (status IN ('in_stock', 'sold', 'returned', 'damaged',
                                    'written_off')),
    in_date       TEXT NOT NULL DEFAULT '',
    invoice_no    TEXT NOT NULL DEFAULT '',
    sold_date     TEXT NOT NULL DEFAULT '',
    sale_rate     REAL NOT NULL DEFAULT 0,
    party_id      TEXT,
    note          TEXT,
    label_printed TEXT
)", work);
        // SELECT * copies by position, so the new table's columns must stay in exactly the old
        // table's order.
        Run("INSERT INTO stock_units_new SELECT * FROM stock_units", work);
        Run("DROP TABLE stock_units", work);
        Run("ALTER TABLE stock_units_new RENAME TO stock_units", work);
        // Dropping the old table dropped its indexes, so each one is made again on the renamed
        // table.
        Run("CREATE UNIQUE INDEX stock_units_imei1_unique  ON stock_units (imei1)", work);
        Run("CREATE UNIQUE INDEX stock_units_imei2_unique  ON stock_units (imei2)", work);
        Run("CREATE UNIQUE INDEX stock_units_serial_unique ON stock_units (serial)", work);
        Run("CREATE INDEX stock_units_item_id_index    ON stock_units (item_id)", work);
        Run("CREATE INDEX stock_units_status_index     ON stock_units (status)", work);
        Run("CREATE INDEX stock_units_invoice_no_index ON stock_units (invoice_no)", work);

        work.Commit();
        // Turned back on only after a commit; if anything above throws, the transaction is
        // disposed and rolled back, but foreign keys stay off on this connection.
        Run("PRAGMA foreign_keys = ON");
    }

    private void Run(string sql, SqliteTransaction? work = null)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        // Microsoft.Data.Sqlite refuses a command without its Transaction set while one is open on
        // the connection.
        if (work is not null) command.Transaction = work;
        command.ExecuteNonQuery();
    }

    private int UserVersion
    {
        get
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "PRAGMA user_version";
            return Convert.ToInt32(command.ExecuteScalar());
        }
        set
        {
            using var command = _connection.CreateCommand();
            // PRAGMA values cannot be parameterised, so format directly - it is our own integer.
            command.CommandText = $"PRAGMA user_version = {value}";
            command.ExecuteNonQuery();
        }
    }

    private void CreateSchema()
    {
        Apply("TellaLor.schema.sql");
    }

    private void Apply(string logicalName)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = Script(logicalName);
        // One ExecuteNonQuery runs every statement in the script in turn.
        command.ExecuteNonQuery();
    }

    private static string Script(string logicalName)
    {
        // The name is the embedded resource's logical name, so renaming the .sql file or its
        // LogicalName breaks every new database.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException(logicalName + " is missing from the build. It is embedded by TellaLor.csproj; a build without it cannot make a database.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Put back the rows schema-shop.sql seeds into those of these tables it seeds, so emptied
    /// books are a new shop's again (its tills and walk-in), not a shop with none.
    /// </summary>
    internal void SeedShopRows(IReadOnlyCollection<string> tables)
    {
        foreach (System.Text.RegularExpressions.Match insert in System.Text.RegularExpressions.Regex.Matches(Script("TellaLor.schema-shop.sql"), @"INSERT INTO (\w+)[^;]*;"))
            if (tables.Contains(insert.Groups[1].Value)) Run(insert.Value);
    }

    public string? GetSetting(string key)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        // A missing key and a NULL value both come back as null.
        return command.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var command = _connection.CreateCommand();
        // An upsert, so setting a key that already exists replaces its value instead of failing on
        // the primary key.
        command.CommandText = "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = excluded.value";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Delete a setting entirely, so <see cref="GetSetting"/> returns null
    /// for it.
    /// </summary>
    public void DeleteSetting(string key)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "DELETE FROM settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        _connection.Close();
        _connection.Dispose();
    }
}

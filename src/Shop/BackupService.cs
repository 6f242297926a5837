using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TellaLor.Data;
using TellaLor.Shop.Models;
using Microsoft.Data.Sqlite;

namespace TellaLor.Shop;

/// <summary>Copies the whole shop to one file you can keep — or paste into Drive — and puts one back.</summary>
public sealed class BackupService
{
	/// <summary>Every backup file name starts with this.</summary>
	public const string Prefix = "valvidor-backup-";

	/// <summary>Where a backup goes when nobody has said.</summary>
	public static string DefaultFolder => Path.Combine(PortablePaths.RootFolder, "Backups");

	Microsoft.Data.Sqlite.SqliteConnection live;

	/// <param name="connection">The live shop database.</param>
	public BackupService(SqliteConnection connection) { live = connection; }

	/// <summary>Write the shop to a new file in <paramref name="folder"/>.</summary>
	/// <remarks><c>VACUUM INTO</c> writes a consistent copy while the shop stays open. The path is
	/// put into the SQL with single quotes doubled.</remarks>
	public string TakeNow(string folder, DateTime now)
	{
		string dir = Folder(folder);
		Directory.CreateDirectory(dir);
		// The stamp goes down to the minute, so two backups in the same minute share one name and
		// the later replaces the earlier.
		string path = Path.Combine(dir, $"{Prefix}{now:yyyy-MM-dd-HHmm}.sqlite");
		if (File.Exists(path)) File.Delete(path); // VACUUM INTO refuses to write over an existing file
		using (SqliteCommand cmd = live.CreateCommand())
		{
			cmd.CommandText = "VACUUM INTO '" + path.Replace("'", "''") + "'";
			cmd.ExecuteNonQuery();
		}
		return path;
	}

	/// <summary>Deletes backups taken more than <paramref name="keepDays"/> days ago.</summary>
	/// <param name="keepDays">Zero keeps every copy.</param>
	/// <param name="now">When "old" is measured from.</param>
	/// <returns>How many were deleted.</returns>
	/// <remarks>Files whose name carries no stamp are left alone; a locked file is skipped.</remarks>
	public static int Sweep(string folder, int keepDays, DateTime now)
	{
		if (keepDays <= 0) return 0;
		string dir = Folder(folder);
		if (!Directory.Exists(dir)) return 0;

		// Whole days only: with keepDays 7 and now on the 10th, a copy stamped on the 3rd stays
		// and one from the 2nd goes, whatever the hour.
		DateTime cut = now.Date.AddDays(-keepDays);
		int gone = 0;
		foreach (string file in Directory.EnumerateFiles(dir, Prefix + "*.sqlite"))
		{
			DateTime? made = Stamp(file);
			// A file with no readable stamp never counts as old, even if it matches the name
			// pattern.
			if (made is not { Date: var day } || day >= cut) continue;
			// Only an IOException is swallowed; any other failure to delete ends the sweep.
			try { File.Delete(file); gone++; }
			catch (IOException) { }
		}
		return gone;
	}

	/// <summary>Is one due now — and not yet taken today?</summary>
	/// <param name="settings">Whether backups run, when, and when the last one was taken.</param>
	/// <param name="now">The time now.</param>
	/// <remarks>Due once the set time of day has passed, at most once per calendar day.</remarks>
	public static bool Due(BackupSettings settings, DateTime now)
	{
		ArgumentNullException.ThrowIfNull(settings);
		if (!settings.Auto) return false;

		DateTime? last = Parse(settings.LastAt);
		// Compares calendar dates only, so a backup taken just before midnight still stops a
		// second one that day but allows one after midnight.
		if (last is { Date: var day } && day == now.Date) return false;
		// Before the set time nothing is due; once it passes the check stays true until LastAt is
		// updated for today.
		return now.TimeOfDay >= TimeOfDay(settings.Time);
	}

	/// <summary>The time of day a backup is set for.</summary>
	/// <remarks>Falls back to six o'clock when the text is not a time.</remarks>
	public static TimeSpan TimeOfDay(string? time) =>
		TimeSpan.TryParse(time, out TimeSpan at) ? at : new TimeSpan(6, 0, 0);

	/// <summary>Where it all lands.</summary>
	/// <remarks>A blank folder means <see cref="DefaultFolder"/>; otherwise the folder, trimmed.</remarks>
	public static string Folder(string? folder) =>
		string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder.Trim();

	/// <summary>Put a copy where it stays when this till won't turn on.</summary>
	/// <param name="backup">The file to copy — <see cref="TakeNow"/>'s.</param>
	/// <param name="cloudFolder">The synced folder to copy into; null or blank when there is none.</param>
	/// <returns>The copy; <c>null</c> when no folder was offered or the file is not there.</returns>
	public static string? CopyToCloud(string? backup, string? cloudFolder)
	{
		if (string.IsNullOrWhiteSpace(cloudFolder)) return null;
		if (!File.Exists(backup)) return null;

		string dir  = cloudFolder.Trim();
		Directory.CreateDirectory(dir);
		string copy = Path.Combine(dir, Path.GetFileName(backup!));
		File.Copy(backup!, copy, overwrite: true);
		return copy;
	}

	/// <summary>The Drive a shop should offer to use — <c>null</c> when there is none.</summary>
	/// <remarks>Tries the profile's My Drive, Google Drive and OneDrive folders, then My Drive on
	/// every ready drive, and returns the first that exists.</remarks>
	public static string? FindCloudFolder()
	{
		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var where = new List<string>
		{
			Path.Combine(home, "My Drive"), // <user>\My Drive
			Path.Combine(home, "Google Drive"),
			Path.Combine(home, "OneDrive"),
		};

		// A drive that isn't ready or throws on asking is skipped, so one bad drive does not stop
		// the search.
		foreach (DriveInfo drive in DriveInfo.GetDrives())
		{
			try { if (!drive.IsReady) continue; } // an empty D:
			catch (IOException) { continue; }
			where.Add(Path.Combine(drive.RootDirectory.FullName, "My Drive"));
		}

		// Order matters: the profile folders win over any drive root.
		return where.FirstOrDefault(Directory.Exists); // null when there isn't one
	}

	/// <summary>Every backup in the folder, newest first.</summary>
	public static List<string> Kept(string? folder)
	{
		string dir = Folder(folder);
		if (!Directory.Exists(dir)) return new List<string>();
		// The stamp is zero-padded year first, so ordinal order on the full path is newest first
		// within one folder.
		return Directory.EnumerateFiles(dir, Prefix + "*.sqlite")
			.OrderByDescending(f => f, StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>One backup, described — or <c>null</c> when the file isn't one we wrote.</summary>
	/// <remarks>Opened read-only, since the file may be any file a clerk picked.</remarks>
	public static BackupFile? Describe(string path)
	{
		if (!File.Exists(path)) return null;
		try
		{
			var opts = new SqliteConnectionStringBuilder
			{
				DataSource = path,
				Mode       = SqliteOpenMode.ReadOnly,
			};
			using var db = new SqliteConnection(opts.ToString());
			db.Open();

			// A missing row gives null, which becomes an empty shop name rather than a failure.
			string? raw = Read(db, "SELECT v FROM app_singleton WHERE k = 'company'");
			return new BackupFile
			{
				Path = path,
				TakenAt = Stamp(path) ?? File.GetLastWriteTime(path),
				Size = new FileInfo(path).Length,
				Shop = ShopJson.Read<Company>(raw ?? "")?.Name ?? "",
				Invoices = Count(db, "invoices"),
				Units = Count(db, "stock_units"),
				Items = Count(db, "items"),
			};
		}
		catch (Exception)
		{
			return null; // not a readable backup
		}
	}

	static string? Read(SqliteConnection db, string sql)
	{
		using var cmd = db.CreateCommand();
		cmd.CommandText = sql;
		return cmd.ExecuteScalar() as string;
	}

	static int Count(SqliteConnection db, string table)   // not a setting — our own table name, never the clerk's
	{
		using var cmd = db.CreateCommand();
		// The table name is joined straight into the SQL, so callers pass only fixed names.
		cmd.CommandText = "SELECT COUNT(*) FROM " + table;
		return Convert.ToInt32(cmd.ExecuteScalar());
	}

	/// <summary>Put a backup back — keeping the copy taken first, so the shop taken back over is never the only copy.</summary>
	/// <returns>The path of the safety copy taken before restoring.</returns>
	/// <remarks>The backup is copied into the live connection rather than swapped on disk.</remarks>
	public string RestoreFrom(string path, string safetyFolder, DateTime now)
	{
		// Check the file before the safety copy, so a bad pick leaves the live shop and the backup
		// folder untouched.
		if (Describe(path) is null) throw new InvalidOperationException("That file could not be read as a Valvidor shop.");
		var opts = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly };
		using var held = new SqliteConnection("Data Source=:memory:");
		held.Open();
		using (var source = new SqliteConnection(opts.ToString()))
		{
			source.Open();
			source.BackupDatabase(held);
		}
		// The safety copy is taken from the live connection before anything is overwritten.
		string safety = TakeNow(safetyFolder, now);

		// Overwrites the live database's pages in place, so the open connection keeps working on
		// the restored data.
		held.BackupDatabase(live);
		return safety;
	}
	/// <summary>When a backup file was taken, from its own name.</summary>
	/// <returns><c>null</c> when the name does not carry a stamp.</returns>
	public static DateTime? Stamp(string path)
	{
		string name = Path.GetFileNameWithoutExtension(path);
		if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
		// Parsed with the current culture; a name with extra text after the stamp gives null.
		return DateTime.TryParseExact(
			name[Prefix.Length..], "yyyy-MM-dd-HHmm", null, DateTimeStyles.None, out DateTime at)
			? at : null;
	}

	/// <summary>When a setting was last written — which <c>now.Date</c> is compared to.</summary>
	/// <returns><c>null</c> when the text is not a date, which reads as "never".</returns>
	public static DateTime? Parse(string? at) =>
		DateTime.TryParse(at, null, DateTimeStyles.RoundtripKind, out DateTime t) ? t : null;
}

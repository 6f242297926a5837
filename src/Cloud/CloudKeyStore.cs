using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TellaLor.Data;

namespace TellaLor.Cloud;

// The sync key and the shop it opens, held together as one record rather than as
// two settings that may or may not agree.
//
// THE KEY IS NOT A SETTING - it is a credential. It is kept in a file beside the
// account's token, protected by Windows for the current user, so only this
// Windows account can read it back.
internal static class CloudKeyStore
{
	public sealed record Held(string Key, string ShopId);

	// Extra entropy for the protection, so bytes protected for some other purpose
	// do not read back as this record.
	private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SolneTix.SyncKey.v1");

	// Beside the token, with the same suffix-only naming. A property rather than a
	// constant so a test can put its own file somewhere else. Set it once, before
	// anything touches the store.
	internal static string? PathOverride { get; set; }

	/// <summary>
	/// The override is read on every access, so changing it after a read or write points later
	/// calls at a different file.
	/// </summary>
	private static string Path => PathOverride ?? PortablePaths.TokenPath + ".sync";

	public static Held? Read()
	{
		try
		{
			if (!File.Exists(Path)) return null;
			// A file protected under another Windows user or with another entropy fails to
			// unprotect and lands in the catch as no key.
			return JsonSerializer.Deserialize<Held>(
				ProtectedData.Unprotect(File.ReadAllBytes(Path), Entropy, DataProtectionScope.CurrentUser));
		}
		catch (Exception ex) when (ex is CryptographicException or IOException or JsonException)
		{
			// A file that cannot be opened or read is reported as having no key at all.
			return null;
		}
	}

	public static void Write(Held held)
	{
		FileInfo file = new(Path);
		// Creating the directory first lets the first Write succeed on a machine where the token's
		// folder does not exist yet.
		file.Directory?.Create();

		byte[] protectedBytes = ProtectedData.Protect(
			JsonSerializer.SerializeToUtf8Bytes(held),
			Entropy,
			DataProtectionScope.CurrentUser);

		// The whole file is replaced in one call; a previous record is not kept.
		File.WriteAllBytes(Path, protectedBytes);
	}

	public static void Clear()
	{
		try
		{
			// Only an IOException is swallowed; any other failure to delete reaches the caller.
			if (File.Exists(Path)) File.Delete(Path);
		}
		catch (IOException)
		{
			// A file that cannot be removed now is left in place.
		}
	}
}

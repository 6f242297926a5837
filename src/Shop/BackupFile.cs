using System;

namespace TellaLor.Shop;

/// <summary>One good copy of the shop — its name, how big, and what's in it.</summary>
public sealed class BackupFile
{
	public string Path     { get; init; } = "";
	public string Name     => System.IO.Path.GetFileName(Path);
	public DateTime TakenAt { get; init; }
	/// <summary>
	/// Formatted with the current culture's month names.
	/// </summary>
	public string When     => TakenAt.ToString("d MMM yyyy, HH:mm");
	public long Size       { get; init; }
	public string Shop     { get; init; } = "";
	public int Invoices    { get; init; }
	public int Units       { get; init; }
	public int Items       { get; init; }
	/// <summary>
	/// Size is in bytes; 1,572,864 bytes shows as 1.5 MB.
	/// </summary>
	public string Holds    => $"{Shop} · {Invoices} bills · {Units} handsets · {Items} items · {Size / 1024.0 / 1024.0:0.0} MB";
}

using System.Net.Http;
using System.Net.Http.Json;

using Microsoft.Data.Sqlite;

using TellaLor.Data;
using TellaLor.Services.Activation;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Cloud;

/// <summary>
/// Keeps a counter's books in step with the server.
/// </summary>
internal sealed partial class CloudSync
{
	/// <summary>
	/// Upper bound on how many changes go in one batch; nothing in this class reads it, so its
	/// meaning rests with callers.
	/// </summary>
	public const int Batch = 50;

	/// <summary>
	/// One client for every instance built by For, so repeated syncs reuse connections; the 60
	/// second limit covers whole-book transfers, while saves are cut shorter by WriteWait.
	/// </summary>
	static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
	const string AnotherShops = "This computer's books belong to a different shop from the account now signed in. Nothing has been sent or shown. Sign in with that shop's own account, or contact support.";
	const string UnsureNow = "The internet dropped while saving, so this computer cannot tell whether the server got it. "
		+ "Do not save it again: it is checked the moment the internet is back, and shows in Invoices if it landed.";
	const string UnsureStill = "The last save's answer never came back, and the internet is still not connected, so nothing more can be saved until it is checked.";

	/// <summary>
	/// When set, For builds through this instead of the real server wiring, so a stand-alone
	/// instance can be put in place.
	/// </summary>
	internal static Func<ShopRepository, CloudSync>? Factory { get; set; }

	/// <summary>How long a save may wait on the server, short enough that a counter does not hang.</summary>
	internal static TimeSpan WriteWait { get; set; } = TimeSpan.FromSeconds(15);

	readonly ShopRepository _shop;
	readonly HttpClient _http;
	readonly string _apiRoot;
	readonly string _installId;
	readonly Func<CloudKeyStore.Held?> _key;
	readonly CloudState _state;
	/// <summary>
	/// Guards RunAsync and RestoreCopyAsync from overlapping; it is a plain field with no lock, so
	/// it only holds when both are started from the same thread.
	/// </summary>
	bool _running;

	public CloudSync(ShopRepository shop, HttpClient http, string apiRoot, string installId, Func<CloudKeyStore.Held?> key)
	{
		_shop = shop;
		_http = http;
		_apiRoot = apiRoot;
		_installId = installId;
		_key = key;
		_state = new CloudState(shop.Connection);
	}

	SqliteConnection Connection => _shop.Connection;

	/// <summary>The key says which shop it is for. That has to match the books' shop, or this computer is about to trade one shop's changes for another's.</summary>
	bool KeyIsForAnotherShop(CloudKeyStore.Held held) =>
		_state.ShopId.Length > 0 && held.ShopId.Length > 0 && held.ShopId != _state.ShopId;

	/// <summary>
	/// A fresh client per call, so the key read at that moment is the one used.
	/// </summary>
	ElecCloudClient Client(CloudKeyStore.Held held) => new(_http, _apiRoot, held.Key);

	/// <summary>Tells the counters that the books here have changed.</summary>
	public Action? BooksChanged { get; set; }

	/// <summary>Tells that this computer's copy is behind the server's.</summary>
	public Action? CopyBehind { get; set; }

	public static CloudSync For(ShopRepository shop) =>
		Factory?.Invoke(shop) ?? new(
			shop,
			SharedHttp,
			ElecCloudClient.RootOf(ApiConfig.BaseUrl),
			DeviceIdentity.Load(shop.Database),
			CloudKeyStore.Read);

	public bool Running => _running;

	/// <summary>Where this computer stands with the server, as last recorded; asks nothing of it.</summary>
	public Status Now() => new(_key() is not null, _state.Joined, _state.LastSyncAt, _state.LastError,
		_state.RestoreUnfinished, _state.DevicePrefix, _state.LiveDevices, _state.Unsure is not null);

	/// <summary>Show a change now and send it in the background.</summary>
	public IReadOnlyDictionary<string, string> Write(string change)
	{
		var held = _key() ?? throw new NotSavedException(
			"This computer is not connected to the server, so nothing can be saved. Sign in again on the licence window.", offline: false);
		if (KeyIsForAnotherShop(held))
			// A save must never reach the server for one shop with another shop's key.
			throw new NotSavedException(AnotherShops, offline: false);
		// While the books are still being fetched they are a fragment, and a sale saved against that
		// fragment would be played against the server's books as soon as they arrive.
		if (!_state.Joined || _state.RestoreUnfinished)
			throw new NotSavedException(
				"The shop's books have not finished coming down from the server, so nothing can be saved yet. Check the internet and open the counter again.",
				offline: true);

		var client = Client(held);

		// The last save's answer never came back. Before writing anything new,
		// ask whether that change is on the server after all.
		if (_state.Unsure is { } unsure)
		{
			// Sending the unsure change again under its own id is the check: the server stores it
			// once, so a success means it is there either way.
			try { Blocking(ct => client.PushAsync(_installId, [unsure], ct)); }
			catch (ElecCloudException verifyOffline) when (verifyOffline.Offline)
			{
				// The question cannot be answered, so no new save may go ahead, or two changes
				// would be in doubt at once.
				throw new NotSavedException(UnsureStill, offline: true);
			}
			catch (ElecCloudException denied)
			{
				// The server answered. It is not holding this change.
				_state.Unsure = null;
				_state.LastError = denied.Message;
			}
			// Still set only when the push above succeeded, since both catches clear it.
			if (_state.Unsure is not null)
			{
				// The unsure one went through after all. Show it, so this save can be told apart from it.
				_state.Unsure = null;
				CopyBehind?.Invoke();
				throw new NotSavedException(
					"The save before this one did reach the server after all, and is being brought onto this computer now. "
					+ "Check Invoices before saving again - this one was not saved.",
					offline: false);
			}
		}

		// One id per save. A retry keeps it, so the server stores the change once however many times this is run.
		var id = NextChangeIds(1);

		// A timeout after the server was reached means the save may have happened without its answer.
		// Only this sending may be repeated, so that it carries on with that same id.
		for (var attempt = 1; ; attempt++)
		{
			try
			{
				// Each attempt runs under its own WriteWait, so three attempts plus the pauses of
				// 500 and 1000 ms can hold the counter for about 46.5 seconds.
				var pushed = Blocking(ct => client.PushAsync(_installId, [(id, change)], ct));
				_state.LastError = "";
				// A null Numbers is returned as an empty map so callers never have to check for
				// null.
				return pushed.Numbers ?? new Dictionary<string, string>();
			}
			catch (ElecCloudException knowsNothing) when (knowsNothing.Offline && !knowsNothing.MaybeArrived && attempt == 1)
			{
				_state.LastError = knowsNothing.Message;
				throw new NotSavedException(ElecCloudClient.NoInternet, offline: true);
			}
			catch (ElecCloudException unreached) when (unreached.Offline && attempt < 3)
			{
				// Sent again after a short pause, under the same id.
				Thread.Sleep(TimeSpan.FromMilliseconds(500 * attempt));
			}
			catch (ElecCloudException unsureAnswer) when (unsureAnswer.Offline)
			{
				// Kept with its id so the next save, run or restore sends it again unchanged and
				// the server can recognise it.
				_state.Unsure = (id, change);
				_state.LastError = unsureAnswer.Message;
				throw new NotSavedException(UnsureNow, offline: true);
			}
			catch (ElecCloudException denied)
			{
				// The server answered. Nothing here was saved, so there is nothing in doubt: do not
				// leave a change behind to be sent again later, where the next save's check would see it.
				_state.LastError = denied.Message;
				CopyBehind?.Invoke();
				throw new NotSavedException(denied.Message, offline: false);
			}
		}
	}

	/// <summary>Send again the change a broken connection left unanswered.</summary>
	async Task<bool> SendAgainAsync(ElecCloudClient client, (long, string) unsure, CancellationToken cancellationToken)
	{
		try
		{
			// Not caught when offline: the exception reaches the caller and Unsure stays set for
			// the next try.
			await client.PushAsync(_installId, [unsure], cancellationToken);
			_state.Unsure = null;
			return true;
		}
		catch (ElecCloudException notNow) when (!notNow.Offline)
		{
			// The server answered: it is not holding this change.
			_state.Unsure = null;
			_state.LastError = notNow.Message;
			return false;
		}
	}

	/// <summary>
	/// Ids that this computer never hands out twice. The server keys each change by who sent it
	/// and by this number, so without this two saves in the same millisecond would land as one change and lose a sale.
	/// </summary>
	long NextChangeIds(int count)
	{
		// Clock time in milliseconds, but never below the last id handed out plus one, so a clock
		// set back still gives rising ids. Example: last 1000, clock 900, count 3 gives 1001, and
		// 1003 is stored as the last.
		var first = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _state.LastChangeId + 1);
		_state.LastChangeId = first + count - 1;
		return first;
	}

	/// <summary>
	/// The counters are synchronous code, so the call is waited on, run on the thread pool.
	/// Bounded, because a counter must never hang.
	/// </summary>
	static T Blocking<T>(Func<CancellationToken, Task<T>> call)
	{
		// GetResult rethrows the real cause rather than wrapping it.
		using var waiting = new CancellationTokenSource(WriteWait);
		// Task.Run keeps the awaited call off the caller's context, so a wait on a UI thread
		// cannot deadlock on its own continuation.
		return Task.Run(() => call(waiting.Token)).GetAwaiter().GetResult();
	}

	public sealed record Status(bool HasKey, bool Joined, DateTime? LastSyncAt, string LastError,
		// True from the start of a bring-down until every row has landed. The books on this computer
		// are only part of the shop's while this is true.
		bool RestoreUnfinished,
		string DevicePrefix, int LiveDevices,
		// True while a save's answer never came back and its change still waits to be checked.
		bool Unsure);

	public sealed record Outcome(bool Ok, string Message, bool BroughtDown = false, bool SentUp = false, int Pulled = 0,
		// True when the server could not be reached.
		bool Offline = false,
		// True when this computer's key is for a different shop than its books. Nothing was sent.
		bool WrongShop = false);
}

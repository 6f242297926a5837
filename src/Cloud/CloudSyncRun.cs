using System.Net.Http;
using System.Net.Http.Json;

using TellaLor.Data;
using TellaLor.Services.Activation;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Cloud;

internal sealed partial class CloudSync
{
	// ------------------------------------------------------------ run

	public async Task<Outcome> RunAsync(CancellationToken cancellationToken = default)
	{
		// Checked before reading the key, so a second caller gets this answer whatever the key
		// state.
		if (_running) return new Outcome(false, "Already bringing the books up to date.");

		var held = _key();
		if (held is null) return new Outcome(false, "This computer has not been connected to the server yet. Sign in again on the licence window to connect it.");
		if (KeyIsForAnotherShop(held))
			return Failed(AnotherShops) with { WrongShop = true };

		_running = true;
		// Recorded even when the run then fails.
		_state.LastAttemptAt = DateTime.UtcNow;
		try
		{
			var client = Client(held);
			var outcome = new Outcome(true, "");

			// Also taken after an interrupted bring-down, which JoinAsync carries on from its
			// saved position.
			if (!_state.Joined || _state.RestoreUnfinished)
			{
				outcome = await JoinAsync(client, cancellationToken);
				// Goes through Failed so LastError shows the reason.
				if (!outcome.Ok) return Failed(outcome.Message);
			}

			await RegisterAsync(client, cancellationToken);

			// A change whose save went unanswered is sent again now, with its own id: that is how
			// the server gets it at all, and how it recognises it if it did arrive.
			if (_state.Unsure is { } unsure)
				await SendAgainAsync(client, unsure, cancellationToken);

			var pulled = await PullAsync(client, cancellationToken);

			_state.LastSyncAt = DateTime.UtcNow;
			_state.LastError = "";
			return outcome with { Pulled = pulled, Message = pulled > 0 ? $"{pulled} changes from the server." : "Up to date." };
		}
		catch (ElecCloudException unreached)
		{
			return Failed(unreached.Message, unreached.Offline);
		}
		finally
		{
			_running = false;
		}
	}

	Outcome Failed(string message, bool offline = false)
	{
		_state.LastError = message;
		return new Outcome(false, message, Offline: offline);
	}

	async Task<Outcome> JoinAsync(ElecCloudClient client, CancellationToken cancellationToken)
	{
		var server = await client.ShopAsync(cancellationToken);
		var shopId = server.ShopId.ToString();

		// A bring-down part way through is finished first, before any check on what this computer
		// holds.
		if (_state.RestoreUnfinished)
			return await BringDownAsync(client, server, cancellationToken);

		var hasBooks = !_shop.IsEmpty();

		// The key check in RunAsync compares the key's shop; this compares the shop the server
		// reports for that key.
		if (_state.ShopId.Length > 0 && _state.ShopId != shopId)
			return new Outcome(false, "This computer's books belong to a different shop from the account now signed in. Nothing has been sent. Sign in with the shop's own account, or contact support.");

		if (hasBooks)
		{
			// This computer has books, and the server has none for this shop, or only a starter set:
			// the books here are sent up once. An upload stopped part way carries on.
			if (!server.HasBooks || server.StarterOnly || _state.UploadBase > 0)
			{
				await SendUpWholeAsync(client, shopId, server, cancellationToken);
				return new Outcome(true, "", SentUp: true);
			}
		}

		if (!hasBooks && server.HasBooks)
			return await BringDownAsync(client, server, cancellationToken);

		if (hasBooks && server.HasBooks)
		{
			// Both sides hold books. Sending the books here would overwrite the server's;
			// adopting the server's would throw away what was done here.
			return new Outcome(false, "The server already holds books for this shop, and this computer holds books of its own that were never sent there. "
				+ "Nothing has been sent or changed. To use the server's books here, start this computer with an empty shop; to keep these, contact support.");
		}

		// Two empty shops agreeing is all there is to it.
		_state.ShopId = shopId;
		// Starting at the server's current version means nothing already there is pulled again
		// onto an empty shop.
		_state.Epoch = server.Epoch;
		_state.Pulled = server.Version;
		_state.Joined = true;
		return new Outcome(true, "");
	}

	async Task SendUpWholeAsync(ElecCloudClient client, string shopId, ElecCloudClient.ShopSummary server, CancellationToken cancellationToken)
	{
		var parts = CloudBooks.WholeShop(_shop)
			.Select(p => CloudChanges.ForServer(p, [], [], true))
			.OfType<string>()
			.ToList();

		var started = _state.UploadBase;
		// The whole range of ids is reserved at once, so a restart reuses exactly the same id for
		// each part. Example: base 5000 with 3 parts sends 5000, 5001, 5002.
		var first = started > 0 ? started : NextChangeIds(parts.Count);
		// Saved before the first push so a crash part way still finds the base.
		_state.UploadBase = first;
		for (var i = 0; i < parts.Count; i++)
			await client.PushAsync(_installId, [(first + i, parts[i])], cancellationToken);

		// Only once every change has been acknowledged. If this stops part way the next run does it
		// all again, under the same ids - the server stores each once.
		_state.UploadBase = 0;
		_state.ShopId = shopId;
		_state.Epoch = server.Epoch;
		_state.Pulled = server.Version;
		_state.Joined = true;
		_state.DevicePrefix = "";
	}

	/// <summary>An empty shop counts as joined only once all of its books are here. The marker survives a power cut.</summary>
	async Task<Outcome> BringDownAsync(ElecCloudClient client, ElecCloudClient.ShopSummary server, CancellationToken cancellationToken)
	{
		// On a resumed bring-down the marker is already set and Pulled is left alone, so paging
		// carries on from the last finished page.
		if (!_state.RestoreUnfinished)
		{
			_state.RestoreUnfinished = true;
			_state.Pulled = 0;
		}

		// Persist the identity before any data lands: a retry must find the marker and the shop together.
		_state.ShopId = server.ShopId.ToString();

		ElecCloudClient.PullResult page;
		do
		{
			// Pulled from zero here, so every row comes in, this device's own included.
			page = await client.PullAsync(_state.Pulled, 1000, cancellationToken);
			CloudBooks.Apply(_shop, page.Rows);
			BooksChanged?.Invoke();

			// Only now: every row of the page has been stored. A crash between two
			// pages resumes from the last one that finished, never from inside one.
			_state.Pulled = page.Version;
			_state.Epoch = page.Epoch;
		}
		while (page.More);

		// The books arrived with their own numbers. The counters have to start past the
		// books or the next receipt would reuse one already printed.
		CloudBooks.SetCountersPastTheBooks(_shop);

		// Party balances are settled once every row is here.
		CloudBooks.SettlePartyBalances(_shop);

		_state.Joined = true;
		_state.RestoreUnfinished = false;
		return new Outcome(true, "", BroughtDown: true);
	}

	/// <summary>Tells the server this computer is live; the server answers with the branch it belongs to.</summary>
	async Task RegisterAsync(ElecCloudClient client, CancellationToken cancellationToken)
	{
		var registered = await client.RegisterAsync(_installId, _shop.Branch, cancellationToken);

		// The server is the one that knows which branch this computer belongs to.
		var assigned = registered.GodownId;
		if (assigned is not null && assigned.Length > 0 && assigned != _shop.Branch)
			CounterBranch.Save(_shop.Database, assigned);

		// Also true the first time the prefix becomes known, even if it matches the stored
		// default.
		var prefixChanged = !_state.DevicePrefixKnown || _state.DevicePrefix != registered.Prefix;
		_state.DevicePrefix = registered.Prefix;
		_state.LiveDevices = registered.LiveDevices;

		// A new prefix changes what the counters show here and now, not at the next start.
		if (prefixChanged)
			BooksChanged?.Invoke();
	}

	/// <summary>
	/// The server compacts its log every few minutes, which is what keeps the shop small.
	/// This computer's position is then out of date, and carrying on from it would skip every
	/// change the compaction merged away - so the books are brought down again, from the start.
	/// </summary>
	async Task<int> PullAsync(ElecCloudClient client, CancellationToken cancellationToken)
	{
		var applied = 0;
		while (true)
		{
			var page = await client.PullAsync(_state.Pulled, 1000, cancellationToken);

			// A newer epoch means the log was compacted since the last pull.
			if (page.Epoch > _state.Epoch)
			{
				// The books are emptied before the fresh bring-down so no compacted-away row is
				// left behind.
				_shop.WipeDomainTables();
				_state.Pulled = 0;
				_state.RestoreUnfinished = true;

				var server = await client.ShopAsync(cancellationToken);
				await BringDownAsync(client, server, cancellationToken);
				// The count is the triggering page's rows, not the number the bring-down applied.
				return page.Rows.Count;
			}

			// This device is skipped: a change it made already exists here, locally, with this store's
			// own numbers. Applying the copy too would collide on the number and lose the change.
			CloudBooks.Apply(_shop, page.Rows, _installId);
			applied += page.Rows.Count;
			if (page.Rows.Count > 0)
				BooksChanged?.Invoke();

			// Saved after each page is applied, so an interrupted pull resumes at the next page.
			_state.Pulled = page.Version;
			_state.Epoch = page.Epoch;
			if (!page.More) break;
		}

		// After the whole pull: a party's rows may arrive on a later page than its sales.
		if (applied > 0 && CloudBooks.SettlePartyBalances(_shop) > 0)
			BooksChanged?.Invoke();

		return applied;
	}
}

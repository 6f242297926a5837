using System.Net.Http;
using System.Net.Http.Json;

using TellaLor.Data;
using TellaLor.Services.Activation;
using TellaLor.Shop;
using TellaLor.Shop.Models;

namespace TellaLor.Cloud;

internal sealed partial class CloudSync : IStaffLogins, IModelMaster
{
	/// <summary>
	/// Unlike SearchAsync and ShareAsync, this turns a missing key into an ElecCloudException for
	/// the caller.
	/// </summary>
	ElecCloudClient Connected() =>
		Client(_key() ?? throw new ElecCloudException("This computer is not connected to the server. Sign in again to connect it."));

	// ------------------------------------------------------------ staff

	/// <summary>The people the server lets in on this shop.</summary>
	public async Task<List<ElecCloudClient.StaffLogin>> StaffAsync(CancellationToken cancellationToken = default)
	{
		var found = await Connected().StaffAsync(cancellationToken);
		return found.Staff;
	}

	/// <summary>Add another manager.</summary>
	public Task<ElecCloudClient.StaffLogin> InviteManagerAsync(string name, string email, string password, string branchId, CancellationToken cancellationToken = default)
		=> Connected().InviteStaffAsync(name, email, password, "Manager", branchId, cancellationToken);

	public Task<ElecCloudClient.StaffLogin> ConfirmStaffAsync(Guid id, string code, CancellationToken cancellationToken = default)
		=> Connected().ConfirmStaffAsync(id, code, cancellationToken);

	public Task ResendStaffCodeAsync(Guid id, CancellationToken cancellationToken = default)
		=> Connected().ResendStaffCodeAsync(id, cancellationToken);

	// ------------------------------------------------------ model search

	/// <summary>Model names the server knows that match, up to eight. Nothing when the server cannot help.</summary>
	public async Task<List<ModelRow>> SearchAsync(string query, CancellationToken cancellationToken = default)
	{
		// Fewer than two characters after flattening is too little to search on; the server is not
		// asked.
		if (MastersService.Flatten(query).Length < 2) return [];
		var held = _key();
		if (held is null) return [];
		// Any server failure reads as no matches, so typing in a field is never interrupted.
		try { return await Client(held).ModelsAsync(query, 8, cancellationToken); }
		catch (ElecCloudException) { return []; }
	}

	/// <summary>Send this item's model to the server. A failure is ignored - it must not break data entry.</summary>
	public async Task ShareAsync(Item item, CancellationToken cancellationToken = default)
	{
		// A name that flattens to nothing has no model to share.
		if (MastersService.Flatten(item.Name).Length == 0) return;
		var held = _key();
		if (held is null) return;
		try { await Client(held).AddModelAsync(ModelMasters.Shared(item), cancellationToken); }
		catch (ElecCloudException) { }
	}

	// ------------------------------------------------------------ copies

	public async Task<List<ElecCloudClient.CopyInfo>> CopiesAsync(CancellationToken cancellationToken = default)
	{
		var held = _key() ?? throw new ElecCloudException("This computer is not connected to the server.");
		return await Client(held).CopiesAsync(cancellationToken);
	}

	/// <summary>
	/// Put a copy's books back and bring the whole shop down to match - every device, not just this one.
	/// </summary>
	public async Task<Outcome> RestoreCopyAsync(Guid copyId, CancellationToken cancellationToken = default)
	{
		var held = _key();
		if (held is null) return new Outcome(false, "This computer is not connected to the server.");
		if (KeyIsForAnotherShop(held))
			return Failed(AnotherShops) with { WrongShop = true };
		// Set before the first await, so a second call during the restore is turned away.
		if (_running) return new Outcome(false, "The books are being brought up to date. Try again in a moment.");
		_running = true;
		try
		{
			var client = Client(held);

			// A change the last save left unanswered is checked before anything here takes the books from it.
			if (_state.Unsure is { } unsureBeforeRestore)
				await SendAgainAsync(client, unsureBeforeRestore, cancellationToken);

			await client.RestoreAsync(copyId, cancellationToken);
			// Wiped only after the server accepted the restore, so a refused restore leaves the
			// books here untouched.
			_shop.WipeDomainTables();
			_state.Pulled = 0;
			// Set straight after the wipe, so a stop before the bring-down ends still leaves the
			// counters refusing saves and the next run bringing the books down.
			_state.RestoreUnfinished = true;

			var server = await client.ShopAsync(cancellationToken);
			var outcome = await BringDownAsync(client, server, cancellationToken);
			_state.LastSyncAt = DateTime.UtcNow;
			_state.LastError = "";
			return outcome with { Message = "The books have been put back. Close and open the counter to see them." };
		}
		catch (ElecCloudException unreached) { return Failed(unreached.Message, unreached.Offline); }
		finally { _running = false; }
	}
}

using TellaLor.Cloud;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TellaLor.Shop.Models;

namespace TellaLor.Shop.UI.Views;

public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    [ObservableProperty] private bool _managerLoading;
    [ObservableProperty] private string _managerProblem = "";

    [ObservableProperty] private string _managerName = "";
    [ObservableProperty] private string _managerEmail = "";
    [ObservableProperty] private string _managerPassword = "";
    [ObservableProperty] private string _managerCode = "";
    [ObservableProperty] private string _managerNameError = "";
    [ObservableProperty] private string _managerEmailError = "";
    [ObservableProperty] private string _managerPasswordError = "";
    [ObservableProperty] private string _managerCodeError = "";
    /// <summary>
    /// The code error is left out on purpose, because it belongs to the confirm step and not to
    /// saving the branch.
    /// </summary>
    private bool HasManagerErrors => ManagerNameError.Length > 0 || ManagerEmailError.Length > 0 || ManagerPasswordError.Length > 0;

    // ---- the branch's manager ----
    //
    // Adding a branch opens with a person's name, email and password on it (seeding one after the fact
    // is the same boxes) - and that is how they sign in, at that branch only, from its own computers
    // and phones.
    //
    // The login is never usable until their email is proven to be theirs: the server keeps it Waiting,
    // and mails them a six-digit code, until that code comes back.

    /// <summary>
    /// A new branch names the person who will sign in at it; an existing one shows who that already is,
    /// or offers to seed somebody when the branch was added before this login existed.
    /// </summary>
    public bool ShowManagerForm => NeedsManager && _manager == null && !ManagerLoading;

    public bool HasManager => NeedsManager && _manager != null;
    public bool ManagerWaiting => HasManager && _manager!.Waiting;

    public string ManagerWho => _manager == null ? "" : $"{_manager.Name} · {_manager.Email}";

    public string ManagerState => _manager switch
    {
        null => "",
        { Waiting: true } l => $"Waiting for the code emailed to {l.Email}. The login works once it is typed below.",
        _ => "Signs in with this email on the branch's computers and phones, and works at this branch only.",
    };

    private void AnnounceManager()
    {
        OnPropertyChanged(nameof(NeedsManager));
        OnPropertyChanged(nameof(ShowManagerForm));
        OnPropertyChanged(nameof(HasManager));
        OnPropertyChanged(nameof(ManagerWaiting));
        OnPropertyChanged(nameof(ManagerWho));
        OnPropertyChanged(nameof(ManagerState));
    }

    /// <summary>Ask the server who manages the branch on screen - a login of its own, waiting or not.</summary>
    private void StartManagerLookup()
    {
        // Everything typed for the previous branch is cleared first, so it can never be invited
        // for this one.
        _manager = null;
        ManagerProblem = "";
        ManagerName = "";
        ManagerEmail = "";
        ManagerPassword = "";
        ManagerCode = "";

        // There is no lookup for a branch that is not saved yet or for MAIN. The finished task
        // lets callers await _managerLookup whatever happens.
        if (_editingBranchId.Length == 0 || _editingBranchId == "MAIN")
        {
            ManagerLoading = false;
            _managerLookup = Task.CompletedTask;
            AnnounceManager();
            return;
        }
        _managerLookup = LookUpManagerAsync(_editingBranchId);
    }

    private async Task LookUpManagerAsync(string branchId)
    {
        ManagerLoading = true;
        try
        {
            var staff = await StaffServer.StaffAsync();
            // Owners and disabled logins are skipped, but waiting logins stay in the list so a
            // pending invite shows instead of offering a second one.
            var managers = staff.Where(s => !s.IsOwner && s.BranchId == branchId && s.Status != "Disabled").ToList();
            // The dialog may have moved on to another branch while the server was being asked.
            // Prefer a working login over one still waiting on its code.
            if (_editingBranchId == branchId)
                _manager = managers.FirstOrDefault(s => !s.Waiting) ?? managers.FirstOrDefault();
        }
        catch (ElecCloudException e)
        {
            if (_editingBranchId == branchId) ManagerProblem = $"Could not ask the server who manages this branch: {e.Message}";
        }
        finally
        {
            // ManagerLoading is cleared even after a stale or failed lookup, so the form never
            // stays hidden.
            ManagerLoading = false;
            AnnounceManager();
        }
    }

    /// <summary>True when the manager fields on screen should be checked and filled in.</summary>
    private bool CheckNewManager()
    {
        // This returns false when no new login is being entered: the branch needs none, one
        // already exists, or the lookup failed. That way a failed lookup can never lead to a
        // second manager being invited.
        if (!NeedsManager || _manager != null || ManagerProblem.Length > 0) return false;

        var email = ManagerEmail.Trim();
        var password = ManagerPassword;
        if (ManagerName.Trim().Length == 0) ManagerNameError = "Enter the manager's name";
        if (email.Length == 0) ManagerEmailError = "Enter the email the manager signs in with";
        else if (!LooksLikeEmail(email)) ManagerEmailError = "That is not an email address";
        if (password.Length == 0) ManagerPasswordError = "Choose the manager's password";
        else if (!IsStrongPassword(password)) ManagerPasswordError = "At least 8 characters, with a capital letter, a small letter, a number and a symbol";
        // This returns true even when errors were just set. The caller reads HasManagerErrors to
        // decide whether to go on.
        return true;
    }

    /// <summary>
    /// <para>Good enough to tell a mistype from a real address, and no more - the server owns what an
    /// address is allowed to be, and an address that gets past this is refused there instead.</para>
    /// </summary>
    private static bool LooksLikeEmail(string email)
    {
        var at = email.IndexOf('@');
        return at > 0 && at == email.LastIndexOf('@')
            && !email.Any(char.IsWhiteSpace)
            && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.');
    }

    /// <summary>
    /// <para>At least 8 characters, with a capital letter, a small letter, a number and a symbol - the
    /// rule for whoever signs in at a branch.</para>
    /// </summary>
    private static bool IsStrongPassword(string p) =>
        p.Length >= 8 && p.Any(char.IsUpper) && p.Any(char.IsLower) && p.Any(char.IsDigit) && p.Any(c => !char.IsLetterOrDigit(c));

    /// <summary>
    /// <para>Opens a login for the branch being set - a person's name, the email they sign in with and the
    /// password they choose on it - and sends them a code so the email's owner can be told apart from
    /// somebody who only typed it. It works once the code comes back on that email; until then the
    /// server refuses it.</para>
    /// </summary>
    private async Task InviteManagerAsync(Godown branch)
    {
        // Trimmed and lower-cased, so the address saved is the address asked about.
        var email = ManagerEmail.Trim().ToLowerInvariant();
        try
        {
            // The returned login starts out Waiting. Keeping it in _manager swaps the form for the
            // code box.
            _manager = await StaffServer.InviteManagerAsync(ManagerName.Trim(), email, ManagerPassword, branch.Id);
        }
        catch (ElecCloudException e)
        {
            // A refusal is most often about the address, so it is shown under the email box. The
            // branch itself is already saved by this point.
            ManagerEmailError = e.Message;
            _say($"{branch.Name} saved, but its manager's login was not made: {e.Message}", ToastKind.Bad);
            return;
        }
        finally
        {
            AnnounceManager();
        }

        // The password is cleared only after the invite succeeds, so a refused invite can be
        // retried without typing it again.
        ManagerPassword = "";
        _say($"{branch.Name} saved. A code has gone to {email} - type it here to switch the manager's login on.", ToastKind.Good);
    }

    [RelayCommand]
    public async Task ConfirmManagerCodeAsync()
    {
        // Only acts once a login is on screen; with none, the command does nothing and shows no
        // error.
        if (_manager is not { } login) return;

        ManagerCodeError = "";
        var code = ManagerCode.Trim();
        // A code that is not exactly six digits never reaches the server. For example, "12 345" is
        // refused here, while " 123456 " is trimmed and sent.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            ManagerCodeError = "The code is the 6 digits in the email";
            return;
        }
        try
        {
            // The server returns the login in its confirmed state, which replaces the waiting one
            // so ManagerState stops asking for a code.
            _manager = await StaffServer.ConfirmStaffAsync(login.Id, code);
        }
        catch (ElecCloudException e)
        {
            ManagerCodeError = e.Message;
            return;
        }
        finally
        {
            // This runs on failure too, so the form always matches whatever _manager holds after
            // the call.
            AnnounceManager();
        }

        ManagerCode = "";
        // The branch dialog closes only after a code is accepted. A wrong code leaves it open with
        // the error showing.
        BranchOpen = false;
        _say($"{login.Name} can now sign in with {login.Email} at {BranchName.Trim()}.", ToastKind.Good);
    }

    /// <summary>A fresh code, for when the email did not arrive.</summary>
    [RelayCommand]
    public async Task ResendManagerCodeAsync()
    {
        if (_manager is not { } login) return;
        try
        {
            await StaffServer.ResendStaffCodeAsync(login.Id);
            _say($"Another code has gone to {login.Email}.", ToastKind.Good);
        }
        catch (ElecCloudException e)
        {
            ManagerCodeError = e.Message;
        }
    }

    [RelayCommand]
    public void RemoveBranch(string id)
    {
        if (!MayEdit) { _say("Only an owner may change the shop's branches", ToastKind.Bad); return; }
        if (id == "MAIN") { _say("The main branch cannot be removed", ToastKind.Bad); return; }
        var branch = _data.Godowns.FirstOrDefault(x => x.Id == id);
        if (branch == null) return;
        // A branch that appears on any invoice or purchase is kept so those records still point at
        // it. This applies even to a removal already confirmed in the dialog.
        if (_data.Invoices.Any(i => i.GodownId == id) || _data.Purchases.Any(p => p.GodownId == id))
        { _say($"{branch.Name} has billed - switch it off instead of removing it", ToastKind.Bad); return; }
        // Serial-tracked units block removal in any number. Counted stock blocks it only where its
        // quantity is non-zero.
        if (_data.StockUnits.Any(u => u.GodownId == id) || _data.StockQtyAll.Any(q => q.GodownId == id && q.Qty != 0))
        { _say($"{branch.Name} still has stock in it - move it out first", ToastKind.Bad); return; }
        _data.Godowns.Remove(branch);
        // The local list is changed first, then the removal is sent. Nothing here puts the branch
        // back if the sync fails.
        _shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Removing(new[] { id }) });
        // This closes the edit dialog if it is showing the branch that was just removed.
        if (_editingBranchId == id) BranchOpen = false;
        RefreshBranches();
        RefreshGodowns();
        _say($"{branch.Name} removed", ToastKind.Good);
    }

    [ObservableProperty] private bool _removeBranchOpen;
    [ObservableProperty] private string _removeBranchText = "";

    [RelayCommand]
    public void AskRemoveBranch(string id)
    {
        // Only the main-branch check is made before asking. Permission, bills and stock are
        // checked later, in RemoveBranch.
        if (id == "MAIN") { _say("The main branch cannot be removed", ToastKind.Bad); return; }
        var branch = _data.Godowns.FirstOrDefault(x => x.Id == id);
        if (branch == null) return;
        _removingBranchId = id;
        RemoveBranchText = $"Remove \"{branch.Name}\"? If it has already billed, switch it to inactive instead so its bills stay linked.";
        RemoveBranchOpen = true;
    }

    [RelayCommand] public void CancelRemoveBranch() => RemoveBranchOpen = false;

    [RelayCommand]
    public void ConfirmRemoveBranch()
    {
        // _removingBranchId is cleared after the removal is attempted, so a second confirm does
        // nothing.
        RemoveBranchOpen = false;
        if (_removingBranchId.Length > 0) RemoveBranch(_removingBranchId);
        _removingBranchId = "";
    }

    // Switches the branch display on, once, so turning it off is a deliberate choice rather than a default.
    private void MakeBranchesReal()
    {
        // Settings are created if they are missing. The flag is synced only when it actually
        // changes, but the main branch is seeded every time.
        var s = _data.Settings ??= new AppSettings();
        if (s.Features.MultiBranch != true)
        {
            s.Features.MultiBranch = true;
            MultiBranch = true;
            _shop.Sync(new SyncPayload { Settings = s });
        }
        SeedFirstBranch();
    }

    /// <summary>
    /// <para>Creates the real main branch the first time it is asked for, and never again.</para>
    /// <para>It is saved like any other branch, so it shows in the list and can be renamed.</para>
    /// </summary>
    private void SeedFirstBranch()
    {
        // This returns false once MAIN already exists, which keeps seeding to a single time.
        if (!Branches.MakeMainABranch(_data)) return;
        var main = _data.Godowns.First(g => g.Id == "MAIN");
        _shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of(main) });
        RefreshBranches();
        RefreshGodowns();
    }

    // ---------------------------------------------------------------
    // Counter branch
    //
    // Which branch the counter on this computer bills as. Changing it here writes the binding and
    // says so; the restart is left to the owner.
    // ---------------------------------------------------------------

    /// <summary>
    /// <para>The branches a counter here can be bound to - the active ones.</para>
    /// </summary>
    public IReadOnlyList<Godown> CounterBranchChoices =>
        Branches.All(_data).Where(b => b.Active).ToList();

    [ObservableProperty] private Godown? _counterBranchChoice;
    /// <summary>
    /// This is true when the chosen branch differs from the one this process started bound to,
    /// until the app is restarted.
    /// </summary>
    public bool CounterBranchNeedsRestart => CounterBranchChoice != null && CounterBranchChoice.Id != _data.Branch;

    /// <summary>
    /// <para>The branch this counter bills as, once chosen - and bound, so it is the same counter next
    /// time the app opens.</para>
    /// </summary>
    public Godown? ThisCounterBranch
    {
        get => CounterBranchChoice;
        set
        {
            // Picking the same branch again, or clearing the selection, changes nothing and says
            // nothing.
            if (value == null || value.Id == CounterBranchChoice?.Id) return;
            // This re-raises the property so the picker snaps back to the bound branch after a
            // refused change.
            if (!MayEdit) { _say("Only an owner may move this counter to another branch", ToastKind.Bad); OnPropertyChanged(); return; }
            CounterBranchChoice = value;
            _shop.BindCounterTo(value.Id);
            RefreshBranches();
            _say($"This counter now bills as {value.Name}. Close and open the counter so its stock is read again.", ToastKind.Good);
            OnPropertyChanged();
        }
    }

    private void RefreshCounterBranch()
    {
        OnPropertyChanged(nameof(CounterBranchChoices));
        // If the bound branch is inactive or gone, the choice becomes null. The picker only lists
        // active branches.
        CounterBranchChoice = Branches.All(_data).FirstOrDefault(b => b.Id == _data.Branch);
        OnPropertyChanged(nameof(CounterBranchNeedsRestart));
        OnPropertyChanged(nameof(ThisCounterBranch));
    }

    /// <summary>
    /// This is created on first use unless UseCloudSync supplied an instance first.
    /// </summary>
    private CloudSync Cloud => _cloud ??= CloudSync.For(_shop);

    internal void UseCloudSync(CloudSync sync) => _cloud = sync;

    [ObservableProperty] private bool _cloudBusy;
    [ObservableProperty] private string _cloudTitle = "";
    [ObservableProperty] private string _cloudLastSync = "";
}

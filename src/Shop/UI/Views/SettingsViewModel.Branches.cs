using TellaLor.Cloud;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    // ── BRANCHES ──
    //
    // A branch is a godown this shop bills out of as well. Here it is named, given a bill series
    // of its own, and marked as still billing or not.

    /// <summary>Rebuilds the list of branches, so counts and the "this counter" tag stay true.</summary>
    private void RefreshBranches()
    {
        BranchesList.Clear();
        // MAIN always comes first, then the rest by name ignoring case, so the main branch stays
        // at the top however it is named.
        foreach (var b in _data.Godowns.Where(g => g.IsBranch).OrderBy(g => g.Id == "MAIN" ? 0 : 1).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
        {
            bool main = b.Id == "MAIN", here = b.Id == _data.Branch;
            BranchesList.Add(new BranchRow
            {
                Id = b.Id, Name = b.Name, Code = b.Code,
                Address = Together(b.Address, b.City, b.District, b.Pin),
                // A branch with no number of its own still bills under the shop's mobile.
                Phone = b.Mobile.Trim().Length > 0 ? b.Mobile.Trim() : main ? "Shop's own" : "Not added",
                HasPhone = b.Mobile.Trim().Length > 0,
                Gstin = b.Gstin.Length > 0 ? b.Gstin : "Shop's own",
                Active = b.Active, IsMain = main,
                Sub = string.Join(" · ", new[] { main ? "Main branch" : "", here ? "this counter" : "" }.Where(s => s.Length > 0))
            });
        }
        // The two counts are computed from the list, and clearing or adding rows does not raise
        // their change notices.
        OnPropertyChanged(nameof(NoBranches));
        OnPropertyChanged(nameof(BranchCount));
    }

    /// <summary>
    /// Blank or all-space parts are dropped and the rest trimmed: ("12 Road ", "", "City", " ")
    /// gives "12 Road, City".
    /// </summary>
    private static string Together(params string[] parts) => string.Join(", ", parts.Where(p => p.Trim().Length > 0).Select(p => p.Trim()));

    [ObservableProperty] private bool branchOpen;
    [ObservableProperty] private string branchName = "";
    [ObservableProperty] private string branchCode = "";
    [ObservableProperty] private string branchAddress = "";
    [ObservableProperty] private string branchCity = "";
    [ObservableProperty] private string branchDistrict = "";
    [ObservableProperty] private string branchPin = "";
    [ObservableProperty] private string branchState = "";
    [ObservableProperty] private string branchStateCode = "";
    [ObservableProperty] private string branchGstin = "";
    [ObservableProperty] private string branchMobile = "";
    [ObservableProperty] private string branchEmail = "";
    [ObservableProperty] private bool branchActive = true;

    // Inline errors for the box you have just tried to add, so the message sits under the right
    // box instead of every mistake coming back as one toast.
    [ObservableProperty] private string branchNameError = "";
    [ObservableProperty] private string branchPinError = "";
    [ObservableProperty] private string branchPhoneError = "";
    [ObservableProperty] private string branchGstinError = "";
    [ObservableProperty] private string branchCodeError = "";

    /// <summary>
    /// Wipes every inline error before a fresh attempt starts, so the user is never greeted with
    /// stale messages from the last failed attempt.
    /// </summary>
    private void ClearBranchErrors()
    {
        BranchNameError = "";
        BranchPinError = "";
        BranchPhoneError = "";
        BranchGstinError = "";
        BranchCodeError = "";
        ManagerNameError = "";
        ManagerEmailError = "";
        ManagerPasswordError = "";
        ManagerCodeError = "";
    }

    /// <summary>
    /// True when the string contains nothing but digits, spaces, plus signs and hyphens and
    /// reduces to ten digits once a leading 91 or 0 is dropped.
    /// </summary>
    private static bool IsPhone(string typed)
    {
        if (typed.Any(c => !char.IsDigit(c) && c != ' ' && c != '+' && c != '-')) return false;
        string digits = new string(typed.Where(char.IsDigit).ToArray());
        // Only one country prefix is dropped: "+91 98765 43210" has 12 digits, starts 91, and
        // leaves 10. "0091..." has 14 digits and fails.
        if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)) digits = digits[2..];
        // Runs after the 91 check, so "098765 43210" (11 digits) drops its 0 and passes. A number
        // with both a 91 and a 0 prefix has 13 digits and fails.
        if (digits.Length == 11 && digits.StartsWith('0')) digits = digits[1..];
        return digits.Length == 10;
    }

    /// <summary>
    /// Whether the branch being edited signs in with a manager of its own - every branch but the
    /// main one. True even when no login is made yet.
    /// </summary>
    public bool NeedsManager => !BranchIsMain;

    /// <summary>
    /// A new branch other than main shows no name until it has been saved once and has an id.
    /// </summary>
    public string BranchWho => BranchIsMain ? BranchName : (_editingBranchId.Length > 0 ? BranchName : "");

    public string BranchActiveHelp => BranchIsMain
        ? "The main branch is always active."
        : "Off: no counter can bill as this branch and nothing new is billed from it. Everything already billed stays where it is.";
    public bool BranchIsMain => _editingBranchId == "MAIN";
    public string BranchTitle => _editingBranchId.Length == 0 ? "Add branch" : "Edit branch";

    /// <summary>The states the picker offers.</summary>
    public IReadOnlyList<IndianState> BranchStateChoices => States.All;

    /// <summary>
    /// The state the saved state code points at, or failing that the one its name matches.
    /// Setting it fills both boxes, so the two cannot disagree.
    /// </summary>
    public IndianState? BranchRegisteredState
    {
        // A matching code wins over a matching name, so an old or misspelt state name never
        // overrides the code.
        get => States.All.FirstOrDefault(x => x.Code == BranchStateCode.Trim())
               ?? States.All.FirstOrDefault(x => string.Equals(x.Name, BranchState.Trim(), StringComparison.OrdinalIgnoreCase));
        set
        {
            // A null from the picker is ignored, so clearing the selection leaves both state boxes
            // as they were.
            if (value is null) return;
            BranchState = value.Name;
            BranchStateCode = value.Code;
            OnPropertyChanged(nameof(BranchGstinNote));
        }
    }

    /// <summary>
    /// Says what giving a branch its own GSTIN changes: left blank, the branch bills under the
    /// shop's; registered in another state than the head office, its bills are worked out against
    /// its own state.
    /// </summary>
    public string BranchGstinNote
    {
        get
        {
            if (BranchGstin.Trim().Length == 0)
                return "Leave blank and this branch bills under the shop's own GSTIN, which is what most branches do.";

            string ours = (_data.Company?.StateCode ?? "").Trim();
            string theirs = BranchStateCode.Trim();
            // The note changes only when both state codes are known and differ. A missing code on
            // either side counts as the same state.
            if (ours.Length > 0 && theirs.Length > 0 && theirs != ours)
                return "Registered in another state, so this branch's bills are worked out against its own state: a customer there is a local sale, and one in the head office's state is not.";

            return "This branch bills under its own GSTIN.";
        }
    }

    [RelayCommand] public void AddBranch()
    {
        _editingBranchId = "";
        BranchName = ""; BranchCode = ""; BranchAddress = ""; BranchCity = ""; BranchDistrict = "";
        BranchPin = ""; BranchState = ""; BranchStateCode = ""; BranchGstin = ""; BranchMobile = "";
        BranchEmail = ""; BranchActive = true;
        StartManagerLookup();
        AnnounceBranch();
        BranchOpen = true;
    }

    [RelayCommand] public void EditBranch(string id)
    {
        var g = _data.Godowns.FirstOrDefault(x => x.Id == id);
        if (g is null) return;
        _editingBranchId = g.Id;
        BranchName = g.Name; BranchCode = g.Code; BranchAddress = g.Address; BranchCity = g.City;
        BranchDistrict = g.District; BranchPin = g.Pin; BranchState = g.State; BranchStateCode = g.StateCode;
        BranchGstin = g.Gstin; BranchMobile = g.Mobile; BranchEmail = g.Email; BranchActive = g.Active;
        StartManagerLookup();
        AnnounceBranch();
        BranchOpen = true;
    }

    [RelayCommand] public void CloseBranch() => BranchOpen = false;

    /// <summary>
    /// A branch with no state yet starts on the shop's own, so the picker is left on the state
    /// it most likely means.
    /// </summary>
    private void AnnounceBranch()
    {
        // The shop's state is filled in only when both the name and the code are empty, so a saved
        // branch keeps its own state.
        if (BranchStateCode.Trim().Length == 0 && BranchState.Trim().Length == 0)
        {
            BranchState = _data.Company?.State ?? "";
            BranchStateCode = _data.Company?.StateCode ?? "";
        }
        ClearBranchErrors();
        OnPropertyChanged(nameof(BranchWho));
        OnPropertyChanged(nameof(BranchActiveHelp));
        OnPropertyChanged(nameof(BranchTitle));
        OnPropertyChanged(nameof(BranchIsMain));
        OnPropertyChanged(nameof(BranchRegisteredState));
        OnPropertyChanged(nameof(BranchGstinNote));
        AnnounceManager();
    }

    [RelayCommand] public async Task SaveBranchAsync()
    {
        if (!MayEdit) { _say("Only an owner may change the shop's branches", ToastKind.Bad); return; }
        // Waits for the manager lookup started when the form opened, so the manager checks below
        // see its result.
        await _managerLookup;

        // ── Validate inline, each problem under the box it is about ──
        // Everything is gathered first, so fixing one doesn't just reveal the next.
        ClearBranchErrors();

        string pin = BranchPin.Trim(), phone = BranchMobile.Trim(), gst = BranchGstin.Trim();

        if (BranchName.Trim().Length == 0)
            BranchNameError = "Enter a branch name";

        if (pin.Length > 0)
        {
            string p = pin.Replace(" ", "");
            // Spaces are removed first, so "560 001" passes. A blank PIN is allowed.
            if (p.Length != 6 || !p.All(char.IsDigit)) BranchPinError = "PIN code must be 6 digits";
        }

        if (phone.Length > 0 && !IsPhone(phone))
            BranchPhoneError = "Phone number must be 10 digits";

        // Only the length is checked here. The characters themselves are not.
        if (gst.Length > 0 && gst.Length != 15)
            BranchGstinError = "GSTIN must be 15 characters";

        // The code is upper-cased here and stored that way, so "asn" and "ASN" are one series.
        string code = BranchCode.Trim().ToUpperInvariant();
        if (code.Length == 0)
            BranchCodeError = "Enter a bill series - e.g. ASN";
        else if (!code.All(char.IsLetterOrDigit))
            BranchCodeError = "Letters and digits only";
        // The branch being edited is left out, so it can keep its own code. Godowns with no code
        // never count as a clash.
        var clashing = _data.Godowns.FirstOrDefault(g => g.Id != _editingBranchId && g.Code.Length > 0 && string.Equals(g.Code, code, StringComparison.OrdinalIgnoreCase));
        // The clash message replaces nothing, so an empty or non-alphanumeric code keeps its own
        // message.
        if (BranchCodeError.Length == 0 && clashing is not null)
        {
            BranchCodeError = $"{clashing.Name} already bills as {clashing.Code}";
        }

        // The manager, if this branch needs a sign-in of its own.
        // Everything is gathered together, so the first submit shows the whole story.
        bool gatherManager = CheckNewManager();
        // Manager errors block the save together with the branch boxes, so one submit shows every
        // red box.
        if (BranchNameError.Length > 0 || BranchPinError.Length > 0 || BranchPhoneError.Length > 0
            || BranchGstinError.Length > 0 || BranchCodeError.Length > 0 || HasManagerErrors)
        {
            // The toast names the most basic problem first: the name, then the bill series, then
            // the others.
            _say(BranchNameError.Length > 0 ? "The branch needs a name" : BranchCodeError.Length > 0 ? "The branch needs a bill series of its own" : "Put right the boxes marked in red", ToastKind.Bad);
            return;
        }

        // A manager problem stops the save only for a branch other than main that has no existing
        // manager.
        if (ManagerProblem.Length > 0 && NeedsManager && _manager is null)
        {
            _say(ManagerProblem, ToastKind.Bad);
            return;
        }

        // This runs whenever no stored godown has the id being edited, which includes every new
        // branch.
        if (!_data.Godowns.Any(g => g.Id == _editingBranchId)) MakeBranchesReal();

        // A GSTIN of its own has to be whole, and needs the branch's state, since that decides the tax.
        string gstin = BranchGstin.Trim().ToUpperInvariant();
        if (gstin.Length > 0 && gstin.Length != 15)
        { _say("A GSTIN is 15 characters. Leave it blank to bill under the shop's own.", ToastKind.Bad); return; }
        // A branch on its own GSTIN needs a state code, because that code decides whether a sale
        // is local. A blank GSTIN needs none.
        if (gstin.Length > 0 && BranchStateCode.Trim().Length == 0)
        { _say("A branch on its own GSTIN needs its own state - that is what decides the tax", ToastKind.Bad); return; }

        // A new branch has to fit in the plan.
        var existing = _data.Godowns.FirstOrDefault(g => g.Id == _editingBranchId);
        // Only a new branch is checked against the plan, so editing never fails on the limit, even
        // when the shop is already over it.
        if (existing is null && Plan.RoomForAnotherBranch(Branches.All(_data).Count) is false)
        { _say($"This plan covers {Plan.Branches} {(Plan.Branches == 1 ? "branch" : "branches")}. Move to a bigger plan to open " +
            "another one - everything you already have goes on working.", ToastKind.Bad); return; }

        // The id is assigned only for a new godown. An edit keeps its id, so bills already linked
        // to it still match.
        var g = existing ?? new Godown { Id = NextGodownId() };
        g.IsBranch = true;
        g.Name = BranchName.Trim();
        g.Code = code;
        g.Address = BranchAddress.Trim(); g.City = BranchCity.Trim(); g.District = BranchDistrict.Trim();
        g.Pin = BranchPin.Trim(); g.State = BranchState.Trim(); g.StateCode = BranchStateCode.Trim();
        g.Gstin = gstin;
        g.Mobile = BranchMobile.Trim(); g.Email = BranchEmail.Trim();
        // MAIN is stored as active whatever the toggle says.
        g.Active = g.Id == "MAIN" ? true : BranchActive;
        if (existing is null) _data.Godowns.Add(g);
        // Only this godown is sent to the cloud, not the whole list.
        _shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of(g) });
        RefreshBranches(); RefreshGodowns();
        // From here on the form edits the saved branch, so a second save or the manager step
        // updates it instead of adding another.
        _editingBranchId = g.Id;
        AnnounceBranch();
        // The manager invite runs after the branch is stored, so it has the branch's final id. The
        // form stays open for the invite to finish.
        if (gatherManager) await InviteManagerAsync(g);
        else { BranchOpen = false; _say(g.Name + " saved", ToastKind.Good); }
    }

    /// <summary>The staff sign-ins kept on the cloud for this shop, made once and kept.</summary>
    private IStaffLogins StaffServer => _staffLogins ?? (_staffLogins = global::TellaLor.Cloud.CloudSync.For(_shop));
}

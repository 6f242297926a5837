using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TellaLor.Data;
using TellaLor.Shop.Auth;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// View model for the Settings modal — holds the shop meta and its actions; the view just
/// renders it and forwards clicks.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    // ── Brands on the bill ───────────────────────────────────────────────────────

    [RelayCommand]
    public void ToggleBrandOnBill(string? brand)
    {
        if (!MayEdit) { _say("Only an owner may change what prints on the bill", ToastKind.Bad); return; }
        if (string.IsNullOrWhiteSpace(brand)) return;
        var name = brand.Trim();
        // The brand is matched ignoring case, so "Sony" and "sony" share one mark. A brand with no
        // mark yet gets one here, and its first toggle hides it.
        var mark = _data.BrandMarks.FirstOrDefault(b => b.Brand.Equals(name, StringComparison.OrdinalIgnoreCase));
        mark ??= new BrandMark { Brand = name };
        mark.Hidden = !mark.Hidden;
        // Only a newly made mark is appended. Only this one mark is synced, not the whole list.
        if (!_data.BrandMarks.Contains(mark)) _data.BrandMarks.Add(mark);
        _shop.Sync(new SyncPayload { BrandMarks = Delta<BrandMark>.Of([mark]) });
        RefreshBrandMarks();
        _say(mark.Hidden ? name + " will not be printed on the bill." : name + " will be printed on the bill.",
             mark.Hidden ? ToastKind.Warn : ToastKind.Good);
    }

    /// <summary>Give a brand its logo for the bill.</summary>
    public void SetBrandLogo(string brand, string logo)
    {
        // Same lookup-or-create as ToggleBrandOnBill, but the brand name is not trimmed here.
        var mark = _data.BrandMarks.FirstOrDefault(b => b.Brand.Equals(brand, StringComparison.OrdinalIgnoreCase));
        mark ??= new BrandMark { Brand = brand };
        mark.Logo = logo;
        if (!_data.BrandMarks.Contains(mark)) _data.BrandMarks.Add(mark);
        _shop.Sync(new SyncPayload { BrandMarks = Delta<BrandMark>.Of([mark]) });
        RefreshBrandMarks();
    }

    // ── Finance companies ────────────────────────────────────────────────────────
    //
    // The shop's finance companies as data rows so adding one is never a release. Each carries the
    // tenures (months) it finances a purchase over, the cut it takes, and how many days it takes to settle.

    /// <summary>Finance companies, for the settings tab and for the bill's picker.</summary>
    public ObservableCollection<FinanceRow> Financiers { get; } = [];

    /// <summary>True while the shop has none — the tab shows how to add the first one.</summary>
    public bool NoFinanciers => Financiers.Count == 0;

    /// <summary>True when finance is switched off in the shop profile — the tab says how to turn it on.</summary>
    public bool FinanceOff => !Emi;

    private void RefreshFinanciers()
    {
        Financiers.Clear();
        // Rows are sorted by name, ignoring case. Tenures show as "3m, 6m", an empty list shows
        // "—", and exactly 1 settlement day reads "1 day".
        foreach (var f in _data.Finance.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            Financiers.Add(new FinanceRow
            {
                Id = f.Id,
                Name = f.Name,
                Logo = f.Logo,
                Tenures = f.Tenures.Count > 0 ? string.Join(", ", f.Tenures.Select(t => t + "m")) : "—",
                Mdr = f.Mdr > 0 ? Engine.Fmt(f.Mdr, true) + "%" : "—",
                Settles = f.SettleDays == 1 ? "1 day" : f.SettleDays + " days",
            });
        // NoFinanciers is computed from Financiers, so it must be raised after every rebuild.
        OnPropertyChanged(nameof(NoFinanciers));
    }

    /// <summary>
    /// Whitespace alone counts as no logo, and the bill then prints the company's name instead.
    /// </summary>
    public bool FinanceHasLogo => FinanceLogo.Trim().Length > 0;
    public System.Windows.Media.ImageSource? FinanceLogoImage => Images.FromBase64(FinanceLogo);
    public string FinanceLogoNote => FinanceHasLogo
        ? "Printed in the finance band at the foot of the bill."
        : "No mark yet - the band prints this company's name in words instead.";

    [RelayCommand]
    public void ChooseFinanceLogo()
    {
        var logo = PickPicture("Choose this finance company's logo");
        // A null result means the dialog was cancelled, so the current logo is kept.
        if (logo is null) return;     // the dialog was cancelled — say nothing
        // The logo is only staged in the form here. SaveFinance is what writes it to the partner.
        FinanceLogo = logo;
        _say("Logo chosen - press Save Finance Partner to keep it.", ToastKind.Good);
    }

    [RelayCommand]
    public void RemoveFinanceLogo()
    {
        // This only clears the form. The stored logo stays until Save Finance Partner is pressed.
        FinanceLogo = "";
        _say("Logo removed - press Save Finance Partner to keep the change.", ToastKind.Warn);
    }

    /// <summary>True while adding a new one — the panel's heading and save button say which.</summary>
    public bool FinanceIsNew => _editingFinanceId.Length == 0;
    public string FinanceTitle => _editingFinanceId.Length <= 0 ? "Add Finance Partner" : "Edit Finance Partner";

    [RelayCommand]
    public void AddFinance()
    {
        _editingFinanceId = "";
        FinanceName = "";
        // A new partner starts with the usual tenures and 3 settlement days. The fee starts blank,
        // so it is saved as 0.
        FinanceTenures = "3, 6, 9, 12";
        FinanceMdr = "";
        FinanceSettleDays = "3";
        FinanceLogo = "";
        // Raised by hand because _editingFinanceId is a plain field, so the heading and the Save
        // label would not refresh on their own.
        OnPropertyChanged(nameof(FinanceTitle)); OnPropertyChanged(nameof(FinanceIsNew));
        FinanceOpen = true;
    }

    [RelayCommand]
    public void EditFinance(string? id)
    {
        var f = _data.Finance.FirstOrDefault(x => x.Id == id);
        if (f is null) return;
        _editingFinanceId = f.Id;
        FinanceName = f.Name;
        FinanceTenures = string.Join(", ", f.Tenures);
        FinanceMdr = f.Mdr > 0 ? Engine.Fmt(f.Mdr, true) : "";
        FinanceSettleDays = f.SettleDays.ToString();
        FinanceLogo = f.Logo;
        OnPropertyChanged(nameof(FinanceTitle)); OnPropertyChanged(nameof(FinanceIsNew));
        FinanceOpen = true;
    }

    [RelayCommand]
    public void CloseFinance() => FinanceOpen = false;

    [RelayCommand]
    public void SaveFinance()
    {
        if (!MayEdit) { _say("Only an owner may change the shop's finance partners", ToastKind.Bad); return; }
        if (FinanceName.Trim().Length == 0) { _say("The finance company needs a name — it is printed on the bill", ToastKind.Bad); return; }
        var tenures = ReadTenures(FinanceTenures);
        if (tenures.Count == 0) { _say("Give at least one tenure in months, like 3, 6, 9, 12", ToastKind.Bad); return; }

        // An id that matches no stored partner, including the empty id set by AddFinance, creates
        // a new partner with a fresh id.
        var f = _data.Finance.FirstOrDefault(x => x.Id == _editingFinanceId) ?? new FinanceCompany { Id = NextFinanceId() };
        f.Name = FinanceName.Trim();
        f.Tenures = tenures;
        // A typed "1.5%" is read as 1.5 and rounded by Engine.R2. Blank, unreadable, zero or
        // negative text stores 0, which the list shows as "—".
        f.Mdr = double.TryParse(FinanceMdr?.Replace("%", "").Trim(), out var m) && m > 0 ? Engine.R2(m) : 0;
        // A blank, unreadable, zero or negative entry falls back to 3 days, the same default that
        // AddFinance puts in the form.
        f.SettleDays = int.TryParse(FinanceSettleDays?.Trim(), out var d) && d > 0 ? d : 3;
        f.Logo = FinanceLogo;
        // The Contains check lets the same code handle both editing and adding: an edited partner
        // is already in the list, so only a new one is appended.
        if (!_data.Finance.Contains(f)) _data.Finance.Add(f);

        _shop.Sync(new SyncPayload { Finance = Delta<FinanceCompany>.Of([f]) });
        FinanceOpen = false;
        RefreshFinanciers();
        _say(f.Name + " saved", ToastKind.Good);
    }

    /// <summary>Remove a finance partner. Bills already delivered through it keep their own line.</summary>
    [RelayCommand]
    public void RemoveFinance(string? id)
    {
        if (!MayEdit) { _say("Only an owner may change the shop's finance partners", ToastKind.Bad); return; }
        var f = _data.Finance.FirstOrDefault(x => x.Id == id);
        if (f is null) return;
        _data.Finance.Remove(f);
        // The id is passed to Removing only after the lookup above has found a partner with it, so
        // it cannot be null here.
        _shop.Sync(new SyncPayload { Finance = Delta<FinanceCompany>.Removing([id!]) });
        // This closes the edit panel only if it shows the partner just removed, so a later Save
        // cannot bring it back under a new id.
        if (_editingFinanceId == id) FinanceOpen = false;
        RefreshFinanciers();
        _say(f.Name + " removed. Bills already through it are unchanged.", ToastKind.Good);
    }

    /// <summary>Parse a "3, 6, 9, 12" list — or anything close to it — into months. Bad tokens are dropped.</summary>
    private static List<int> ReadTenures(string? typed) =>
        (typed ?? "").Split(new[] { ',', ' ', '/', ';', 'm', 'M' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p.Trim(), out var n) ? n : 0)
            .Where(n => n > 0 && n <= 120)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

    private string NextFinanceId()
    {
        var taken = _data.Finance.Select(f => f.Id).ToHashSet();
        // Try F1, F2, ... in order, so a removed id such as F2 is reused by the next new partner.
        // Adding each candidate to the taken set keeps this loop from ever returning an id already
        // present.
        for (int i = 1; i < 10000; i++) { var c = "F" + i; if (taken.Add(c)) return c; }
        // This is reached only when F1 through F9999 are all in use; it falls back to six hex
        // digits from a new GUID.
        return "F" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }

    // ── Godowns ──────────────────────────────────────────────────────────────────
    //
    // The shop's stockrooms as data rows, so others can be added without a release.

    /// <summary>Godowns, for the settings tab and the stock screen's godown picker.</summary>
    public ObservableCollection<GodownRow> GodownsList { get; } = [];

    /// <summary>True while the shop has none — the tab shows how to add the first one.</summary>
    public bool NoGodowns => GodownsList.Count == 0;

    private void RefreshGodowns()
    {
        GodownsList.Clear();
        foreach (var g in _data.Godowns.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
            GodownsList.Add(new GodownRow
            {
                Id = g.Id,
                Name = g.Name,
                Address = g.Address.Length > 0 ? g.Address : "—",
                Active = g.Active,
                IsMain = g.Id == "MAIN",
            });
        // NoGodowns must be raised after every rebuild for the same reason.
        OnPropertyChanged(nameof(NoGodowns));
    }

    /// <summary>True when editing the shop's main godown — it cannot be switched off or removed.</summary>
    public bool GodownIsMain => _editingGodownId == "MAIN";
    public string GodownTitle => _editingGodownId.Length <= 0 ? "Add Godown" : "Edit Godown";

    [RelayCommand]
    public void AddGodown()
    {
        _editingGodownId = "";
        GodownName = "";
        GodownAddress = "";
        GodownActive = true;
        // These are raised by hand for the same reason: _editingGodownId is a plain field, not an
        // observable property.
        OnPropertyChanged(nameof(GodownTitle)); OnPropertyChanged(nameof(GodownIsMain));
        GodownOpen = true;
    }

    [RelayCommand]
    public void EditGodown(string? id)
    {
        var g = _data.Godowns.FirstOrDefault(x => x.Id == id);
        if (g is null) return;
        _editingGodownId = g.Id;
        GodownName = g.Name;
        GodownAddress = g.Address;
        GodownActive = g.Active;
        OnPropertyChanged(nameof(GodownTitle)); OnPropertyChanged(nameof(GodownIsMain));
        GodownOpen = true;
    }

    [RelayCommand]
    public void CloseGodown() => GodownOpen = false;

    [RelayCommand]
    public void SaveGodown()
    {
        if (!MayEdit) { _say("Only an owner may change the shop's godowns", ToastKind.Bad); return; }
        if (GodownName.Trim().Length == 0) { _say("The godown needs a name", ToastKind.Bad); return; }

        var g = _data.Godowns.FirstOrDefault(x => x.Id == _editingGodownId) ?? new Godown { Id = NextGodownId() };
        g.Name = GodownName.Trim();
        g.Address = GodownAddress.Trim();
        // The main godown is stored as active whatever the checkbox says.
        g.Active = g.Id == "MAIN" || GodownActive;   // main is always on
        if (!_data.Godowns.Contains(g)) _data.Godowns.Add(g);

        _shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Of([g]) });
        GodownOpen = false;
        RefreshGodowns();
        _say(g.Name + " saved", ToastKind.Good);
    }

    [RelayCommand]
    public void RemoveGodown(string? id)
    {
        if (!MayEdit) { _say("Only an owner may change the shop's godowns", ToastKind.Bad); return; }
        // The id is checked before the lookup, so the main godown is refused even if it is missing
        // from the list.
        if (id == "MAIN") { _say("Main cannot be removed", ToastKind.Bad); return; }
        var g = _data.Godowns.FirstOrDefault(x => x.Id == id);
        if (g is null) return;
        // Removal is refused while any stock unit still points at this godown, so no unit is left
        // with a godown id that matches nothing.
        if (_data.StockUnits.Any(u => u.GodownId == id))
        { _say(g.Name + " still has stock in it - move it out first", ToastKind.Bad); return; }
        _data.Godowns.Remove(g);
        _shop.Sync(new SyncPayload { Godowns = Delta<Godown>.Removing([id!]) });
        // This closes the edit panel if it shows the godown just removed.
        if (_editingGodownId == id) GodownOpen = false;
        RefreshGodowns();
        _say(g.Name + " removed", ToastKind.Good);
    }

    private string NextGodownId()
    {
        var taken = _data.Godowns.Select(g => g.Id).ToHashSet();
        // Same scheme as the finance ids: the lowest free G number, with a GUID-based id only
        // after G9999.
        for (int i = 1; i < 10000; i++) { var c = "G" + i; if (taken.Add(c)) return c; }
        return "G" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }

    /// <summary>True for a super-admin when the demo catalogue is bundled with the program.</summary>
    public bool MayImportDemo => _user is not null && _user.Role == "SuperAdmin" && DemoData.IsBundled;

    [RelayCommand]
    public void ImportDemo()
    {
        try
        {
            // Any failure in the import is caught below and reported as a toast. In that case
            // _reloaded is not invoked.
            _accounts.ImportDataFrom(DemoData.DefaultPath);
            // This lets the owner of this view model reload the data after the import replaced it.
            _reloaded?.Invoke();
            _say("Demo data imported.", ToastKind.Good);
        }
        catch (Exception ex) { _say($"That data could not be imported: {ex.Message}", ToastKind.Bad); }
    }

    /// <summary>
    /// Who may change the shop's settings. Only an Owner or above; a Staff account sees them greyed out.
    /// </summary>
    public bool MayEdit => _user is null || Roles.HasAtLeast(_user.Role, "Owner");
    /// <summary>
    /// With no signed-in user, MayEdit is true, so MayNotEdit is false.
    /// </summary>
    public bool MayNotEdit => !MayEdit;

    /// <summary>Where the data file lives on this machine — shown so the operator can find it for a backup.</summary>
    public string WhereItLives => AppDatabase.DefaultPath;
}

using System.Windows.Input;

namespace TellaLor.Shop.UI.Views;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shop.Models;
using Shop.UI.Print;

/// <summary>
/// Settings — the shop's own details and how it behaves. <b>All</b> of it is server-held:
/// this page lends a copy for the duration of a visit and writes it back on Save, which sends
/// the whole record in one push to every counter. There is no "edit for yourself" — the company is the
/// owner's, and a few fields (the bill-number series, the users) are the owner's alone.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
{
    private void Load()
    {
        // Missing records are read from fresh defaults and not stored back, so opening the page
        // alone never creates them on the data.
        Company c = _data.Company ?? new Company();
        AppSettings s = _data.Settings ?? new AppSettings();

        // The company.
        Name = c.Name;
        Legal = c.Legal;
        Tagline = c.Tagline;
        Address = c.Address;
        City = c.City;
        Pin = c.Pin;
        District = c.District;
        State = c.State;
        StateCode = c.StateCode;
        Gstin = c.Gstin;
        Pan = c.Pan;
        Mobile = c.Mobile;
        Email = c.Email;
        Jurisdiction = c.Jurisdiction;

        // The bill.
        Bank = c.Bank;
        AcNo = c.AcNo;
        Ifsc = c.Ifsc;
        Upi = c.Upi;
        Terms = c.Terms;
        Declaration = c.Declaration;

        // The printed name and the numbering.
        ShopName = s.Branding.ShopName;
        Series = s.Invoice.Series;
        // The next number is asked of the server's records and not taken from the stored start.
        // That way the page shows what would really be billed next.
        NumberFrom = BillingService.NextServerNumber(_data);
        OnPropertyChanged(nameof(NumberFromNote));
        Copies = s.Invoice.Copies;

        // SMTP — where bills are mailed from.
        EmailHost = s.Email.Host;
        EmailPort = s.Email.Port;
        EmailUsername = s.Email.Username;
        EmailPassword = s.Email.Password;

        // Tax and pos.
        RoundOff = s.Tax.RoundOff;
        BackdateDays = s.Tax.BackdateDays;
        NegativeStock = s.Pos.NegativeStock;
        CashierDiscountMax = s.Pos.CashierDiscountMax;
        // A null switch means it was never set, and each takes its stated default here, for
        // example line discount on and bill discount off.
        LineDiscount = s.Pos.LineDiscountBox ?? true;
        BillDiscount = s.Pos.BillDiscount ?? false;
        ShowOtherCharges = s.Pos.ShowOtherCharges ?? true;
        ShowCopyToPrint = s.Pos.ShowCopyToPrint ?? true;
        ShowCustomerDues = s.Pos.ShowCustomerDues ?? true;
        Imei = s.Features.ImeiScreen ?? true;
        Serial = s.Features.SerialTracking ?? true;
        MultiGodown = s.Features.MultiGodown ?? false;
        MultiBranch = s.Features.MultiBranch ?? false;
        Emi = s.Features.EmiSale ?? true;
        Exchange = s.Features.Exchange;
        Credit = s.Features.CreditSale ?? true;
        Cheque = s.Features.ChequeSale ?? true;
        MarkDamaged = s.Features.MarkDamaged;
        Salesperson = s.Features.SalespersonOnBill ?? true;
        SaleReturn = s.Features.SaleReturn ?? true;
        Reports = s.Features.Reports ?? true;
        // The staff-with-their-own-sign-in screen.
        StaffLogins = s.Features.MultiUser;
        // The automatic backup.
        BackupAuto = s.Backup.Auto;
        BackupTime = s.Backup.Time;
        BackupKeepDays = s.Backup.KeepDays;
        BackupPath = s.Backup.Path;
        BackupCloudFolder = s.Backup.CloudFolder;
        // A blank path shows the default folder, so saving without touching it stores that folder.
        if (string.IsNullOrWhiteSpace(BackupPath)) BackupPath = BackupService.DefaultFolder;
        OnPropertyChanged(nameof(BackupLastLine));

        // The logo.
        Strip = c.Strip;
        Logo = c.Logo;
        WhiteLabel = s.Branding.WhiteLabel;

        // The picks — each one is matched by the stored value; a blank value takes the first choice.
        Preset = s.Theme.Preset;
        Primary = s.Theme.Primary;
        Accent = s.Theme.Accent;
        Radius = Pick(RadiusChoices, s.Theme.Radius);
        // A blank font size falls back to "16px" and not to the first choice. A null FontSize
        // would throw on Trim here.
        FontSize = Pick(FontSizeChoices, s.Theme.FontSize.Trim().Length > 0 ? s.Theme.FontSize : "16px");
        Sidebar = Pick(SidebarChoices, s.Theme.Sidebar);
        Scheme = Pick(SchemeChoices, s.Tax.Scheme);
        HsnDigits = Pick(HsnChoices, s.Tax.HsnDigits.ToString());
        Filing = Pick(FilingChoices, s.Tax.Filing);
        Template = Pick(TemplateChoices, s.Invoice.Template);
        CopiesChoice = Pick(CopiesChoices, s.Invoice.Copies.ToString());
        SerialLabel = s.Pos.SerialLabel;
        ShowUpiQr = s.Invoice.ShowUpiQr;
        // An unknown or removed design id falls back to "classic", so the cards always have one
        // lit.
        InvoiceDesign = InvoiceDesigns.All.Any(d => d.Id == s.Invoice.Design) ? s.Invoice.Design : "classic";
        ShowBank = s.Invoice.ShowBank;
        ShowSignature = s.Invoice.ShowSignature;
        ShowWarranty = s.Invoice.ShowWarranty;
        FinanceBand = s.Invoice.FinanceBand ?? true;

        // Licence.
        LicenceSettings lic = s.Licence ?? new LicenceSettings();
        LicenceKey = lic.Key;
        LicenceEdition = lic.Edition.Length > 0 ? lic.Edition : "SolneTix";
        LicenceActivated = lic.ActivatedAt.Length > 0 ? "Activated: " + lic.ActivatedAt : "";
        LicenceRegistered = lic.RegisteredTo.Length > 0 ? lic.RegisteredTo : c.Name;
        LicenceExpires = lic.ExpiresAt.Length > 0 ? lic.ExpiresAt : "—";
        LicenceMachine = lic.MachineId.Length > 0 ? lic.MachineId : "—";
        LicenceTerminals = "1 Primary POS Counter";
        SupportPhone = lic.SupportPhone.Length > 0 ? lic.SupportPhone : "—";
        SupportEmail = lic.SupportEmail.Length > 0 ? lic.SupportEmail : "—";

        RefreshStaff();
        RefreshFinanciers();
        RefreshGodowns();
        RefreshBranches();
        RefreshCounterBranch();
        RefreshCloud();
        RefreshBrandMarks();

        // The licence card's lines, announced once more so the page opens on the right edition.
        foreach (var p in new[] { nameof(LicenceEdition), nameof(LicenceActivated), nameof(LicenceRegistered),
            nameof(LicenceExpires), nameof(LicenceMachine), nameof(LicenceTerminals),
            nameof(SupportPhone), nameof(SupportEmail), nameof(LicenceNote) })
            OnPropertyChanged(p);
    }

    private static Choice Pick(List<Choice> choices, string id)
    {
        // A blank id or "0" takes the first choice. An id with no match gives null, and Save then
        // keeps the stored value for that pick.
        if (string.IsNullOrWhiteSpace(id) || id == "0") return choices.FirstOrDefault()!;
        return choices.FirstOrDefault(c => c.Is(id))!;
    }

    [RelayCommand]
    public void Save()
    {
        if (!MayEdit) { _say("Only an owner may change the shop's settings", ToastKind.Bad); return; }
        // Only the name is trimmed before the check; a name of spaces alone counts as empty and
        // stops the save before anything is written.
        if (Name.Trim().Length == 0) { _say("The shop needs a name — it goes at the top of every bill", ToastKind.Bad); return; }
        if (StateCode.Trim().Length == 0)
        { _say("Choose the shop's Registered State — the bill charges CGST + SGST inside it and IGST outside it, and without it every bill is treated as local", ToastKind.Bad); return; }

        // The bill number — read first, because an answer that does not parse or that would
        // reuse a number already billed must stop the save before the company details get
        // written too. Saving the rest and then complaining left the shop half-changed with
        // nothing else to explain why.
        BillingService.NumberStart? next = BillingService.Start(NumberFrom);
        // A null Start result means the typed number could not be read. Nothing has been written
        // yet, so returning here leaves the company and settings as they were.
        if (next is not { } start) { _say("The next bill number has to end in digits — 56, or BM/2026-26/56", ToastKind.Bad); return; }

        // A counter's own prefix is fixed by its branch code — letting the Prefix field
        // cut in front of it would move this counter's numbers into another one's range,
        // and every branch has to keep to its own.
        string? code = Branches.CodeOf(_data, _data.Branch);
        // With a branch code such as "KL", the stamp is "KL-" and it becomes the only prefix this
        // counter may use. With no code, the stamp stays null and the typed prefix is used.
        string? stamp = code is { Length: > 0 } ? code + "-" : null;
        // The comparison ignores case, so "kl-56" is taken as the stamp. A bare number with no
        // prefix is always allowed and simply takes the stamp.
        if (stamp != null && start.Prefix.Length > 0 && !start.Prefix.Equals(stamp, StringComparison.OrdinalIgnoreCase))
        { _say($"This counter bills as {stamp}… — type the next number as {stamp}{start.Next}, " +
               $"or just {start.Next}", ToastKind.Bad); return; }

        // This is the key under which the number is checked and stored. The counter's stamp wins
        // over anything typed.
        string home = stamp ?? start.Prefix;

        // The server's own count of the highest number billed under this prefix. Setting a
        // number below that would let two bills go out wearing it.
        var highest = BillingService.HighestUnder(_data, home);
        // The check is "<=", so equal also fails. If 41 has already been billed, then 41 is
        // refused and 42 is the lowest number accepted.
        if (start.Next <= highest)
        { _say($"This shop has already billed {home}{highest} — the next number has to " +
               $"be {home}{highest + 1} or later, or two bills would carry the same number", ToastKind.Bad); return; }

        // Here the record is created on the shared data rather than on a throwaway copy, as Load
        // does. This way the push below carries the same objects that the local data holds.
        Company c = _data.Company ?? (_data.Company = new Company());
        AppSettings s = _data.Settings ?? (_data.Settings = new AppSettings());
        c.Name = Name.Trim();
        c.Legal = Legal; c.Tagline = Tagline;
        c.Address = Address; c.City = City; c.Pin = Pin; c.District = District;
        c.State = State; c.StateCode = StateCode;
        // GSTIN, PAN and IFSC are stored upper-cased and trimmed, while the other text fields are
        // kept as typed.
        c.Gstin = Gstin.ToUpperInvariant().Trim();
        c.Pan = Pan.ToUpperInvariant().Trim();
        c.Mobile = Mobile; c.Email = Email;
        c.Jurisdiction = Jurisdiction;
        c.Bank = Bank; c.AcNo = AcNo; c.Ifsc = Ifsc.ToUpperInvariant().Trim();
        c.Upi = Upi; c.Terms = Terms; c.Declaration = Declaration;
        // The printed name. "TellaLor" itself is fixed — what a client changes is the name
        // under it.
        s.Branding.ShopName = ShopName;
        s.Invoice.Series = Series;
        // A counter that bills under its own branch code keeps both — there is no prefix
        // to fall back on.
        if (stamp == null)
        {
            // Prefix and pad are written only when there is no branch stamp. A stamped counter
            // leaves the shop-wide prefix and pad as they were.
            s.Invoice.NumberPrefix = start.Prefix;
            s.Invoice.NumberPad = start.Pad;
        }
        // Kept for every prefix ever set, not only this one — so when a counter's code
        // changes, the new range still starts where the old left off.
        (s.Invoice.StartAt ??= new())[home] = start.Next;
        s.Invoice.Copies = Copies;
        s.Email.Host = EmailHost.Trim();
        s.Email.Port = EmailPort;
        s.Email.Username = EmailUsername.Trim();
        s.Email.Password = EmailPassword;
        s.Tax.RoundOff = RoundOff;
        s.Tax.BackdateDays = BackdateDays;
        s.Pos.NegativeStock = NegativeStock;
        s.Pos.CashierDiscountMax = CashierDiscountMax;
        s.Pos.LineDiscountBox = LineDiscount;
        s.Pos.BillDiscount = BillDiscount;
        s.Pos.ShowCopyToPrint = ShowCopyToPrint;
        s.Pos.ShowCustomerDues = ShowCustomerDues;
        s.Pos.ShowOtherCharges = ShowOtherCharges;
        s.Features.ImeiScreen = Imei;
        s.Features.SerialTracking = Serial;
        s.Features.MultiGodown = MultiGodown;
        // A branch that is still trading keeps the feature on — switching it off while billing is
        // open across those branches would leave their counters selling without it.
        var trading = Branches.OpenBeyondMain(_data);
        // This check runs before MultiBranch is written, so the stored value can only be forced on
        // here. The save still goes ahead and only the switch is refused.
        if (!MultiBranch && trading.Count > 0)
        {
            MultiBranch = true;
            _say("Multiple branches stays on while " + string.Join(", ", trading.Select(g => g.Name)) +
                 (trading.Count == 1 ? " is" : " are") + " open. Switch those branches off first.",
                 ToastKind.Bad);
        }
        s.Features.MultiBranch = MultiBranch;
        s.Features.EmiSale = Emi;
        s.Features.Exchange = Exchange;
        s.Features.CreditSale = Credit;
        s.Features.ChequeSale = Cheque;
        s.Features.MarkDamaged = MarkDamaged;
        s.Features.SalespersonOnBill = Salesperson;
        s.Features.SaleReturn = SaleReturn;
        s.Features.Reports = Reports;
        s.Features.MultiUser = StaffLogins;
        // The automatic backup.
        s.Backup.Auto = BackupAuto;
        s.Backup.Time = BackupTime;
        s.Backup.KeepDays = BackupKeepDays;
        s.Backup.Path = BackupPath;
        s.Backup.CloudFolder = BackupCloudFolder;
        // The logo.
        c.Strip = Strip;
        c.Logo = Logo;
        // White-label is pushed with the rest and followed at once by the re-brand — there is no
        // restart between "a logo key" and "the product wearing it".
        s.Branding.WhiteLabel = WhiteLabel;
        s.Theme.Preset = Preset;
        s.Theme.Primary = Primary;
        s.Theme.Accent = Accent;
        // A null pick keeps the stored value, so a lookup that found no matching choice never
        // blanks the setting.
        s.Theme.Radius = Radius?.Id ?? s.Theme.Radius;
        s.Theme.FontSize = FontSize?.Id ?? s.Theme.FontSize;
        s.Theme.Sidebar = Sidebar?.Id ?? s.Theme.Sidebar;
        s.Tax.Scheme = Scheme?.Id ?? s.Tax.Scheme;
        s.Tax.Filing = Filing?.Id ?? s.Tax.Filing;
        // HSN digits and copies are changed only when the picked id parses as a whole number.
        // Otherwise the stored value stays.
        if (int.TryParse(HsnDigits?.Id, out int hsn)) s.Tax.HsnDigits = hsn;
        s.Invoice.Template = Template?.Id ?? s.Invoice.Template;
        // This runs after the plain Copies assignment above, so a parsable pick overrides the
        // Copies field.
        if (int.TryParse(CopiesChoice?.Id, out int copies)) s.Invoice.Copies = copies;
        s.Pos.SerialLabel = SerialLabel;
        s.Invoice.ShowUpiQr = ShowUpiQr;
        s.Invoice.Design = InvoiceDesign;
        s.Invoice.ShowBank = ShowBank;
        s.Invoice.ShowSignature = ShowSignature;
        s.Invoice.ShowWarranty = ShowWarranty;
        s.Invoice.FinanceBand = FinanceBand;

        // The change is recorded with an audit entry, carried in the same push so the entry
        // and the change land or fail together; it goes to the local list too, at once.
        var audit = new AuditEntry
        {
            Date = Engine.Today, User = _user?.Name ?? "Owner",
            Module = "Settings", Action = "Changed the shop's details and settings",
        };
        // The entry goes in at index 0 so that the local list keeps its newest entry first.
        _data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload { Company = c, Settings = s, Audit = [audit] });

        // This counter's own sequence is set to the new number too, so its next bill
        // agrees with the server from the moment the change lands.
        if (_data.Seq is null || _data.Seq.Inv != start.Next)
        {
            // The sequence is pushed only when it differs from the new start, so saving without
            // changing the number sends no sequence update.
            _shop.SetSeq("inv", start.Next);
            (_data.Seq ??= new SeqCounters()).Inv = start.Next;
        }

        // The shop's own colours and marks, as soon as the change is with the server.
        _rebranded();

        // With branches on, the first branch is seeded straight away.
        if (MultiBranch) SeedFirstBranch();

        // The counter's own branch, while the feature is on. The server stamps whatever this
        // client carries as the Branch of every record it sends.
        var bound = CounterBranchChoice;
        // Rebinding happens only when the picked branch differs from the current one. A null pick
        // leaves the binding alone.
        if (bound != null && bound.Id != _data.Branch)
        {
            _shop.BindCounterTo(bound.Id);
            _say("This counter now bills as " + bound.Name + ". Close and open the counter so its stock is read again.", ToastKind.Good);
        }

        // This success message is shown even after the branch warning above, because that warning
        // does not stop the save.
        _say("Saved. The next bill will be " + BillingService.NumberFor(_data, start.Next) + ".", ToastKind.Good);
    }

    [RelayCommand]
    public void Revert()
    {
        Load();
        _say("Put back to what is saved", ToastKind.Good);
    }

    /// <summary>
    /// Escape closes whichever sub-layer is open.
    /// </summary>
    public bool Handle(Key key)
    {
        if (key != Key.Escape) return false;
        // Only one layer closes per press, checked in this order. An unhandled key returns false
        // so it is passed on.
        if (StaffOpen) { CloseStaff(); return true; }
        if (BranchOpen) { CloseBranch(); return true; }
        if (FinanceOpen) { CloseFinance(); return true; }
        if (ImportAllOpen) { CloseImportEverything(); return true; }
        return false;
    }

    partial void OnBranchGstinChanged(string value)
    {
        string code = value.Trim();
        // The tax rule a counter settles with, as the manager types rather than only once the
        // branch has been saved — a wrong code is found while there is still a list to fix it from.
        OnPropertyChanged(nameof(BranchGstinNote));
        // The first two characters of a GSTIN are the state code, and anything shorter cannot name
        // a state.
        if (code.Length < 2) return;
        var state = States.All.FirstOrDefault(x => x.Code == code[..2]);
        // An unknown code leaves the branch's state as it was instead of clearing it.
        if (state == null) return;
        BranchState = state.Name;
        BranchStateCode = state.Code;
        OnPropertyChanged(nameof(BranchRegisteredState));
    }

    partial void OnManagerLoadingChanged(bool value) => AnnounceManager();

    partial void OnCounterBranchChoiceChanged(Godown? value) => OnPropertyChanged(nameof(CounterBranchNeedsRestart));

    partial void OnCloudLastErrorChanged(string value) => OnPropertyChanged(nameof(CloudHasError));

    partial void OnCloudRestoreAskChanged(CloudCopyRow? value) => OnPropertyChanged(nameof(CloudRestoreAsking));

    partial void OnStateChanged(string value) { OnPropertyChanged(nameof(GstinHint)); OnPropertyChanged(nameof(RegisteredState)); }

    partial void OnStateCodeChanged(string value) { OnPropertyChanged(nameof(GstinHint)); OnPropertyChanged(nameof(RegisteredState)); }

    partial void OnGstinChanged(string value)
    {
        string code = value.Trim();
        if (code.Length < 2) return;
        var state = States.All.FirstOrDefault(s => s.Code == code[..2]);
        // Setting State and StateCode here fires their own change handlers, which refresh the hint
        // and the registered state.
        if (state is null) return;
        State = state.Name;
        StateCode = state.Code;
    }

    partial void OnNumberFromChanged(string value) => OnPropertyChanged(nameof(NumberFromNote));

    partial void OnImportShopDetailsChanged(bool value) => ReadWorkbook();

    partial void OnTabChanged(string value)
    {
        MarkTab();
        // Every group is lit by its own property, so all ten are worth re-asking on any change.
        foreach (var p in new[] { nameof(OnShop), nameof(OnBranding), nameof(OnTax), nameof(OnLicence),
                                  nameof(OnInvoice), nameof(OnModules), nameof(OnBank), nameof(OnUsers), nameof(OnDatabase), nameof(OnVersion) })
            OnPropertyChanged(p);
    }

    partial void OnLogoChanged(string value)
    {
        OnPropertyChanged(nameof(HasLogo));
        OnPropertyChanged(nameof(LogoImage));
        OnPropertyChanged(nameof(LogoNote));
    }

    partial void OnPresetChanged(string value) => MarkPalette();
    partial void OnPrimaryChanged(string value) => MarkPalette();
    partial void OnAccentChanged(string value) => MarkPalette();

    partial void OnInvoiceDesignChanged(string value)
    {
        // Until the cards are built, there is nothing to light, and the design is marked when they
        // are made.
        if (_designCards == null) return;
        foreach (var card in _designCards) card.IsOn = card.Id == value;
    }

    partial void OnStaffRoleChanged(Choice? value)
    {
        OnPropertyChanged(nameof(ShowStaffAccess));
        OnPropertyChanged(nameof(StaffIsAnOwner));
        OnPropertyChanged(nameof(ShowStaffBranches));
        // A new member ticks the role's defaults; editing one keeps theirs. Whatever a person
        // cannot SEE is carried on untouched — an owner's hidden ticks cost nothing on any role.
        if (!StaffIsNew || value == null) return;
        var defaults = new HashSet<string>(Permissions.Preset(value.Id));
        foreach (var t in StaffCan) t.On = defaults.Contains(t.Key);
        // Defaults that no tick shows are kept apart, so they survive even though no box carries
        // them.
        _hiddenCan = defaults.Where(k => !Permissions.Shown.Contains(k)).ToList();
    }

    partial void OnFinanceLogoChanged(string value)
    {
        OnPropertyChanged(nameof(FinanceHasLogo));
        OnPropertyChanged(nameof(FinanceLogoImage));
        OnPropertyChanged(nameof(FinanceLogoNote));
    }
}

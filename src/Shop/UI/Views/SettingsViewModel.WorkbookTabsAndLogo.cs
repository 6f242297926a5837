/*
 * Exports all shop data to an Excel workbook and brings it back in two steps: a file is read and
 * previewed, then applied on request. Also drives the settings tab switcher, the logo picked as
 * base64 text, the colour palette, the registered GST state and the invoice design cards. The
 * import state lives in _sheets (the raw workbook) and _read (its parsed preview). Forget clears
 * both, and Told refreshes the bound lists and derived properties from them. ImportEverything only
 * acts once ReadFile has filled _read.
 */
using System.IO;
using System.Linq;
using System.Windows.Media;
using TellaLor.Cloud;
using TellaLor.Data;
using TellaLor.Shop;
using TellaLor.Shop.Models;
using TellaLor.Shop.UI.Print;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace TellaLor.Shop.UI.Views
{
    public sealed partial class SettingsViewModel : ObservableObject, IHandleShortcuts
    {
        public bool ExportEverythingTo(string path)
        {
            // The sheets are built from _data before anything touches disk, so a failed write
            // changes nothing in the shop and just returns false.
            var sheets = ShopBook.Write(_data);
            try { Workbook.Write(path, sheets); }
            catch (Exception ex) { _say("That file could not be written: " + ex.Message, ToastKind.Bad); return false; }
            // Rows are summed over every sheet. For example, sheets of 40 and 12 rows report "52
            // rows across 2 sheets".
            int rows = sheets.Sum(s => s.Rows.Count);
            _say($"Everything exported — {rows} rows across {sheets.Count} sheets in {path}", ToastKind.Good);
            return true;
        }

        [RelayCommand]
        public void OpenImportEverything()
        {
            // Permission is checked before any import state is touched, so a refused user gets the
            // toast and the panel stays closed.
            if (!MayImport)
            {
                _say(StaffGate.Refusal(_user, "bring data into the shop"), ToastKind.Bad);
                return;
            }

            // Clears any preview left from an earlier opening, so the panel always starts empty.
            Forget();
            ImportAllOpen = true;
        }

        [RelayCommand]
        public void CloseImportEverything()
        {
            ImportAllOpen = false;
            // Closing drops the read workbook and its preview, so a later opening cannot apply
            // stale rows.
            Forget();
        }

        /// <summary>
        /// Clears both the raw sheets and the parsed read. Because _read is then null, Told also
        /// empties the preview lists and summary.
        /// </summary>
        private void Forget()
        {
            _read = null;
            _sheets = null;
            ImportAllFile = "";
            Told();
        }

        [RelayCommand]
        public void ChooseImportFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose the Excel file exported from the other computer",
                Filter = "Excel workbook (*.xlsx)|*.xlsx|All files|*.*",
                CheckFileExists = true
            };
            // Cancelling or closing the dialog yields false or null, and either leaves the current
            // preview as it was.
            if (dialog.ShowDialog() != true) return;
            ReadFile(dialog.FileName);
        }

        public bool ReadFile(string path)
        {
            // A failed read also calls Forget, so a bad file never leaves the previous file's rows
            // ready to import. WorkbookException messages are shown as they are, while other
            // errors get a prefix.
            try { _sheets = Workbook.Read(path); }
            catch (WorkbookException ex)
            {
                Forget();
                _say(ex.Message, ToastKind.Bad);
                return false;
            }
            catch (Exception ex)
            {
                Forget();
                _say("That file could not be read: " + ex.Message, ToastKind.Bad);
                return false;
            }

            // Only the file name is kept, for display and for the audit note written on import.
            ImportAllFile = Path.GetFileName(path);
            ReadWorkbook();
            return true;
        }

        private void ReadWorkbook()
        {
            // Without sheets there is nothing to parse, so the call does nothing.
            if (_sheets == null) return;

            // Parses the sheets against the current shop data, with ImportShopDetails passed in.
            // The result supplies the sections, issues, notes, summary, counts and payload that
            // ImportEverything uses.
            _read = ShopBook.Read(_sheets, _data, ImportShopDetails);

            // The existing collections are cleared and refilled rather than replaced, so anything
            // bound to them sees the new rows.
            ImportParts.Clear();
            foreach (var s in _read.Sections) ImportParts.Add(s);
            ImportFaults.Clear();
            foreach (var f in _read.Issues) ImportFaults.Add(f);
            ImportNotes.Clear();
            foreach (var n in _read.Notes) ImportNotes.Add(n);

            ImportAllSummary = _read.Summary;
            Told();
        }

        /// <summary>
        /// Clears the previews only when nothing is read. Either way it raises change notices for
        /// the computed properties that depend on _read and the lists, because they have no setters
        /// to raise them.
        /// </summary>
        private void Told()
        {
            if (_read == null)
            {
                ImportParts.Clear();
                ImportFaults.Clear();
                ImportNotes.Clear();
                ImportAllSummary = "";
            }

            OnPropertyChanged(nameof(AnyImportParts));
            OnPropertyChanged(nameof(AnyImportFaults));
            OnPropertyChanged(nameof(AnyImportNotes));
            OnPropertyChanged(nameof(ImportAllSummary));
            OnPropertyChanged(nameof(MayImportAll));
            OnPropertyChanged(nameof(ImportAllLabel));
        }

        [RelayCommand]
        public void ImportEverything()
        {
            if (!MayImport)
            {
                _say(StaffGate.Refusal(_user, "bring data into the shop"), ToastKind.Bad);
                return;
            }

            // When there is nothing read, or nothing in it, this returns quietly with no toast.
            // The owner check comes only after that.
            if (_read == null || !_read.Anything) return;
            if (!MayEdit)
            {
                _say("Only an owner may import a shop's data", ToastKind.Bad);
                return;
            }

            // The note records the user, falling back to "Owner" when there is none, along with
            // the counts and the file name.
            var note = new AuditEntry
            {
                Date = Engine.Today,
                User = _user?.Name ?? "Owner",
                Module = "Settings",
                Action = $"Imported {_read.Added} new and {_read.Changed} changed rows " +
                         $"from {ImportAllFile}"
            };
            // Replaces any audit rows in the payload, so the import records just this one entry.
            _read.Payload.Audit = [note];

            // The counts are copied before Forget clears _read, so the success toast can still
            // report them.
            int added, changed;
            try
            {
                // If Sync throws, the panel and preview stay as they were, so the user can see the
                // message and try again.
                _shop.Sync(_read.Payload);
                added = _read.Added;
                changed = _read.Changed;
            }
            catch (Exception ex)
            {
                _say("Nothing was imported: " + ex.Message, ToastKind.Bad);
                return;
            }

            // On success the panel closes and the preview is cleared. The reload callback and then
            // the rebrand callback let other views pick up the imported data.
            ImportAllOpen = false;
            Forget();
            _reloaded?.Invoke();
            _rebranded.Invoke();
            _say($"Imported — {added} new, {changed} changed", ToastKind.Good);
        }



        // ── tab navigation ──────────────────────────────────────────────
        public List<SettingTab> Tabs { get; }

        /// <summary>
        /// Holds a tab id. Each On… property below compares it against one id.
        /// </summary>
        [ObservableProperty] private string tab = "shop";

        private void MarkTab()
        {
            foreach (var t in Tabs)
            {
                // Only a tab whose Id equals Tab is marked on, and an unknown id leaves none
                // marked.
                t.IsOn = t.Id == Tab;
            }

            // The tab at index 7 shows the current user count. For example, 3 users give "Users &
            // Roles (3)".
            Tabs[7].Label = $@"Users & Roles ({_data.Users.Count})";
        }

        [RelayCommand]
        public void ChooseTab(string id)
        {
            Tab = id;
        }

        public bool OnShop => Tab == "shop";
        public bool OnBranding => Tab == "branding";
        public bool OnTax => Tab == "tax";
        public bool OnLicence => Tab == "licence";
        public bool OnInvoice => Tab == "invoice";
        public bool OnModules => Tab == "modules";
        public bool OnBank => Tab == "bank";
        public bool OnUsers => Tab == "users";
        public bool OnDatabase => Tab == "database";
        public bool OnVersion => Tab == "version";

        public string VersionNumber =>
            typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "?";

        /// <summary>
        /// The product name shown depends only on Edition.IsCloud.
        /// </summary>
        public string VersionProduct => Edition.IsCloud
            ? "SolneTix"
            : "TellaLor";

        // ── branding ────────────────────────────────────────────────────
        [ObservableProperty] private string strip;

        // ── logo — the shop's own mark, kept as base64 text. It is printed on
        //    the bill and shown at the top of the counter.
        [ObservableProperty] private string logo;

        /// <summary>
        /// A whitespace-only value counts as no logo.
        /// </summary>
        public bool HasLogo => Logo.Trim().Length > 0;

        public ImageSource? LogoImage => Images.FromBase64(Logo);

        public string LogoNote =>
            !HasLogo
                ? "No logo yet - the bill draws the shop's initial instead."
                : "Printed on the bill and shown at the top of the counter.";

        [RelayCommand]
        public void ChooseLogo()
        {
            // picked is null on cancel, an oversize file, an unreadable picture or a read error.
            // In every case Logo is left unchanged.
            var picked = PickPicture("Choose the shop's logo");
            if (picked == null) return;

            // Only the view model's value changes here. It is kept once the branding is saved.
            Logo = picked;
            _say("Logo chosen - press Save Branding & Look to keep it.", ToastKind.Good);
        }

        /// <summary>Reads a chosen picture into the shop, refusing one too large to
        /// keep for every bill - which draws this picture on every one of them.</summary>
        private string? PickPicture(string title)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true) return null;

            try
            {
                // The size shown divides whole kilobytes by 1024. For example, 3,145,728 bytes
                // gives 3072 / 1024 = 3.0 MB.
                var bytes = File.ReadAllBytes(dialog.FileName);
                if (bytes.Length > LogoLimitBytes)
                {
                    _say($"That picture is {bytes.Length / 1024 / 1024d:0.0} MB. Please choose one " +
                         "under 1 MB - a logo on a bill is only an inch across.", ToastKind.Bad);
                    return null;
                }
                // Decoding the bytes first means a file with a picture name but bad contents is
                // refused before it is stored.
                if (Images.FromBytes(bytes) == null)
                {
                    _say("That file could not be read as a picture.", ToastKind.Bad);
                    return null;
                }

                // Stored as base64 text, the same form LogoImage decodes for display.
                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                _say("The logo could not be read: " + ex.Message, ToastKind.Bad);
                return null;
            }
        }

        [RelayCommand]
        public void RemoveLogo()
        {
            // The empty string makes HasLogo false, so LogoNote falls back to the initial message.
            Logo = "";
            _say("Logo removed - press Save Branding & Look to keep the change.", ToastKind.Warn);
        }

        [ObservableProperty] private bool whiteLabel;
        public List<Palette> Palettes { get; }

        [ObservableProperty] private string preset;

        private void MarkPalette()
        {
            // A matching preset name wins. Otherwise a palette whose primary and accent both match
            // the current colours is highlighted, and if neither matches, none is marked.
            var chosen = Palettes.FirstOrDefault(p => Same(p.Name, Preset))
                      ?? Palettes.FirstOrDefault(p => Same(p.Primary, Primary) && Same(p.Accent, Accent));
            foreach (var p in Palettes) p.IsOn = ReferenceEquals(p, chosen);
        }

        /// <summary>
        /// Trims both sides and ignores case, so " Ocean" equals "ocean".
        /// </summary>
        private static bool Same(string a, string b) => a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

        [RelayCommand]
        public void ChoosePalette(string name)
        {
            // Unlike MarkPalette, this lookup needs an exact name match, and an unknown name
            // changes nothing.
            var palette = Palettes.FirstOrDefault(p => p.Name == name);
            if (palette == null) return;

            // The preset and both colours are set together, so MarkPalette can find the palette by
            // name.
            Preset = palette.Name;
            Primary = palette.Primary;
            Accent = palette.Accent;
        }

        [ObservableProperty] private string primary = "";
        [ObservableProperty] private string accent = "";

        public List<Choice> RadiusChoices { get; }
        public List<Choice> FontSizeChoices { get; }
        public List<Choice> SidebarChoices { get; }

        [ObservableProperty] private Choice radius;
        [ObservableProperty] private Choice fontSize;
        [ObservableProperty] private Choice sidebar;

        // ── tax ─────────────────────────────────────────────────────────
        public string GstinHint => StateCode.Trim().Length > 0 && State.Trim().Length > 0
            ? State.Trim() + " state prefix: " + StateCode.Trim()
            : "The first two digits are the registered state's own GST code.";

        public IReadOnlyList<IndianState> StateChoices => States.All;

        /// <summary>Picking one fills in <see cref="State"/> and
        /// <see cref="StateCode"/> together — the GSTIN's first two digits must
        /// always come from a real state, so the two are never typed apart.</summary>
        public IndianState? RegisteredState
        {
            // A state code match is preferred, with the state name as fallback. When neither
            // matches, the getter returns null.
            get => States.All.FirstOrDefault(s => s.Code == StateCode.Trim())
                   ?? States.All.FirstOrDefault(s =>
                          string.Equals(s.Name, State.Trim(), StringComparison.OrdinalIgnoreCase));
            set
            {
                // A null selection is ignored, so clearing the picker does not blank State or
                // StateCode.
                if (value == null) return;
                State = value.Name;
                StateCode = value.Code;
            }
        }
        public List<Choice> SchemeChoices { get; }
        public List<Choice> HsnChoices { get; }
        public List<Choice> FilingChoices { get; }

        [ObservableProperty] private Choice scheme;
        [ObservableProperty] private Choice hsnDigits;
        [ObservableProperty] private Choice filing;

        // ── invoice ─────────────────────────────────────────────────────
        public List<Choice> TemplateChoices { get; }
        [ObservableProperty] private string emailHost;
        [ObservableProperty] private int emailPort;
        [ObservableProperty] private string emailUsername;
        [ObservableProperty] private string emailPassword;
        public List<Choice> CopiesChoices { get; }
        [ObservableProperty] private Choice template;

        /// <summary>One live A4 preview per design — each card then shows the
        /// design it would print, not a generic stand-in. Built lazily so opening
        /// any other settings tab never pays the invoice layout cost.</summary>
        public List<DesignCard> DesignCards =>
            _designCards ??= BuildDesignCards();

        /// <summary>
        /// Each design renders its own A4 page from the same sample document, and the card whose Id
        /// equals InvoiceDesign is marked on when built. Through the ??= in DesignCards this runs
        /// once, on first read.
        /// </summary>
        private List<DesignCard> BuildDesignCards()
        {
            // One sample bill, built once and shown in every design.
            var doc = PrintDoc.Build(SampleBill(), _data, "Original for buyer");
            var cards = InvoiceDesigns.All
                .Select(d => new DesignCard(d, InvoiceDesigns.A4(doc, d.Id)))
                .ToList();
            foreach (var c in cards) c.IsOn = c.Id == InvoiceDesign;
            return cards;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TellaLor.Shop.Models;
using TellaLor.Services.Email;
using TellaLor.Shop.UI.Print;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// The invoice register — what the shop has billed. Searching, filtering, a
/// page at a time, printed again from here.
///
/// Once a tax invoice is out it is not deleted: it is <b>cancelled</b>, with a
/// reason — stock and balances put back — and a payment against it is received
/// here, against the bill it settles.
/// </summary>
public sealed partial class InvoicesViewModel : ObservableObject, IHandleShortcuts
    {
        public InvoicesViewModel(
            ShopData data,
            BillingService billing,
            ShopUser user,
            Action<string, ToastKind> say,
            Action<string> open,
            Action<string>? editBill = null,
            MoneyService? money = null,
            int pageSize = 10)
        {
            _data = data;
            _billing = billing;
            _user = user;
            _say = say;
            _open = open;
            _editBill = editBill;
            _money = money;
            // Kept at 1 or more, because TotalPages divides by the page size and a zero would make
            // that division meaningless.
            _pageSize = Math.Max(1, pageSize);
            Refresh();
        }

        private readonly ShopData _data;
        private readonly BillingService _billing;
        private readonly ShopUser _user;
        private readonly Action<string, ToastKind> _say;
        private readonly Action<string> _open;
        private readonly Action<string>? _editBill;
        private readonly MoneyService? _money;

        // ── The filter tabs ─────────────────────────────────────────────────

        public sealed partial class FilterTab : ObservableObject
        {
            public FilterTab(string id, string label) { Id = id; _label = label; }
            public string Id { get; }
            [ObservableProperty] private string _label;
            [ObservableProperty] private bool _isOn;
        }

        public List<FilterTab> Tabs { get; } =
        [
            new("all", "All"), new("active", "Active"), new("overdue", "Overdue"),
            new("b2b", "B2B"), new("cancelled", "Cancelled"),
        ];

        private readonly int _pageSize;

        // ── Search and filters ──────────────────────────────────────────────

        [ObservableProperty]
        private string _filter = "all";

        [ObservableProperty]
        private string _search = "";

        [ObservableProperty]
        private string _from = "";

        [ObservableProperty]
        private string _to = "";

        // A new filter puts you on page 1 of what it leaves behind.
        partial void OnFilterChanged(string value) => FirstPage();
        partial void OnSearchChanged(string value) => FirstPage();
        partial void OnFromChanged(string value) => FirstPage();
        partial void OnToChanged(string value) => FirstPage();

        /// <summary>
        /// When already on page 1, setting Page to 1 raises no change and so no Refresh, so Refresh
        /// is called directly. Otherwise the Page setter refreshes through OnPageChanged, and
        /// calling both would refresh twice.
        /// </summary>
        private void FirstPage() { if (Page != 1) Page = 1; else Refresh(); }

        /// <summary>
        /// A search of only spaces does not count as a filter, which matches how Refresh trims it.
        /// </summary>
        public bool FilterOn => Filter != "all" || Search.Trim().Length > 0 || From.Length > 0 || To.Length > 0;

        [RelayCommand]
        public void ChooseFilter(string id) => Filter = id;

        [RelayCommand]
        public void ClearFilters() { Search = ""; From = ""; To = ""; Filter = "all"; }

        // A blank register is a dead end, so the empty state offers the way to
        // where the first bill is made.
        [RelayCommand]
        public void NewBill() => _open("billing");

        // ── The page ────────────────────────────────────────────────────────

        public ObservableCollection<InvoiceRow> Rows { get; } = [];

        [ObservableProperty]
        private int _page = 1;

        partial void OnPageChanged(int value) => Refresh();

        /// <summary>
        /// Never below 1, so an empty register still reads "Page 1 of 1" and the clamp in Refresh
        /// always has a valid range. With 23 matches and 10 per page this gives 3.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(_matched.Count / (double)_pageSize));

        /// <summary>
        /// The pager is only worth the space once there are more bills than one
        /// page holds.
        /// </summary>
        public bool ShowPaging => TotalPages > 1;
        /// <summary>
        /// Page can briefly be past the last page before Refresh clamps it, so the label caps it.
        /// </summary>
        public string PageLabel => $"Page {Math.Min(Page, TotalPages)} of {TotalPages}";
        public bool CanGoBack => Page > 1;
        public bool CanGoOn => Page < TotalPages;

        [RelayCommand]
        public void Back() { if (CanGoBack) Page--; }

        [RelayCommand]
        public void On() { if (CanGoOn) Page++; }

        public string ShownLabel => $"{_matched.Count} of {_data.Invoices.Count} bills";
        public bool NothingFound => _matched.Count == 0;
        public string EmptyLine => FilterOn ? "No bills match this filter." : "No bills raised yet.";

        public string FooterCaption => $"Total of all {_matched.Count} bills shown";
        public string FooterNet => Engine.Rs(Engine.R2(_matched.Sum(i => i.NetPayable)));
        // Blank when nothing is due, rather than a 0. Only active bills count, as in TotalDue.
        public string FooterDue => Engine.R2(MatchedActive.Sum(i => i.Due)) is var due && due != 0 ? Engine.Fmt(due) : "";
        public bool HasRows => _matched.Count > 0;

        private List<Invoice> Active => _data.Invoices.Where(i => i.Status == "active").ToList();
        private IEnumerable<Invoice> MatchedActive => _matched.Where(i => i.Status == "active");
        public string ActiveCount => _matched.Count.ToString();
        public string TotalBilled => Engine.Rs(Engine.R2(MatchedActive.Sum(i => i.NetPayable)));
        public string TotalCollected => Engine.Rs(Engine.R2(MatchedActive.Sum(i => i.NetPayable - i.Due)));
        public string TotalDue => Engine.Rs(Engine.R2(MatchedActive.Sum(i => i.Due)));
        public bool AnythingDue => MatchedActive.Sum(i => i.Due) > 0;
        public string B2BCount => MatchedActive.Count(i => i.B2b).ToString();
        public string CountNote => FilterOn ? "Matching the filters" : "All bills";
        public string DueNote
        {
            get { var n = MatchedActive.Count(i => i.Due > 0); return $"{n} {(n == 1 ? "bill" : "bills")} with a balance"; }
        }

        private List<Invoice> _matched = [];

        public void Refresh()
        {
            // Grouping first means a duplicate party id does not throw in ToDictionary; the first
            // party with that id wins.
            var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

            var q = Search.Trim();
            // The date bounds compare text ordinally and include both ends. They hold only while
            // invoice dates and From/To share one fixed-width, year-first form. The Reverse below
            // gives newest first only because Invoices is kept in the order bills were raised.
            _matched = _data.Invoices
                .Where(i => From.Length == 0 || string.CompareOrdinal(i.Date, From) >= 0)
                .Where(i => To.Length == 0 || string.CompareOrdinal(i.Date, To) <= 0)
                .Where(i => Filter switch
                {
                    "active" => i.Status == "active",
                    "cancelled" => i.Status == "cancelled",
                    "b2b" => i.B2b,
                    "overdue" => i.Status == "active" && i.Due > 0,
                    _ => true,
                })
                .Where(i =>
                {
                    if (q.Length == 0) return true;
                    var p = parties.GetValueOrDefault(i.PartyId);
                    // The search runs case-insensitively over the bill number, the party's name
                    // and mobile, and every line item's name.
                    var hay = $"{i.No} {p?.Name} {p?.Mobile} " + string.Join(' ', i.Lines.Select(l => l.Name));
                    return hay.Contains(q, StringComparison.OrdinalIgnoreCase);
                })
                .Reverse()                       // newest first
                .ToList();

            // Clamping sets Page, which re-enters Refresh through OnPageChanged. The inner pass
            // fills the rows, and this pass then clears and fills them again the same way, so the
            // result is unchanged, only built twice.
            Page = Math.Clamp(Page, 1, TotalPages);

            Rows.Clear();
            var skip = (Page - 1) * _pageSize;
            // Read once for the whole page instead of once per row.
            var emailSetUp = _data.Settings?.Email.Configured == true;
            foreach (var i in _matched.Skip(skip).Take(_pageSize))
            {
                var party = parties.GetValueOrDefault(i.PartyId);
                // Index continues across pages from skip, so page 2 at 10 per page starts at 11.
                Rows.Add(new InvoiceRow
                {
                    Index = (++skip).ToString(),
                    No = i.No,
                    Cancelled = i.Status == "cancelled",
                    Date = Engine.Dmy(i.Date),
                    Time = i.Time,
                    Customer = party?.Name ?? "Walk-in",
                    Mobile = party?.Mobile ?? "",
                    Email = party?.Email ?? "",
                    // The envelope is offered only where the shop's own mail account is set up
                    // AND the buyer's address is on record — otherwise it would be a dead button.
                    HasEmail = emailSetUp && !string.IsNullOrWhiteSpace(party?.Email),
                    B2B = i.B2b,
                    Net = Engine.Rs(i.NetPayable),
                    Modes = string.Join(" + ", i.Payments.Select(p => p.Mode.ToUpperInvariant())),
                    Due = i.Due > 0 ? Engine.Rs(i.Due) : "—",
                    Owing = i.Due > 0,
                    // Corrected at the Desk rather than here. The rule, though, is decided
                    // where it is decided — BillingService — so the pencil never appears for
                    // a bill that would only be refused when they got there.
                    MayEdit = _editBill != null && BillingService.WhyItCannotBeCorrected(_data, i.No, _user) == null,
                    MayReceive = _money != null && i.Status == "active" && i.Due > 0,
                });
            }

            foreach (var t in Tabs) t.IsOn = t.Id == Filter;
            // These labels are tied to the order of Tabs by position. The counts cover the whole
            // register, not the current filter, and the B2B and Cancelled tabs carry no count.
            Tabs[0].Label = $"All ({_data.Invoices.Count})";
            Tabs[1].Label = $"Active ({Active.Count})";
            Tabs[2].Label = $"Overdue ({Active.Count(i => i.Due > 0)})";

            // Every computed property here has no setter, so nothing raises its change on its own.
            // A new property that reads _matched has to be added to this list or the screen will
            // show stale values.
            foreach (var p in new[]
            {
                nameof(ActiveCount), nameof(TotalBilled), nameof(TotalCollected), nameof(TotalDue), nameof(AnythingDue),
                nameof(B2BCount), nameof(CountNote), nameof(DueNote), nameof(ShowPaging), nameof(TotalPages),
                nameof(PageLabel), nameof(CanGoBack), nameof(CanGoOn), nameof(ShownLabel),
                nameof(NothingFound), nameof(EmptyLine), nameof(FilterOn),
                nameof(FooterCaption), nameof(FooterNet), nameof(FooterDue), nameof(HasRows),
            }) OnPropertyChanged(p);
        }

        // ── Cancel ──────────────────────────────────────────────────────────

        [ObservableProperty]
        private string? _cancelNo;

        partial void OnCancelNoChanged(string? value) => OnPropertyChanged(nameof(CancelOpen));

        [ObservableProperty]
        private string _cancelReason = "";

        public bool CancelOpen => CancelNo != null;

        [RelayCommand]
        public void EditBill(string no)
        {
            // Asked here as well as inside the screen, so a bill that cannot be
            // corrected is refused with its reason instead of opening a Desk that
            // then says it cannot be done.
            if (BillingService.WhyItCannotBeCorrected(_data, no, _user) is { } why) { _say(why, ToastKind.Bad); return; }
            _editBill?.Invoke(no);
        }

        [RelayCommand]
        public void AskCancel(string no)
        {
            // With no user at all the Owner check is skipped, and only the cancel rule below
            // applies.
            if (_user != null && !Roles.HasAtLeast(_user.Role, "Owner"))
            { _say("Only the Owner can cancel a finalized tax invoice", ToastKind.Bad); return; }

            if (BillingService.WhyItCannotBeCancelled(_data, no) is { } why) { _say(why, ToastKind.Bad); return; }
            CancelReason = ""; CancelNo = no;
        }

        [RelayCommand]
        public void KeepInvoice() => CancelNo = null;

        // ── Receive a payment ───────────────────────────────────────────────

        [ObservableProperty]
        private string? _receiveNo;

        partial void OnReceiveNoChanged(string? value)
        {
            OnPropertyChanged(nameof(ReceiveOpen));
            OnPropertyChanged(nameof(ReceiveWho));
        }

        [ObservableProperty]
        private double _receiveAmount;

        [ObservableProperty]
        private string _receiveMode = "cash";

        partial void OnReceiveModeChanged(string value)
        {
            // Each mode maps to a fixed account id, and any other mode, such as "bank", goes to
            // A2. If the mapped account is missing, the choice falls back to A2, then to the first
            // account, then to an empty name.
            var id = value switch
            {
                "cash" => "A1",
                "upi" => "A3",
                "card" => "A4",
                "cheque" => "A5",
                _ => "A2",
            };
            ReceiveAccount = _data.Accounts.FirstOrDefault(a => a.Id == id)?.Name
                ?? _data.Accounts.FirstOrDefault(a => a.Id == "A2")?.Name
                ?? AccountNames.FirstOrDefault()
                ?? "";
        }

        [ObservableProperty]
        private string _receiveAccount = "";

        [ObservableProperty] private string _receiveReference = "";

        public bool ReceiveOpen => ReceiveNo != null;

        public string ReceiveWho
        {
            get
            {
                var inv = _data.Invoices.FirstOrDefault(i => i.No == ReceiveNo);
                if (inv == null) return "";
                var party = _data.Parties.FirstOrDefault(p => p.Id == inv.PartyId);
                return $"{inv.No} · {party?.Name ?? "Walk-in"} · {Engine.Rs(inv.Due)} due";
            }
        }

        /// <summary>The modes a payment can come in by.</summary>
        public List<string> ReceiveModes { get; } = ["cash", "upi", "card", "bank", "cheque"];

        public List<string> AccountNames => _data.Accounts.Select(a => a.Name).ToList();

        [RelayCommand]
        public void AskReceive(string no)
        {
            var inv = _data.Invoices.FirstOrDefault(i => i.No == no);
            if (_money == null || inv == null) return;
            if (inv.Status != "active" || inv.Due <= 0)
            { _say("Nothing is due on " + no, ToastKind.Bad); return; }

            // The amount is pre-filled with the full balance, so settling the whole bill is a
            // single confirm.
            ReceiveAmount = inv.Due;
            ReceiveReference = "";
            ReceiveMode = "cash";
            OnReceiveModeChanged(ReceiveMode);   // same mode → ReceiveAccount does not change, so a second bill would keep the last account
            ReceiveNo = no;
        }

        [RelayCommand]
        public void CloseReceive() => ReceiveNo = null;

        /// <summary>A refusal the screen shows back to whoever was receiving.</summary>
        private static bool Refusal(Exception e) =>
            e is InvalidOperationException or NotSavedException or NotAllowedException;

        [RelayCommand]
        public void ConfirmReceive()
        {
            var inv = _data.Invoices.FirstOrDefault(i => i.No == ReceiveNo);
            if (_money == null || inv == null) return;
            if (ReceiveAmount <= 0) { _say("How much came in?", ToastKind.Bad); return; }
            // The half-paisa margin absorbs double rounding, so receiving 100.00 against a due
            // stored as 99.999999 is still accepted.
            if (ReceiveAmount > inv.Due + 0.005)
            { _say("Only " + Engine.Rs(inv.Due) + " is due on " + inv.No, ToastKind.Bad); return; }

            // The account is found by its display name, and a name that matches no account posts
            // to A2.
            var account = _data.Accounts.FirstOrDefault(a => a.Name == ReceiveAccount)?.Id ?? "A2";

            try
            {
                // The amount is rounded to two places before posting, but the range checks above
                // used the unrounded value.
                _money.Receive(_data, inv.PartyId, Engine.R2(ReceiveAmount), account, ReceiveMode,
                    _user?.Name ?? "Owner", ReceiveReference.Trim(), againstInvoiceNo: inv.No);
            }
            catch (Exception e) when (Refusal(e))
            {
                _say(e.Message, ToastKind.Bad);
                return;
            }

            _say("Receipt of " + Engine.Rs(ReceiveAmount) + " recorded against " + inv.No, ToastKind.Good);
            ReceiveNo = null;
            Refresh();
        }

        [RelayCommand]
        public void ConfirmCancel()
        {
            if (CancelNo == null) return;
            if (CancelReason.Trim().Length == 0) { _say("Please enter a cancellation reason", ToastKind.Bad); return; }

            // The number is captured before CancelNo is cleared, because clearing it closes the
            // dialog and the messages below still need it.
            var no = CancelNo;
            var ok = _billing.Cancel(_data, no, CancelReason.Trim(), _user?.Name ?? "Owner");
            CancelNo = null;

            // Refresh runs only on success; on failure the register is left exactly as it was.
            if (ok) { _say(no + " cancelled — stock and balances put back", ToastKind.Good); Refresh(); return; }

            // The model may have refused it between confirm and click — say why.
            if (BillingService.WhyItCannotBeCancelled(_data, no) is { } why) { _say(why, ToastKind.Bad); return; }
            _say(no + " could not be cancelled. It may already have been withdrawn — reopen the register and check.", ToastKind.Bad);
        }

        // ── Print ───────────────────────────────────────────────────────────

        [RelayCommand]
        public void View(string no) => Print(no);

        [ObservableProperty]
        private bool _printOpen;

        [ObservableProperty]
        private string _printTab = "a4";

        public List<FilterTab> PrintTabs { get; } = [new("a4", "A4 Tax Invoice"), new("thermal", "80mm Thermal")];

        public bool IsA4 => PrintTab == "a4";
        public bool IsThermal => PrintTab == "thermal";

        private void Rebuild()
        {
            // If the open document's bill no longer exists, the previous document stays on screen
            // unchanged.
            if (Doc == null) return;
            var inv = _data.Invoices.FirstOrDefault(i => i.No == Doc.No);
            if (inv == null) return;
            // This rebuilds the document with the newly chosen copy wording, so the preview and
            // the print show the same heading.
            Doc = PrintDoc.Build(inv, _data, CopyToPrint);
        }

        /// <summary>
        /// The three copy wordings a tax invoice can be printed with.
        /// </summary>
        public IReadOnlyList<string> CopyChoices { get; } =
            ["Original for buyer", "Duplicate for transporter", "Triplicate for supplier"];

        [ObservableProperty]
        private string? _copyToPrint = "Original for buyer";

        partial void OnCopyToPrintChanged(string? value) => Rebuild();

        public string PrintButtonLabel => IsA4 ? "Print A4 Invoice" : "Print Receipt";

        [ObservableProperty]
        private PrintDoc? _doc;

        public FrameworkElement? A4Preview => Doc == null ? null : InvoiceDesigns.A4(Doc, _data);

        public string PrintTitle => Doc == null ? "Print Invoice" : "Print Invoice — " + Doc.No;

        [RelayCommand]
        public void Print(string no)
        {
            var invoice = _data.Invoices.FirstOrDefault(i => i.No == no);
            if (invoice == null) return;

            // The document takes whichever copy wording was last chosen; it is not reset to the
            // original for each bill.
            Doc = PrintDoc.Build(invoice, _data, CopyToPrint);
            OnPropertyChanged(nameof(PrintTitle));
            // When PrintTab is already "a4" the setter raises no change, so the handler is called
            // by hand to keep the tab highlights and labels in step.
            PrintTab = "a4"; OnPrintTabChanged("a4");
            PrintOpen = true;
        }

        [RelayCommand]
        public void ChoosePrintTab(string tab) => PrintTab = tab;

        [RelayCommand]
        public void ClosePrint() => PrintOpen = false;

        [RelayCommand]
        public void SendToPrinter()
        {
            if (Doc == null) return;
            // A fresh element is built for the printer rather than handing over the one shown in
            // the preview.
            FrameworkElement v = IsA4 ? InvoiceDesigns.A4(Doc, _data) : new ThermalSheet { DataContext = Doc };

            try
            {
                // Copies is never below 1, even when the setting is zero, negative or missing. A
                // false result from Print raises no toast.
                if (PrintService.Print(v, "Invoice " + Doc.No, Math.Max(1, _data.Settings?.Invoice.Copies ?? 1)))
                    _say("Sent to printer", ToastKind.Good);
            }
            catch (Exception e)
            {
                _say("Could not print: " + e.Message, ToastKind.Bad);
            }
        }

        partial void OnPrintTabChanged(string value)
        {
            foreach (var t in PrintTabs) t.IsOn = t.Id == value;
            OnPropertyChanged(nameof(IsA4));
            OnPropertyChanged(nameof(IsThermal));
            OnPropertyChanged(nameof(PrintButtonLabel));
        }

        partial void OnDocChanged(PrintDoc? value) => OnPropertyChanged(nameof(A4Preview));

        // ── Send the bill out — to the customer, on paper or by mail ─────────

        /// <summary>
        /// The bill, cut to its PDF and addressed to the buyer on WhatsApp.
        ///
        /// It **opens** the chat rather than sending with no further say: a link
        /// cannot carry the attachment, so the file is saved and ready to drag in,
        /// and sending stays the shop's tap.
        /// </summary>
        [RelayCommand]
        public void SendWhatsApp(string no)
        {
            var inv = _data.Invoices.FirstOrDefault(i => i.No == no);
            if (inv == null) return;

            // 10 digits is an Indian mobile and gets the country code; anything
            // else is left as the dial string it is. No number on file is said,
            // not papered over with a blank chat.
            var party = _data.Parties.FirstOrDefault(p => p.Id == inv.PartyId);
            // A blank or digit-free mobile returns null, which stops the send here instead of
            // opening an empty chat.
            var number = WhatsAppNumber(party?.Mobile ?? "");
            if (number == null) { _say("This customer has no mobile number on file", ToastKind.Bad); return; }

            // Cut before the chat opens, so the file is ready to drag in the moment
            // WhatsApp pops up — and so a bill that could not be cut says so now.
            var path = Path.Combine(Path.GetTempPath(), "Invoice-" + FileSafe(inv.No) + ".pdf");
            try
            {
                // The original is the copy a customer keeps; the duplicate and
                // triplicate copies are for the transporter and the supplier.
                if (!PrintExport.ToPdf(inv, _data, "Original for buyer", path))
                { _say("Could not prepare the bill", ToastKind.Bad); return; }
            }
            catch (Exception e)
            {
                _say("Could not prepare the bill: " + e.Message, ToastKind.Bad);
                return;
            }

            // The text is escaped so spaces, ampersands or other symbols in the shop name cannot
            // break the query string. A missing company name simply drops out of the text.
            var text = Uri.EscapeDataString(
                _data.Company?.Name + " bill " + inv.No + ", amount " + Engine.Rs(inv.NetPayable));
            // The attachment is not part of the link, so only the prefilled text travels with it.
            if (Urls.Open("https://wa.me/" + number + "?text=" + text))
            { _say("WhatsApp opening — attach " + Path.GetFileName(path) + " from where it was just saved", ToastKind.Good); return; }

            _say("Could not open WhatsApp. The bill is saved at " + path, ToastKind.Bad);
        }

        /// <summary>
        /// The number a customer is written to on WhatsApp — digits only, with the
        /// country code. The shop keeps whatever it was told; this is the
        /// transformation for the one place it has to be a dialling string.
        /// A 10-digit Indian mobile gets 91; anything already carrying a country code is left alone.
        /// </summary>
        internal static string? WhatsAppNumber(string mobile)
        {
            // Only the digits are kept. For example, "98765 43210" becomes "919876543210", "+44 20
            // 7946 0018" becomes "442079460018", and an 11-digit number with a leading 0 is left
            // as it is.
            var digits = new string(mobile.Where(char.IsDigit).ToArray());
            if (digits.Length == 0) return null;
            return digits.Length == 10 ? "91" + digits : digits;
        }

        /// <summary>
        /// Each character that Windows does not allow in a file name becomes a dash, so
        /// "INV/24/001" becomes "INV-24-001".
        /// </summary>
        private static string FileSafe(string name) =>
            string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

        /// <summary>
        /// The bill, cut to its PDF and mailed to the buyer through the shop's own
        /// mail account.
        /// </summary>
        [RelayCommand]
        public async Task SendEmail(string no)
        {
            var inv = _data.Invoices.FirstOrDefault(i => i.No == no);
            if (inv == null) return;

            var mail = _data.Settings?.Email;
            if (mail == null || !mail.Configured)
            { _say("Email is not set up - add the shop's mail account in Settings first", ToastKind.Bad); return; }

            var party = _data.Parties.FirstOrDefault(p => p.Id == inv.PartyId);
            var to = party?.Email ?? "";
            if (to.Length == 0)
            { _say("This customer has no email address on file", ToastKind.Bad); return; }

            // This uses the same temp path as the WhatsApp send, so the two overwrite each other's
            // file for the same bill.
            var path = Path.Combine(Path.GetTempPath(), "Invoice-" + FileSafe(inv.No) + ".pdf");
            try
            {
                // The original is the copy a customer keeps; the duplicate and
                // triplicate copies are for the transporter and the supplier.
                if (!PrintExport.ToPdf(inv, _data, "Original for buyer", path))
                { _say("Could not prepare the bill", ToastKind.Bad); return; }
            }
            catch (Exception e)
            {
                _say("Could not prepare the bill: " + e.Message, ToastKind.Bad);
                return;
            }

            var company = _data.Company?.Name ?? "";
            // Failures come back as a result rather than an exception, so the toast below reports
            // them.
            var (ok, error) = await EmailService.Send(mail, to,
                company + " — bill " + inv.No,
                "Please find attached bill " + inv.No + ", amount " + Engine.Rs(inv.NetPayable) + ".\n\n" + company,
                path);

            _say(ok ? "Emailed to " + to : "Could not send: " + error, ok ? ToastKind.Good : ToastKind.Bad);
        }

        // ── Export ──────────────────────────────────────────────────────────

        /// <summary>
        /// The register as one CSV, one row per bill the filters leave.
        /// </summary>
        public bool MayExport => StaffGate.MayExport(_user);

        [RelayCommand]
        public void Export()
        {
            // Refused before the file is built, in the same words as everywhere else.
            if (!MayExport)
            { _say(StaffGate.Refusal(_user, "export the shop's data"), ToastKind.Bad); return; }
            // An empty result writes no file and shows no toast.
            if (_matched.Count == 0) return;

            var parties = _data.Parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            // Invariant culture keeps the decimal point, because a comma decimal separator would
            // split one amount into two CSV columns. "0.##" drops trailing zeros, so 12.50 is
            // written as 12.5.
            string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

            var csv = new StringBuilder();
            // This header order must match the value order in each row below.
            csv.AppendLine(string.Join(',',
                "Invoice No", "Date", "Status", "Customer", "Mobile", "GSTIN", "B2B",
                "Items", "Taxable", "CGST", "SGST", "IGST", "Net Payable", "Paid", "Due", "Salesperson"));

            foreach (var i in _matched)
            {
                var party = parties.GetValueOrDefault(i.PartyId);
                csv.AppendLine(string.Join(',',
                    Q(i.No), Q(i.Date), Q(i.Status), Q(party?.Name ?? i.PartyId), Q(party?.Mobile ?? ""), Q(i.Gstin),
                    i.B2b ? "Yes" : "No",
                    i.Lines.Count.ToString(),
                    Num(i.Taxable), Num(i.Cgst), Num(i.Sgst), Num(i.Igst),
                    Num(i.NetPayable), Num(Engine.R2(i.NetPayable - i.Due)), Num(i.Due),
                    Q(i.Salesperson)));
            }

            // The name is precise to the minute, so two exports in the same minute overwrite each
            // other.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                $"invoices-{DateTime.Now:yyyy-MM-dd-HHmm}.csv");
            // Encoding.UTF8 writes a byte-order mark, which lets spreadsheet programs read
            // non-ASCII names correctly.
            try { File.WriteAllText(file, csv.ToString(), Encoding.UTF8); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _say("Could not write " + file + " — " + e.Message, ToastKind.Bad); return; }
            _say($"{_matched.Count} invoices exported to {file}", ToastKind.Good);
        }

        /// <summary>
        /// Every field is quoted and any inner quote is doubled, so a"b becomes "a""b" and commas
        /// or line breaks inside a name stay within one field. A null value becomes an empty quoted
        /// field.
        /// </summary>
        internal static string Q(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

        // ── IHandleShortcuts ────────────────────────────────────────────────

        public bool Handle(Key key)
        {
            // Each Escape press closes one layer: the print dialog first, then the cancel dialog.
            if (key != Key.Escape) return false;
            if (PrintOpen) { ClosePrint(); return true; }
            if (CancelOpen) { KeepInvoice(); return true; }
            return false;
        }
    }

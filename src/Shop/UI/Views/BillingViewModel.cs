using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TellaLor.Shop.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TellaLor.Shop.UI.Views
{
    /// <summary>The billing screen.</summary>
    public sealed partial class BillingViewModel : ObservableObject, IHandleShortcuts
    {
        private readonly ShopData _data;
        private readonly CartRules _rules;
        private readonly BillingService _billing;
        private readonly ShopUser? _user;
        private readonly Action<string, ToastKind> _say;
        private readonly HeldBills _held;
        private readonly Action<Invoice, string>? _print;

        public ObservableCollection<CustomerMatch> CustomerMatches { get; } = new();

        /// <summary>True when a bill is being corrected rather than written.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCorrecting), nameof(CorrectingLine))]
        private string? _correcting;

        public bool IsCorrecting => _correcting != null;
        public string CorrectingLine => _correcting == null
            ? ""
            : "Changing bill " + _correcting + ". It keeps its number and its date; everything else is what you save now.";

        public IReadOnlyList<string> CopyChoices { get; } = ["Original for buyer", "Duplicate for transporter", "Triplicate for supplier"];
        [ObservableProperty] private string _copyToPrint = "Original for buyer";
        // "mobile" while the phone box's matches are showing, "name" while the name box's are.
        [ObservableProperty] private string _customerFocus = "";

        public ObservableCollection<Party> KnownCustomers { get; } = new();

        public ObservableCollection<BillLine> Lines { get; } = new();
        private Engine.Totals _totals = new();
        [ObservableProperty] private string _scanQuery = "";

        public ObservableCollection<Suggestion> Suggestions { get; } = new();
        public ObservableCollection<HeldBill> Held { get; } = new();
        [ObservableProperty] private string _catalogueSearch = "";

        [RelayCommand] public void ChooseBrand(string brand)
            => CatalogueBrand = brand ?? "";

        // Brand chips + counts across every item now on show.
        public ObservableCollection<BrandChip> CatalogueBrands { get; } = new();
        [ObservableProperty] private string _catalogueBrand = "";

        public ObservableCollection<CatalogueRow> CatalogueItems { get; } = new();
        // What is picked, keyed by item — so re-filtering the list keeps the picks.
        private readonly Dictionary<string, int> _picks = new();        // itemId → qty
        // Which line the swap box is opened against, and what it lists.
        [ObservableProperty] private bool _swapOpen;
        [ObservableProperty] private string _unitSearch = "";
        private int _swapIndex = -1;
        public ObservableCollection<SwapRow> SwapUnits { get; } = new();
        private List<StockUnit> _swapPool = new();
        public string SwapItemName { get; private set; } = "";
        public string SwapItemSub { get; private set; } = "";
        public bool SwapNothing => _swapPool.Count == 0;
        public bool SwapNoMatch => _swapPool.Count > 0 && SwapUnits.Count == 0;
        public string SwapNoMatchLine => "Nothing in stock matches “" + UnitSearch + "”.";

        // What the guard found sold below minimum, and the reason being asked for.
        [ObservableProperty] private bool _approvalOpen;
        [ObservableProperty] private string _approvalWhy = "";
        public ObservableCollection<BelowMinRow> BelowMinRows { get; } = new();

        // The camera box — a read from it goes through the same cart rules as a scanner.
        [ObservableProperty] private bool _cameraOpen;
        private TellaLor.Shop.UI.Camera.CameraReader? _camera;
        // Every camera found, whether one has been chosen yet, and the frame it shows.
        public System.Collections.ObjectModel.ObservableCollection<TellaLor.Shop.UI.Camera.CameraChoice> Cameras { get; } = new();
        [ObservableProperty] private TellaLor.Shop.UI.Camera.CameraChoice? _selectedCamera;
        [ObservableProperty] private System.Windows.Media.ImageSource? _cameraPreview;
        // A camera being asked for / found / gone, and why a try has stopped.
        [ObservableProperty] private string _cameraStatus = "";
        public bool CameraWaiting => CameraStatus.Length > 0;
        public bool ManyCameras => Cameras.Count > 1;
        // The light — only a camera that has one says so.
        [ObservableProperty] private bool _torchAvailable;
        [ObservableProperty] private string _torchLabel = "Light on";
        // What it read, newest first — so a wrong read can be seen and undone.
        public System.Collections.ObjectModel.ObservableCollection<string> Reads { get; } = new();
        public bool AnyReads => Reads.Count > 0;
        public string ReadsLabel => $"Read so far ({Reads.Count})";

        public BillingViewModel(ShopData data, CartRules rules, BillingService billing,
            ShopUser? user, Action<string, ToastKind> say, HeldBills held,
            Action<Invoice, string>? print = null, string? correcting = null)
        {
            _data = data;
            _rules = rules;
            _billing = billing;
            _user = user;
            _say = say;
            _held = held;
            _print = print;

            PayPills = BuildPills();
            Cart = FreshCart();

            // Asked for a bill to correct — it comes back up on the bill for changing.
            if (correcting != null && _data.Invoices.FirstOrDefault(i => i.No == correcting) is { } had)
            {
                var refused = BillingService.WhyItCannotBeCorrected(_data, had.No, _user);
                if (refused != null) _say(refused, ToastKind.Bad);
                else
                {
                    // Correcting is set before the cart is replaced, so IsCorrecting and the
                    // banner read true for the bill being loaded.
                    Correcting = had.No;
                    Cart = _rules.CartFor(had);
                    var buyer = CopyOf(_data.Parties.FirstOrDefault(p => p.Id == had.PartyId) ?? new Party());
                    // The bill starts from the state of its own place of supply, the one its tax
                    // was worked out for, not the party's state on file.
                    if (States.All.FirstOrDefault(s => had.PlaceOfSupply.EndsWith("(" + s.Code + ")")) is { } supplied)
                        (buyer.State, buyer.StateCode) = (supplied.Name, supplied.Code);
                    Buyer = WithShopState(buyer);
                    RebuildLines();
                }
            }

            Recalc();
            MarkPills();
            RefreshHeld();
        }

        [RelayCommand]
        public void StopCorrecting()
        {
            if (Correcting == null) return;
            Correcting = null;
            Cart = FreshCart();
            Recalc();
            MarkPills();
            // FreshCart replaced Buyer, and OnBuyerChanged told the wrapped name, mobile and state
            // boxes to read it again.
            OnPropertyChanged(nameof(Buyer));
            OnPropertyChanged(nameof(LinesOnBill));
            RefChanged();
        }

        public Company Company => Branches.BillFrom(_data, _data.Branch);

        // The shop block on the invoice and on everything printed — the branch's own, from the top of
        // the bill.
        public string ShopName => Company.Name.Length > 0 ? Company.Name : "Shop name";
        /// <summary>
        /// The first letter of the shop name, upper-cased. Blank when there is no name.
        /// </summary>
        public string ShopInitial => Company.Name.Length > 0 ? Company.Name[..1].ToUpperInvariant() : "";
        // Phone is typed digit by digit, so every keystroke refreshes the matches. The field that was
        // not typed into is left holding whatever the customer said.
        public string BuyerMobile { get => Buyer.Mobile; set {
            if (Buyer.Mobile == value) return;
            Buyer.Mobile = value ?? "";
            RefreshCustomerMatches("mobile");
            OnPropertyChanged(nameof(BuyerMobile));
            OnPropertyChanged(nameof(ShowBuyerDues));
            OnPropertyChanged(nameof(BuyerDuesLine));
        } }
        public string BuyerName { get => Buyer.Name; set {
            if (Buyer.Name == value) return;
            Buyer.Name = value ?? "";
            RefreshCustomerMatches("name");
            OnPropertyChanged(nameof(BuyerName));
            OnPropertyChanged(nameof(ShowBuyerDues));
            OnPropertyChanged(nameof(BuyerDuesLine));
        } }

        private bool _fillingBuyer;
        private int _customerAt = -1;
        public bool ShowMobileMatches => CustomerFocus == "mobile" && CustomerMatches.Count > 0;
        public bool ShowNameMatches => CustomerFocus == "name" && CustomerMatches.Count > 0;

        partial void OnCustomerFocusChanged(string value)
        {
            OnPropertyChanged(nameof(ShowMobileMatches));
            OnPropertyChanged(nameof(ShowNameMatches));
            CustomerKeysChanged();
        }

        /// <summary>The customers whose name, phone number, GSTIN or city holds <paramref name="field"/> as
        /// typed — walk-ins and suppliers left out. Nothing when nothing has been typed.</summary>
        private void RefreshCustomerMatches(string field)
        {
            if (_fillingBuyer) return;
            // Only the box being typed into is matched. The other box keeps whatever it held.
            string typed = (field == "mobile" ? Buyer.Mobile : Buyer.Name).Trim();
            CustomerMatches.Clear();
            if (typed.Length > 0)
            {
                // Suppliers, walk-ins and the customer already on the bill are left out. At most 8
                // rows are offered, in party-list order.
                foreach (Party p in _data.Parties
                    .Where(p => p.Type != "supplier" && !p.WalkIn && p.Id != Buyer.Id)
                    .Where(p => ($"{p.Name} {p.Mobile} {p.Gstin} {p.City}")
                        .Contains(typed, StringComparison.OrdinalIgnoreCase))
                    .Take(8))
                {
                    CustomerMatches.Add(new CustomerMatch
                    {
                        Id = p.Id,
                        Name = p.Name.Length > 0 ? p.Name : "(no name)",
                        Mobile = p.Mobile.Length > 0 ? p.Mobile : "—",
                        Due = p.Balance > 0.5 ? "· " + Engine.Rs(p.Balance) + " due" : "",
                    });
                }
            }
            CustomerFocus = field;
            // Any new list starts with nothing highlighted, so Enter cannot take a row the user
            // has not arrowed to.
            _customerAt = -1;
            OnPropertyChanged(nameof(ShowMobileMatches));
            OnPropertyChanged(nameof(ShowNameMatches));
            CustomerKeysChanged();
        }

        /// <summary>A clicked or arrowed match, filled in as the buyer of this bill.</summary>
        [RelayCommand]
        public void PickCustomer(CustomerMatch match)
        {
            if (match == null) return;
            Party? found = _data.Parties.FirstOrDefault(p => p.Id == match.Id);
            if (found == null) return;
            // While this flag is set, RefreshCustomerMatches returns at once, so filling in the
            // buyer does not reopen the match list. The finally clears it even if the copy throws.
            _fillingBuyer = true;
            try
            {
                Buyer = WithShopState(CopyOf(found));
                // The cart's party follows the pick straight away, so a bill held or saved from
                // here carries this customer.
                Cart.PartyId = found.Id;
            }
            finally { _fillingBuyer = false; }
            CustomerMatches.Clear();
            CustomerFocus = "";
            _customerAt = -1;
            OnPropertyChanged(nameof(BuyerMobile));
            OnPropertyChanged(nameof(BuyerName));
            OnPropertyChanged(nameof(ShowMobileMatches));
            OnPropertyChanged(nameof(ShowNameMatches));
            CustomerKeysChanged();
            // The state turns the tax between CGST/SGST and IGST.
            Recalc();
        }

        /// <summary>The list closed by hand, without a customer having been picked.</summary>
        [RelayCommand]
        public void CloseCustomerMatches()
        {
            CustomerFocus = "";
            Highlight(-1);
        }

        public bool CustomerListOpen => ShowMobileMatches || ShowNameMatches;

        /// <summary>Which match the arrow keys have reached, so Enter can take exactly the row the
        /// screen shows as chosen.</summary>
        private void Highlight(int index)
        {
            _customerAt = index;
            // Every row is repainted, so only the one at index stays lit. Passing -1 lights none.
            for (int i = 0; i < CustomerMatches.Count; i++) CustomerMatches[i].IsHighlighted = i == index;
        }

        [RelayCommand(CanExecute = nameof(CustomerListOpen))]
        public void NextCustomer() { Step(1); }

        [RelayCommand(CanExecute = nameof(CustomerListOpen))]
        public void PreviousCustomer() { Step(-1); }

        private void Step(int by)
        {
            if (CustomerMatches.Count == 0) return;
            // With nothing highlighted, down goes to the first row and up to the last. Otherwise
            // the index wraps around. With 5 matches, down from 4 gives (4+1+5)%5 = 0, and up from
            // 0 gives (0-1+5)%5 = 4.
            int next = _customerAt < 0
                ? (by > 0 ? 0 : CustomerMatches.Count - 1)
                : (_customerAt + by + CustomerMatches.Count) % CustomerMatches.Count;
            Highlight(next);
        }

        /// <summary>Enter on a highlighted match takes that customer, as though it had been clicked;
        /// with nothing highlighted the command is not available.</summary>
        [RelayCommand(CanExecute = nameof(CanPickHighlightedCustomer))]
        public void PickHighlightedCustomer()
        {
            // The bounds are checked again in case the list changed after the command was enabled.
            if (_customerAt < 0 || _customerAt >= CustomerMatches.Count) return;
            PickCustomer(CustomerMatches[_customerAt]);
        }
        public bool CanPickHighlightedCustomer => CustomerListOpen
            && _customerAt >= 0 && _customerAt < CustomerMatches.Count;

        private void CustomerKeysChanged()
        {
            OnPropertyChanged(nameof(CustomerListOpen));
            // The arrow and Enter commands depend on the list being open, so their availability is
            // refreshed with it.
            NextCustomerCommand.NotifyCanExecuteChanged();
            PreviousCustomerCommand.NotifyCanExecuteChanged();
            PickHighlightedCustomerCommand.NotifyCanExecuteChanged();
        }
        public System.Windows.Media.ImageSource? ShopLogo => Images.FromBase64(Company.Logo);
        public bool HasLogo => ShopLogo != null;
        public string Tagline => Company.Tagline.ToUpperInvariant();
        // City and PIN together, and any part left blank left out of it rather than leaving a
        // stray "—".
        public string AddressLine
        {
            get
            {
                // Both parts join with a dash. One alone is used as it stands. "Pune" and "411001"
                // give "Pune – 411001".
                string cityPin = Company.City.Length > 0 && Company.Pin.Length > 0
                    ? Company.City + " – " + Company.Pin
                    : Company.City + Company.Pin;
                var parts = new[] { Company.Address, cityPin, Company.District, Company.State }
                    .Where(p => p.Trim().Length > 0);
                string line = string.Join("  ✱  ", parts);
                // With every part blank, the placeholder is shown.
                return line.Length > 0 ? line : "Shop address";
            }
        }
        public string GstLine
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                if (Company.Gstin.Length > 0) parts.Add("GSTIN " + Company.Gstin);
                if (Company.State.Length > 0)
                    parts.Add(Company.StateCode.Length > 0
                        ? $"State: {Company.State} ({Company.StateCode})"
                        : "State: " + Company.State);
                if (Company.Mobile.Length > 0) parts.Add("Mobile " + Company.Mobile);
                return parts.Count > 0
                    ? string.Join("  ·  ", parts)
                    : "GSTIN, state and phone — add them in Settings";
            }
        }
        /// <summary>
        /// One term per line of text. Blank lines are dropped.
        /// </summary>
        public System.Collections.Generic.List<string> Terms =>
            Company.Terms.Split('\n').Where(t => t.Trim().Length > 0).ToList();
        public string Declaration => Company.Declaration;
        /// <summary>
        /// Split on the em dash, with each piece trimmed and empty pieces dropped.
        /// </summary>
        public System.Collections.Generic.List<string> Strip =>
            Company.Strip.Split('—').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        [ObservableProperty] private Party _buyer = new();

        partial void OnBuyerChanged(Party value)
        {
            // The name and mobile boxes are bound to wrapped properties of the buyer.
            OnPropertyChanged(nameof(BuyerName));
            OnPropertyChanged(nameof(BuyerMobile));
            OnPropertyChanged(nameof(BuyerState));
            OnPropertyChanged(nameof(InterState));
            OnPropertyChanged(nameof(TaxApplied));
            OnPropertyChanged(nameof(ShowBuyerDues));
            OnPropertyChanged(nameof(BuyerDuesLine));
        }

        /// <summary>
        /// Both state codes must be set to count as interstate. A blank code on either side makes
        /// the bill local.
        /// </summary>
        public bool InterState =>
            !string.IsNullOrWhiteSpace(Company.StateCode) &&
            !string.IsNullOrWhiteSpace(Buyer.StateCode) &&
            Buyer.StateCode != Company.StateCode;

        public string TaxApplied => InterState ? "IGST" : "CGST + SGST";

        /// <summary>The tax label every bill leans on — CGST/SGST for a local sale, IGST across a state
        /// line — is a guess until the shop's own state is actually set. A shop that never has it set
        /// charges every bill as a local sale, whatever state the buyer is in.</summary>
        public bool ShopStateMissing => string.IsNullOrWhiteSpace(Company.StateCode);

        public string ShopStateMissingNote =>
            "Your shop's own state is not set, so every bill is charged as a local sale. Set it in Settings → Shop Profile → Registered State to charge IGST outside it.";

        // The header's date field — the cart's own yyyy-MM-dd, shown as dd/MM/yyyy and written back
        // through a date picker.
        public DateTime? BillDate
        {
            get => Engine.Parse(Cart.Date);
            set
            {
                // A cleared date becomes today, so the cart never holds a blank date.
                Cart.Date = value.HasValue ? Engine.Iso(value.Value) : Engine.Today;
                OnPropertyChanged(nameof(BillDate));
                OnPropertyChanged(nameof(BillDateText));
            }
        }
        public string BillDateText => Engine.Dmy(Cart.Date);

        /// <summary>Every Indian state and union territory, for the buyer's state box. Picking one
        /// sets the name and code together — see <see cref="BuyerState"/>.</summary>
        public System.Collections.Generic.IReadOnlyList<IndianState> StateChoices => States.All;

        /// <summary>The buyer's state, as one pick rather than a free-typed name and separately a free-typed
        /// code. Keyed off the saved code first (the case every existing customer already has), falling back
        /// to the name for a code that does not match the table at all, and writes both back together so they
        /// can never disagree again.</summary>
        public IndianState? BuyerState
        {
            get
            {
                // The saved code is looked up first. The name, matched without regard to case, is
                // used only when no state has that code.
                return States.All.FirstOrDefault(s => s.Code == Buyer.StateCode)
                    ?? States.All.FirstOrDefault(s => string.Equals(s.Name, Buyer.State, StringComparison.OrdinalIgnoreCase));
            }
            set
            {
                // A null pick is ignored, so clearing the box leaves the state the buyer already
                // had.
                if (value == null) return;
                Buyer.State = value.Name;
                Buyer.StateCode = value.Code;
                // The state decides between CGST/SGST and IGST, so the totals are worked out again
                // before the labels are refreshed.
                Recalc();
                OnPropertyChanged(nameof(BuyerState));
                OnPropertyChanged(nameof(InterState));
                OnPropertyChanged(nameof(TaxApplied));
            }
        }

        // ---------- Choices ----------
        // The people named on every bill and every report.
        public List<Salesperson> Salespersons => _data.Salespersons;
        public List<FinanceCompany> Finance => _data.Finance;

        // ---------- The bill in hand ----------
        public Cart Cart { get; private set; }

        private Cart FreshCart()
        {
            // The buyer comes from the default customer in the settings if that party exists.
            // Failing that, from the first walk-in. Failing both, from an empty party.
            Party? def = _data.Parties.FirstOrDefault(p => p.Id == _data.Settings?.Pos.DefaultCustomer)
                      ?? _data.Parties.FirstOrDefault(p => p.WalkIn)
                      ?? new Party();
            // A copy is taken so that edits on the screen do not touch the stored party until the
            // save. It is filled in before it becomes Buyer, so the boxes read it whole.
            var buyer = CopyOf(def);
            // A walk-in is a nameless bill.
            if (buyer.WalkIn)
            {
                buyer.Name = "";
                buyer.Mobile = "";
                buyer.Address = "";
                buyer.City = "";
                buyer.Pin = "";
                buyer.Gstin = "";
            }
            Buyer = WithShopState(buyer);

            var c = new Cart { PartyId = Buyer.Id, Date = Engine.Today };
            // Only the first word of the signed-in user's name goes on the bill. With no user, it
            // is blank.
            c.Salesperson   = _user?.Name.Split(' ')[0] ?? "";
            // The first finance company is preselected, so the finance tile always has a company
            // to name when one exists.
            c.FinanceId     = _data.Finance.FirstOrDefault()?.Id ?? "";
            c.FinanceCo     = _data.Finance.FirstOrDefault()?.Name ?? "";
            // Lines is cleared here, so every caller that takes a fresh cart also empties the
            // shown bill.
            Lines.Clear();
            return c;
        }

        private Party WithShopState(Party buyer)
        {
            // A customer who never had a state of their own gets the shop's own state by default. One
            // already on file, even for a customer who is physically in a different state, is left exactly as
            // typed on the customer.
            if (buyer.StateCode.Trim().Length == 0 && Company.StateCode.Trim().Length > 0)
            {
                buyer.State = Company.State;
                buyer.StateCode = Company.StateCode;
            }
            return buyer;
        }

        private static Party CopyOf(Party p) => new()
        {
            Id = p.Id, Type = p.Type, Name = p.Name, Mobile = p.Mobile,
            Address = p.Address, City = p.City, Pin = p.Pin,
            State = p.State, StateCode = p.StateCode, Gstin = p.Gstin,
            Opening = p.Opening, Balance = p.Balance, CreditLimit = p.CreditLimit,
            WalkIn = p.WalkIn, Draft = p.Draft,
        };

        private Party ResolveBuyer()
        {
            string name = Buyer.Name.Trim();
            string typedMobile = Buyer.Mobile.Trim();

            // The same party still named and numbered as it was when picked — write to that record rather
            // than adding another. The name check and the number check have to agree together.
            Party? picked = _data.Parties.FirstOrDefault(p => p.Id == Buyer.Id);
            // Both the trimmed name (case ignored) and the trimmed number (exact) must still match
            // the picked record. Editing either one stops this branch.
            if (picked != null
                && string.Equals(picked.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(picked.Mobile.Trim(), typedMobile, StringComparison.Ordinal))
                return picked;

            // Typing a phone number that is already on a named customer's record attaches the sale to that
            // record instead of forking a second one.
            if (typedMobile.Length > 0)
            {
                // Only records of type "customer" that are not walk-ins are matched by number, and
                // the first one found wins.
                Party? byNumber = _data.Parties.FirstOrDefault(p =>
                    p.Type == "customer" && !p.WalkIn && string.Equals(p.Mobile.Trim(), typedMobile, StringComparison.Ordinal));
                if (byNumber != null) return byNumber;
            }

            // A bill with neither a name nor a number keeps the party it was picked with, no record made.
            if (name.Length == 0 && typedMobile.Length == 0 && picked != null) return picked;

            var added = CopyOf(Buyer);
            // A new record takes its id from MastersService and always starts with a zero opening
            // and zero balance, whatever the copied buyer held.
            added.Id = MastersService.NextPartyId(_data, "customer");
            added.Type = "customer";
            // With only a number typed, the new record is named "Customer".
            added.Name = name.Length > 0 ? name : "Customer";
            added.WalkIn = false;
            added.Opening = 0;
            added.Balance = 0;
            _data.Parties.Add(added);
            return added;
        }
        public string Taxable => Engine.Fmt(_totals.Taxable, true);
        public string Cgst => Engine.Fmt(_totals.Cgst, true);
        public string Sgst => Engine.Fmt(_totals.Sgst, true);
        public string Igst => Engine.Fmt(_totals.Igst, true);
        public string RoundOff => Engine.Fmt(_totals.RoundOff, true);
        // Each tax column's own heading names the one rate its line items all carry between them —
        // "CGST 9%" when every line is 18% overall — rather than a generic "CGST", and falls back to
        // plain CGST/SGST/IGST when the bill mixes rates.
        public string CgstLabel => HalfRateLabel("CGST");
        public string SgstLabel => HalfRateLabel("SGST");
        public string IgstLabel => WholeRateLabel("IGST");

        /// <summary>Half the bill's single rate, labelled — "CGST 9%", from a whole-18% bill. Plain "CGST"
        /// when the bill does not carry exactly one rate between all of its lines.</summary>
        private string HalfRateLabel(string tax)
        {
            if (OneRate is not { } r) return tax;
            // Half the slab, with up to two decimals in invariant culture. 18 gives "CGST 9%", and
            // 5 gives "CGST 2.5%".
            return $"{tax} {(r / 2.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%";
        }
        /// <summary>The whole rate, labelled — "IGST 18%" — same fallback rule as <see cref="HalfRateLabel"/>.</summary>
        private string WholeRateLabel(string tax)
        {
            if (OneRate is not { } r) return tax;
            return $"{tax} {r.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%";
        }

        /// <summary>The one GST slab every line on this bill carries between them, or <c>null</c> when the
        /// lines mix rates — that case keeps the plain CGST/SGST/IGST column heading.</summary>
        private double? OneRate
        {
            get
            {
                // Lines whose item is not found, or has no rate, are left out of the count. A bill
                // whose known items share one rate still gets a labelled heading.
                var rates = Cart.Lines
                    .Select(l => _data.Items.FirstOrDefault(i => i.Id == l.ItemId)?.TaxRate)
                    .Where(r => r.HasValue)
                    .Select(r => r!.Value)
                    .Distinct()
                    .ToList();
                return rates.Count == 1 ? rates[0] : null;
            }
        }
        public string GrandTotal => Engine.Fmt(_totals.NetPayable);
        public string GrandTotalRs => Engine.Rs(_totals.NetPayable);
        public string InWords => Engine.Words(_totals.NetPayable);
        public bool HasLines => Lines.Count > 0;
        public bool IsEmpty => Lines.Count == 0;

        public bool ShowLineDisc => _data.Settings?.Pos.LineDiscountBox ?? true;
        public bool ShowCopyToPrint => _data.Settings?.Pos.ShowCopyToPrint ?? true;
        public bool ShowBillDisc => _data.Settings?.Pos.BillDiscount ?? false;
        public bool ShowSalesperson => _data.Settings?.Features.SalespersonOnBill ?? true;
        public bool ShowOtherCharges => _data.Settings?.Pos.ShowOtherCharges ?? true;

        public bool ShowExchange => _data.Settings?.Features.Exchange ?? false;

        // Shown when an exchange is on file at all, even with no amount to deduct.
        public bool ShowExchangeNote => ShowExchange && (Cart.Exchange > 0 || !string.IsNullOrEmpty(Cart.ExchangeNote));

        /// <summary>Bill discount typed against the taxable total. Cleared reads 0.</summary>
        public string BillDiscAmount
        {
            get => Cart.BillDisc > 0 ? Engine.Fmt(Cart.BillDisc) : "";
            // Commas are stripped before parsing, so "1,200" reads 1200. Negative input reads 0,
            // and so does anything unparsable.
            set { Cart.BillDisc = double.TryParse(value?.Replace(",", ""), out var n) ? Math.Max(0, n) : 0; Recalc(); }
        }

        /// <summary>Toll, hamali, anything printed beside the total but outside the tax. Cleared reads 0.</summary>
        public string OtherChargesAmount
        {
            get => Cart.OtherCharges > 0 ? Engine.Fmt(Cart.OtherCharges) : "";
            // Same parsing rule as the bill discount: commas stripped, negative or unparsable
            // reads 0.
            set { Cart.OtherCharges = double.TryParse(value?.Replace(",", ""), out var n) ? Math.Max(0, n) : 0; Recalc(); }
        }

        /// <summary>An old product brought in for part-exchange. Cleared reads 0.</summary>
        public string ExchangeAmount
        {
            get => Cart.Exchange > 0 ? Engine.Fmt(Cart.Exchange) : "";
            // Same parsing rule as the bill discount: commas stripped, negative or unparsable
            // reads 0.
            set { Cart.Exchange = double.TryParse(value?.Replace(",", ""), out var n) ? Math.Max(0, n) : 0; Recalc(); }
        }
        public string ExchangeNoteText { get => Cart.ExchangeNote; set => Cart.ExchangeNote = value ?? ""; }

        public bool ShowBuyerDues =>
            (_data.Settings?.Pos.ShowCustomerDues ?? true) &&
            !Buyer.WalkIn &&
            (!string.IsNullOrWhiteSpace(Buyer.Mobile) || !string.IsNullOrWhiteSpace(Buyer.Name));
        public string BuyerDuesLine => Buyer.CreditLimit > 0
            ? $"Owes {Engine.Rs(Buyer.Balance)} of a {Engine.Rs(Buyer.CreditLimit)} credit limit"
            : $"Owes {Engine.Rs(Buyer.Balance)} · no credit limit set";

        /// <summary>A line's discount as typed, held under the cashier's cap by the cart rules.</summary>
        internal void SetDiscount(CartLine line, double disc)
        {
            Report(_rules.SetLineDiscount(Cart, Cart.Lines.IndexOf(line), disc, _user));
            Recalc();
        }

        // ---------- Recalculation ----------
        public void Recalc()
        {
            // Order matters. The totals are worked out first, then the payments are brought into
            // line with the new net payable. Each line's amount is then copied across by position,
            // so the totals' lines must stand in the same order as the cart's lines. The loop
            // stops at whichever list is shorter.
            _totals = Engine.Calc(_rules.ToDraft(Cart, InterState));
            _rules.SyncPayments(Cart, _totals.NetPayable);

            // Keep each line's shown amount in step.
            for (int i = 0; i < Lines.Count && i < _totals.Lines.Count; i++)
                Lines[i].Amount = Engine.Fmt(_totals.Lines[i].Total);

            OnPropertyChanged(nameof(BillDateText));
            OnPropertyChanged(nameof(Taxable));
            OnPropertyChanged(nameof(Cgst));
            OnPropertyChanged(nameof(Sgst));
            OnPropertyChanged(nameof(Igst));
            OnPropertyChanged(nameof(RoundOff));
            OnPropertyChanged(nameof(CgstLabel));
            OnPropertyChanged(nameof(SgstLabel));
            OnPropertyChanged(nameof(IgstLabel));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(GrandTotalRs));
            OnPropertyChanged(nameof(InWords));
            OnPropertyChanged(nameof(HasLines));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(InterState));
            OnPropertyChanged(nameof(TaxApplied));
            OnPropertyChanged(nameof(AmountReceived));
            OnPropertyChanged(nameof(AmountReceivedReadOnly));
            OnPropertyChanged(nameof(AmountReceivedLabel));
            OnPropertyChanged(nameof(ShowAmountLeft));
            OnPropertyChanged(nameof(AmountLeftLine));
            OnPropertyChanged(nameof(BalanceLabel));
            OnPropertyChanged(nameof(BalanceRs));
            OnPropertyChanged(nameof(Instalment));
            OnPropertyChanged(nameof(BillDiscAmount));
            OnPropertyChanged(nameof(OtherChargesAmount));
            OnPropertyChanged(nameof(ExchangeAmount));
            OnPropertyChanged(nameof(ExchangeNoteText));
            OnPropertyChanged(nameof(ShowExchangeNote));
            OnPropertyChanged(nameof(ShowBuyerDues));
            OnPropertyChanged(nameof(BuyerDuesLine));
            OnPropertyChanged(nameof(SelectedFinance));
            OnPropertyChanged(nameof(Tenures));
            OnPropertyChanged(nameof(EmiMonths));
            OnPropertyChanged(nameof(EmiMonthsText));
            OnPropertyChanged(nameof(FinanceEmi));
            OnPropertyChanged(nameof(FinanceExtra));
        }

        partial void OnScanQueryChanged(string value)
        {
            Suggestions.Clear();
            string q = value.Trim().ToLowerInvariant();
            if (q.Length == 0) return;

            var list = new System.Collections.Generic.List<Suggestion>();

            // A number typed in — the start of an IMEI counts, since a phone box is rarely keyed in
            // full. Four digits is the least looked up.
            if (q.Length >= 4 && q.All(char.IsDigit))
                foreach (var u in _data.StockUnits.Where(
                        u => (u.Imei1.Length > 0 && u.Imei1.StartsWith(q)) ||
                             (u.Imei2.Length > 0 && u.Imei2.StartsWith(q)))
                             .OrderByDescending(u => u.Status == "in_stock"))
                    list.Add(Describe(u));

            // Any serial holding what was typed, each piece once.
            foreach (var u in _data.StockUnits
                .Where(u => u.Serial.Length > 0 && u.Serial.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(u => u.Status == "in_stock"))
                if (!list.Any(f => f.UnitId == u.Id)) list.Add(Describe(u));

            foreach (var i in _data.Items.Where(i => i.Active && i.Id != BillingService.ExchangeItemId &&
                $"{i.Name} {i.Brand} {i.Variant} {i.Model} {i.Barcode}".Contains(q, StringComparison.OrdinalIgnoreCase)))
                list.Add(new Suggestion(i.Name, i.Brand + " · " + i.Variant,
                                        Engine.Rs(i.SaleRate), null, i.Id));

            // The 8-row cap applies after all three searches, in that order. Piece matches can
            // therefore push item matches off the list.
            foreach (var s in list.Take(8)) Suggestions.Add(s);
        }

        private Suggestion Describe(StockUnit u)
        {
            Item? item = _data.Items.FirstOrDefault(i => i.Id == u.ItemId);
            string number = u.Imei1.Length > 0 ? u.Imei1 : u.Serial;
            return new Suggestion(item?.Name ?? "Item",
                                  number + " · " + (u.Status == "in_stock" ? "in stock" : u.Status),
                                  Engine.Rs(item?.SaleRate ?? 0), u.Id, u.ItemId);
        }

        // ---------- Actions ----------
        [RelayCommand]
        public void Take(Suggestion s)
        {
            if (s == null) return;
            // A suggestion that names a piece adds that piece. One without a piece adds the item
            // by its id.
            var o = s.UnitId != null ? TakeUnit(s.UnitId) : _rules.AddItem(Cart, s.ItemId);
            Report(o);
            if (o.Ok) { RebuildLines(); ScanQuery = ""; }
        }

        /// <summary>Adds one specific unit, and says why when it cannot take it.</summary>
        private CartRules.Outcome TakeUnit(string unitId)
        {
            StockUnit? unit = _data.StockUnits.FirstOrDefault(u => u.Id == unitId);
            if (unit == null) return new(false, "That unit is gone", CartRules.ToastLevel.Bad);
            // A sold piece is refused here, before the cart rules see it. The message carries the
            // invoice it went on.
            if (unit.Status == "sold")
                return new(false, "That number was already sold on " + unit.InvoiceNo,
                    CartRules.ToastLevel.Bad);
            // Any other piece not on the shelf (damaged, written off, back with the supplier) is
            // refused as CartRules.Scan refuses it.
            if (unit.Status != "in_stock")
                return new(false, "That number is not in stock (" + unit.Status + ")", CartRules.ToastLevel.Bad);
            return _rules.AddUnit(Cart, unit);
        }

        [RelayCommand]
        public void Scan()
        {
            // Enter takes the top match.
            if (Suggestions.Count > 0) { Take(Suggestions[0]); return; }
            var o = _rules.Scan(Cart, ScanQuery);
            Report(o);
            if (o.Ok) { RebuildLines(); ScanQuery = ""; }
        }

        [RelayCommand]
        public void RemoveLine(BillLine line)
        {
            if (line == null) return;
            int idx = Lines.IndexOf(line);
            if (idx < 0) return;
            // The position in Lines is the position in Cart.Lines, because RebuildLines makes
            // exactly one BillLine per cart line, in order.
            Cart.Lines.RemoveAt(idx);
            RebuildLines();
        }

        // ---------- Lines on the bill ----------
        /// <summary>Cart lines are plain data; <see cref="BillLine"/> adds what the bill shows for each.
        /// Rebuilt rather than mutated so the bill and the strip never disagree.</summary>
        private void RebuildLines()
        {
            Lines.Clear();
            foreach (var line in Cart.Lines)
            {
                Item? item = _data.Items.FirstOrDefault(i => i.Id == line.ItemId);
                // A line shows only its first piece's number.
                StockUnit? unit = line.UnitIds.Count > 0
                    ? _data.StockUnits.FirstOrDefault(u => u.Id == line.UnitIds[0]) : null;

                Lines.Add(new BillLine(this, line)
                {
                    Brand     = item?.Brand ?? "—",
                    Model     = item?.Model + " — " + item?.Name,
                    Variant   = string.IsNullOrEmpty(item?.Variant) ? "—" : item!.Variant,
                    Hsn       = item?.Hsn ?? "",
                    TaxLabel  = item == null || item.TaxRate <= 0 ? "" : $"GST {item.TaxRate:0.##}%",
                    Warranty  = $"{item?.Warranty ?? 0} months",
                    Tracked   = item?.Tracking != "qty",
                    NumberLabel = item?.Tracking == "serial" ? "Serial no." : "IMEI no.",
                    Imei1     = unit == null ? "—" : unit.HasNumber ? unit.Number : "",
                    Imei2     = unit?.Imei2 ?? "",
                    UnitId    = unit?.Id ?? "",
                    NeedsNumber = unit != null && !unit.HasNumber,
                });
            }
            Recalc();
        }

        // ---------- Payment pills ----------
        /// <summary>Cash, UPI and card always; cheque, credit and finance as the settings allow.</summary>
        public List<PayPill> PayPills { get; }

        private List<PayPill> BuildPills()
        {
            var f = _data.Settings?.Features;
            var pills = new List<PayPill>
            {
                new("cash",   "Cash"),
                new("upi",    "UPI"),
                new("card",   "Card"),
            };
            if (f?.ChequeSale  ?? true) pills.Add(new("cheque", "Cheque"));
            if (f?.CreditSale  ?? true) pills.Add(new("credit", "Credit"));
            if (f?.EmiSale     ?? true) pills.Add(new("finance", "Finance"));
            return pills;
        }

        /// <summary>Which single pill the state of the cart says is active.</summary>
        public string ActivePill => Cart.Settle == "emi" ? "finance"
                                  : Cart.Settle == "partial" ? "credit"
                                  : Cart.Mode;

        [RelayCommand]
        public void ChoosePill(string id)
        {
            // The cheque check runs before the payment terms change, so a refused cheque leaves
            // the cart as it was.
            var chequeOk = _rules.ChequeAllowed(id);
            if (!chequeOk.Ok) { Report(chequeOk); return; }

            string settle = id switch
            {
                "credit"  => "partial",
                "finance" => "emi",
                _         => "full",
            };
            var o = _rules.SetSettle(Cart, settle, Buyer, _totals.NetPayable);
            Report(o);
            if (!o.Ok) return;

            // Credit and finance bills record their money taken now as cash. A full-payment bill
            // drops any part payment typed earlier.
            Cart.Mode = settle == "full" ? id : "cash";
            if (settle == "full") Cart.Now = 0;
            Recalc();
            MarkPills();
            OnPropertyChanged(nameof(OnFinance));
            RefChanged();
        }

        // The reference box under the payment tiles: one box whose label and note follow whichever
        // payment is on — the loan/application ID on the finance tile, the UTR for UPI, the approval
        // code for a card, the cheque number for a cheque, the N-/T- reference for NEFT/RTGS/IMPS —
        // and nothing at all for plain cash, the one method with no reference to give.
        public bool ShowPayRef => OnFinance || Cart.Mode is "upi" or "card" or "cheque" or "bank";
        // On the cloud edition the finance ID box is left off; every other reference box shows wherever
        // ShowPayRef does.
        public bool ShowPayRefBox => ShowPayRef && (!OnFinance || !Edition.IsCloud);
        public string PayRefLabel => OnFinance ? "Loan / application ID"
            : Cart.Mode switch
            {
                "upi"    => "UPI reference (UTR)",
                "card"   => "Approval / AUTH code",
                "cheque" => "Cheque number",
                "bank"   => "NEFT / IMPS reference",
                _        => "Reference",
            };
        public string PayRefHint => OnFinance ? "e.g. BFL-9920881"
            : Cart.Mode switch
            {
                "upi"    => "e.g. 622104779831",
                "card"   => "e.g. AUTH-778213",
                "cheque" => "e.g. 004471",
                "bank"   => "e.g. N123456789",
                _        => "",
            };
        public string PayRef
        {
            get => OnFinance ? Cart.Ref.FinanceRef
                : Cart.Mode switch
                {
                    "upi"    => Cart.Ref.Upi,
                    "card"   => Cart.Ref.CardAuth,
                    "cheque" => Cart.Ref.ChequeNo,
                    "bank"   => Cart.Ref.BankRef,
                    _        => "",
                };
            set
            {
                string v = (value ?? "").Trim();
                if (OnFinance) Cart.Ref.FinanceRef = v;
                else switch (Cart.Mode)
                {
                    case "upi":    Cart.Ref.Upi = v; break;
                    case "card":   Cart.Ref.CardAuth = v; break;
                    case "cheque": Cart.Ref.ChequeNo = v; break;
                    case "bank":   Cart.Ref.BankRef = v; break;
                }
                OnPropertyChanged(nameof(PayRef));
            }
        }

        // The one extra field hanging off the reference box: card type once a card is on the pill, the
        // drawee bank once a cheque is.
        public bool ShowPayRefWho => !OnFinance && Cart.Mode is "card" or "cheque";
        public string PayRefWhoLabel => Cart.Mode == "cheque" ? "Drawn on (bank)" : "Card";
        public string PayRefWhoHint => Cart.Mode == "cheque" ? "e.g. State Bank of India" : "e.g. HDFC Visa ****4412";
        public string PayRefWho
        {
            get => Cart.Mode == "cheque" ? Cart.Ref.ChequeBank : Cart.Ref.CardType;
            set
            {
                string v = (value ?? "").Trim();
                if (Cart.Mode == "cheque") Cart.Ref.ChequeBank = v;
                else Cart.Ref.CardType = v;
                OnPropertyChanged(nameof(PayRefWho));
            }
        }
        public bool ShowChequeDate => !OnFinance && Cart.Mode == "cheque";
        public string ChequeDate { get => Cart.Ref.ChequeDate; set { Cart.Ref.ChequeDate = (value ?? "").Trim(); OnPropertyChanged(nameof(ChequeDate)); } }
        private void RefChanged()
        {
            foreach (var p in new[] { nameof(ShowPayRef), nameof(ShowPayRefBox), nameof(PayRefLabel), nameof(PayRefHint), nameof(PayRef),
                                      nameof(ShowPayRefWho), nameof(PayRefWhoLabel), nameof(PayRefWhoHint), nameof(PayRefWho),
                                      nameof(ShowChequeDate), nameof(ChequeDate) })
                OnPropertyChanged(p);
        }

        private void MarkPills()
        {
            string active = ActivePill;
            foreach (var p in PayPills) p.IsOn = p.Id == active;
            OnPropertyChanged(nameof(ActivePill));
        }

        // ---------- Finance plan ----------
        public bool OnFinance => Cart.Settle == "emi";

        public FinanceCompany? SelectedFinance
        {
            get => _data.Finance.FirstOrDefault(f => f.Id == Cart.FinanceId);
            set
            {
                Cart.FinanceId = value?.Id ?? "";
                Cart.FinanceCo = value?.Name ?? "";
                Recalc();
            }
        }

        public List<int> Tenures => SelectedFinance?.Tenures ?? new List<int>();

        /// <summary>Any positive number of months is taken; anything else reads 1.</summary>
        public int EmiMonths { get => Cart.EmiMonths; set
        {
            // Zero or negative reads 1 here, while the text box below stores 0 for a blank entry.
            Cart.EmiMonths = value > 0 ? value : 1;
            Recalc();
        } }

        /// <summary>What the box shows and takes — empty when nothing has been typed, so a
        /// brand-new bill reads blank rather than "0". <see cref="EmiMonths"/> still holds
        /// the figure everything downstream actually reads.</summary>
        public string EmiMonthsText
        {
            get => Cart.EmiMonths > 0 ? Cart.EmiMonths.ToString() : "";
            set
            {
                // Blank, zero, negative or unparsable input stores 0, which makes the instalment
                // read "—".
                Cart.EmiMonths = int.TryParse(value?.Trim(), out int n) && n > 0 ? n : 0;
                Recalc();
            }
        }

        /// <summary>The EMI amount as typed. Blank reads 0.</summary>
        public string FinanceEmi
        {
            get => Cart.EmiAmount > 0 ? AsTyped(Cart.EmiAmount) : "";
            set { Cart.EmiAmount = TypedAmount(value); OnPropertyChanged(nameof(FinanceEmi)); }
        }

        public string FinanceExtra
        {
            get => Cart.ExtraAmount > 0 ? AsTyped(Cart.ExtraAmount) : "";
            set { Cart.ExtraAmount = TypedAmount(value); OnPropertyChanged(nameof(FinanceExtra)); }
        }

        /// <summary>Shows a figure back the way it was typed — "550" not "550.00", "40.6"
        /// not "40.60" — and only keeps two decimals when it genuinely has them.</summary>
        private static string AsTyped(double v) =>
            Engine.Fmt(v, Math.Abs(v - Math.Round(v)) >= 0.005);

        private static double TypedAmount(string? typed)
            => double.TryParse(typed?.Replace(",", ""), out double n) && n > 0 ? Engine.R2(n) : 0;

        // ---------- Amount received ----------
        public bool AmountReceivedReadOnly => Cart.Settle == "full";

        public string AmountReceivedLabel => Cart.Settle switch
        {
            "partial" => "Part payment now",
            "emi"     => "Down payment",
            _         => Cart.Mode == "cheque" ? "Cheque amount" : "Amount received",
        };

        /// <summary>The money still due on a part-payment or EMI bill, worked out once on the
        /// screen rather than inline in the page's markup.</summary>
        public bool ShowAmountLeft => Cart.Settle is "partial" or "emi";
        public string AmountLeftLine
        {
            get
            {
                if (!ShowAmountLeft) return "";
                // The balance is never below zero. With 10,000 payable and 12,000 taken now, it
                // reads 0.
                double balance = Engine.R2(Math.Max(0, _totals.NetPayable - Cart.Now));
                if (Cart.Settle == "emi")
                {
                    string? finance = SelectedFinance?.Name;
                    return string.IsNullOrWhiteSpace(finance)
                        ? Engine.Rs(balance) + " to be financed"
                        : Engine.Rs(balance) + " financed by " + finance;
                }
                string who = string.IsNullOrWhiteSpace(Buyer.Name) ? "the customer" : Buyer.Name;
                return balance > 0
                    ? Engine.Rs(balance) + " goes on " + who + "'s account"
                    : "Nothing goes on the account";
            }
        }

        /// <summary>The balance's own label and figure as one property each — kept as plain
        /// getters so the screen always reads whatever is current, never a copy taken
        /// before a pill was pressed.</summary>
        public string BalanceLabel => Cart.Settle switch
        {
            "partial" => "Balance on account",
            "emi"     => "To be financed",
            _         => "Balance",
        };
        /// <summary>
        /// Zero on a full-payment bill. Otherwise the same figure as AmountLeftLine.
        /// </summary>
        public string BalanceRs => Engine.Rs(ShowAmountLeft ? Engine.R2(Math.Max(0, _totals.NetPayable - Cart.Now)) : 0);

        /// <summary>What the box shows. On a full-payment bill it always reads the bill's
        /// total; anywhere else it shows whatever was actually typed, and reads blank when
        /// nothing has been — never "0.00", since that looked like money had been taken when none
        /// had.</summary>
        public string AmountReceived
        {
            get => Cart.Settle == "full"
                ? Engine.Fmt(_totals.NetPayable)
                : (Cart.Now > 0 ? Engine.Fmt(Cart.Now) : "");
            set
            {
                // Commas are stripped. Unparsable input reads 0.
                Cart.Now = double.TryParse(value?.Replace(",", ""), out double n) ? n : 0;
                Recalc();
            }
        }
        public string Instalment => Cart.EmiMonths <= 0 ? "—"
            : Engine.Rs(Engine.R2((_totals.NetPayable - Cart.Now) / Cart.EmiMonths)) + " a month";


        // ---------- Saving ----------
        [RelayCommand]
        public void Save()
        {
            if (Cart.Lines.Count == 0)
            {
                _say("Add at least one item before saving", ToastKind.Bad);
                return;
            }

            // Checked before anything on the bill is looked at, so a shop that cannot bill yet is
            // told that first.
            if (BillingService.RefusalBeforeBilling(_data) is { } entryNeeded)
            {
                _say(entryNeeded, ToastKind.Bad);
                return;
            }

            // An unknown tenure is refused before the sale is written.
            var emi = _rules.FinanceChosen(Cart);
            if (!emi.Ok) { Report(emi); return; }

            // A cheque remittance needs its cheque number at the very least.
            var cheque = _rules.ChequeDetails(Cart);
            if (!cheque.Ok) { Report(cheque); return; }

            // Every piece without its number → named and stopped; one already on a different piece
            // is refused.
            if (TypedNumbers() == null) return;

            // Sold under its minimum by someone not allowed to → stopped before the invoice is written,
            // with the reason asked for.
            var below = _rules.BelowMinimum(Cart);
            // The approval box opens only for a user the staff gate does not let sell below
            // minimum. Anyone else saves straight through.
            if (below.Count > 0 && !StaffGate.MaySellBelowMinimum(_user))
            {
                OpenApproval(below);
                return;
            }

            Commit();
        }

        // ---------- Numbers typed off the box ----------

        // The number belongs to the individual unit, not to the line, so each piece that came in
        // without one has it typed off its box while the bill is built.
        /// <summary>Returns the typed numbers, or <c>null</c> after naming a reason.</summary>
        private List<(BillLine Line, string Typed)>? TypedNumbers()
        {
            var typed = new List<(BillLine, string)>();
            // Only lines flagged in RebuildLines are asked for a number.
            foreach (var line in Lines.Where(l => l.NeedsNumber))
            {
                string number = line.TypedNumber.Trim();
                if (number.Length == 0)
                {
                    // Any leftover punctuation is trimmed from the label before it is put in the
                    // sentence, wherever "Serial no." ended up — otherwise a period lands mid-sentence.
                    _say(line.Model + ": type the " + line.NumberLabel.TrimEnd('.', ' ', ':') + " off the box " +
                         "before saving. This piece came in without one.", ToastKind.Bad);
                    return null;
                }
                // Already on a different piece, or typed twice on this bill → refused.
                if (_data.StockUnits.Any(u => u.Id != line.UnitId
                    && (u.Imei1 == number || u.Imei2 == number || u.Serial == number)))
                {
                    _say(number + " is already on another piece in the books.", ToastKind.Bad); return null;
                }
                // Two pieces on this bill given the same number are refused as well.
                if (typed.Any(t => t.Item2 == number))
                {
                    _say(number + " is typed against two pieces on this bill.", ToastKind.Bad); return null;
                }
                typed.Add((line, number));
            }
            return typed;
        }

        private void WriteNumbers(List<(BillLine, string)> typed)
        {
            foreach (var (line, number) in typed)
                if (_data.StockUnits.FirstOrDefault(u => u.Id == line.UnitId) is { } unit)
                {
                    // The line's label decides whether the number goes to the serial or to the
                    // first IMEI.
                    if (line.NumberLabel.StartsWith("Serial", StringComparison.OrdinalIgnoreCase))
                        unit.Serial = number;
                    else
                        unit.Imei1 = number;
                }
        }

        private void Commit(string reason = "")
        {
            // The buyer is resolved before any of the checks below. A customer record that
            // ResolveBuyer adds is therefore already in the party list even if the save is then
            // refused.
            Party buyer = ResolveBuyer();

            // A walk-in bill has nowhere to store a balance — left on account it would simply vanish,
            // billed but never collected. It has to be paid in full (or on finance, which is a
            // separate company's to chase).
            if (Engine.R2(Cart.Pay.GetValueOrDefault("credit")) > 0.4 && buyer.WalkIn)
            {
                _say("A walk-in bill cannot go on credit. Collect the full balance, or choose a named customer.",
                     ToastKind.Bad);
                return;
            }

            // Commit is also reached from ApproveAndSave after the approval box, so the typed
            // numbers are checked again here rather than trusted from Save.
            var typed = TypedNumbers();
            if (typed == null) return;

            // The number goes on the piece itself before the invoice is written, so the invoice
            // about to be written is the true one — and if the sale is refused, the
            // pieces carry the numbers taken for them and the next sale will not ask again.
            Cart.PartyId = buyer.Id;
            WriteNumbers(typed);

            Invoice invoice;
            try
            {
                var draft = _rules.ToInvoice(Cart, buyer, _totals, InterState);
                // The place of supply is the buyer's on screen, the one the tax was worked out for.
                draft.PlaceOfSupply = Buyer.State + " (" + Buyer.StateCode + ")";
                // A bill being corrected goes through Correct with its own number, so it keeps
                // that number and its date. A new bill goes through Save. Both get the same
                // draft, built from the totals worked out by the last Recalc.
                invoice = _correcting != null
                    ? _billing.Correct(_data, _correcting, draft, _user?.Name ?? "Cashier", _user, reason)
                    : _billing.Save(_data, draft, _user?.Name ?? "Cashier", reason);
            }
            catch (NotSavedException blocked)
            {
                _say(blocked.Message, ToastKind.Bad);
                return;
            }
            catch (InvalidOperationException why) when (_correcting != null)
            {
                // A bill that is no longer open to correcting (another user corrected it first) is refused
                // here rather than leaving the screen stuck in correcting state with no way back.
                _say(why.Message, ToastKind.Bad);
                return;
            }

            _say(_correcting == null
                    ? "Invoice " + invoice.No + " saved!"
                    : "Invoice " + invoice.No + " changed.",
                ToastKind.Good);

            // Cleared before the fresh cart, so the new bill is not written as a correction.
            Correcting = null;

            // With the copy box hidden, the first choice is always printed.
            _print?.Invoke(invoice, ShowCopyToPrint ? CopyToPrint : CopyChoices[0]);
            Cart = FreshCart();
            Recalc();
            MarkPills();
            OnPropertyChanged(nameof(Buyer));
            OnPropertyChanged(nameof(OnFinance));
            OnPropertyChanged(nameof(LinesOnBill));
            RefChanged();
        }

        [RelayCommand]
        public void Clear()
        {
            Cart = FreshCart();
            Recalc();
            MarkPills();
            OnPropertyChanged(nameof(Buyer));
            OnPropertyChanged(nameof(OnFinance));
            RefChanged();
            // Clearing gives no warning and keeps nothing. A bill to come back to has to be held
            // first.
            _say("Bill cleared", ToastKind.Good);
        }

        // ---------- Held bills — leave a bill and come back to it ----------
        public bool AnythingHeld => Held.Count > 0;

        private void RefreshHeld()
        {
            Held.Clear();
            foreach (var h in _held.All) Held.Add(h);
            OnPropertyChanged(nameof(AnythingHeld));
        }

        [RelayCommand]
        public void Hold()
        {
            // An empty bill is not held, so the held strip never shows blank entries.
            if (Cart.Lines.Count == 0)
            {
                _say("Nothing on the bill to hold", ToastKind.Warn);
                return;
            }
            // A correction is not held, so the fresh cart after it is not saved as that correction.
            if (_correcting != null)
            {
                _say("Finish or leave the correction before holding a bill", ToastKind.Warn);
                return;
            }
            _held.Hold(Cart, Buyer);
            Cart = FreshCart();
            Recalc();
            MarkPills();
            RefreshHeld();
            OnPropertyChanged(nameof(Buyer));
            OnPropertyChanged(nameof(OnFinance));
            OnPropertyChanged(nameof(LinesOnBill));
            _say("Bill held. Recall it from the strip above the scan box.", ToastKind.Good);
        }

        [RelayCommand]
        public void Recall(string id)
        {
            var bill = _held.Recall(id);
            if (bill == null) return;
            // Recall removes the bill from the held list before it is adopted here.
            Adopt(bill.Cart, bill.Buyer);
            RefreshHeld();
        }

        private void Adopt(Cart cart, Party buyer)
        {
            Cart = cart;
            // A recalled bill is redated to today.
            cart.Date = Engine.Today;
            // The buyer comes back as typed when the bill was held, on file or not.
            Buyer = buyer;
            RebuildLines();
            MarkPills();
            OnPropertyChanged(nameof(Buyer));
            OnPropertyChanged(nameof(BuyerMobile));
            OnPropertyChanged(nameof(BuyerName));
            OnPropertyChanged(nameof(OnFinance));
            OnPropertyChanged(nameof(LinesOnBill));
        }

        // ---------- Item catalogue picker ----------
        [ObservableProperty] private bool _catalogueOpen;
        // Only items with stock on hand — on by default on the cloud edition.
        [ObservableProperty] private bool _catalogueInStockOnly;
        public bool CatalogueEmpty => CatalogueItems.Count == 0;
        public string CatalogueEmptyLine => CatalogueSearch.Trim().Length > 0
            ? $"Nothing{(CatalogueInStockOnly ? " in stock" : "")} matches “{CatalogueSearch}”."
            : (CatalogueInStockOnly
                ? "Nothing in stock here. Untick “In stock only” to see the rest."
                : "Nothing here.");

        // What is on the bill already.
        public string LinesOnBill => $"{Cart.Lines.Count} line{(Cart.Lines.Count == 1 ? "" : "s")} on this bill";

        // How many have been picked in this dialog, across all items.
        public int Picked => _picks.Values.Sum();
        public string PickedSummary
        {
            get
            {
                int n = _picks.Count(p => p.Value > 0);
                if (n == 0) return "Nothing selected yet";
                // What the lines will cost at the sale rate.
                double value = _picks.Sum(p => p.Value * (_data.Items.FirstOrDefault(i => i.Id == p.Key)?.SaleRate ?? 0));
                return $"{n} item{(n == 1 ? "" : "s")} selected · {Picked} qty · {Engine.Rs(value)} at sale rate";
            }
        }

        [RelayCommand]
        public void ClearPicks()
        {
            _picks.Clear();
            foreach (var row in CatalogueItems) row.Qty = 0;
            PickedChanged();
        }

        public bool CanAddPicked => Picked > 0;
        public string AddPickedLabel => Picked > 0 ? $"Add {Picked} to bill" : "Add to bill";

        [RelayCommand]
        public void OpenCatalogue()
        {
            _picks.Clear();
            CatalogueSearch = "";
            CatalogueBrand  = "";
            // The stock tick starts on for the cloud edition only.
            CatalogueInStockOnly = Edition.IsCloud;
            FillCatalogue();
            OnPropertyChanged(nameof(LinesOnBill));
            CatalogueOpen = true;
        }

        [RelayCommand]
        public void CloseCatalogue()
        {
            CatalogueOpen   = false;
            CatalogueSearch = "";
            CatalogueItems.Clear();
            _picks.Clear();
        }

        /// <summary>The items the search, the stock tick and the brand chip leave on show, with the
        /// brand chips counted over everything the search and the stock tick allow.</summary>
        private void FillCatalogue()
        {
            string q = CatalogueSearch.Trim();
            CatalogueItems.Clear();
            // Outside the cloud edition, every refill clears the picks. On the cloud edition they
            // are kept across filters.
            if (!Edition.IsCloud) _picks.Clear();

            var brands = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int shown = 0;
            foreach (var item in _data.Items.Where(i => i.Active && i.Id != BillingService.ExchangeItemId))
            {
                if (q.Length > 0 &&
                    !$"{item.Name} {item.Brand} {item.Model} {item.Variant} {item.Hsn}".Contains(q, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Qty-tracked items read their stock level, with none on file meaning 0. Other
                // items count their pieces in stock.
                int have = item.Tracking == "qty"
                    ? (_data.StockQty.TryGetValue(item.Id, out var level) ? level.Qty : 0)
                    : _data.StockUnits.Count(u => u.ItemId == item.Id && u.Status == "in_stock");
                if (CatalogueInStockOnly && have <= 0) continue;

                string brand = (item.Brand ?? "").Trim();
                // Brands are counted before the brand chip filters, so each chip shows its full
                // count under the current search and stock tick.
                if (brand.Length > 0) brands[brand] = brands.GetValueOrDefault(brand) + 1;
                shown++;

                if (CatalogueBrand.Length > 0 && !string.Equals(brand, CatalogueBrand, StringComparison.OrdinalIgnoreCase))
                    continue;

                CatalogueItems.Add(new CatalogueRow(this)
                {
                    ItemId        = item.Id,
                    Qty           = _picks.GetValueOrDefault(item.Id),
                    Name          = item.Name,
                    Sub           = item.Brand + " · " + item.Variant,
                    TrackingLabel = item.Tracking.ToUpperInvariant(),
                    Have          = have.ToString(),
                    RunningLow    = have <= item.Reorder,
                    Rate          = Engine.Rs(item.SaleRate),
                    OutOfStock    = have <= 0 && !(_data.Settings?.Pos.NegativeStock ?? false),
                });
            }

            CatalogueBrands.Clear();
            CatalogueBrands.Add(new BrandChip("", "All", shown, CatalogueBrand.Length == 0));
            foreach (var (name, count) in brands.OrderBy(b => b.Key, StringComparer.OrdinalIgnoreCase))
                CatalogueBrands.Add(new BrandChip(name, name, count,
                    string.Equals(name, CatalogueBrand, StringComparison.OrdinalIgnoreCase)));

            OnPropertyChanged(nameof(CatalogueEmpty));
            OnPropertyChanged(nameof(CatalogueEmptyLine));
            PickedChanged();
        }

        partial void OnCatalogueSearchChanged(string value) => FillCatalogue();
        partial void OnCatalogueInStockOnlyChanged(bool value) => FillCatalogue();
        partial void OnCatalogueBrandChanged(string value) => FillCatalogue();

        /// <summary>A row's quantity changed — kept by item, so re-filtering keeps it.</summary>
        internal void PickedChanged(string itemId, int qty)
        {
            // A quantity of zero or less removes the item, so the picked count never holds empty
            // entries.
            if (qty > 0) _picks[itemId] = qty;
            else _picks.Remove(itemId);
            PickedChanged();
        }

        private void PickedChanged()
        {
            OnPropertyChanged(nameof(Picked));
            OnPropertyChanged(nameof(CanAddPicked));
            OnPropertyChanged(nameof(AddPickedLabel));
            OnPropertyChanged(nameof(PickedSummary));
        }

        [RelayCommand]
        public void AddOne(CatalogueRow row)
        {
            if (row == null) return;
            // A row added with no quantity picked adds one.
            Report(_rules.AddMany(Cart, [(row.ItemId, Math.Max(1, row.Qty))]));
            row.Qty = 0;
            _picks.Clear();
            RebuildLines();
            OnPropertyChanged(nameof(LinesOnBill));
            CloseCatalogue();
        }

        [RelayCommand]
        public void AddPicked()
        {
            // Added in the order the items stand in the item list, not the order they were picked.
            var order = _data.Items.Select((i, n) => (i.Id, n))
                .GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().n);
            var picked = _picks.Where(p => p.Value > 0)
                .OrderBy(p => order.GetValueOrDefault(p.Key, int.MaxValue))
                .Select(p => (p.Key, p.Value))
                .ToList();
            // With nothing picked, the dialog stays open and nothing is added.
            if (picked.Count == 0) return;

            Report(_rules.AddMany(Cart, picked));
            _picks.Clear();
            foreach (var r in CatalogueItems) r.Qty = 0;
            RebuildLines();
            OnPropertyChanged(nameof(LinesOnBill));
            CloseCatalogue();
        }

        // ---------- Swap a line to a different unit ----------
        [RelayCommand] public void Swap(BillLine line)
        {
            if (line == null) return;
            int idx = Lines.IndexOf(line);
            // Both lists are bounds-checked, so a line no longer in the cart opens nothing.
            if (idx < 0 || idx >= Cart.Lines.Count) return;
            _swapIndex = idx;
            UnitSearch = "";
            FillSwap();
            SwapOpen = true;
        }

        private void FillSwap()
        {
            SwapUnits.Clear();
            if (_swapIndex < 0 || _swapIndex >= Cart.Lines.Count)
            {
                _swapPool = new(); SwapItemSub = SwapItemName = ""; return;
            }
            CartLine line = Cart.Lines[_swapIndex];
            Item? item = _data.Items.FirstOrDefault(i => i.Id == line.ItemId);
            SwapItemName = item?.Name ?? "";
            SwapItemSub  = string.Join(" · ", new[] {
                item?.Brand, item?.Variant, Engine.Rs(line.Rate) }
                .Where(p => !string.IsNullOrWhiteSpace(p) && p != "—"));

            // Pieces already on another line of this bill are left out; the line's own pieces stay.
            var committed = Cart.UnitsOnBill;
            _swapPool = _data.StockUnits
                .Where(u => u.ItemId == line.ItemId && u.Status == "in_stock" &&
                            (!committed.Contains(u.Id) || line.UnitIds.Contains(u.Id)))
                .ToList();
            // Spaces are removed from the search before matching against the joined IMEIs and
            // serial.
            string digits = UnitSearch.Replace(" ", "");
            var filtered = digits.Length == 0 ? _swapPool
                : _swapPool.Where(u => (u.Imei1 + u.Imei2 + u.Serial)
                    .Contains(digits, StringComparison.OrdinalIgnoreCase)).ToList();
            // Dates are compared as text, which orders them for yyyy-MM-dd. "Oldest" shows only
            // when there is more than one piece to choose from.
            string? oldest = _swapPool.Count > 1
                ? _swapPool.Where(u => u.InDate.Length > 0).MinBy(u => u.InDate)?.Id : null;
            int n = 0;
            foreach (var u in filtered)
            {
                string number = u.HasNumber ? (u.Imei1.Length > 0 ? u.Imei1 : u.Serial) : "Number pending";
                // The last seven characters of a long number are shown apart.
                int tail = u.HasNumber && number.Length >= 11 ? 7 : 0;
                int age  = u.InDate.Length > 0 ? Math.Max(0, Engine.DaysBetween(u.InDate, Engine.Today)) : -1;
                SwapUnits.Add(new SwapRow
                {
                    Index = (++n).ToString(),
                    NumberHead = number[..^tail],
                    NumberTail = tail > 0 ? number[^tail..] : "",
                    Age = age >= 0 ? (age == 0 ? "came in today" : $"{age} day{(age == 1 ? "" : "s")} on the shelf") : "",
                    Badge = u.Id == oldest ? "Oldest"
                          : (age is >= 0 and <= 7 && _swapPool.Count > 1) ? "New" : "",
                    IsCurrent = line.UnitIds.FirstOrDefault() == u.Id,
                    UnitId = u.Id,
                    Number = u.HasNumber ? (u.Imei1.Length > 0 ? "IMEI " + u.Imei1 : "SN " + u.Serial) : "Number pending",
                    Since  = Engine.Dmy(u.InDate),
                    ButtonLabel = line.UnitIds.FirstOrDefault() == u.Id ? "Current" : "Use this",
                });
            }
            OnPropertyChanged(nameof(SwapNothing));
            OnPropertyChanged(nameof(SwapNoMatch));
            OnPropertyChanged(nameof(SwapNoMatchLine));
            OnPropertyChanged(nameof(SwapHint));
            OnPropertyChanged(nameof(SwapItemName));
            OnPropertyChanged(nameof(SwapItemSub));
            OnPropertyChanged(nameof(SwapStockTag));
        }

        partial void OnUnitSearchChanged(string value) => FillSwap();

        [RelayCommand]
        public void UseUnit(SwapRow row)
        {
            // The line index is checked again, in case the bill changed while the box was open.
            if (row == null || _swapIndex < 0 || _swapIndex >= Cart.Lines.Count) return;
            CartLine line = Cart.Lines[_swapIndex];
            // Replaces the unit against the same line, so the quantity
            // and rate stay. Replacement rather than an append, which put a second copy
            // of the same unit on the bill.
            line.UnitIds = [row.UnitId];
            CloseSwap();
            RebuildLines();
        }

        public string SerialLabel
            => !string.IsNullOrEmpty(_data.Settings?.Pos.SerialLabel) ? _data.Settings.Pos.SerialLabel : "IMEI";
        public string SwapPlaceholder => "Last 4 digits or the full " + SerialLabel.ToLowerInvariant();
        public string SwapStockTag => $"{_swapPool.Count} in stock";
        public string SwapHint => UnitSearch.Trim().Length > 0
            ? $"{SwapUnits.Count} of {_swapPool.Count} in stock match"
            : $"{_swapPool.Count} in stock for this model";

        [RelayCommand] public void CloseSwap()
        {
            // Clearing the search also refills through OnUnitSearchChanged. With the index already
            // reset, that refill empties the pool.
            SwapOpen = false; UnitSearch = ""; _swapIndex = -1; SwapUnits.Clear();
        }

        // ---------- Below-minimum approval ----------
        private void OpenApproval(List<CartLine> below)
        {
            BelowMinRows.Clear();
            foreach (var line in below)
            {
                Item? item = _data.Items.FirstOrDefault(i => i.Id == line.ItemId);
                BelowMinRows.Add(new BelowMinRow
                {
                    Name    = item?.Name ?? line.ItemId,
                    Minimum = Engine.Rs(item?.MinRate ?? 0),
                    Charged = Engine.Rs(Engine.R2(line.Rate - line.Disc)),
                });
            }
            ApprovalWhy = "";
            ApprovalOpen = true;
        }

        [RelayCommand] public void CloseApproval() => ApprovalOpen = false;

        [RelayCommand]
        public void ApproveAndSave()
        {
            // A blank or all-space reason keeps the box open.
            if (ApprovalWhy.Trim().Length == 0)
            {
                _say("Approval reason is required", ToastKind.Bad);
                return;
            }
            string reason = ApprovalWhy.Trim();
            ApprovalOpen = false;
            // The reason travels with the save, prefixed so the sale can be told apart later.
            Commit("Sold below minimum rate: " + reason);
        }

        // ---------- The camera ----------

        partial void OnCameraStatusChanged(string value) => OnPropertyChanged(nameof(CameraWaiting));

        // Another camera picked while the box is open starts that one instead.
        partial void OnSelectedCameraChanged(TellaLor.Shop.UI.Camera.CameraChoice? value)
        {
            // A change made while the box is shut only records the choice. The start is not
            // awaited.
            if (value != null && CameraOpen) _ = StartCameraAsync(value.Id);
        }

        [RelayCommand]
        public async Task OpenCamera()
        {
            Reads.Clear();
            OnPropertyChanged(nameof(AnyReads));
            OnPropertyChanged(nameof(ReadsLabel));
            CameraPreview = null;
            CameraStatus = "Starting the camera…";
            CameraOpen = true;

            // Every camera on the machine, not just the first — a laptop can carry two.
            var found = await TellaLor.Shop.UI.Camera.CameraReader.ListAsync();
            Cameras.Clear();
            foreach (var c in found) Cameras.Add(c);
            OnPropertyChanged(nameof(ManyCameras));

            // With no camera, the box stays open showing why, and nothing is started.
            if (Cameras.Count == 0)
            {
                CameraStatus = "No camera was found on this machine. "
                             + "A USB barcode scanner types the number into the box for you.";
                return;
            }
            // The back camera, where there is one — that is the one aimed at a barcode.
            var pick = Cameras.FirstOrDefault(c => c.Name.Contains("back", StringComparison.OrdinalIgnoreCase)
                                               || c.Name.Contains("rear", StringComparison.OrdinalIgnoreCase));
            // Back or rear in the name wins. Otherwise the first camera found is used. A changed
            // choice is started by OnSelectedCameraChanged, so only the same camera again is started
            // here: one reader either way.
            var chosen = pick ?? Cameras[0];
            if (chosen == SelectedCamera) await StartCameraAsync(chosen.Id);
            else SelectedCamera = chosen;
        }

        private async Task StartCameraAsync(string deviceId)
        {
            // Any running reader is shut first, so only one reader ever feeds the bill.
            await ShutCameraAsync();
            CameraStatus = "Starting the camera…";
            var reader = new TellaLor.Shop.UI.Camera.CameraReader();
            reader.Read += OnCameraRead;
            reader.PreviewReady += () =>
            {
                CameraPreview = reader.Preview;
            };
            _camera = reader;
            try
            {
                await reader.StartAsync(deviceId);
                TorchAvailable = reader.TorchAvailable;
                TorchLabel = reader.TorchOn ? "Light off" : "Light on";
                CameraStatus = "";
            }
            catch (Exception ex)
            {
                CameraStatus = "The camera could not be started: " + ex.Message;
                // A camera that failed to start is shut again. The status keeps the reason.
                await ShutCameraAsync();
            }
        }

        private void OnCameraRead(string text)
        {
            // Through the same cart rules as a typed or scanned number.
            var o = _rules.Scan(Cart, text);
            Report(o);
            // Only a read the cart takes is listed, so the list shows what actually went on the
            // bill.
            if (!o.Ok) return;

            RebuildLines();
            OnPropertyChanged(nameof(LinesOnBill));
            // Newest first, and only the last 8 are kept.
            Reads.Insert(0, text);
            while (Reads.Count > 8) Reads.RemoveAt(Reads.Count - 1);
            OnPropertyChanged(nameof(AnyReads));
            OnPropertyChanged(nameof(ReadsLabel));
        }

        [RelayCommand]
        public void ToggleTorch()
        {
            if (_camera == null) return;
            _camera.SetTorch(!_camera.TorchOn);
            TorchAvailable = _camera.TorchAvailable;
            TorchLabel = _camera.TorchOn ? "Light off" : "Light on";
        }

        [RelayCommand]
        public async Task CloseCamera()
        {
            CameraOpen = false;
            await ShutCameraAsync();
        }

        private async Task ShutCameraAsync()
        {
            if (_camera == null) return;
            var c = _camera;
            // The field is cleared before disposal, so a second shut returns at once.
            _camera = null;
            // Unhooked before disposal, so no read lands after the box closes.
            c.Read -= OnCameraRead;
            await c.DisposeAsync();
            CameraPreview = null;
            TorchAvailable = false;
        }

        // ---------- Keyboard ----------
        /// <summary>Supplied by the shell — focuses the customer's contact box.</summary>
        public Action? FocusContact { get; set; }

        public bool Handle(Key key)
        {
            switch (key)
            {
                case Key.F2:  Clear(); return true;
                case Key.F3:
                    // With no focus action supplied, F3 is left to the next handler.
                    if (FocusContact == null) return false;
                    FocusContact(); return true;
                case Key.F5:  OpenCatalogue(); return true;
                case Key.F7:  Hold(); return true;
                case Key.F9:  Save(); return true;
                case Key.Escape:
                    // Esc closes the topmost box first: camera, then catalogue, then swap, then
                    // approval.
                    if (CameraOpen) { _ = CloseCamera(); return true; }
                    if (CatalogueOpen) { CloseCatalogue(); return true; }
                    if (SwapOpen) { CloseSwap(); return true; }
                    if (ApprovalOpen) { CloseApproval(); return true; }
                    return false;
            }
            return false;
        }

        private void Report(CartRules.Outcome outcome)
        {
            // An outcome with no message is shown nothing.
            if (outcome.Message.Length > 0)
                _say(outcome.Message, outcome.Level switch
                {
                    CartRules.ToastLevel.Warn => ToastKind.Warn,
                    CartRules.ToastLevel.Bad  => ToastKind.Bad,
                    _ => ToastKind.Good,
                });
        }

        /// <summary>One customer offered under the phone or name box.</summary>
        public sealed partial class CustomerMatch : ObservableObject
        {
            public bool HasDue => Due.Length > 0;
            [ObservableProperty] private bool _isHighlighted;
            public string Id { get; init; } = "";
            public string Name { get; init; } = "";
            public string Mobile { get; init; } = "";
            public string Due { get; init; } = "";
        }

        /// <summary>A match offered under the scan box.</summary>
        public sealed record Suggestion(string Name, string Detail, string Rate, string? UnitId, string ItemId);

        /// <summary>One payment tile, lit while its kind of payment is on.</summary>
        public sealed partial class PayPill : ObservableObject
        {
            public PayPill(string id, string label)
            {
                Id = id;
                Label = label;
            }

            public string Id { get; }
            public string Label { get; }
            [ObservableProperty] private bool _isOn;
        }
    }
}

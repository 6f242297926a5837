using System;
using System.Collections.Generic;
using System.Linq;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// The rules around a bill in the making. Adding units, scanning a code at the counter, and the
/// settlement window (how the customer is paying, and how much of it this bill has to cover).
///
/// The till calls it a <i>settlement</i>; the unpaid part of a bill is booked as credit.
///
/// Everything here returns an <see cref="Outcome"/> instead of reaching for the toast. The till
/// decides what to say about it.
/// </summary>
public sealed class CartRules(ShopData data)
{
    private readonly ShopData d = data;

    private Item? Item(string? id) => d.Items.FirstOrDefault(i => i.Id == id);

    private bool NegativeStockAllowed => d.Settings?.Pos.NegativeStock ?? false;

    // ------------------------------------------------------------------ Scanning and adding

    /// <summary>One serialised unit onto the bill, at the item's sale rate.</summary>
    public Outcome AddUnit(Cart cart, StockUnit unit)
    {
        if (cart.UnitsOnBill.Contains(unit.Id)) return new Outcome(false, "That unit is already on this bill", ToastLevel.Warn);
        var item = Item(unit.ItemId);
        if (item is null) return new Outcome(false, "That unit is not in the catalogue", ToastLevel.Bad);
        cart.Lines.Add(new CartLine { ItemId = unit.ItemId, UnitIds = [unit.Id], Qty = 1, Rate = item.SaleRate });
        return new Outcome(true);
    }

    /// <summary>The tile was clicked. A qty item adds one; a serialised item takes the next free unit.</summary>
    public Outcome AddItem(Cart cart, string itemId)
    {
        var item = Item(itemId);
        if (item is null) return new Outcome(false, "No such item", ToastLevel.Bad);
        if (item.Tracking == "qty")
        {
            // An item with no stock row counts as zero on hand.
            var onHand = d.StockQty.TryGetValue(itemId, out var sq) ? sq.Qty : 0;
            // The check counts what is already on the bill plus this one, so repeated clicks
            // cannot go past the stock on hand.
            var asked = cart.Lines.Where(l => l.ItemId == itemId).Sum(l => l.Qty) + 1;
            if (asked > onHand && !NegativeStockAllowed)
                return new Outcome(false, $"Only {onHand} left in stock. Negative stock is blocked.", ToastLevel.Bad);
            var line = cart.Lines.FirstOrDefault(l => l.ItemId == itemId);
            // A qty item is kept on one line. Further clicks raise its count rather than adding
            // rows.
            if (line is not null) line.Qty++;
            else cart.Lines.Add(new CartLine { ItemId = itemId, Qty = 1, Rate = item.SaleRate });
            return new Outcome(true);
        }
        // A serialised item always takes a separate line per unit. The first free unit in stock
        // order is used.
        var free = FreeUnits(cart, itemId).FirstOrDefault();
        if (free is null) return new Outcome(false, "No unit of " + item.Name + " left in stock", ToastLevel.Bad);
        return AddUnit(cart, free);
    }

    /// <summary>Several items with a count each. One message either way.</summary>
    public Outcome AddMany(Cart cart, IEnumerable<(string ItemId, int Qty)> picks)
    {
        int added = 0;
        var short_ = new List<string>();
        foreach (var (itemId, asked) in picks)
        {
            var item = Item(itemId);
            // Unknown items and counts of zero or less are skipped without being named as short.
            if (item is null || asked <= 0) continue;
            if (item.Tracking == "qty")
            {
                var onHand = d.StockQty.TryGetValue(itemId, out var sq) ? sq.Qty : 0;
                var already = cart.Lines.Where(l => l.ItemId == itemId).Sum(l => l.Qty);
                // Room is whatever stock the bill has not used yet, never below zero. For example,
                // with 5 on hand, 3 on the bill and 4 asked, 2 are added and the item is listed as
                // short.
                var room = NegativeStockAllowed ? asked : Math.Max(0, onHand - already);
                var put = Math.Min(asked, room);
                if (put < asked) short_.Add(item.Name);
                if (put <= 0) continue;
                var line = cart.Lines.FirstOrDefault(l => l.ItemId == itemId);
                if (line is not null) line.Qty += put;
                else cart.Lines.Add(new CartLine { ItemId = itemId, Qty = put, Rate = item.SaleRate });
                added += put;
            }
            else
            {
                var free = FreeUnits(cart, itemId).Take(asked).ToList();
                if (free.Count < asked) short_.Add(item.Name);
                foreach (var u in free)
                    cart.Lines.Add(new CartLine { ItemId = itemId, UnitIds = [u.Id], Qty = 1, Rate = item.SaleRate });
                added += free.Count;
            }
        }
        // Getting nothing added is a failure even when some picks were simply skipped.
        if (added == 0) return new Outcome(false, "Nothing was added — those items have no stock left", ToastLevel.Bad);
        return short_.Count > 0
            ? new Outcome(true, $"Added {added}. Short on stock: {string.Join(", ", short_)}", ToastLevel.Warn)
            : new Outcome(true, $"{added} added to the bill");
    }

    /// <summary>The scanner's beep. One code goes straight in: a unit's IMEI or serial, or an item's barcode.</summary>
    public Outcome Scan(Cart cart, string code)
    {
        code = code.Trim();
        if (code.Length == 0) return new Outcome(false);
        // An empty serial is never matched, so a blank scan cannot land on a unit that has no
        // serial. IMEIs are matched as stored.
        var unit = d.StockUnits.FirstOrDefault(u => u.Imei1 == code || u.Imei2 == code || (u.Serial.Length > 0 && u.Serial == code));
        if (unit is not null)
        {
            // A sold unit is named along with the invoice it went out on, so the cashier can find
            // that sale.
            if (unit.Status == "sold") return new Outcome(false, code + " was already sold on " + unit.InvoiceNo, ToastLevel.Bad);
            if (unit.Status != "in_stock") return new Outcome(false, code + " is not in stock (" + unit.Status + ")", ToastLevel.Bad);
            if (cart.UnitsOnBill.Contains(unit.Id)) return new Outcome(false, code + " is already on this bill", ToastLevel.Warn);
            return AddUnit(cart, unit);
        }
        // A barcode only matches an active item, and the exchange item is never matched by barcode.
        var item = d.Items.FirstOrDefault(i => i.Active && i.Id != BillingService.ExchangeItemId && i.Barcode == code);
        if (item is not null) return AddItem(cart, item.Id);
        // A code that matches no unit and no item is reported in the same words as an out-of-stock
        // one.
        return new Outcome(false, code + " is not in stock", ToastLevel.Bad);
    }

    private IEnumerable<StockUnit> FreeUnits(Cart cart, string itemId)
    {
        var used = cart.UnitsOnBill;
        return d.StockUnits.Where(u => u.ItemId == itemId && u.Status == "in_stock" && !used.Contains(u.Id));
    }

    // ------------------------------------------------------------------ Discounts and the floor

    /// <summary>The most the till will take off one line on its own. Owner and above can go past it.</summary>
    public double DiscountCap(double baseAmount, ShopUser? user)
    {
        // With no user, or with Owner and above, the cap is the whole amount, so no cap applies.
        if (user is null || Roles.HasAtLeast(user.Role, "Owner")) return baseAmount;
        double pct = d.Settings?.Pos.CashierDiscountMax ?? 0;
        // The cap is per unit of the rate. For example, a rate of 2000 at 5% gives 100.
        return Engine.R2(baseAmount * pct / 100);
    }

    /// <summary>A line's own discount, held under the cashier's cap.</summary>
    public Outcome SetLineDiscount(Cart cart, int index, double disc, ShopUser? user)
    {
        if (index < 0 || index >= cart.Lines.Count) return new Outcome(false);
        var line = cart.Lines[index];
        var cap = DiscountCap(line.Rate, user);
        // An amount over the cap is cut down to the cap rather than refused, and the Outcome
        // reports false so the till can warn.
        if (disc > cap)
        {
            line.Disc = cap;
            double pct = d.Settings?.Pos.CashierDiscountMax ?? 0;
            return new Outcome(false, $"A cashier may discount up to {pct}% — capped at {Engine.Rs(cap, false)}", ToastLevel.Warn);
        }
        // A negative discount is clamped to zero.
        line.Disc = Math.Max(0, disc);
        return new Outcome(true);
    }

    /// <summary>The lines that will land below their item's minimum selling rate.</summary>
    public List<CartLine> BelowMinimum(Cart cart) => cart.Lines
        .Where(l => { var it = Item(l.ItemId); return it is not null && it.MinRate > 0 && l.Rate - l.Disc < it.MinRate; })
        .ToList();

    /// <summary>An EMI bill needs a known finance company and a tenure from 1 to 120 months.</summary>
    public Outcome FinanceChosen(Cart cart)
    {
        if (cart.Settle != "emi") return new Outcome(true);
        if (cart.FinanceId.Length > 0 && d.Finance.Any(f => f.Id == cart.FinanceId))
        {
            int months = cart.EmiMonths;
            // The tenure is checked only once a known finance company is chosen, so a missing
            // company is reported first.
            if (months < 1 || months > 120) return new Outcome(false, "Type the tenure in months, from 1 to 120.", ToastLevel.Bad);
            return new Outcome(true);
        }
        return new Outcome(false,
            d.Finance.Count == 0
                ? "No finance company is set up yet. Add one in Settings › Bank, UPI & Finance before billing on EMI."
                : "Choose which finance company this EMI is going through.",
            ToastLevel.Bad);
    }

    /// <summary>Whether a cheque may be taken. Turned off in the settings' features.</summary>
    public Outcome ChequeAllowed(string mode)
    {
        if (mode != "cheque") return new Outcome(true);
        // Cheques are blocked only by an explicit false. When there are no settings, cheques are
        // allowed.
        return d.Settings?.Features.ChequeSale == false
            ? new Outcome(false, "Cheque payment is disabled in settings", ToastLevel.Bad)
            : new Outcome(true);
    }

    /// <summary>A bill with a cheque amount needs the cheque number and a real cheque date.</summary>
    public Outcome ChequeDetails(Cart cart)
    {
        // The cheque number and date are only demanded when a cheque amount has been entered.
        if (cart.Pay.GetValueOrDefault("cheque") <= 0) return new Outcome(true);
        if (cart.Ref.ChequeNo.Trim().Length == 0) return new Outcome(false, "Type the cheque number before saving.", ToastLevel.Bad);
        if (!Engine.IsDate(cart.Ref.ChequeDate))
            return new Outcome(false, "The cheque date has to be a real date, as 2026-09-20.", ToastLevel.Bad);
        return new Outcome(true);
    }

    /// <summary>
    /// The tiles' "how much now", kept in step with the settlement and the method. Split has no
    /// tiles: only its credit and finance amounts are cleared here.
    /// </summary>
    public void SyncPayments(Cart cart, double netPayable)
    {
        // Split amounts are typed by hand, so only the credit and finance entries that another
        // settlement may have left are cleared.
        if (cart.Settle == "split")
        {
            cart.Pay["credit"] = 0;
            cart.Pay["finance"] = 0;
            return;
        }
        // Every tile is zeroed first, so a method left over from an earlier settlement cannot stay
        // on the bill.
        foreach (var k in cart.Pay.Keys.ToList()) cart.Pay[k] = 0;
        switch (cart.Settle)
        {
            case "full":
                cart.Pay[cart.Mode] = netPayable;
                break;
            case "partial":
            {
                // Now is held between 0 and the net payable, so the credit or finance remainder
                // can never go negative. For example, with a net of 1000 and Now at 1200, 1000 is
                // paid and 0 goes to credit.
                var now = Engine.R2(Math.Clamp(cart.Now, 0, netPayable));
                cart.Pay[cart.Mode] = now;
                cart.Pay["credit"] = Engine.R2(netPayable - now);
                break;
            }
            case "emi":
            {
                var now = Engine.R2(Math.Clamp(cart.Now, 0, netPayable));
                cart.Pay[cart.Mode] = now;
                cart.Pay["finance"] = Engine.R2(netPayable - now);
                break;
            }
        }
    }

    /// <summary>
    /// How the bill is being settled. Partial and finance stop at a named customer, because there
    /// is a balance or a loan to book against somebody and an anonymous guest is not where either
    /// belongs. Either can be turned off in the settings' features.
    /// </summary>
    public Outcome SetSettle(Cart cart, string settle, Party buyer, double netPayable)
    {
        if ((settle == "partial" || settle == "emi") && buyer.WalkIn)
            return new Outcome(false, "That needs a named customer. Change \"Bill to\" first.", ToastLevel.Bad);
        if (settle == "emi" && d.Settings?.Features.EmiSale == false) return new Outcome(false, "Finance is disabled in settings", ToastLevel.Bad);
        if (settle == "partial" && d.Settings?.Features.CreditSale == false) return new Outcome(false, "Credit sale is disabled in settings", ToastLevel.Bad);
        cart.Settle = settle;
        // Now resets on partial or EMI, so the credit-limit check below always tests the whole net
        // payable as owed.
        if (settle is "partial" or "emi") cart.Now = 0;
        // Split starts from the current method, so the amount already typed for it still has a
        // tile.
        if (settle == "split" && !cart.Methods.Contains(cart.Mode)) cart.Methods.Add(cart.Mode);
        // A credit limit of zero or less is treated as no limit.
        if (settle == "partial" && buyer.CreditLimit > 0)
        {
            // For example, a balance of 4000 plus a net of 3000 comes to 7000 owed, which is over
            // a limit of 5000. The change still goes through (Ok is true) and only a warning comes
            // back.
            var wouldOwe = Engine.R2(buyer.Balance + (netPayable - cart.Now));
            if (wouldOwe > buyer.CreditLimit)
                return new Outcome(true, $"{buyer.Name} would then owe {Engine.Rs(wouldOwe, false)} - over their {Engine.Rs(buyer.CreditLimit, false)} credit limit", ToastLevel.Warn);
        }
        return new Outcome(true);
    }

    /// <summary>
    /// The rows that go onto the bill, including the credit and finance rows, and the reference
    /// each rupee was paid against. Zero amounts are quietly dropped.
    /// </summary>
    public List<InvoicePayment> BuildPayments(Cart cart)
    {
        var list = new List<InvoicePayment>();
        foreach (var (mode, raw) in cart.Pay)
        {
            var amount = Engine.R2(raw);
            // Rounding happens before the zero check, so a leftover below half a paisa is dropped
            // too.
            if (amount <= 0) continue;
            var row = new InvoicePayment
            {
                Mode = mode,
                Amount = amount,
                AccountId = mode switch { "cash" => "A1", "upi" => cart.UpiAccountId ?? "A3", "card" => "A4", "cheque" => "A5", "bank" => cart.BankAccountId ?? "A2", _ => "" },
            };
            switch (mode)
            {
                case "upi":
                    row.Ref = cart.Ref.Upi;
                    break;
                case "card":
                    row.CardType = cart.Ref.CardType;
                    row.Auth = cart.Ref.CardAuth;
                    row.Ref = cart.Ref.CardAuth;
                    break;
                case "cheque":
                    row.Ref = cart.Ref.ChequeNo;
                    row.Bank = cart.Ref.ChequeBank;
                    row.ChequeDate = cart.Ref.ChequeDate;
                    // A cheque row starts as pending, since the money only counts once the cheque
                    // clears.
                    row.Status = "pending";
                    break;
                case "bank":
                    row.Ref = cart.Ref.BankRef;
                    row.BankMode = cart.Ref.BankMode;
                    break;
                case "finance":
                    var chosen = d.Finance.FirstOrDefault(f => f.Id == cart.FinanceId);
                    row.Finance = cart.FinanceCo;
                    row.FinanceId = cart.FinanceId;
                    row.EmiMonths = cart.EmiMonths;
                    row.SettleStatus = "pending";
                    // Without a matching finance company, the settlement is due four days after
                    // the bill date.
                    row.SettleBy = Engine.AddDays(cart.Date, chosen?.SettleDays ?? 4);
                    row.Ref = cart.Ref.FinanceRef;
                    if (cart.EmiAmount > 0) row.EmiAmount = Engine.R2(cart.EmiAmount);
                    if (cart.ExtraAmount > 0) row.ExtraAmount = Engine.R2(cart.ExtraAmount);
                    break;
                case "credit":
                    row.DueDate = Engine.AddDays(cart.Date, cart.CreditDays);
                    break;
            }
            list.Add(row);
        }
        return list;
    }

    // ------------------------------------------------------------------ Save

    /// <summary>A sold bill run back through the cart, for return or exchange.</summary>
    public Cart CartFor(Invoice had)
    {
        ArgumentNullException.ThrowIfNull(had);
        var s = d.Settings;
        var cart = new Cart
        {
            PartyId = had.PartyId, Date = had.Date, OtherCharges = had.OtherCharges,
            Note = had.Note ?? "", Salesperson = had.Salesperson ?? "", Exchange = had.Exchange,
            ExchangeNote = "", RoundOffOn = true,
        };
        double billDiscOnBill = 0;
        foreach (var l in had.Lines)
        {
            // A quantity of zero or less is read as one, so the per-unit discount below never
            // divides by zero.
            int qty = l.Qty <= 0 ? 1 : l.Qty;
            var line = new CartLine { ItemId = l.ItemId, UnitIds = [.. l.UnitIds], Qty = qty, Rate = l.Rate };
            // The invoice keeps each line's discount as a total, while the cart keeps it per unit.
            // For example, 300 off a qty of 3 goes back as 100 each.
            if (s?.Pos.LineDiscountBox ?? true) line.Disc = Engine.R2(l.Disc / qty);
            else billDiscOnBill += l.Disc;
            cart.Lines.Add(line);
        }
        // When the line box is off, the line discounts are pooled into the bill discount, but only
        // if bill discount is switched on. Otherwise they are dropped.
        if (!(s?.Pos.LineDiscountBox ?? true) && (s?.Pos.BillDiscount ?? false)) cart.BillDisc = Engine.R2(billDiscOnBill);

        // Only modes already keyed in Pay are carried over; a row whose mode has no key is
        // skipped, so its amount is not rebuilt on the cart. Repeated rows of one mode add up.
        foreach (var p in had.Payments)
        {
            if (!cart.Pay.ContainsKey(p.Mode)) continue;
            cart.Pay[p.Mode] = Engine.R2(cart.Pay[p.Mode] + p.Amount);
            switch (p.Mode)
            {
                case "upi":
                    if (p.AccountId.Length > 0) cart.UpiAccountId = p.AccountId;
                    cart.Ref.Upi = p.Ref ?? "";
                    break;
                case "card":
                    cart.Ref.CardType = p.CardType ?? "";
                    cart.Ref.CardAuth = p.Auth ?? "";
                    break;
                case "cheque":
                    cart.Ref.ChequeNo = p.Ref ?? "";
                    cart.Ref.ChequeBank = p.Bank ?? "";
                    cart.Ref.ChequeDate = p.ChequeDate ?? cart.Ref.ChequeDate;
                    break;
                case "bank":
                    if (p.AccountId.Length > 0) cart.BankAccountId = p.AccountId;
                    cart.Ref.BankRef = p.Ref ?? "";
                    cart.Ref.BankMode = p.BankMode ?? cart.Ref.BankMode;
                    break;
                case "finance":
                    cart.FinanceId = p.FinanceId ?? "";
                    cart.FinanceCo = p.Finance ?? "";
                    cart.EmiMonths = p.EmiMonths ?? cart.EmiMonths;
                    cart.Ref.FinanceRef = p.Ref ?? "";
                    cart.EmiAmount = p.EmiAmount ?? 0;
                    cart.ExtraAmount = p.ExtraAmount ?? 0;
                    break;
            }
        }
        // The credit amount comes from the invoice's Due, not from its payment rows. If the due
        // date does not land after the bill date, the cart keeps its own credit days.
        if (had.Due > 0)                                             // it came back as credit
        {
            cart.Pay["credit"] = Engine.R2(had.Due);
            var dd = Engine.DaysBetween(had.Date, had.DueDate);
            cart.CreditDays = dd > 0 ? dd : cart.CreditDays;
        }
        // Tenders are the rows actually paid over the counter. Credit and finance are balances, so
        // they never count towards "paid now".
        var tenders = had.Payments.Where(p => p.Mode is not ("credit" or "finance")).ToList();
        bool hasFinance = had.Payments.Any(p => p.Mode == "finance");
        // Finance takes precedence over a credit balance. The cart is set to EMI with "cash" as
        // its mode, and Now is the sum of every tender, even when they came in more than one mode.
        if (hasFinance)
        {
            cart.Settle = "emi";
            cart.Mode = "cash";
            cart.Now = Engine.R2(tenders.Sum(p => p.Amount));
        }
        else if (had.Due > 0)
        {
            // A credit bill with nothing tendered still comes back as "partial", with cash as the mode.
            cart.Settle = "partial";
            cart.Mode = tenders.Count > 0 ? tenders[0].Mode : "cash";
            cart.Now = Engine.R2(tenders.Sum(p => p.Amount));
        }
        else if (tenders.Count > 1)
        {
            cart.Settle = "split";
            cart.Methods.Clear();
            cart.Methods.AddRange(tenders.Select(p => p.Mode).Distinct());
            cart.Mode = tenders[0].Mode;
        }
        else if (tenders.Count == 1)
        {
            cart.Settle = "full";
            cart.Mode = tenders[0].Mode;
        }
        return cart;
    }

    /// <summary>The bill document for an invoice from this cart. The numbers are the engine's, already decided.</summary>
    public Invoice ToInvoice(Cart cart, Party buyer, Engine.Totals totals, bool interState) => new()
    {
        Date = cart.Date,
        PartyId = buyer.Id,
        Gstin = buyer.Gstin,
        B2b = !string.IsNullOrEmpty(buyer.Gstin),
        PlaceOfSupply = buyer.State + " (" + buyer.StateCode + ")",
        InterState = interState,
        Salesperson = cart.Salesperson,
        Type = "gst",
        CancelReason = "",
        Settle = cart.Settle,
        Lines = totals.Lines,
        Taxable = totals.Taxable, Discount = Engine.R2(totals.Discount + totals.BillDisc),
        Cgst = totals.Cgst, Sgst = totals.Sgst, Igst = totals.Igst,
        OtherCharges = totals.OtherCharges, RoundOff = totals.RoundOff, GrandTotal = totals.GrandTotal,
        Exchange = totals.Exchange, NetPayable = totals.NetPayable,
        TaxSummary = totals.TaxSummary,
        Payments = BuildPayments(cart),
        Due = Engine.R2(cart.Pay["credit"]),
        DueDate = cart.Pay["credit"] > 0 ? Engine.AddDays(cart.Date, cart.CreditDays) : null,
        Reprints = 0,
        Time = System.DateTime.Now.ToString("HH:mm"),
        Note = cart.Note,
    };

    // ------------------------------------------------------------------ Drafts

    /// <summary>The cart, stripped down to the numbers the engine decides on.</summary>
    public Engine.Draft ToDraft(Cart cart, bool interState)
    {
        var s = d.Settings?.Pos;
        // When the settings are missing, the line discount and other charges stay on and the bill
        // discount stays off. The same defaults are used in CartFor.
        bool lineDisc = s?.LineDiscountBox ?? true;
        bool billDisc = s?.BillDiscount ?? false;
        bool charges = s?.ShowOtherCharges ?? true;
        return new Engine.Draft
        {
            BillDisc = billDisc ? cart.BillDisc : 0,
            OtherCharges = charges ? cart.OtherCharges : 0,
            RoundOffOn = cart.RoundOffOn,
            Exchange = cart.Exchange,
            InterState = interState,
            Lines = cart.Lines.Select(l =>
            {
                var it = Item(l.ItemId);
                return new Engine.DraftLine
                {
                    ItemId = l.ItemId,
                    Name = it is null ? "Item" : it.Name + (it.Variant != "—" && it.Variant.Length > 0 ? " " + it.Variant : ""),
                    Hsn = it?.Hsn?.Trim() ?? "",
                    TaxRate = it?.TaxRate ?? 18,
                    Qty = l.Qty, Rate = l.Rate,
                    Disc = lineDisc ? l.Disc : 0,
                    UnitIds = l.UnitIds,
                    Warranty = it?.Warranty ?? 0,
                };
            }).ToList(),
        };
    }

    /// <summary>What a till rule came back with: whether it held, what to say, and which toast colour to say it in.</summary>
    public sealed record Outcome(bool Ok, string Message = "", ToastLevel Level = ToastLevel.Good);

    public enum ToastLevel { Good, Warn, Bad }
}

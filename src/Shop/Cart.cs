using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>One line of a bill under construction: a unit, or a quantity.</summary>
public sealed class CartLine
{
    public string ItemId { get; set; } = "";
    public List<string> UnitIds { get; set; } = [];
    public int Qty { get; set; } = 1;
    public double Rate { get; set; }
    public double Disc { get; set; }
}

/// <summary>Where money actually went — the references a receipt must carry.</summary>
public sealed class PaymentRefs
{
    public string Upi { get; set; } = "";
    public string ChequeNo { get; set; } = "";
    public string ChequeBank { get; set; } = "";
    public string ChequeDate { get; set; } = Engine.Today;
    public string BankMode { get; set; } = "NEFT";
    public string BankRef { get; set; } = "";
    public string CardType { get; set; } = "";
    public string CardAuth { get; set; } = "";
    public string FinanceRef { get; set; } = "";
}

/// <summary>
/// A bill being put together. Everything here is plain data with no UI and no
/// database in it.
/// </summary>
public sealed class Cart
{
    public string? PartyId { get; set; }
    public string Date { get; set; } = Engine.Today;
    public List<CartLine> Lines { get; } = [];
    public double BillDisc { get; set; }
    public double OtherCharges { get; set; }
    public bool RoundOffOn { get; set; } = true;
    public double Exchange { get; set; }
    public string ExchangeNote { get; set; } = "";

    // Every mode has its key from the start: the payment rows, the credit left on the bill and a
    // corrected bill's legs are all read by mode.
    public Dictionary<string, double> Pay { get; } = new()
    {
        ["cash"] = 0, ["upi"] = 0, ["card"] = 0, ["cheque"] = 0, ["bank"] = 0, ["credit"] = 0, ["finance"] = 0,
    };
    public PaymentRefs Ref { get; } = new();
    public string? UpiAccountId { get; set; }
    public string? BankAccountId { get; set; }
    public int CreditDays { get; set; }
    public string Settle { get; set; } = "full";

    public string Mode { get; set; } = "cash";

    /// <summary>The cash amount actually entered.</summary>
    public double Now { get; set; }

    /// <summary>Amount committed to other methods, before any change is owed.</summary>
    public double OtherMin => Methods.Where(m => m != "cash")
                                 .Sum(m => Pay.TryGetValue(m, out var v) ? v : 0);

    /// <summary>
    /// Every entry in Pay is summed, including methods no longer in Methods, and the result is
    /// rounded through R2.
    /// </summary>
    public double TotalPaid => Engine.R2(Pay.Values.Sum());
    public List<string> Methods { get; } = [];

    // instalment
    public string? FinanceId { get; set; }
    public string? FinanceCo { get; set; }
    public int EmiMonths { get; set; }
    public double EmiAmount { get; set; }
    public double ExtraAmount { get; set; }
    public string? Salesperson { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// A fresh set is built on every read, so changes to it never reach the lines.
    /// </summary>
    public HashSet<string> UnitsOnBill
    {
        get { var set = new HashSet<string>(); foreach (var l in Lines) foreach (var u in l.UnitIds) set.Add(u); return set; }
    }

    /// <summary>
    /// Lines, Pay, Methods and Ref get new instances so that editing the copy leaves this cart
    /// alone; UnitIds is copied per line for the same reason.
    /// </summary>
    public Cart Copy()
    {
        var c = new Cart
        {
            PartyId = PartyId, Date = Date, BillDisc = BillDisc, OtherCharges = OtherCharges,
            RoundOffOn = RoundOffOn, Exchange = Exchange, ExchangeNote = ExchangeNote,
            UpiAccountId = UpiAccountId, BankAccountId = BankAccountId,
            CreditDays = CreditDays, Settle = Settle, Mode = Mode,
            Now = Now, FinanceId = FinanceId, FinanceCo = FinanceCo,
            EmiMonths = EmiMonths, EmiAmount = EmiAmount, ExtraAmount = ExtraAmount,
            Salesperson = Salesperson, Note = Note,
        };
        foreach (var l in Lines)
            c.Lines.Add(new CartLine { ItemId = l.ItemId, UnitIds = [.. l.UnitIds],
                Qty = l.Qty, Rate = l.Rate, Disc = l.Disc });

        foreach (var (m, v) in Pay)
            c.Pay[m] = v;
        // Clearing first keeps this safe if a new Cart ever starts with default methods.
        c.Methods.Clear();
        c.Methods.AddRange(Methods);

        c.Ref.Upi = Ref.Upi; c.Ref.ChequeNo = Ref.ChequeNo; c.Ref.ChequeBank = Ref.ChequeBank;
        c.Ref.ChequeDate = Ref.ChequeDate; c.Ref.BankMode = Ref.BankMode; c.Ref.BankRef = Ref.BankRef;
        c.Ref.CardType = Ref.CardType; c.Ref.CardAuth = Ref.CardAuth; c.Ref.FinanceRef = Ref.FinanceRef;
        return c;
    }
}

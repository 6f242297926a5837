namespace TellaLor.Shop.Models;

public sealed class InvoicePayment
{
    /// <summary>
    /// The mode decides which of the optional fields below apply; for the others they stay null.
    /// </summary>
    public string Mode { get; set; } = "cash"; // cash | upi | bank | card | credit (Udhar) | cheque
    public string AccountId { get; set; } = ""; // UPI account / bank account id when applicable
    public double Amount { get; set; }
    public string? Ref { get; set; }
    public string? Bank { get; set; }
    public string? ChequeDate { get; set; }                                  // cheque only
    public string? Status { get; set; }                                      // cheque only: pending | cleared | bounced
    public string? ClearedOn { get; set; }                                   // cheque only: YYYY-MM-DD
    public string? BouncedOn { get; set; }                                   // cheque only: YYYY-MM-DD
    public string? BounceReason { get; set; }                                // cheque only
    public double? BounceCharges { get; set; }                               // cheque only
    public string? Finance { get; set; }                                     // finance: company name
    public string? FinanceId { get; set; }                                   // finance: company id
    public int? EmiMonths { get; set; }                                      // finance: tenure
    public double? EmiAmount { get; set; }                                   // finance: monthly instalment
    /// <summary>
    /// Kept separate from Amount, which is the part of the bill this payment covers.
    /// </summary>
    public double? ExtraAmount { get; set; }                                 // finance: processing fee + charges
    public string? SettleStatus { get; set; }                                // finance: process | settled
    public string? SettledOn { get; set; }                                   // finance: YYYY-MM-DD
    public string? SettleBy { get; set; }                                    // finance: staff
    /// <summary>
    /// After the finance company's deductions, such as MDR, this can be less than Amount.
    /// </summary>
    public double? SettledAmount { get; set; }                               // finance: settled after deductions
    public string? DueDate { get; set; }                                     // credit (Udhar): YYYY-MM-DD
    public string? CardType { get; set; }                                    // card: CREDIT | DEBIT
    public string? Auth { get; set; }                                        // card: auth code
    public string? BankMode { get; set; }                                    // bank: NEFT | IMPS | RTGS
    // Round-trip any extra keys so an unknown payment type survives save & void.
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

public sealed class Invoice
{
    public string Id { get; set; } = "";          // I-seriesN|Prefix
    public string No { get; set; } = "";
    public string GodownId { get; set; } = "";
    public string Date { get; set; } = "";
    public string PartyId { get; set; } = "";
    public bool B2b { get; set; }
    public string Gstin { get; set; } = "";
    public string PlaceOfSupply { get; set; } = "";
    /// <summary>
    /// Set when the invoice is saved, so it is not meant to be edited by hand.
    /// </summary>
    public bool InterState { get; set; }          // derived at save
    public string Salesperson { get; set; } = "";
    /// <summary>
    /// An empty string means a regular tax invoice.
    /// </summary>
    public string Type { get; set; } = "";        // '' | Estimate | Challan | Quotation
    public double Taxable { get; set; }
    public double Discount { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    public double OtherCharges { get; set; }
    public double RoundOff { get; set; }
    public double GrandTotal { get; set; }
    public double Exchange { get; set; }
    /// <summary>
    /// Net payable is the amount after the exchange credit, and Payments are counted against it.
    /// </summary>
    public double NetPayable { get; set; }
    public List<InvoicePayment> Payments { get; set; } = [];
    /// <summary>
    /// This is the amount left unpaid after Payments, and a credit-mode payment adds to it.
    /// </summary>
    public double Due { get; set; }
    public string? DueDate { get; set; }
    public string? Settle { get; set; }           // on-the-spot: cash | upi | bank | card
    /// <summary>
    /// Cancelling sets CancelledBy, CancelledAt and CancelReason without deleting the record.
    /// </summary>
    public string Status { get; set; } = "active";
    public string? CancelledBy { get; set; }
    public string CancelReason { get; set; } = "";
    public string? CancelledAt { get; set; }
    public string By { get; set; } = "";
    public string Time { get; set; } = "";
    public int Reprints { get; set; }
    public List<InvoiceLine> Lines { get; set; } = [];
    public List<TaxSummaryRow> TaxSummary { get; set; } = [];
    public string? Note { get; set; }
}

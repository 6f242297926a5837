namespace TellaLor.Shop.Models;

/// <summary>
/// These five carry the same strings as PaymentModes; finance, credit and advance exist only there.
/// </summary>
public static class AccountTypes { public const string Cash = "cash", Bank = "bank", Upi = "upi", Card = "card", Cheque = "cheque"; }
public static class PartyTypes { public const string Customer = "customer", Supplier = "supplier"; }
public static class UnitSources { public const string Purchase = "purchase", Opening = "opening", Exchange = "exchange"; }
/// <summary>
/// Only two directions are defined: receipt and payment.
/// </summary>
public static class PaymentDirections { public const string Receipt = "receipt", Payment = "payment"; }
/// <summary>The money-line a payment travelled by.</summary>
public static class PaymentModes { public const string Cash = "cash", Upi = "upi", Card = "card", Cheque = "cheque", Bank = "bank", Finance = "finance", Credit = "credit", Advance = "advance"; }
/// <summary>How a unit is accounted for.</summary>
public static class UnitStatuses { public const string InStock = "in_stock", Sold = "sold", Returned = "returned", Damaged = "damaged", WrittenOff = "written_off"; }
/// <summary>An invoice's record state.</summary>
public static class InvoiceStatuses { public const string Active = "active", Cancelled = "cancelled"; }
/// <summary>
/// Unlike the other codes here, this id is uppercase, so compare it exactly as written.
/// </summary>
public static class Godowns { public const string MainId = "MAIN"; }
public static class AdjustmentTypes { public const string Add = "add", Less = "less"; }
/// <summary>
/// How a unit row is told apart: imei / serial carry a code; qty is sold by quantity.
/// </summary>
public static class Tracking { public const string Imei = "imei", Serial = "serial", Qty = "qty"; }

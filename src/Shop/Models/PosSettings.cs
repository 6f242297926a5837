/*
 * Point-of-sale options stored as one settings section, with undeclared JSON keys kept in Extra.
 */
namespace TellaLor.Shop.Models;
public sealed class PosSettings {
    public bool NegativeStock { get; set; }
    public string DefaultCustomer { get; set; } = "";
    public double CashierDiscountMax { get; set; }
    /// <summary>
    /// These five bool? flags stay null when their keys are absent, unlike NegativeStock, which
    /// reads absence as false.
    /// </summary>
    public bool? LineDiscountBox { get; set; }
    public bool? BillDiscount { get; set; }
    public bool? ShowOtherCharges { get; set; }
    public bool? ShowCopyToPrint { get; set; }
    public bool? ShowCustomerDues { get; set; }
    public string SerialLabel { get; set; } = "";
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

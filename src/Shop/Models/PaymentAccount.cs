namespace TellaLor.Shop.Models;

/// Where money sits: the till, a bank account, a UPI handle.
public sealed class PaymentAccount
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";   // cash | bank | upi | card | cheque
    public double Balance { get; set; }
}

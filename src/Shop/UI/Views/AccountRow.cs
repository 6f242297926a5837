namespace TellaLor.Shop.UI.Views;

/// <summary>One payment account in the Payments page's balance strip.</summary>
public sealed class AccountRow
{
    public string Name { get; init; } = "";
    /// <summary>The account type in capitals (CASH, BANK, UPI ...).</summary>
    public string Type { get; init; } = "";
    /// <summary>The balance as shown, with the ₹ sign.</summary>
    public string Balance { get; init; } = "";
    /// <summary>The account is overdrawn, so the balance reads in the alarm colour.</summary>
    public bool Negative { get; init; }
}

/*
 * Defines an init-only row of preformatted party text with three flags, plus a WPF user control
 * whose constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public sealed class PartyRow
{
    /// <summary>
    /// String properties default to empty text, so any property an initializer leaves out reads as
    /// empty rather than null.
    /// </summary>
    public string Id { get; init; } = "";
    public string Index { get; init; } = "";
    public string Name { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Where { get; init; } = "";
    public string Gstin { get; init; } = "";
    public string CreditLimit { get; init; } = "";
    public string Balance { get; init; } = "";
    public string BalanceNote { get; init; } = "";
    public bool WalkIn { get; init; }
    public bool Owing { get; init; }
    public bool InAdvance { get; init; }
}

public partial class PaymentsView : UserControl
{
    public PaymentsView() { InitializeComponent(); }
}

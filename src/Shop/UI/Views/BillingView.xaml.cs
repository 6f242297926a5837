/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public partial class BillingView : UserControl
{
    /// <summary>
    /// Without InitializeComponent, the controls declared in XAML are never built.
    /// </summary>
    public BillingView() => InitializeComponent();
}

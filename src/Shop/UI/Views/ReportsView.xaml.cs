/*
 * Code-behind for the reports view; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public partial class ReportsView : UserControl
{
    public ReportsView() => InitializeComponent();
}

/*
 * Code-behind whose constructor only builds the control's XAML-declared content.
 */
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}

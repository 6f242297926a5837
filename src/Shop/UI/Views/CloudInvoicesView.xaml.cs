using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// The invoice list. The view only opens each row's context menu from its More button.
/// </summary>
public partial class CloudInvoicesView : UserControl
{
    public CloudInvoicesView()
    {
        InitializeComponent();
    }

    /// Open the row's context menu below its More button, with the row's data. The menu is
    /// placed against the button because a keyboard-activated Button moves no mouse at all.
    private void OpenMore(object sender, RoutedEventArgs e)
    {
        // A button without a context menu does nothing.
        if (sender is not Button button || button.ContextMenu is not { } menu) return;

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        // The menu sits outside the row's visual tree, so it does not inherit the row's data and
        // is given it here.
        menu.DataContext = button.DataContext;
        menu.IsOpen = true;
    }

}

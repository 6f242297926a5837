/*
 * WPF user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView()
    {
        // Builds the element tree from the paired XAML markup.
        InitializeComponent();
    }
}

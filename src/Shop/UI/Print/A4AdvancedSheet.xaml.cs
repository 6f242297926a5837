using System.Windows.Controls;

namespace TellaLor.Shop.UI.Print;

/// <summary>An advanced A4 report sheet.</summary>
public partial class A4AdvancedSheet : UserControl
{
    /// <summary>
    /// InitializeComponent builds the grid from the XAML; without it the sheet renders empty.
    /// </summary>
    public A4AdvancedSheet() => InitializeComponent();
}

using System.Windows.Controls;

namespace TellaLor.Shop.UI.Print;

/// <summary>
/// A4 "Simple" design.
/// </summary>
public partial class A4SimpleSheet : UserControl
{
    public A4SimpleSheet()
    {
        // Loads the markup for this design; the sheet takes its values from the PrintDoc set as
        // DataContext.
        InitializeComponent();
    }
}

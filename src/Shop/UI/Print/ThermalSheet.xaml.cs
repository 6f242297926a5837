/*
 * Code-behind for the thermal printer's sheet; its constructor only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Print;

// ==================================================================
// The thermal printer's sheet
// ==================================================================
public partial class ThermalSheet : UserControl
{
    public ThermalSheet()
    {
        InitializeComponent();
    }
}

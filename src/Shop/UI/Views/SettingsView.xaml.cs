/*
 * Code-behind for the settings control; it only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}

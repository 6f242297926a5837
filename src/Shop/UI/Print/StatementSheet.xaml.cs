using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Print;

// ==================================================================
// A party's account, laid out for an A4 sheet
// ==================================================================
public partial class StatementSheet : UserControl
{
    /// <summary>
    /// Layout lives in the XAML; data arrives through the DataContext.
    /// </summary>
    public StatementSheet()
    {
        InitializeComponent();
    }
}

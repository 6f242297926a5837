using System.Windows.Controls;

namespace TellaLor.Shop.UI.Print;

/// <summary>A plain A4 report sheet.</summary>
public partial class A4Sheet : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; without it the sheet stays blank.
    /// </summary>
    public A4Sheet() => InitializeComponent();
}

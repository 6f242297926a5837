using System.Windows.Controls;

namespace TellaLor.Shop.UI.Modals;

/// <summary>
/// The printable sale sheet — the page you print off and hand across, showing an <see cref="InvoiceDoc"/>.
/// </summary>
public partial class InvoiceViewModal : UserControl
{
    public InvoiceViewModal()
    {
        // Only loads the markup. The InvoiceDoc shown here is supplied from outside as the data
        // context.
        InitializeComponent();
    }
}

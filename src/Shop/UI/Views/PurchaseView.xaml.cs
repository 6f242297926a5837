using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

/// <summary>The Purchase page, shown over a <see cref="PurchaseViewModel"/>.</summary>
public partial class PurchaseView : UserControl
{
    /// <summary>
    /// Holds no logic of its own; the view is only its markup.
    /// </summary>
    public PurchaseView() => InitializeComponent();
}

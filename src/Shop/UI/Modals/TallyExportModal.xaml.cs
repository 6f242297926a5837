/*
 * WPF user control whose constructor only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Modals;

public partial class TallyExportModal : UserControl
{
    public TallyExportModal() => InitializeComponent();
}

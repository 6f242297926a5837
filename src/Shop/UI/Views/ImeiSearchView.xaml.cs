namespace TellaLor.Shop.UI.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TellaLor.Shop.UI.Print;

/// <summary>
/// Code-behind for <see cref="ImeiSearchView"/>. The click handler snapshots
/// the on-screen <see cref="global::System.Windows.UIElement"/> for the box
/// label and dispatches it through <see cref="PrintService"/>.
/// </summary>
public partial class ImeiSearchView : UserControl
{
    public ImeiSearchView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Renders the box label to a printer-friendly visual and hands it to
    /// <see cref="PrintService"/>.
    /// </summary>
    private void OnPrintLabel(object sender, RoutedEventArgs e)
    {
        // Skip rendering when the label has no size, so there is nothing to print.
        var visibleLabel = this.Label;
        // A zero width or height would give an empty snapshot.
        if (visibleLabel.ActualWidth <= 0 || visibleLabel.ActualHeight <= 0)
        {
            return;
        }

        // The Rectangle is sized to the label's laid-out size and painted with a VisualBrush of
        // it, so the printed copy matches what is on screen; Stretch.None with top-left alignment
        // keeps the brush from scaling or centring the label inside that size.
        var snapshot = new Rectangle
        {
            Width = visibleLabel.ActualWidth,
            Height = visibleLabel.ActualHeight,
            Fill = new VisualBrush(visibleLabel)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            },
        };

        // Every exception from printing is caught, so a failed print leaves the view running.
        try
        {
            PrintService.Print(snapshot, "Box label", 1);
        }
        catch
        {
            // Swallow: print failures shouldn't take down the view.
        }
    }
}

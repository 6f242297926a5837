using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// The invoice editor. The view gives the view model a way to focus the buyer's mobile box,
/// hides the legend where it doesn't fit its slot, and opens and closes the terms modal;
/// every other behaviour lives in the view model.
/// </summary>
public partial class CloudBillingView : UserControl
{
    public CloudBillingView()
    {
        InitializeComponent();

        DataContextChanged += delegate(object _, DependencyPropertyChangedEventArgs e)
        {
            // Clearing the old model's hook stops it from focusing a box in a view that no longer
            // shows it.
            if (e.OldValue is BillingViewModel old) old.FocusContact = null;
            // The view model calls this to put the caret in the buyer's mobile box; it is null
            // while no view is attached.
            if (e.NewValue is BillingViewModel model) model.FocusContact = () => BuyerMobileBox.Focus();
        };

        LegendSlot.SizeChanged += delegate { FitLegend(); };

        // Escape on an open terms modal closes it.
        PreviewKeyDown += delegate(object _, KeyEventArgs e)
        {
            // Only an open modal consumes Escape; otherwise the key passes on to the rest of the
            // screen.
            if (e.Key == Key.Escape && TermsScrim.Visibility == Visibility.Visible)
            {
                TermsScrim.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
        };
    }

    /// Show the legend where it fits its slot on one line, and hide it (keeping its space) where it doesn't.
    private void FitLegend()
    {
        // Measuring with unbounded width gives the legend's one-line width, not the width the slot
        // forces on it.
        Legend.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        double wanted = Legend.DesiredSize.Width;
        // Invalidating drops the unbounded measure so the next layout pass measures the legend
        // against its slot again.
        Legend.InvalidateMeasure();
        // Hidden rather than Collapsed keeps the slot's size, so hiding cannot change the width
        // that decides visibility.
        Legend.Visibility = wanted <= LegendSlot.ActualWidth ? Visibility.Visible : Visibility.Hidden;
    }

    private void OpenTerms(object sender, RoutedEventArgs e) => TermsScrim.Visibility = Visibility.Visible;

    private void CloseTerms(object sender, RoutedEventArgs e) => TermsScrim.Visibility = Visibility.Collapsed;
}

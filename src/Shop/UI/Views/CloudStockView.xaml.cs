using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TellaLor.Shop.UI.Views;

public partial class CloudStockView : UserControl
{
    public CloudStockView()
    {
        InitializeComponent();
    }

    // A number box that becomes visible takes focus once pending input has been handled.
    private void NumberBox_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Focusing at Input priority waits until the box is laid out and pending keystrokes are
        // handled, so focus lands on it.
        if (sender is TextBox box && box.IsVisible) Dispatcher.BeginInvoke(new Func<bool>(() => box.Focus()), DispatcherPriority.Input);
    }
}

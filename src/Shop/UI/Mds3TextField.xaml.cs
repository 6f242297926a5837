using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI;

/// <summary>
/// A text box with its label above it, as the modals lay out their fields. Text binds two-way by
/// default, like a TextBox's own.
/// </summary>
public partial class Mds3TextField : UserControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(Mds3TextField), new PropertyMetadata(""));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Mds3TextField),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(Mds3TextField), new PropertyMetadata(false));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(Mds3TextField), new PropertyMetadata(""));

    /// <summary>The field's look at its trailing edge, e.g. "Tonal"; blank for the plain one.</summary>
    public static readonly DependencyProperty TrailingProperty =
        DependencyProperty.Register(nameof(Trailing), typeof(string), typeof(Mds3TextField), new PropertyMetadata(""));

    public Mds3TextField() => InitializeComponent();

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool ShowLabel { get => (bool)GetValue(ShowLabelProperty); set => SetValue(ShowLabelProperty, value); }
    public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public string Trailing { get => (string)GetValue(TrailingProperty); set => SetValue(TrailingProperty, value); }
}

using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TellaLor.Shop.UI;

/// <summary>
/// The other way round from WPF's BooleanToVisibilityConverter: true collapses, so a note can stand
/// where a marker would be and give way to it.
/// </summary>
public sealed class BoolToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

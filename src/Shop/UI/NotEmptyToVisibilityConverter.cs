using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TellaLor.Shop.UI;

/// <summary>
/// Hides a control while a value is empty — an empty string, a zero, or an empty list.
/// </summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The first matching pattern wins, so a string is tested before the collection branch;
    /// whitespace-only text counts as empty, and other types stay visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        string s => string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible,
        int n => n == 0 ? Visibility.Collapsed : Visibility.Visible,
        System.Collections.ICollection c => c.Count == 0 ? Visibility.Collapsed : Visibility.Visible,
        null => Visibility.Collapsed,
        _ => Visibility.Visible,
    };

    /// <summary>
    /// Bindings using this converter can only be one-way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

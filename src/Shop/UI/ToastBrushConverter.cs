using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TellaLor.Shop.UI;

/// <summary>
/// Maps a toast's <see cref="ToastKind"/> to its colour from the application's resources.
/// </summary>
/// <remarks>
/// Errors use the palette's <c>Neg</c> brush, warnings <c>Warn</c>, everything else
/// <c>Pos</c>. When the resource can't be found, a plain black brush is returned so
/// that something still renders.
/// </remarks>
public sealed class ToastBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not Bad or Warn, including null or another type, falls through to Pos.
        var key = value is ToastKind.Bad ? "Neg"
                : value is ToastKind.Warn ? "Warn"
                : "Pos";
        // Before the Application exists, or when the key is missing or holds no Brush, black is
        // returned instead of null so the binding still has a brush.
        return Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(Colors.Black);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

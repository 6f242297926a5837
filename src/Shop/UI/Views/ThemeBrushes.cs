using System;
using System.Windows;
using System.Windows.Media;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// Resolves a brush from Theme.xaml by key. The theme is loaded by this class itself,
/// once per thread; a missing key or theme yields gray.
/// </summary>
internal static class ThemeBrushes
{
    /// <summary>
    /// ResourceDictionary is thread-bound, so each thread loads and keeps its own copy.
    /// </summary>
    [System.ThreadStatic] private static ResourceDictionary? _theme;

    public static Brush Find(string key)
    {
        try
        {
            // The pack URI uses the assembly's own name, so it still resolves if the assembly is
            // renamed.
            _theme ??= (ResourceDictionary)Application.LoadComponent(new Uri(
                "/" + typeof(ThemeBrushes).Assembly.GetName().Name + ";component/Shop/UI/Theme.xaml",
                UriKind.Relative));
            // A key that is missing or names a non-brush resource gives gray.
            return _theme[key] as Brush ?? Brushes.Gray;
        }
        catch (Exception)
        {
            // A missing brush must never take the screen down with it
            return Brushes.Gray;
        }
    }
}

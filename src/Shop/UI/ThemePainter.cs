using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TellaLor.Shop.UI;

/// <summary>
/// Repaints the shell's theme resources from <see cref="Models.ThemeSettings"/>.
///
/// The shell's colours aren't hard-coded into the shop's windows — they're named
/// resources ("Ink", "Brass", …) in shell.xaml, which every screen falls back to. Replacing a
/// SolidColorBrush in Application.Resources is only seen by bindings that resolve at lookup time,
/// and several places look resources up ONCE. For those we repaint the existing brush's
/// <c>Color</c> in place instead — the object every binding already resolved to is the one that
/// changes, so they update live. Frozen or missing brushes are left alone.
/// </summary>
public static class ThemePainter
{
    // Used when the stored theme has no colour or one that can't be read.
    private const string DefaultPrimary = "#10303C";
    private const string DefaultAccent = "#9A7434";

    public static void Apply(Models.ThemeSettings? theme)
    {
        var app = Application.Current;
        // Without a running application there are no shared resources to paint.
        if (app is null) return;
        // UI RESOURCES ARE OWNED BY THE UI THREAD. Changing them from another thread throws
        // "A different thread owns this DependencyObject". So this is a no-op off the UI thread; the
        // caller is responsible for marshalling the call through Dispatcher.
        if (!app.Dispatcher.CheckAccess()) return;

        // A null theme still paints the defaults, so every call leaves all keys set.
        var primary = Parse(theme?.Primary, DefaultPrimary);
        var accent = Parse(theme?.Accent, DefaultAccent);

        // Paint in place — that's what reaches bindings that resolved the brush once.
        Paint(app, "Ink", primary);
        // Each tint blends the primary toward white by the given fraction. Ink2 sits about a fifth
        // of the way, Ink3 about two fifths, so the three stay ordered from dark to light.
        Paint(app, "Ink2", Lighten(primary, 0.22));
        Paint(app, "Ink3", Lighten(primary, 0.42));
        Paint(app, "Brass", accent);
        Paint(app, "Brass2", Lighten(accent, 0.30));

        // Size and radius aren't colours — replace those resources wholesale. XAML that
        // resolved them once stays put until its window re-renders.
        double fs = Size(theme?.FontSize);
        Set(app, "Fs", fs);
        // The smaller sizes follow the base size. At the minimum of 10 they become 8.5, 7.5 and
        // 9.5.
        Set(app, "FsSm", fs - 1.5);
        Set(app, "FsXs", fs - 2.5);
        Set(app, "FsTable", fs - 0.5);
        var (card, ctl) = Radii(theme?.Radius);
        Set(app, "RadCard", new CornerRadius(card));
        Set(app, "RadCtl", new CornerRadius(ctl));
        // This is one less than the control radius, but never below 2. With the defaults 8 gives
        // 7, and "sharp" 4 gives 3.
        Set(app, "RadNav", new CornerRadius(Math.Max(2, ctl - 1)));
    }

    /// <summary>
    /// Size is stored as "14px" (a CSS length) but the XAML resource is a plain number, so the
    /// unit has to come off here. Read defensively: anything unreadable or outside 10–20 falls
    /// back to 14.
    /// </summary>
    private static double Size(string? stored)
    {
        // Only the digits are kept, so "14px" and " 14 px" both become 14. An empty result fails
        // TryParse and falls back to 14.
        var digits = new string((stored ?? "").Where(char.IsDigit).ToArray());
        return double.TryParse(digits, out var n) && n is >= 10 and <= 20 ? n : 14;
    }

    /// <summary>
    /// Radius arrives as one number and shell.xaml wants two — the card is deliberately rounder
    /// than the controls inside it, which is what makes the panels read as cards at all.
    /// </summary>
    private static (double Card, double Control) Radii(string? stored) => (stored ?? "").Trim().ToLowerInvariant() switch
    {
        "sharp" or "compact" or "4px" => (4, 4),
        "rounded" or "round" or "soft" or "12px" => (20, 16),
        _ => (12, 8)
    };

    private static void Paint(Application app, string key, Color colour)
    {
        // A resource someone overrode with a non-brush, or a frozen brush, is skipped.
        if (app.TryFindResource(key) is System.Windows.Media.SolidColorBrush brush && !brush.IsFrozen)
            brush.Color = colour;
    }

    private static void Set(Application app, string key, object value)
        => app.Resources[key] = value;

    /// <summary>Tolerant of a missing leading '#' and of junk: a bad hex must never break the app.</summary>
    private static Color Parse(string? hex, string fallback)
    {
        try
        {
            // Blank or whitespace input uses the fallback before any parsing.
            var h = string.IsNullOrWhiteSpace(hex) ? fallback : hex.Trim();
            if (!h.StartsWith('#')) h = "#" + h;
            return (Color)System.Windows.Media.ColorConverter.ConvertFromString(h);
        }
        catch
        {
            // The fallback is one of the constants above. Parsing it here relies on it being valid
            // hex.
            return (Color)System.Windows.Media.ColorConverter.ConvertFromString(fallback);
        }
    }

    /// <summary>Blend toward white, for the "Ink" tints that derive from the primary.</summary>
    private static Color Lighten(Color c, double by)
        => Color.FromRgb((byte)(c.R + (255 - c.R) * by), (byte)(c.G + (255 - c.G) * by), (byte)(c.B + (255 - c.B) * by));
}

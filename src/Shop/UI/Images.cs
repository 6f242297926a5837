using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TellaLor.Shop.UI;

/// <summary>Loads a <c>data:</c>-free base64 string or raw bytes into a frozen, decoded <see cref="ImageSource"/>, or <c>null</c> if they aren't an image.</summary>
public static class Images
{
    /// <summary>Loads a base64-encoded image payload, or <c>null</c> if it isn't one.</summary>
    public static ImageSource? FromBase64(string base64)
    {
        // Blank input returns null without attempting to decode it.
        if (string.IsNullOrWhiteSpace(base64))
        {
            return null;
        }
        try
        {
            // Surrounding whitespace is trimmed, because the base64 decoder would reject it.
            return FromBytes(Convert.FromBase64String(base64.Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Loads and decodes raw image <paramref name="bytes"/>, or <c>null</c> if they aren't an image.</summary>
    public static ImageSource? FromBytes(byte[] bytes)
    {
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed once
            // the bitmap has been built.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache skips WPF's shared image cache, so payloads that decode alike are
            // not handed a cached image.
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only so it can be used on threads other than the one
            // that built it.
            bitmap.Freeze();
            return bitmap;
        }
        catch (NotSupportedException) { return null; }   // not an image at all
        catch (ArgumentException) { return null; }       // isn't decodable image data
        catch (FileFormatException) { return null; }     // corrupt or truncated image data
    }
}

/// <summary>Which edition this build is.</summary>
public static class Edition
{
    /// <summary>Shown only in the cloud edition.</summary>
    public static Visibility CloudOnly { get; } = Visibility.Visible;

    /// <summary>The opposite: shown only in the offline edition. Always <see cref="Visibility.Collapsed"/> in this build.</summary>
    public static Visibility OfflineOnly { get; } = Visibility.Collapsed;

    /// <summary><c>true</c> in the cloud edition.</summary>
    public static bool IsCloud { get; } = true;

    /// <summary>
    /// The app's standard margin around a page's content — zero on top and sides and a
    /// bottom gap so a scroller's last line can rest above the viewport's edge.
    /// </summary>
    public static Thickness PageInset { get; } = new(0, 0, 0, 20);

    /// <summary>
    /// The same idea with <b>no</b> bottom inset.
    /// </summary>
    public static Thickness PageInsetFlush { get; } = new(0);
}

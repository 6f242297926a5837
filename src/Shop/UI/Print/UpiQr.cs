using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace TellaLor.Shop.UI.Print;

// ==================================================================
// A payment pointer  (one printed QR)
// ==================================================================
// A UPI app reads a payment out of this shape:
//
//     upi://pay?pa=<payee>&pn=<name>&cu=INR&am=<amount>&tn=<note>
//
// am= is added only when there is a positive amount; otherwise the
// payer types the figure in. tn= is added only when there is a note.
public static class UpiQr
{
    // Each field goes through Uri.EscapeDataString, so a name holding
    // "&" or "?" (a firm's "& Co") stays one field instead of
    // splitting the pointer.
    public static string Link(string vpa, string payee, double amount, string note)
    {
        // A null payee address becomes "", which returns an empty link.
        vpa = (vpa ?? "").Trim();
        // An address without "@" returns "", and Image draws no code for an empty string.
        if (vpa.Length == 0 || !vpa.Contains('@')) return "";            // not a payment address

        var link = $"upi://pay?pa={Uri.EscapeDataString(vpa)}&pn={Uri.EscapeDataString((payee ?? "").Trim())}&cu=INR";

        // Two decimal places in the invariant culture, so the app reads
        // the same figure the receipt prints.
        if (amount > 0) link += "&am=" + amount.ToString("0.00", CultureInfo.InvariantCulture);
        // The note is trimmed before escaping, so surrounding spaces never reach the payer's app.
        if (!string.IsNullOrWhiteSpace(note)) link += "&tn=" + Uri.EscapeDataString(note.Trim());
        return link;
    }

    // ZXing has no WPF renderer, so the matrix it returns is drawn as
    // vector geometry: one black square of 1 unit per dark module, on a
    // white background with a 4-module quiet zone around the symbol.
    // Error correction is level M (about 15% recoverable).
    public static ImageSource? Image(string text)
    {
        // Null or empty text gives no image, so the design can hide the QR slot.
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = 0,                      // no quiet zone inside the symbol
                [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M,
                [EncodeHintType.CHARACTER_SET] = "UTF-8"
            };
            // Sizes 0 × 0 ask for the smallest matrix, one cell per module, which the vector
            // drawing then scales.
            var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0, hints);

            var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, y])
                        geometry.Children.Add(new RectangleGeometry(new Rect(x, y, 1, 1)));

            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null,
                new RectangleGeometry(new Rect(-4, -4, matrix.Width + 8, matrix.Height + 8))));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, geometry));
            var image = new DrawingImage(drawing);
            // Frozen so the image can be shared and rendered without being changed.
            image.Freeze();
            return image;
        }
        catch
        {
            // An encoding failure, such as text too long for a QR, prints nothing instead of
            // throwing.
            return null;                                      // no QR rather than a broken one
        }
    }
}

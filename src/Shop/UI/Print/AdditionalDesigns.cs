using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TellaLor.Shop.Models;

namespace TellaLor.Shop.UI.Print;

/// <summary>
/// The invoice designs on offer, and the way to turn one into its sheet -
/// <see cref="InvoiceDesigns.A4"/> - so the screen only ever puts a sheet
/// somewhere; which one is the settings' business.
/// </summary>
public sealed record InvoiceDesign(string Id, string Name, string What);

public static class InvoiceDesigns
{
    public const string Classic = "classic";   // the original boxed grid
    public const string Simple = "simple";     // quick to read, black ink
    public const string Advanced = "advanced"; // colour, UPI code, highlighted amount

    /// <summary>The design the bill is printed in - an unknown id (an old settings file, typos) gets the classic one.</summary>
    public static string Chosen(ShopData? data)
    {
        // Missing data or settings gives an empty id, which no design matches, so it falls back to
        // classic.
        string id = data?.Settings?.Invoice.Design ?? "";
        // Ids are compared exactly and case-sensitively, so "Simple" falls back to classic too.
        return All.Any(d => d.Id == id) ? id : Classic;
    }

    /// <summary>The printed page in the shop's chosen design.</summary>
    public static FrameworkElement A4(PrintDoc doc, ShopData? data)
        => A4(doc, Chosen(data));

    /// <summary>The printed page in the named design (classic for an id it doesn't know).</summary>
    public static FrameworkElement A4(PrintDoc doc, string design) => design switch
    {
        Simple => new A4SimpleSheet { DataContext = doc },
        Advanced => new A4AdvancedSheet { DataContext = doc },
        _ => new A4Sheet { DataContext = doc },
    };

    public static IReadOnlyList<InvoiceDesign> All { get; } =
    [
        new(Classic, "Classic", "The full GST tax invoice every shop has printed so far: boxed, every tax column, brand and finance bands."),
        new(Simple, "Simple", "Plain and quick to read. One clean table, the totals and the signature - best on a black-and-white printer."),
        new(Advanced, "Advanced", "A coloured letterhead, each handset's details in full, a highlighted amount to pay and a UPI code to scan."),
    ];
}

/// <summary>
/// Fits a printed sheet onto one page rather than letting a handful of lines
/// run on to a second. A sheet that slips a little over the page is shrunk to
/// fit; a sheet that is far too long is <b>not</b> shrunk (one long bill must
/// not print at half size).
/// </summary>
public static class PageFit
{
    /// <summary>The smallest factor the sheet is ever drawn at.</summary>
    public const double MostShrink = 0.88;

    /// <summary>Slack so an exact fit still fits.</summary>
    private const double Hair = 1.0;

    /// <summary>
    /// The factor to draw a sheet of <paramref name="sheetHeight"/> so it
    /// fits <paramref name="pageHeight"/> (the page less the printer's
    /// margins): 1 if it fits, less if it slips a little over, and 1 again –
    /// never less – if it slips <i>a lot</i> over.
    /// </summary>
    public static double OnePage(double sheetHeight, double pageHeight)
    {
        // A zero or negative page height always gives 1, and Hair keeps a sheet at most one point
        // over from being scaled.
        if (pageHeight > 0 && sheetHeight > pageHeight + Hair)
        {
            // Example: a 1150-point sheet on a 1100-point page gives about 0.957, so it is shrunk;
            // a 1300-point sheet gives about 0.846, below MostShrink, so it stays at 1.
            double k = pageHeight / sheetHeight;
            if (k >= MostShrink) return k;
        }
        return 1;
    }
}

/// <summary>
/// One image per page to PDF. Rendering the invoice itself keeps every
/// export exactly as the invoice looks.
///
/// The object makes a PDF with images only – one per page, each drawn
/// full-size. The pixels deflate as raw RGB (FlateDecode), which a PDF reader
/// opens directly; <see cref="Save"/> writes it.
/// </summary>
public sealed class PdfImageDocument
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private readonly List<Page> _pages = [];

    /// <summary>One page: the rendered pixels (top row first, 3 bytes per pixel) and the page's size in points.</summary>
    private sealed record Page(byte[] Rgb, int PixelWidth, int PixelHeight, double WidthPt, double HeightPt);

    /// <summary>A page per call - the pixels as <paramref name="image"/> gives them, the page as big as they were drawn.</summary>
    public void AddPage(BitmapSource image, double widthPt, double heightPt)
    {
        // The image is converted to 8-bit RGB with no palette, matching /DeviceRGB
        // /BitsPerComponent 8 in the image object.
        var rgb = new FormatConvertedBitmap(image, PixelFormats.Rgb24, null, 0);
        // Rows are packed with no padding, so the buffer is exactly width × height × 3 bytes, as
        // the PDF image expects.
        int stride = rgb.PixelWidth * 3;
        var raw = new byte[stride * rgb.PixelHeight];
        rgb.CopyPixels(raw, stride, 0);
        _pages.Add(new Page(raw, rgb.PixelWidth, rgb.PixelHeight, widthPt, heightPt));
    }

    public bool IsEmpty => _pages.Count == 0;

    public void Save(string path)
    {
        using var f = File.Create(path);
        Save(f);
    }

    /// <summary>
    /// Writes the PDF to <paramref name="to"/>: a body of numbered objects, each at a known offset, then the
    /// cross-reference table and trailer pointing at them. Object 1 is the catalog, 2 is the page tree, and
    /// pages take 3, then 4 for its content stream and 5 for the image, 6 and 7 for the next page, and so on.
    /// </summary>
    private void Save(Stream to)
    {
        // Every object is written through these two steps so the offset can't fall out of step with the bytes
        // actually written - which is what a hand-rolled cross-reference table is for.
        var offsetByNumber = new Dictionary<int, long>();
        var body = new MemoryStream();

        void WriteObj(int number, byte[] content)
        {
            // The offset is taken before the "obj" line is written, because the cross-reference
            // table points at the start of that line.
            offsetByNumber[number] = body.Position;
            body.Write(Encoding.ASCII.GetBytes($"{number} 0 obj\n"));
            body.Write(content);
            body.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
        }

        // The file starts with a version line and a comment holding bytes with the high bit set - it marks the
        // file as binary so viewers and filters know to leave it alone.
        byte[] header = Encoding.ASCII.GetBytes("%PDF-1.4\n");
        int pos = 0;
        var headerBuf = new byte[6 + header.Length];
        header.AsSpan().CopyTo(headerBuf.AsSpan(pos, header.Length)); pos += header.Length; headerBuf[pos++] = (byte)'%';
        headerBuf[pos++] = 0xE2; headerBuf[pos++] = 0xE3; headerBuf[pos++] = 0xCF; headerBuf[pos++] = 0xD3; headerBuf[pos++] = (byte)'\n';
        body.Write(headerBuf);

        // Object numbers are laid out up front: three per page.
        var kids = new StringBuilder();
        for (int i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            // Page i owns objects 3i+3 to 3i+5; e.g. the second page (i = 1) is 6, content 7,
            // image 8.
            int pageObj = 3 + i * 3, contentObj = pageObj + 1, imageObj = pageObj + 2;
            kids.Append($"{pageObj} 0 R ");

            // Invariant culture keeps the decimal point a dot; a comma would split one PDF number
            // into two.
            string w = page.WidthPt.ToString("0.##", Inv), h = page.HeightPt.ToString("0.##", Inv);
            WriteObj(pageObj, Encoding.ASCII.GetBytes(
                $"<< /Type /Page /Parent {2} 0 R /MediaBox [0 0 {w} {h}] " +
                $"/Resources << /XObject << /Im0 {imageObj} 0 R >> >> " +
                $"/Contents {contentObj} 0 R >>"));

            // The picture is stretched to exactly the page - no gap, no crop.
            string content = $"q {w} 0 0 {h} 0 0 cm /Im0 Do Q";
            WriteObj(contentObj, Concat(
                Encoding.ASCII.GetBytes($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n"),
                Encoding.ASCII.GetBytes(content),
                Encoding.ASCII.GetBytes("\nendstream")));

            byte[] deflated = Deflate(page.Rgb);
            WriteObj(imageObj, Concat(
                Encoding.ASCII.GetBytes(
                    $"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} " +
                    $"/Height {page.PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 " +
                    $"/Filter /FlateDecode /Length {deflated.Length} >>\nstream\n"),
                deflated,
                Encoding.ASCII.GetBytes("\nendstream")));
        }

        // The page tree and catalog are written after the pages so their offsets are known; object
        // order in the file doesn't have to follow object numbers.
        WriteObj(2, Encoding.ASCII.GetBytes($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>"));
        WriteObj(1, Encoding.ASCII.GetBytes($"<< /Type /Catalog /Pages {2} 0 R >>"));

        // Three objects per page plus the catalog, page tree and the free object 0; e.g. two pages
        // give /Size 9, objects 0 to 8.
        int total = 3 + _pages.Count * 3;
        // startxref must be the byte offset of the xref keyword, which is the body's length since
        // the trailer follows it directly.
        long xref = body.Position;
        var trailer = new StringBuilder();
        trailer.Append($"xref\n0 {total}\n");
        trailer.Append("0000000000 65535 f \n");          // object 0 is never used and must mark itself free
        // Every number from 1 to total-1 must have been written by WriteObj, or this lookup
        // throws; the page loop and the two fixed objects cover exactly that range.
        for (int n = 1; n < total; n++)
        {
            // Each xref entry must be exactly 20 bytes: a 10-digit offset, space, 5-digit
            // generation, space, type, then space and newline.
            trailer.Append(offsetByNumber[n].ToString("D10", Inv));
            trailer.Append(" 00000 n \n");
        }
        trailer.Append($"trailer\n<< /Size {total} /Root {1} 0 R >>\n");
        trailer.Append($"startxref\n{xref}\n%%EOF");

        // The body was built in memory so every offset was known before the xref table is written
        // after it.
        body.Position = 0;
        body.CopyTo(to);
        to.Write(Encoding.ASCII.GetBytes(trailer.ToString()));
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        int at = 0;
        foreach (byte[] part in parts)
        {
            Buffer.BlockCopy(part, 0, result, at, part.Length);
            at += part.Length;
        }
        return result;
    }

    private static byte[] Deflate(byte[] raw)
    {
        using var mem = new MemoryStream();
        // ZLibStream rather than DeflateStream, because FlateDecode expects the zlib header and
        // checksum around the deflate data; disposing before ToArray flushes the final block.
        using (var z = new ZLibStream(mem, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(raw);
        return mem.ToArray();
    }
}

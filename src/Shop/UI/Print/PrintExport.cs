namespace TellaLor.Shop.UI.Print;

// ==================================================================
// The invoice as a file, paged the same way the screen sends it to
// the printer
// ==================================================================
// The A4 sheet is rendered once to a bitmap, cut into A4 pages and
// written as a PDF of page images, with no printer needed. The same
// sheet and the same pagination are used, so the file and the
// printout match.
public static class PrintExport
{
    // A4 is 210 x 297 mm, and WPF thinks in device
    // independent pixels at 96 to the inch, so 793.92 x 1122.24 dips.
    const double A4WidthDip = 793.92;
    /// <summary>
    /// 297 mm / 25.4 × 96 = 1122.24.
    /// </summary>
    const double A4HeightDip = 1122.24;

    public static bool ToPdf(Models.Invoice invoice, Models.ShopData data, string copy, string path)
    {
        var sheet = InvoiceDesigns.A4(PrintDoc.Build(invoice, data, copy), data);

        // Size it in the same way PrintService does, so the
        // paper, the pagination and the file all agree.
        sheet.Measure(new System.Windows.Size(sheet.Width, double.PositiveInfinity));
        sheet.Arrange(new System.Windows.Rect(0, 0, sheet.Width, sheet.DesiredSize.Height));
        sheet.UpdateLayout();

        var width = sheet.Width;
        // The larger of desired and actual height is taken so a sheet that grew during layout is
        // not cut short.
        var height = Math.Max(sheet.DesiredSize.Height, sheet.ActualHeight);
        // A zero-sized sheet yields no file and returns false.
        if (width <= 0 || height <= 0) return false;

        // One render of the whole sheet at 150 DPI, which is 1.5625
        // pixels for every dip.
        const double dpi = 150;
        const double scale = dpi / 96.0;
        // An A4 sheet of 793.92 dips renders 1240.5 pixels wide, rounded to 1241.
        int pixelWidth = (int)Math.Round(width * scale);
        int pixelHeight = (int)Math.Round(height * scale);

        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pixelWidth, pixelHeight, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(sheet);

        // Slice exactly where a printer would, so the file and the
        // printout match.
        const double pageHeight = A4HeightDip;
        const double tolerance = 1;                          // one dip, as in PrintService
        var fit = Math.Min(1.0, A4WidthDip / width);
        // Content height per page in sheet dips; a sheet wider than A4 has fit below 1, so each
        // page covers more of the sheet.
        var contentAtFit = pageHeight / fit;
        // A4 in PDF points at 72 to the inch: 210 mm → 595.28, 297 mm → 841.89.
        const double pageWidthPt = 595.28, pageHeightPt = 841.89;

        int sliceHeight = Math.Max(1, (int)Math.Round(contentAtFit * scale));   // pixels per page
        double tolerancePx = Math.Max(1, tolerance * scale);
        // The one-pixel tolerance stops a sheet a hair over a page from producing an almost empty
        // extra page.
        int pages = Math.Max(1, (int)Math.Ceiling((pixelHeight - tolerancePx) / sliceHeight));

        var document = new PdfImageDocument();

        // A value below 1 is the shrink factor that puts the whole sheet on one page; at 1 or
        // above the sheet is sliced.
        var shrink = PageFit.OnePage(height, contentAtFit);
        if (shrink < 1)
        {
            // The page bitmap is one slice tall, so the shrunk sheet and the sliced pages share
            // the same page size.
            document.AddPage(OnOnePage(bitmap, pixelWidth, sliceHeight, shrink), pageWidthPt, pageHeightPt);
            document.Save(path);
            return true;
        }
        for (int p = 0; p < pages; p++)
        {
            int top = p * sliceHeight;
            int slice = Math.Min(sliceHeight, pixelHeight - top);
            // Stops if rounding in the page count leaves no pixels for a last page.
            if (slice <= 0) break;

            var crop = new System.Windows.Media.Imaging.CroppedBitmap(bitmap,
                new System.Windows.Int32Rect(0, top, pixelWidth, slice));

            // A shorter last slice keeps its natural height, so no blank fills out the page.
            double pageContentHeightPt = pageHeightPt * ((double)slice / sliceHeight);
            document.AddPage(crop, pageWidthPt, pageContentHeightPt);
        }

        if (document.IsEmpty) return false;
        document.Save(path);
        return true;
    }

    // The whole sheet shrunk onto one page: scaled by the fit, centred across, on white.
    static System.Windows.Media.Imaging.BitmapSource OnOnePage(
        System.Windows.Media.Imaging.BitmapSource sheet, int pageWidthPx, int pageHeightPx, double fit)
    {
        var visual = new System.Windows.Media.DrawingVisual();
        double w = sheet.PixelWidth * fit, h = sheet.PixelHeight * fit;
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(System.Windows.Media.Brushes.White, null,
                new System.Windows.Rect(0, 0, pageWidthPx, pageHeightPx));
            // The drawn height is capped at the page, so a fit that is still too tall is squashed
            // rather than overflowing.
            ctx.DrawImage(sheet, new System.Windows.Rect((pageWidthPx - w) / 2, 0, w, Math.Min(h, pageHeightPx)));
        }
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pageWidthPx, pageHeightPx, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);
        return target;
    }
}

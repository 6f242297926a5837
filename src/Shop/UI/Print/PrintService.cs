using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TellaLor.Shop.UI.Print;

public static class PrintService
{
    // ------------------------------------------------- one sheet to one printer
    // Pages the sheet for the printer the user picks, the same way ToPdf pages it
    // for a file.
    public static bool Print(FrameworkElement sheet, string jobName, int copies = 1)
    {
        // Never drive the printer spooler under test.
        if (App.UnderTest) return false;

        var dialog = new PrintDialog { UserPageRangeEnabled = false };
        if (!(dialog.ShowDialog() ?? false)) return false;

        double w = sheet.Width;
        // Measured with unbounded height so the sheet reports its full length, which the paging
        // below depends on.
        sheet.Measure(new System.Windows.Size(w, double.PositiveInfinity));
        sheet.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(w, sheet.DesiredSize.Height)));
        sheet.UpdateLayout();

        double contentH = Math.Max(sheet.DesiredSize.Height, sheet.ActualHeight);
        double pageW = dialog.PrintableAreaWidth;
        double pageH = dialog.PrintableAreaHeight;
        if (w <= 0 || contentH <= 0 || pageW <= 0 || pageH <= 0) return false;

        // When the sheet only just spills onto a second page, shrink the
        // whole thing to fit the one.
        double fit = Math.Min(1.0, pageW / w);
        double contentAtFit;
        // Subtracted before dividing, so content 1 dip past a page boundary does not add a page.
        double slack = 1;                                     // one dip the measure and the paginator may disagree over

        contentAtFit = pageH / fit;
        double shrink = PageFit.OnePage(contentH, contentAtFit);
        if (shrink < 1)
        {
            // The fit is multiplied by the shrink so width and height shrink together and the
            // sheet keeps its proportions.
            fit *= shrink;
            contentAtFit = pageH / fit;
        }

        double leftOffset = shrink < 1 ? (pageW - w * fit) / 2 : 0;   // centre a shrunk sheet, otherwise flush

        // With contentH 2000 and contentAtFit 1000, (2000 − 1) / 1000 gives 2 pages, not 3.
        int pages = Math.Max(1, (int)Math.Ceiling((contentH - slack) / contentAtFit));
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = new System.Windows.Size(pageW, pageH);

        for (int p = 0; p < pages; p++)
        {
            double offset = p * contentAtFit;
            // The last page takes only what is left, so its band is not padded with empty sheet.
            double visibleH = Math.Min(contentAtFit, contentH - offset);

            // Viewbox picks this page's band of the sheet by absolute offset; Stretch None keeps
            // it at sheet scale until the transform.
            var brush = new VisualBrush(sheet)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new System.Windows.Rect(0, offset, w, visibleH),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new System.Windows.Rect(0, 0, w, visibleH)
            };

            // Each page shows its own band of the sheet, scaled by the fit.
            var rect = new Rectangle { Width = w, Height = visibleH, Fill = brush, RenderTransform = new ScaleTransform(fit, fit) };

            var page = new Canvas { Width = pageW, Height = pageH };
            page.Children.Add(rect);
            Canvas.SetLeft(rect, leftOffset);
            Canvas.SetTop(rect, 0);

            var fixedPage = new FixedPage { Width = pageW, Height = pageH };
            fixedPage.Children.Add(page);
            // Each page is laid out before it is added so the paginator sees its final size.
            fixedPage.Measure(new System.Windows.Size(pageW, pageH));
            fixedPage.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(pageW, pageH)));
            fixedPage.UpdateLayout();

            var content = new PageContent();
            ((IAddChild)content).AddChild(fixedPage);
            doc.Pages.Add(content);
        }

        // At least one copy is always printed, even when copies is zero or negative; each copy is
        // a separate job.
        for (int c = 0; c < Math.Max(1, copies); c++)
            dialog.PrintDocument(doc.DocumentPaginator, jobName);

        return true;
    }
}

using System.Globalization;
using System.IO;
using ClosedXML.Excel;

namespace TellaLor.Shop;

/// <summary>
/// Reads and writes a real .xlsx: one worksheet per <see cref="Sheet"/>, its header in the first
/// row. Every cell is written as text, so codes such as a PIN or an HSN keep their leading zeros and
/// read back exactly as written.
/// </summary>
public static class Workbook
{
    public static void Write(string path, IReadOnlyList<Sheet> sheets)
    {
        try
        {
            using var book = new XLWorkbook();
            foreach (var sheet in sheets)
            {
                var ws = book.Worksheets.Add(sheet.Name);
                for (int c = 0; c < sheet.Columns.Count; c++)
                    ws.Cell(1, c + 1).Value = sheet.Columns[c];
                ws.Row(1).Style.Font.Bold = true;
                for (int r = 0; r < sheet.Rows.Count; r++)
                    for (int c = 0; c < sheet.Rows[r].Count; c++)
                        ws.Cell(r + 2, c + 1).Value = sheet.Rows[r][c];
            }
            book.SaveAs(path);
        }
        catch (IOException)
        {
            throw new WorkbookException($"{Path.GetFileName(path)} could not be saved. If it is open in Excel, close it and try again.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new WorkbookException($"This computer does not allow saving in {Path.GetDirectoryName(path)}. Choose another folder.");
        }
    }

    /// <summary>
    /// Every worksheet of the file, each cell as text. A number, date or yes/no typed in by hand
    /// comes back as the text the shop's own sheets would hold.
    /// </summary>
    public static List<Sheet> Read(string path)
    {
        XLWorkbook book;
        try
        {
            book = new XLWorkbook(path);
        }
        catch (FileNotFoundException)
        {
            throw new WorkbookException($"{Path.GetFileName(path)} is not there any more.");
        }
        catch (IOException)
        {
            throw new WorkbookException($"{Path.GetFileName(path)} could not be opened. If it is open in Excel, close it and try again.");
        }
        catch (Exception)
        {
            throw new WorkbookException($"{Path.GetFileName(path)} is not an Excel workbook (.xlsx) that can be read.");
        }

        using (book)
        {
            var sheets = new List<Sheet>();
            foreach (var ws in book.Worksheets)
            {
                var used = ws.RangeUsed();
                int rows = used is null ? 0 : used.LastRow().RowNumber();
                int width = used is null ? 0 : used.LastColumn().ColumnNumber();
                var sheet = new Sheet
                {
                    Name = ws.Name,
                    Columns = [.. Enumerable.Range(1, width).Select(c => Text(ws.Cell(1, c)))],
                };
                for (int r = 2; r <= rows; r++)
                    sheet.Rows.Add([.. Enumerable.Range(1, width).Select(c => Text(ws.Cell(r, c)))]);
                sheets.Add(sheet);
            }
            return sheets;
        }
    }

    private static string Text(IXLCell cell)
    {
        var v = cell.Value;
        if (v.IsNumber) return v.GetNumber().ToString(CultureInfo.InvariantCulture);
        if (v.IsBoolean) return v.GetBoolean() ? "Yes" : "No";
        if (v.IsDateTime) return v.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (v.IsText) return v.GetText();
        return "";
    }
}

#region Types exchanged with the page

/// <summary>One named worksheet.</summary>
public sealed class Sheet
{
    /// <summary>The sheet's header row.</summary>
    public List<string> Columns { get; init; } = [];

    /// <summary>The data rows.</summary>
    public List<List<string>> Rows { get; init; } = [];

    /// <summary>True while no row has been added.</summary>
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>The worksheet's tab name.</summary>
    public string Name { get; init; } = "";
    /// <summary>Adds <paramref name="cells"/> as one data row (in column-header order).</summary>
    /// <param name="cells">One value per column; a <c>null</c> cell becomes empty text.</param>
    public void Add(params string[] cells)
        => Rows.Add([.. cells.Select(c => c ?? "")]);
}


/// <summary>
/// Raised when the workbook cannot be read or written. Carries a human-readable
/// <see cref="Exception.Message"/>.
/// </summary>
public sealed class WorkbookException(string message) : Exception(message) { }

#endregion

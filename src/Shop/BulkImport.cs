/*
 * Turns pasted spreadsheet text into checked unit lists and purchase bill lines. Text is split
 * into rows and cells, a leading header row is dropped, and each remaining row keeps its original
 * 1-based line number so every ParseIssue points back at the pasted line. ParseUnitList reads bare
 * IMEI or serial columns, while ParsePurchaseSheet matches each row to a catalogue item and groups
 * rows per item. Both mark repeats inside the pasted text as fatal issues. The sheet parser then
 * runs FindExistingClashes against recorded stock and drops any unit whose line clashed. Summarise
 * turns the unit count and issues into one status line.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;
/// <summary>
/// Reads a column of IMEIs or serial numbers out of pasted text.
/// </summary>
public static partial class BulkImport
{
    /// <summary>
    /// A single space does not split a cell, so a name such as "Galaxy A15 5G" stays one cell,
    /// while a tab, comma, semicolon or a run of two or more spaces starts a new one.
    /// </summary>
    [GeneratedRegex("\\t|,|;| {2,}")] private static partial Regex Separators();
    [GeneratedRegex(@"^\d{15}$")]     private static partial Regex Imei();
    [GeneratedRegex(@"^\d+$")]        private static partial Regex Digits();
    [GeneratedRegex(@"^[\d.]+$")]     private static partial Regex Number();
    /// <summary>
    /// In LooksLikeHeader, a row with any cell of ten or more digits is never a header, so "Item,
    /// 356938035643809" stays a data row even though "item" matches.
    /// </summary>
    [GeneratedRegex(@"^\d{10,}$")]    private static partial Regex LongNumber();

    // A header row is any of these words, and it is dropped before validating so
    // it does not read as a bad IMEI. Deliberately specific: a row of reference
    // numbers must not be mistaken for a header, or its first unit disappears. A word counts only
    // where it starts a word, so a serial or name holding one inside it ("Corporate") is data.
    [GeneratedRegex(@"(?<![a-z\d])(imei|serial|s\.?no|sr\.?no|item|model|qty|rate|barcode)")]
    private static partial Regex ColumnName();

    /// <summary>
    /// Rates and quantities are parsed with the invariant culture, so "." is always the decimal
    /// point whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static List<string> Cells(string line)
    {
        // Whitespace is trimmed first and then quote characters at either end, so a quoted value
        // like "123" reads as 123.
        var cells = Separators().Split(line).Select(c => c.Trim().Trim('"', '\'')).ToList();
        // Only trailing empty cells are cut, so column positions hold: "A,,B,," gives ["A", "",
        // "B"], and a line of only separators gives no cells.
        var end = cells.Count;
        while (end > 0 && cells[end - 1].Length == 0) end--;
        return [.. cells.Take(end)];
    }

    /// <summary>
    /// The pattern is all lower case, so the joined row is lowered before matching.
    /// </summary>
    private static bool LooksLikeHeader(List<string> row) =>
        ColumnName().IsMatch(string.Join(" ", row).ToLowerInvariant())
        && !row.Any(c => LongNumber().IsMatch(c));

    /// <summary>
    /// Numbering happens before blank rows are filtered out, so line numbers match the pasted text
    /// even when it has empty lines.
    /// </summary>
    private static List<(int Line, List<string> Cols)> RowsOf(string text) =>
        [.. text.Replace("\r\n", "\n").Split('\n')
                .Select((raw, i) => (Line: i + 1, Cols: Cells(raw)))
                .Where(r => r.Cols.Count > 0)];

    private static List<(int Line, List<string> Cols)> Body(string text)
    {
        var rows = RowsOf(text);
        // Only the first non-blank row can be taken as a header.
        return rows.Count > 0 && LooksLikeHeader(rows[0].Cols) ? [.. rows.Skip(1)] : rows;
    }

    /// <summary>
    /// A missing column reads as an empty string, so a short row behaves like one with blank cells.
    /// </summary>
    private static string At(List<string> row, int i) => i < row.Count ? row[i] : "";

    /// <summary>Serial list, or IMEI + optional IMEI2 list, one unit per line.</summary>
    public static UnitParseResult ParseUnitList(string text, string tracking)
    {
        var units = new List<ParsedUnit>();
        var issues = new List<ParseIssue>();
        // Maps each identifier to the line where it first appeared, and the first occurrence is
        // the one kept. Serial keys are lowered, so "AB1" and "ab1" count as a repeat.
        var seen = new Dictionary<string, int>();

        foreach (var (line, row) in Body(text))
        {
            // Any tracking value other than "serial" is read as IMEI tracking.
            if (tracking == "serial")
            {
                var ser = At(row, 0);
                if (ser.Length == 0) continue;
                if (seen.TryGetValue(ser.ToLowerInvariant(), out var was))
                    issues.Add(new ParseIssue { Line = line, Value = ser, Fatal = true,
                        Problem = $"Repeated in this list (already on line {was})" });
                else { seen[ser.ToLowerInvariant()] = line; units.Add(new ParsedUnit { Serial = ser, Line = line }); }
                continue;
            }

            // Column 0 is IMEI1. Column 1 becomes IMEI2 when it is all digits and a serial
            // otherwise.
            var imei = At(row, 0); var imei2 = At(row, 1);
            if (imei.Length == 0) continue;
            // A non-digit IMEI is rejected before it is added to seen, so it never counts against
            // later rows.
            if (!Digits().IsMatch(imei))  { issues.Add(new ParseIssue { Line = line, Value = imei,
                Problem = "An IMEI must be digits only", Fatal = true }); continue; }
            // A wrong length is only a warning, and the unit is still added. For example, 14
            // digits gives "14 digits — an IMEI is normally 15".
            if (!Imei().IsMatch(imei))    issues.Add(new ParseIssue { Line = line, Value = imei, Fatal = false,
                Problem = $"{imei.Length} digits — an IMEI is normally 15" });
            if (seen.TryGetValue(imei, out var prev)) { issues.Add(new ParseIssue { Line = line,
                Value = imei, Fatal = true, Problem = $"Repeated in this list (already on line {prev})" }); continue; }
            seen[imei] = line;

            var i2 = "";
            var serial = "";
            if (imei2.Length > 0)
            {
                // IMEI2 shares the seen map with IMEI1, so an IMEI2 equal to an earlier row's
                // IMEI1 is reported as a repeat and the whole row is dropped.
                if (Digits().IsMatch(imei2)) { i2 = imei2;
                    if (seen.TryGetValue(imei2, out var prev2)) { issues.Add(new ParseIssue { Line = line, Value = imei2,
                        Fatal = true, Problem = $"Repeated in this list (already on line {prev2})" }); continue; }
                    seen[imei2] = line;
                }
                else serial = imei2;
            }
            units.Add(new ParsedUnit { Imei1 = imei, Imei2 = i2, Serial = serial, Line = line });
        }
        return new UnitParseResult { Units = units, Issues = issues };
    }

    /// <summary>
    /// Checks each parsed unit against the identifiers already recorded in the
    /// store.
    /// </summary>
    public static List<ParseIssue> FindExistingClashes(
        IEnumerable<ParsedUnit> units, IEnumerable<StockUnit> stock)
    {
        // Every non-empty identifier of every stock unit is keyed in lower case. If two stock
        // units share an identifier, the later one wins.
        var taken = new Dictionary<string, StockUnit>();
        foreach (var u in stock)
            foreach (var id in new[] { u.Imei1, u.Imei2, u.Serial })
                if (id.Length > 0) taken[id.ToLowerInvariant()] = u;

        var clashes = new List<ParseIssue>();
        foreach (var u in units)
            foreach (var id in new[] { u.Imei1, u.Imei2, u.Serial })
            {
                // Each of a unit's identifiers is checked on its own, so a unit whose IMEI1 and
                // IMEI2 are both taken yields two issues.
                if (id.Length == 0 || !taken.TryGetValue(id.ToLowerInvariant(), out var hit)) continue;
                // A unit with status "sold" on invoice "INV-7" gives "Already recorded (sold on
                // INV-7)". Underscores in a status become spaces.
                clashes.Add(new ParseIssue { Line = u.Line, Value = id, Fatal = true,
                    Problem = hit.Status == "in_stock"
                        ? "Already in stock"
                        : $"Already recorded ({hit.Status.Replace('_', ' ')}"
                          + (hit.InvoiceNo.Length > 0 ? $" on {hit.InvoiceNo}" : "") + ")" });
            }
        return clashes;
    }

    private static Item? MatchItem(string label, List<Item> items)
    {
        var key = label.Trim().ToLowerInvariant();
        if (key.Length == 0) return null;
        Item? Exact(Func<Item, string> of) => items.FirstOrDefault(i => of(i).ToLowerInvariant() == key);
        // Tried in order: id, barcode, name, name plus variant, model, and all are
        // case-insensitive. Within one test the first item in list order wins. As a last step, a
        // name containing the label counts only when exactly one item matches.
        return Exact(i => i.Id) ?? Exact(i => i.Barcode) ?? Exact(i => i.Name)
            ?? Exact(i => (i.Name + " " + i.Variant).Trim()) ?? Exact(i => i.Model)
            ?? (items.Where(i => i.Name.ToLowerInvariant().Contains(key)).ToList() is { Count: 1 } c ? c[0] : null);
    }

    /// <summary>
    /// A business purchase bill sheet: Item | IMEI1 (or Serial, or Qty) | IMEI2 | Rate.
    /// Returns bill lines ready to stage on a purchase cart, one per item in the
    /// order they first appear.
    /// </summary>
    public static SheetParseResult ParsePurchaseSheet(
        string text, List<Item> items, List<StockUnit>? stock = null)
    {
        var issues   = new List<ParseIssue>();
        var unknown  = new List<string>();
        // Serial and IMEI keys are lowered and shared across all items, so a repeat is caught even
        // under a different item.
        var serials  = new Dictionary<string, int>();
        var byItem   = new Dictionary<string, Draft>();
        // Keeps the order in which items first appear, which sets the order of the returned lines.
        var itemOrder = new List<string>();

        foreach (var (line, row) in Body(text))
        {
            var sheetItem = At(row, 0);
            var c1 = At(row, 1); var c2 = At(row, 2); var c3 = At(row, 3);
            if (sheetItem.Length == 0) continue;

            var item = MatchItem(sheetItem, items);
            if (item is null)
            {
                // Each unknown label is listed once, but every row that has it gets its own issue.
                if (!unknown.Contains(sheetItem)) unknown.Add(sheetItem);
                issues.Add(new ParseIssue { Line = line, Value = sheetItem, Fatal = true,
                    Problem = "No such item in the catalogue" });
                continue;
            }

            // Only digits and dots are accepted, so "1,200", "1 200" or "1.2.3" falls back to the
            // item's purchase rate.
            var rateOk = c3.Length > 0 && Number().IsMatch(c3) && double.TryParse(c3, NumberStyles.Float, Inv, out _);
            var rate   = rateOk ? double.Parse(c3, Inv) : double.NaN;
            if (!byItem.TryGetValue(item.Id, out var draft))
            {
                // The first row of an item fixes its rate. If that row has no valid rate, the
                // catalogue purchase rate is used.
                draft = new Draft { ItemId = item.Id, Rate = rateOk ? rate : item.PurchaseRate };
                byItem[item.Id] = draft;
                itemOrder.Add(item.Id);
            }
            else if (rateOk && Math.Abs(rate - draft.Rate) > double.Epsilon)
                issues.Add(new ParseIssue { Line = line, Value = rate.ToString(Inv), Fatal = false,
                    Problem = "Different rate for " + item.Name + "; keeping " + draft.Rate.ToString(Inv) });

            // For qty-tracked items, column 1 adds that many units when it is all digits and 1
            // otherwise. Rows "Cable,5" and "Cable" give 6.
            if (item.Tracking == "qty") { draft.CountedQty += c1.Length > 0 && Digits().IsMatch(c1) ? int.Parse(c1, Inv) : 1; continue; }

            var serial = c1;
            if (serial.Length == 0)
            {
                issues.Add(new ParseIssue { Line = line, Value = sheetItem, Fatal = true,
                    Problem = $"{item.Name} is tracked by {item.Tracking}, but this row has none" });
                continue;
            }
            // The repeat check comes before the IMEI format check, so a key is registered even
            // when the row is then rejected as non-digit.
            if (serials.TryGetValue(serial.ToLowerInvariant(), out var was))
            {
                issues.Add(new ParseIssue { Line = line, Value = serial, Fatal = true,
                    Problem = $"Repeated in this sheet (already on line {was})" });
                continue;
            }
            serials[serial.ToLowerInvariant()] = line;

            if (item.Tracking == "serial")
                draft.Units.Add(new ParsedUnit { Serial = serial, Line = line });
            else
            {
                if (!Digits().IsMatch(serial))
                    issues.Add(new ParseIssue { Line = line, Value = serial, Fatal = true,
                        Problem = "An IMEI must be digits only" });
                else
                {
                    if (!Imei().IsMatch(serial)) issues.Add(new ParseIssue { Line = line, Value = serial, Fatal = false,
                        Problem = $"{serial.Length} digits — an IMEI is normally 15" });
                    // Column 2 is kept as IMEI2 only when it is all digits, and otherwise the unit
                    // has no IMEI2.
                    draft.Units.Add(new ParsedUnit { Imei1 = serial, Imei2 = c2.Length > 0 && Digits().IsMatch(c2) ? c2 : "", Line = line });
                }
            }
        }

        // reject anything the store already holds, before the sheet is ever shown
        var drafts = itemOrder.Select(id => byItem[id]).ToList();
        // With no stock given, nothing can clash.
        var clashes = FindExistingClashes(drafts.SelectMany(d => d.Units), stock ?? []);
        issues.AddRange(clashes);
        // Every clash is fatal, so each clashing line is removed from its item's units.
        var rejected = clashes.Where(c => c.Fatal).Select(c => c.Line).ToHashSet();

        var lines = drafts.Select(d =>
        {
            var kept = d.Units.Where(u => !rejected.Contains(u.Line)).ToList();
            // An IMEI item whose rows all clashed, or all lacked an identifier, ends with Qty 0
            // and is filtered out below.
            return new SheetLine { ItemId = d.ItemId, Rate = d.Rate, Qty = d.CountedQty + kept.Count, Units = kept };
        });

        return new SheetParseResult {
            Lines        = [.. lines.Where(l => l.Qty > 0)],
            Issues       = issues, UnknownItems = unknown };
    }

    // a scratch row per item while the sheet is being read
    private sealed class Draft
    {
        public string ItemId { get; init; } = "";
        /// <summary>
        /// Set once by the item's first row, and later differing rates only raise a warning.
        /// </summary>
        public double Rate { get; init; }
        /// <summary>
        /// Accumulates qty-tracked rows. Qty is this plus the number of surviving units.
        /// </summary>
        public int CountedQty { get; set; }
        public List<ParsedUnit> Units { get; } = [];
    }

    public static string Summarise(int unitCount, List<ParseIssue> issues)
    {
        // Every issue is either fatal or a warning. With 3 units and one of each, the result is "3
        // units ready · 1 rejected · 1 to check", and a zero count is left out.
        var bad  = issues.Count(i => i.Fatal);
        var soft = issues.Count - bad;
        var parts = new List<string> { $"{unitCount} {(unitCount == 1 ? "unit" : "units")} ready" };
        if (bad > 0)  parts.Add($"{bad} rejected");
        if (soft > 0) parts.Add($"{soft} to check");
        return string.Join(" · ", parts);
    }
}

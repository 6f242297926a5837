namespace TellaLor.Shop;

/// <summary>
/// One line a receive-from-mobile parse could not use, with the reason, so the person
/// reading the log can find the exact cell and fix it there instead of guessing.
/// Everything else on the sheet still gets through — the redesign's own rule:
/// "Processing failure at any stage must not cause total loss."
/// </summary>
public sealed class ParseIssue
{
    /// <summary>1-based spreadsheet line, header included.</summary>
    public int Line { get; init; }

    /// <summary>"STOCK IN" / "SALES BILLS" / "STOCK IN · 2 units" — the sheet a line is on.</summary>
    public string Sheet { get; init; } = "";

    /// <summary>The offending cell's text, trimmed.</summary>
    public string Value { get; init; } = "";

    /// <summary>Why it was dropped: "not found in stock (case mismatch)".</summary>
    public string Problem { get; init; } = "";

    /// <summary>The whole batch is refused ("Sheet receiving failed")? Only serial
    /// errors are fatal — a wrong IMEI would corrupt stock tracking, where a wrong
    /// quantity is the operator's call to correct.</summary>
    public bool Fatal { get; init; }

    /// <summary>
    /// Example: Sheet "SALES BILLS", Line 7 gives "SALES BILLS line 7"; without a sheet it reads
    /// "line 7".
    /// </summary>
    public string LineLabel => Sheet.Length > 0 ? $"{Sheet} line {Line}" : $"line {Line}";
}

/// <summary>Result of reading the UNITS CSV — serial/IMEI rows for Serial items.</summary>
public sealed class UnitParseResult
{
    /// <summary>
    /// Both lists start empty, so a parse that finds nothing still returns usable, non-null
    /// collections.
    /// </summary>
    public List<ParsedUnit> Units { get; init; } = new();
    /// <summary>
    /// Issues and Units are filled independently; a bad row adds an issue without stopping the rows
    /// after it.
    /// </summary>
    public List<ParseIssue> Issues { get; init; } = new();
}

/// <summary>
/// One serial-tracked unit; any of the three codes may be empty, depending on what the row carried.
/// </summary>
public sealed class ParsedUnit
{
    /// <summary>
    /// Same 1-based, header-included numbering as ParseIssue.Line, so a unit can be traced to its
    /// cell.
    /// </summary>
    public int Line { get; init; }
    public string Imei1 { get; init; } = "";
    public string Imei2 { get; init; } = "";
    public string Serial { get; init; } = "";
}

/// <summary>Result of reading a whole workbook (all sheets) — line items only; the
/// serial/IMEI codes arrive separately via the UNITS CSV.</summary>
public sealed class SheetParseResult
{
    /// <summary>Ready for the existing line schema ([ItemId, Qty, Rate, [p1..pn], [imei1, imei2], [serial]]).</summary>
    public List<SheetLine> Lines { get; init; } = new();

    /// <summary>
    /// Non-fatal issues sit here alongside Lines; their presence alone does not mean the sheet was
    /// refused.
    /// </summary>
    public List<ParseIssue> Issues { get; init; } = new();

    /// <summary>Item cells that matched nothing. Surfaced regardless of strictness —
    /// discarding them unseen was the original redesign's own "deny with signal" rule.</summary>
    public List<string> UnknownItems { get; init; } = new();
}

/// <summary>
/// One item line as matched against the books, with ItemId holding the resolved id rather than the
/// cell text.
/// </summary>
public sealed class SheetLine
{
    public string ItemId { get; init; } = "";
    /// <summary>
    /// Whole units only; the sheet's quantity is carried as an integer.
    /// </summary>
    public int Qty { get; init; }
    public double Rate { get; init; }

    /// <summary>Inline continuation rows that rode along, placeholders dropped already.</summary>
    public List<ParsedUnit> Units { get; init; } = new();
}

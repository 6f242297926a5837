/*
 * Converts the item catalogue to and from a spreadsheet-style text sheet and reports what an
 * import would change. Export writes a header from Columns and then one row per item through
 * Cells, with every cell passed through Quote. Import splits the text into rows, maps header names
 * to column indexes through Aliases, or falls back to positional order when there is no header. It
 * then matches each row to a catalogue item and builds either an edited copy or a new item,
 * collecting fatal and advisory issues as it goes. Summarise turns a parsed result into a one-line
 * count, and the class keeps no state between calls.
 */
using System.Globalization;
using System.Text;
using TellaLor.Shop.Models;

namespace TellaLor.Shop;

public static class ItemSheet
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Cells emits values in this same order, and the column numbers in Aliases and in Parse index
    /// into it, so reordering this array changes what each index means everywhere.
    /// </summary>
    public static readonly string[] Columns =
    [
        "Code", "Item", "Brand", "Model", "Variant", "Category", "HSN",
        "GST %", "Tracking", "Purchase rate", "Sale rate", "MRP", "Minimum rate",
        "Warranty", "Reorder", "Unit", "Barcode", "Active"
    ];

    /// <summary>
    /// Header text is passed through Key before lookup, so each entry is lowercase letters and
    /// digits only. Each exported header reduces to an entry here: "GST %" becomes "gst" and
    /// "Purchase rate" becomes "purchaserate", so an exported sheet reads back by name.
    /// </summary>
    static readonly (int Column, string[] Names)[] Aliases =
    [
        (0,  ["code", "itemcode", "id", "itemid", "sku", "skucode"]),
        (1,  ["item", "itemname", "name", "product", "productname", "description", "particulars"]),
        (2,  ["brand", "make", "company", "manufacturer"]),
        (3,  ["model", "modelno", "modelnumber", "modelcode"]),
        (4,  ["variant", "spec", "specification", "colour", "color", "storage"]),
        (5,  ["category", "group", "itemgroup", "type"]),
        (6,  ["hsn", "hsncode", "hsnsac"]),
        (7,  ["gst", "gstrate", "gstpercent", "tax", "taxrate", "gstslab"]),
        (8,  ["tracking", "trackedby", "trackby", "trackingtype"]),
        (9,  ["purchaserate", "purchase", "purchaseprice", "cost", "costprice", "buyrate"]),
        (10, ["salerate", "sale", "saleprice", "sellingrate", "sellingprice", "rate", "price"]),
        (11, ["mrp", "maxretailprice", "listprice"]),
        (12, ["minimumrate", "minrate", "min", "minimum", "floor", "minsalerate"]),
        (13, ["warranty", "warrantymonths", "guarantee"]),
        (14, ["reorder", "reorderlevel", "minstock", "minqty", "reorderqty"]),
        (15, ["unit", "uom", "unitofmeasure"]),
        (16, ["barcode", "ean", "upc", "barcodeno"]),
        (17, ["active", "status", "inuse", "enabled"]),
    ];

    /// <summary>
    /// A GST % value outside this list is still accepted, but it raises a non-fatal issue.
    /// </summary>
    static readonly double[] KnownRates = [0, 0.25, 1.5, 3, 5, 12, 18, 28];

    /// <summary>The catalogue, one item per line, in the shape the form takes back.</summary>
    public static string Csv(IEnumerable<Item> items)
    {
        // Every cell, the header included, is quoted, so commas inside names survive the round
        // trip through Split.
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(',', Columns.Select(Quote)));
        foreach (var i in items)
            sb.AppendLine(string.Join(',', Cells(i).Select(Quote)));
        return sb.ToString();
    }

    /// <summary>
    /// Numbers go through Num, so 13999 is written as "13999" and 12.5 as "12.5". Active is written
    /// as Yes or No, both of which ReadYesNo accepts on import.
    /// </summary>
    public static string[] Cells(Item i) =>
    [
        i.Id, i.Name, i.Brand, i.Model, i.Variant, i.Category, i.Hsn, Num(i.TaxRate),
        i.Tracking, Num(i.PurchaseRate), Num(i.SaleRate), Num(i.Mrp), Num(i.MinRate),
        i.Warranty.ToString(Inv), i.Reorder.ToString(Inv), i.Unit, i.Barcode,
        i.Active ? "Yes" : "No"
    ];

    /// <summary>Headers plus a few rows to show what the columns are for.</summary>
    public static string Sample() => Csv(
    [
        new Item { Name="Samsung Galaxy A15 5G", Brand="Samsung", Model="SM-A156B", Variant="128 GB Black",
                   Category="Mobile", Hsn="8517", TaxRate=18, Tracking="imei",
                   PurchaseRate=10000, SaleRate=12000, Mrp=13999, MinRate=11500,
                   Warranty=12, Reorder=3, Unit="Pcs", Barcode="", Active=true },
        new Item { Name="boAt Airdopes 141", Brand="boAt", Model="AD-141", Variant="White",
                   Category="Audio", Hsn="8518", TaxRate=18, Tracking="serial",
                   PurchaseRate=900, SaleRate=1299, Mrp=1499, MinRate=1100,
                   Warranty=12, Reorder=5, Unit="Pcs", Barcode="", Active=true },
        new Item { Name="USB-C Charging Cable 1m", Brand="Generic", Model="", Variant="3 A",
                   Category="Accessories", Hsn="8544", TaxRate=18, Tracking="qty",
                   PurchaseRate=60, SaleRate=149, Mrp=199, MinRate=120,
                   Warranty=6, Reorder=20, Unit="Pcs", Barcode="8901234567890", Active=true },
    ]);

    /// <summary>
    /// A null value becomes an empty quoted cell. Embedded quotes are doubled, so He said "hi" is
    /// written as "He said ""hi""", which Split undoes.
    /// </summary>
    static string Quote(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// At most two decimals are kept, in invariant culture, so the decimal mark is always a dot
    /// whatever the machine's locale.
    /// </summary>
    static string Num(double d) => d.ToString("0.##", Inv);

    /// <param name="codesAreOurs">
    /// A sheet exported from this catalogue — a code nothing matches is then an item this
    /// shop has not got, and is coming in, rather than a typo to be flagged.
    /// </param>
    public static ItemSheetResult Parse(string text, IReadOnlyList<Item> catalogue, bool codesAreOurs = false)
    {
        // Row numbers come from Rows and count blank lines, so issues point at the line a person
        // sees in the file.
        var rows = Rows(text);
        var issues = new List<ParseIssue>();
        // Empty or blank text returns a freshly constructed result, and no issue is added.
        if (rows.Count == 0) return new ItemSheetResult();

        var map = HeaderMap(rows[0].Cells);
        IEnumerable<(int Line, List<string> Cells)> body = rows;
        // The header row is only skipped when HeaderMap recognised it. Otherwise row one is read
        // as data below.
        if (map != null) body = rows.Skip(1);
        else
        {
            // The identity map treats cell n as column n of Columns, which is the export order.
            map = Enumerable.Range(0, Columns.Length).ToDictionary(i => i, i => i);
            issues.Add(new ParseIssue
            {
                Line = 1, Value = "", Fatal = false,
                Problem = "No header row — columns read in order: " + string.Join(", ", Columns)
            });
        }

        var result = new List<ItemDraft>();
        // Two rows for one item would count it twice.
        var seen = new Dictionary<string, int>();
        foreach (var (line, cells) in body)
        {
            // Lines made only of separators, such as ",,,", pass Rows but hold no data, so they
            // are skipped here.
            if (cells.All(c => c.Length == 0)) continue;
            string code = Cell(cells, map, 0);
            string name = Cell(cells, map, 1);
            // The variant cell takes part in matching by name, so two variants of one item can be
            // told apart.
            var existing = Match(code, Cell(cells, map, 16), name, Cell(cells, map, 4), catalogue);

            // A row that matches nothing and has no name cannot become an item, so it is rejected
            // outright.
            if (existing == null && name.Length == 0)
                issues.Add(new ParseIssue
                {
                    Line = line, Value = code, Fatal = true,
                    Problem = code.Length > 0
                        ? "No item with this code, and no name to add one under"
                        : "An item needs a name — it is what goes on the bill"
                });
            else
            {
                // When codesAreOurs is set, an unknown code is taken as an incoming item, so no
                // warning is raised here.
                if (code.Length > 0 && existing == null && !codesAreOurs)
                    issues.Add(new ParseIssue
                    {
                        Line = line, Value = code, Fatal = false,
                        Problem = $"No item has code {code} — {name} will be added as a new item"
                    });

                // A matched row is keyed by its catalogue Id. A new row is keyed by name and
                // variant through MastersService.Key, so two rows for the same new item collide as
                // well.
                string key = existing?.Id ?? "new:" + MastersService.Key(name, Cell(cells, map, 4));
                if (seen.TryGetValue(key, out int firstAt))
                    issues.Add(new ParseIssue
                    {
                        Line = line, Value = name.Length > 0 ? name : code, Fatal = true,
                        Problem = $"The same item is on line {firstAt} of this sheet as well"
                    });
                else
                {
                    // The key is recorded before the numeric checks run, so the first row to claim
                    // an item keeps the claim even if it is rejected later.
                    seen[key] = line;
                    // The draft is a separate Item, so the setters below never alter the catalogue
                    // entry itself.
                    var item = existing == null ? new Item() : Copy(existing);

                    // An unmatched code becomes the new item's Id only for a sheet from this
                    // catalogue; otherwise the new item keeps the Id that new Item() gives it.
                    if (existing == null && codesAreOurs && code.Length > 0) item.Id = code;
                    if (name.Length > 0) item.Name = name;
                    // Text only writes non-blank cells, so a blank cell keeps the existing value
                    // and a sheet cannot clear a field this way.
                    Text(cells, map, 2, v => item.Brand = v);
                    Text(cells, map, 3, v => item.Model = v);
                    Text(cells, map, 4, v => item.Variant = v);
                    Text(cells, map, 5, v => item.Category = v);
                    Text(cells, map, 6, v => item.Hsn = v);
                    Text(cells, map, 15, v => item.Unit = v);
                    Text(cells, map, 16, v => item.Barcode = v);

                    // The single & runs every Number and Whole call even after one fails, so each
                    // bad numeric cell on the row gets its own issue rather than only the first.
                    bool numbers =
                          Number(cells, map, 7, line, "GST %", issues, v =>
                          {
                              item.TaxRate = v;
                              if (!KnownRates.Contains(v))
                                  issues.Add(new ParseIssue { Line = line, Value = Num(v), Fatal = false,
                                      Problem = "Not one of the usual GST rates — check it is not a typing slip" });
                          })
                        & Number(cells, map, 9,  line, "Purchase rate", issues, v => item.PurchaseRate = v)
                        & Number(cells, map, 10, line, "Sale rate", issues, v => item.SaleRate = v)
                        & Number(cells, map, 11, line, "MRP", issues, v => item.Mrp = v)
                        & Number(cells, map, 12, line, "Minimum rate", issues, v => item.MinRate = v)
                        & Whole(cells, map, 13, line, "Warranty", issues, v => item.Warranty = v)
                        & Whole(cells, map, 14, line, "Reorder", issues, v => item.Reorder = v);

                    // A row with any bad number has already been given a fatal issue and is
                    // dropped without further checks.
                    if (numbers)
                    {
                        string tr = Cell(cells, map, 8);
                        if (tr.Length > 0)
                        {
                            // ReadTracking returns one of "imei", "serial" or "qty", or null for
                            // anything else.
                            string? n = ReadTracking(tr);
                            if (n == null)
                                issues.Add(new ParseIssue
                                {
                                    Line = line, Value = tr, Fatal = false,
                                    Problem = $"Tracking must be IMEI, Serial or Qty — keeping {item.Tracking}"
                                });
                            else if (existing != null && n != existing.Tracking)
                                issues.Add(new ParseIssue
                                {
                                    Line = line, Value = tr, Fatal = false,
                                    Problem = $"{item.Name} is already tracked by {existing.Tracking} — " +
                                              $"keeping that, change it on the item itself"
                                });
                            else item.Tracking = n;
                        }

                        string act = Cell(cells, map, 17);
                        if (act.Length > 0)
                        {
                            bool? on = ReadYesNo(act);
                            if (on == null)
                                issues.Add(new ParseIssue
                                {
                                    Line = line, Value = act, Fatal = false,
                                    Problem = "Active must be Yes or No — keeping " + (item.Active ? "Yes" : "No")
                                });
                            else item.Active = on.Value;
                        }

                        // The cell name was trimmed by Cell, so this catches a matched catalogue
                        // item whose own name is blank.
                        if (item.Name.Trim().Length == 0)
                            issues.Add(new ParseIssue
                            {
                                Line = line, Value = code, Fatal = true,
                                Problem = "An item needs a name — it is what goes on the bill"
                            });
                        else
                        {
                            item.Name = item.Name.Trim();
                            // These price checks only warn. A zero rate counts as not set, so it
                            // never triggers them.
                            if (item.MinRate > 0 && item.MinRate < item.PurchaseRate)
                                issues.Add(new ParseIssue
                                {
                                    Line = line, Value = Num(item.MinRate), Fatal = false,
                                    Problem = "Minimum rate is below the " + Num(item.PurchaseRate) + " it is bought at"
                                });
                            if (item.SaleRate > 0 && item.SaleRate < item.PurchaseRate)
                                issues.Add(new ParseIssue
                                {
                                    Line = line, Value = Num(item.SaleRate), Fatal = false,
                                    Problem = "Sale rate is below the " + Num(item.PurchaseRate) + " it is bought at"
                                });

                            // IsNew records whether the draft adds an item or changes the matched
                            // one.
                            result.Add(new ItemDraft { Line = line, Item = item, IsNew = existing == null });
                        }
                    }
                }
            }
        }

        return new ItemSheetResult { Rows = result, Issues = issues };
    }

    public static string Summarise(ItemSheetResult sheet)
    {
        // A sheet that yielded nothing at all summarises to an empty string rather than "Nothing
        // to import".
        if (sheet.Rows.Count == 0 && sheet.Issues.Count == 0) return "";
        var parts = new List<string>();
        if (sheet.NewCount > 0) parts.Add($"{sheet.NewCount} new");
        if (sheet.ChangedCount > 0) parts.Add($"{sheet.ChangedCount} changed");
        // "Nothing to import" appears when there is neither a new nor a changed count. Rejected
        // and to-check counts can still follow it.
        if (parts.Count == 0) parts.Add("Nothing to import");
        int fatal = sheet.Issues.Count(i => i.Fatal);
        if (fatal > 0) parts.Add($"{fatal} rejected");
        // Non-fatal issues are the ones left after the fatal ones. For example, 2 new, 1 changed,
        // 1 fatal and 3 other issues give "2 new · 1 changed · 1 rejected · 3 to check".
        if (sheet.Issues.Count - fatal > 0) parts.Add($"{sheet.Issues.Count - fatal} to check");
        return string.Join(" · ", parts);
    }

    // --- reading the text --------------------------------------------------

    static List<(int Line, List<string> Cells)> Rows(string text)
    {
        // Windows and old Mac line endings are turned into \n first, so a single Split handles all
        // three kinds.
        string clean = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var result = new List<(int, List<string>)>();
        var lines = clean.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string row = lines[n];
            if (row.Trim().Length == 0) continue;
            // The separator is chosen per line: a tab if there is one, else a comma, else a
            // semicolon. This lets text pasted from a spreadsheet, a CSV file or a
            // semicolon-separated file all read.
            char sep = row.Contains('\t') ? '\t' : row.Contains(',') ? ',' : ';';
            result.Add((n + 1, Split(row, sep)));
        }
        return result;
    }

    /// <summary>
    /// Quotes switch quoted mode on and off, and separators inside quotes are kept as text. A
    /// doubled quote inside quotes yields one literal quote, so "a ""b""",c gives the cells a "b"
    /// and c.
    /// </summary>
    static List<string> Split(string line, char separator)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else quoted = false;
                }
                else cur.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { cells.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last cell is added after the loop, so a trailing separator yields a final empty cell
        // and an empty line yields one empty cell.
        cells.Add(cur.ToString().Trim());
        return cells;
    }

    /// The header row names its own columns — a sheet made in Excel keeps them in any order
    /// and with the blanks wherever. Returns null when row one is not a header after all.
    static Dictionary<int, int>? HeaderMap(List<string> cells)
    {
        // The map goes from column index in Columns to cell position in the row.
        var map = new Dictionary<int, int>();
        for (int i = 0; i < cells.Count; i++)
        {
            string key = Key(cells[i]);
            if (key.Length == 0) continue;
            foreach (var (column, names) in Aliases)
                if (names.Contains(key)) { map.TryAdd(column, i); break; }
        }
        // Fewer than two recognised headers is taken as a data row rather than a header.
        return map.Count < 2 ? null : map;
    }

    static string Key(string header)
    {
        // "GST %" reduces to "gst" and "Model No." to "modelno", so spacing, case and punctuation
        // in headers do not matter.
        var chars = header.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
        return new string(chars);
    }

    /// <summary>
    /// An unmapped column, or a row shorter than the header, reads as an empty string.
    /// </summary>
    static string Cell(List<string> cells, Dictionary<int, int> map, int column) =>
        map.TryGetValue(column, out int at) && at < cells.Count ? cells[at].Trim() : "";

    static void Text(List<string> cells, Dictionary<int, int> map, int column, Action<string> set)
    {
        string v = Cell(cells, map, column);
        if (v.Length > 0) set(v);
    }

    static bool Number(List<string> cells, Dictionary<int, int> map, int column, int line,
                       string what, List<ParseIssue> issues, Action<double> set)
    {
        string raw = Cell(cells, map, column);
        // A blank cell is not an error and leaves the field unchanged.
        if (raw.Length == 0) return true;
        double? v = ReadNumber(raw);
        if (v == null)
        {
            issues.Add(new ParseIssue { Line = line, Value = raw, Fatal = true, Problem = $"{what} is not a number" });
            return false;
        }
        if (v < 0)
        {
            issues.Add(new ParseIssue { Line = line, Value = raw, Fatal = true, Problem = $"{what} cannot be negative" });
            return false;
        }
        set(Engine.R2(v.Value));
        return true;
    }

    static bool Whole(List<string> cells, Dictionary<int, int> map, int column, int line,
                      string what, List<ParseIssue> issues, Action<int> set) =>
        Number(cells, map, column, line, what, issues, v => set((int)Math.Round(v)));

    internal static double? ReadNumber(string raw)
    {
        // Everything but digits, dots and minus signs is dropped, so "₹1,299.00" reads as 1299 and
        // "18%" as 18. A comma used as a decimal mark is dropped as well, so "12,5" reads as 125.
        // A dot straight after a letter ends an abbreviation such as "Rs." and is dropped too.
        var cleaned = new string(raw.Where((c, i) => char.IsDigit(c) || c == '-' ||
            (c == '.' && (i == 0 || !char.IsLetter(raw[i - 1])))).ToArray());
        // A dash on its own means none.
        if (cleaned is "" or "-") return raw is "-" or "—" or "–" ? 0 : null;
        // A cleaned string with more than one dot, such as "1.2.3", or a minus sign that is not at
        // the front, fails to parse and returns null, which Number reports as fatal.
        return double.TryParse(cleaned, NumberStyles.Float, Inv, out double v) ? v : null;
    }

    static string? ReadTracking(string raw)
    {
        // Key strips case and punctuation, so "IMEI No." and "imei-no" both reach the "imeino"
        // case.
        switch (Key(raw))
        {
            case "imei" or "imeitracked" or "imeino" or "phone" or "handset": return "imei";
            case "serial" or "serialno" or "serialnumber" or "serialtracked": return "serial";
            case "qty" or "quantity" or "count" or "counted" or "bulk" or "none": return "qty";
            default: return null;
        }
    }

    static bool? ReadYesNo(string raw)
    {
        // Because of Key, "Y." and "YES" both read as true, and anything unlisted yields null so
        // the caller keeps the current value.
        switch (Key(raw))
        {
            case "yes" or "true" or "active" or "on" or "1" or "y": return true;
            case "no" or "false" or "inactive" or "off" or "0" or "n": return false;
            default: return null;
        }
    }

    // --- matching --------------------------------------------------------

    /// <summary>
    /// Returns the item the row is about, or null when there is none yet.
    /// Code first, then barcode, then name and variant.
    /// </summary>
    static Item? Match(string code, string barcode, string name, string variant, IReadOnlyList<Item> catalogue)
    {
        // Code matching ignores case, and a code that finds nothing falls through to the barcode
        // instead of ending the search.
        if (code.Length > 0)
        {
            var byCode = catalogue.FirstOrDefault(i => string.Equals(i.Id, code, StringComparison.OrdinalIgnoreCase));
            if (byCode != null) return byCode;
        }
        if (barcode.Length > 0)
        {
            // Catalogue items with a blank barcode are skipped, so a blank catalogue barcode can
            // never match a row.
            var byCode = catalogue.FirstOrDefault(i =>
                i.Barcode.Length > 0 && string.Equals(i.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
            if (byCode != null) return byCode;
        }
        if (name.Length == 0) return null;

        // MastersService.SameModel is given the name and variant with an empty third argument, and
        // whatever it finds wins over the plain name match below.
        var existing = MastersService.SameModel(catalogue, name, variant, "");
        if (existing != null) return existing;

        // Names are compared after MastersService.Flatten on both sides. If several items share a
        // name, the match is ambiguous and null is returned, so the row is treated as new.
        var sameName = catalogue.Where(i => MastersService.Flatten(i.Name) == MastersService.Flatten(name)).ToList();
        if (sameName.Count == 0) return null;

        if (variant.Length > 0)
        {
            // A variant nothing matches may be a new variant, so only a single item
            // with a blank variant is taken as the one meant.
            return sameName.Count == 1 && sameName[0].Variant.Trim().Length == 0 ? sameName[0] : null;
        }

        // A row without a variant matches a same-named item whatever that item's variant is, but
        // only when exactly one item has that name.
        return sameName.Count == 1 ? sameName[0] : null;
    }

    /// <summary>
    /// Every field Parse reads or sets is copied, so a draft starts as the full existing item and
    /// the sheet's cells are applied over it.
    /// </summary>
    static Item Copy(Item i) => new()
    {
        Id = i.Id, Name = i.Name, Brand = i.Brand, Category = i.Category,
        Model = i.Model, Variant = i.Variant, Tracking = i.Tracking, Hsn = i.Hsn,
        TaxRate = i.TaxRate, Mrp = i.Mrp, PurchaseRate = i.PurchaseRate, SaleRate = i.SaleRate,
        MinRate = i.MinRate, Warranty = i.Warranty, Reorder = i.Reorder,
        Unit = i.Unit, Barcode = i.Barcode, Active = i.Active
    };
}

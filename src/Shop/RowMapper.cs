/*
 * Converts each persisted shop type to and from SQLite: a ToRow overload builds a
 * column-name-to-value dictionary for writing, and a matching To<Type> method rebuilds the model
 * from the current row of a SqliteDataReader, reading every column by name. The column-name arrays
 * list the columns each table uses. Lists and other nested values go into single text columns
 * through ShopJson, and amount fields pass through Sql.Money on write and Sql.Num on read.
 * Purchases and invoices keep their lines and payments in separate tables, so their readers take
 * the already loaded child lists as arguments, and each child row is written with the parent id
 * and a position the caller supplies.
 */
using System.Text.Json.Nodes;
using TellaLor.Shop.Models;
using Microsoft.Data.Sqlite;

namespace TellaLor.Shop;

/// <summary>
/// SQL ⇄ model conversion for every persisted type. Structured fields (lists, payment
/// extras) are stored as compact JSON text.
/// </summary>
static class RowMapper
{
    // Empty IMEI/serial => NULL, so several non-serialized units (e.g.
    // godown↔shop transfers with blank identifiers) can share a godown without
    // tripping the UNIQUE constraint — SQLite treats multiple NULLs as distinct.
    static string? NullIfBlank(string value) => string.IsNullOrEmpty(value) ? null : value;

    // ═══════════════════════════ users ═══════════════════════════
    public static readonly string[] UserColumns =
        ["id","name","username","role","active","last","permissions"];
    /// <summary>
    /// Builds the write row for a user; permissions are folded into one text column by
    /// Permissions.Pack and restored by Permissions.Unpack in ToUser. Email is not among
    /// UserColumns and is not put into this dictionary.
    /// </summary>
    public static Dictionary<string, object?> ToRow(ShopUser u) => new()
    {
        ["id"] = u.Id, ["name"] = u.Name, ["username"] = u.Username,
        ["role"] = u.Role, ["active"] = u.Active, ["last"] = u.Last,
        ["permissions"] = Permissions.Pack(u.Can),
    };
    /// <summary>
    /// Expects an email column in the result besides the UserColumns, since it is read here with
    /// Sql.StrOrNull, while every other text field uses Sql.Str.
    /// </summary>
    public static ShopUser ToUser(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"), Username = Sql.Str(r, "username"),
        Email = Sql.StrOrNull(r, "email"),
        Role = Sql.Str(r, "role"), Active = Sql.Bool(r, "active"),
        Last = Sql.Str(r, "last"), Can = Permissions.Unpack(Sql.Str(r, "permissions")),
    };

    /// <summary>
    /// Wider user view: besides the ShopUser fields it reads must_change_password and
    /// last_login_at, so the query feeding it must select those columns too; email and
    /// last_login_at are read with Sql.StrOrNull.
    /// </summary>
    public static ShopUserDetail ToUserDetail(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"), Username = Sql.Str(r, "username"),
        Email = Sql.StrOrNull(r, "email"), Role = Sql.Str(r, "role"),
        Active = Sql.Bool(r, "active"), Last = Sql.Str(r, "last"),
        MustChangePassword = Sql.Bool(r, "must_change_password"),
        LastLoginAt = Sql.StrOrNull(r, "last_login_at"),
        Can = Permissions.Unpack(Sql.Str(r, "permissions")),
    };

    /// <summary>
    /// Maps one row of login history; id is read as a long, and user_id, reason and device are read
    /// with Sql.StrOrNull, so an attempt need not be linked to a user.
    /// </summary>
    public static LoginAttempt ToLoginAttempt(SqliteDataReader r) => new()
    {
        Id = Sql.Long(r, "id"), Username = Sql.Str(r, "username"),
        UserId = Sql.StrOrNull(r, "user_id"), Success = Sql.Bool(r, "success"),
        Reason = Sql.StrOrNull(r, "reason"), Device = Sql.StrOrNull(r, "device"),
        CreatedAt = Sql.Str(r, "created_at"),
    };

    // ═══════════════════════════ sales team ═══════════════════════════
    public static readonly string[] SalespersonColumns = ["id", "name"];
    /// <summary>
    /// Salesperson rows hold only an id and a name, under the same two keys as SalespersonColumns.
    /// </summary>
    public static Dictionary<string, object?> ToRow(Salesperson s) => new()
    {
        ["id"] = s.Id, ["name"] = s.Name,
    };
    /// <summary>
    /// Reads both columns by name, so their order in the query does not matter.
    /// </summary>
    public static Salesperson ToSalesperson(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"),
    };

    // ═══════════════════════════ brand marks ═══════════════════════════
    public static readonly string[] BrandMarkColumns = ["brand", "logo", "hidden"];
    /// <summary>
    /// Keyed by brand rather than an id; the hidden flag is written as an explicit 1 or 0, unlike
    /// the other boolean fields in this class, which put the bool itself into the row.
    /// </summary>
    public static Dictionary<string, object?> ToRow(BrandMark b) => new()
    {
        ["brand"] = b.Brand, ["logo"] = b.Logo, ["hidden"] = b.Hidden ? 1 : 0,
    };
    /// <summary>
    /// Reads hidden back as an integer and treats any nonzero value as true, so a stored 2 would
    /// still count as hidden.
    /// </summary>
    public static BrandMark ToBrandMark(SqliteDataReader r) => new()
    {
        Brand = Sql.Str(r, "brand"), Logo = Sql.Str(r, "logo"), Hidden = Sql.Int(r, "hidden") != 0,
    };

    // ═══════════════════════════ finance companies ═══════════════════════════
    public static readonly string[] FinanceColumns =
        ["id","name","settle_days","mdr","tenures","logo"];
    /// <summary>
    /// mdr goes through Sql.Money like other amounts, and the tenure list is written as one JSON
    /// text column via ShopJson.Write rather than a child table.
    /// </summary>
    public static Dictionary<string, object?> ToRow(FinanceCompany f) => new()
    {
        ["id"] = f.Id, ["name"] = f.Name, ["settle_days"] = f.SettleDays,
        ["mdr"] = Sql.Money(f.Mdr), ["tenures"] = ShopJson.Write(f.Tenures),
        ["logo"] = f.Logo,
    };
    /// <summary>
    /// Tenures are parsed from that JSON text with an empty int list passed as the fallback
    /// argument to ShopJson.Read; settle_days is read as an int.
    /// </summary>
    public static FinanceCompany ToFinance(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"),
        SettleDays = Sql.Int(r, "settle_days"), Mdr = Sql.Num(r, "mdr"),
        Tenures = ShopJson.Read(Sql.Str(r, "tenures"), new List<int>()),
        Logo = Sql.Str(r, "logo"),
    };

    // ═══════════════════════════ godowns ═══════════════════════════
    public static readonly string[] GodownColumns =
        ["id","name","address","active","is_branch","code","legal","city","district",
         "state","state_code","pin","gstin","mobile","email"];
    /// <summary>
    /// The dictionary keys are the same fifteen names as GodownColumns, so a column added to one
    /// must be added to the other and to ToGodown.
    /// </summary>
    public static Dictionary<string, object?> ToRow(Godown g) => new()
    {
        ["id"] = g.Id, ["name"] = g.Name, ["address"] = g.Address,
        ["active"] = g.Active, ["is_branch"] = g.IsBranch, ["code"] = g.Code,
        ["legal"] = g.Legal, ["city"] = g.City, ["district"] = g.District,
        ["state"] = g.State, ["state_code"] = g.StateCode, ["pin"] = g.Pin,
        ["gstin"] = g.Gstin, ["mobile"] = g.Mobile, ["email"] = g.Email,
    };
    /// <summary>
    /// Every godown field except active and is_branch is read with Sql.Str; none uses
    /// Sql.StrOrNull.
    /// </summary>
    public static Godown ToGodown(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"), Address = Sql.Str(r, "address"),
        Active = Sql.Bool(r, "active"), IsBranch = Sql.Bool(r, "is_branch"),
        Code = Sql.Str(r, "code"), Legal = Sql.Str(r, "legal"), City = Sql.Str(r, "city"),
        District = Sql.Str(r, "district"), State = Sql.Str(r, "state"),
        StateCode = Sql.Str(r, "state_code"), Pin = Sql.Str(r, "pin"), Gstin = Sql.Str(r, "gstin"),
        Mobile = Sql.Str(r, "mobile"), Email = Sql.Str(r, "email"),
    };

    // ═══════════════════════════ accounts ═══════════════════════════
    public static readonly string[] AccountColumns = ["id", "name", "type", "balance"];
    /// <summary>
    /// Account balance passes through Sql.Money on write and comes back through Sql.Num in
    /// ToAccount.
    /// </summary>
    public static Dictionary<string, object?> ToRow(PaymentAccount a) => new()
    {
        ["id"] = a.Id, ["name"] = a.Name, ["type"] = a.Type, ["balance"] = Sql.Money(a.Balance),
    };
    /// <summary>
    /// Type is read back as plain text with no check against any fixed set of values.
    /// </summary>
    public static PaymentAccount ToAccount(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"), Type = Sql.Str(r, "type"),
        Balance = Sql.Num(r, "balance"),
    };

    // ═══════════════════════════ items ═══════════════════════════
    public static readonly string[] ItemColumns =
        ["id","name","brand","category","model","variant","tracking","hsn","tax_rate","mrp",
         "purchase_rate","sale_rate","min_rate","warranty","reorder","unit","barcode","active"];
    /// <summary>
    /// The five rate fields tax_rate, mrp, purchase_rate, sale_rate and min_rate all go through
    /// Sql.Money, while warranty and reorder are written as plain integers.
    /// </summary>
    public static Dictionary<string, object?> ToRow(Item i) => new()
    {
        ["id"] = i.Id, ["name"] = i.Name, ["brand"] = i.Brand, ["category"] = i.Category,
        ["model"] = i.Model, ["variant"] = i.Variant, ["tracking"] = i.Tracking,
        ["hsn"] = i.Hsn, ["tax_rate"] = Sql.Money(i.TaxRate), ["mrp"] = Sql.Money(i.Mrp),
        ["purchase_rate"] = Sql.Money(i.PurchaseRate), ["sale_rate"] = Sql.Money(i.SaleRate),
        ["min_rate"] = Sql.Money(i.MinRate), ["warranty"] = i.Warranty, ["reorder"] = i.Reorder,
        ["unit"] = i.Unit, ["barcode"] = i.Barcode, ["active"] = i.Active,
    };
    /// <summary>
    /// Reads back the same eighteen columns listed in ItemColumns, one property each.
    /// </summary>
    public static Item ToItem(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Name = Sql.Str(r, "name"), Brand = Sql.Str(r, "brand"),
        Category = Sql.Str(r, "category"), Model = Sql.Str(r, "model"), Variant = Sql.Str(r, "variant"),
        Tracking = Sql.Str(r, "tracking"),
        Hsn = Sql.Str(r, "hsn"),
        TaxRate = Sql.Num(r, "tax_rate"), Mrp = Sql.Num(r, "mrp"),
        PurchaseRate = Sql.Num(r, "purchase_rate"), SaleRate = Sql.Num(r, "sale_rate"),
        MinRate = Sql.Num(r, "min_rate"), Warranty = Sql.Int(r, "warranty"),
        Reorder = Sql.Int(r, "reorder"), Unit = Sql.Str(r, "unit"), Barcode = Sql.Str(r, "barcode"),
        Active = Sql.Bool(r, "active"),
    };

    // ═══════════════════════════ parties ═══════════════════════════
    public static readonly string[] PartyColumns =
        ["id","type","name","mobile","email","address","city","pin","state","state_code",
         "gstin","opening","balance","credit_limit","walk_in","draft"];
    /// <summary>
    /// The three amounts opening, balance and credit_limit go through Sql.Money, and walk_in and
    /// draft are written as the model's booleans.
    /// </summary>
    public static Dictionary<string, object?> ToRow(Party p) => new()
    {
        ["id"] = p.Id, ["type"] = p.Type, ["name"] = p.Name, ["mobile"] = p.Mobile,
        ["email"] = p.Email, ["address"] = p.Address, ["city"] = p.City, ["pin"] = p.Pin,
        ["state"] = p.State, ["state_code"] = p.StateCode, ["gstin"] = p.Gstin,
        ["opening"] = Sql.Money(p.Opening), ["balance"] = Sql.Money(p.Balance),
        ["credit_limit"] = Sql.Money(p.CreditLimit), ["walk_in"] = p.WalkIn, ["draft"] = p.Draft,
    };
    /// <summary>
    /// All text fields, including email and gstin, are read with Sql.Str, unlike the user mapping,
    /// which reads email with Sql.StrOrNull.
    /// </summary>
    public static Party ToParty(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Type = Sql.Str(r, "type"), Name = Sql.Str(r, "name"),
        Mobile = Sql.Str(r, "mobile"), Email = Sql.Str(r, "email"), Address = Sql.Str(r, "address"),
        City = Sql.Str(r, "city"), Pin = Sql.Str(r, "pin"), State = Sql.Str(r, "state"),
        StateCode = Sql.Str(r, "state_code"), Gstin = Sql.Str(r, "gstin"),
        Opening = Sql.Num(r, "opening"), Balance = Sql.Num(r, "balance"),
        CreditLimit = Sql.Num(r, "credit_limit"), WalkIn = Sql.Bool(r, "walk_in"),
        Draft = Sql.Bool(r, "draft"),
    };

    // ═══════════════════════════ stock units ═══════════════════════════
    public static readonly string[] UnitColumns =
        ["id","item_id","godown_id","imei1","imei2","serial","source","purchase_id","cost","status",
         "in_date","invoice_no","sold_date","sale_rate","party_id","note","label_printed"];
    /// <summary>
    /// imei1, imei2 and serial are the only fields passed through NullIfBlank, so both an empty
    /// string and a null on the model store NULL; party_id, note and label_printed are written as
    /// they are.
    /// </summary>
    public static Dictionary<string, object?> ToRow(StockUnit u) => new()
    {
        ["id"] = u.Id, ["item_id"] = u.ItemId, ["godown_id"] = u.GodownId,
        ["imei1"] = NullIfBlank(u.Imei1), ["imei2"] = NullIfBlank(u.Imei2), ["serial"] = NullIfBlank(u.Serial), ["source"] = u.Source,
        ["purchase_id"] = u.PurchaseId, ["cost"] = Sql.Money(u.Cost), ["status"] = u.Status,
        ["in_date"] = u.InDate, ["invoice_no"] = u.InvoiceNo, ["sold_date"] = u.SoldDate,
        ["sale_rate"] = Sql.Money(u.SaleRate), ["party_id"] = u.PartyId, ["note"] = u.Note,
        ["label_printed"] = u.LabelPrinted,
    };
    /// <summary>
    /// The identifiers blanked to NULL on write are read back with Sql.Str, while party_id, note
    /// and label_printed are read with Sql.StrOrNull instead.
    /// </summary>
    public static StockUnit ToUnit(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), ItemId = Sql.Str(r, "item_id"), GodownId = Sql.Str(r, "godown_id"),
        Imei1 = Sql.Str(r, "imei1"), Imei2 = Sql.Str(r, "imei2"), Serial = Sql.Str(r, "serial"), Source = Sql.Str(r, "source"),
        PurchaseId = Sql.Str(r, "purchase_id"), Cost = Sql.Num(r, "cost"), Status = Sql.Str(r, "status"),
        InDate = Sql.Str(r, "in_date"), InvoiceNo = Sql.Str(r, "invoice_no"),
        SoldDate = Sql.Str(r, "sold_date"), SaleRate = Sql.Num(r, "sale_rate"),
        PartyId = Sql.StrOrNull(r, "party_id"), Note = Sql.StrOrNull(r, "note"),
        LabelPrinted = Sql.StrOrNull(r, "label_printed"),
    };

    // ═══════════════════════════ stock rows ═══════════════════════════
    public static readonly string[] StockQtyColumns = ["item_id", "godown_id", "qty", "avg_cost"];
    /// <summary>
    /// Quantity row for stock counted by number rather than by unit, identified in this row only by
    /// item_id and godown_id with no id of its own; qty is a plain integer and avg_cost goes
    /// through Sql.Money.
    /// </summary>
    public static Dictionary<string, object?> ToRow(StockQtyRow s) => new()
    {
        ["item_id"] = s.ItemId, ["godown_id"] = s.GodownId,
        ["qty"] = s.Qty, ["avg_cost"] = Sql.Money(s.AvgCost),
    };
    /// <summary>
    /// Reads qty as an int with no range check, so a negative stored count comes back unchanged.
    /// </summary>
    public static StockQtyRow ToStockQty(SqliteDataReader r) => new()
    {
        ItemId = Sql.Str(r, "item_id"), GodownId = Sql.Str(r, "godown_id"),
        Qty = Sql.Int(r, "qty"), AvgCost = Sql.Num(r, "avg_cost"),
    };

    // ═══════════════════════════ stock adjustments ═══════════════════════════
    public static readonly string[] AdjustmentColumns =
        ["date", "godown_id", "item_id", "unit_id", "type", "qty", "reason", "note", "by"];
    /// <summary>
    /// Adjustment rows carry no id column here; unit_id and qty are written as given, with no check
    /// on type or sign.
    /// </summary>
    public static Dictionary<string, object?> ToRow(StockAdjustment a) => new()
    {
        ["date"] = a.Date, ["godown_id"] = a.GodownId, ["item_id"] = a.ItemId,
        ["unit_id"] = a.UnitId, ["type"] = a.Type, ["qty"] = a.Qty,
        ["reason"] = a.Reason, ["note"] = a.Note, ["by"] = a.By,
    };
    /// <summary>
    /// Reads all nine AdjustmentColumns back by name, each text field through Sql.Str.
    /// </summary>
    public static StockAdjustment ToAdjustment(SqliteDataReader r) => new()
    {
        GodownId = Sql.Str(r, "godown_id"), Date = Sql.Str(r, "date"), ItemId = Sql.Str(r, "item_id"),
        UnitId = Sql.Str(r, "unit_id"), Type = Sql.Str(r, "type"), Qty = Sql.Int(r, "qty"),
        Reason = Sql.Str(r, "reason"), Note = Sql.Str(r, "note"), By = Sql.Str(r, "by"),
    };

    // ═══════════════════════════ purchases ═══════════════════════════
    public static readonly string[] PurchaseColumns =
        ["id","godown_id","bill_no","date","supplier_id","taxable","cgst","sgst","igst","freight","total","notes",
         "by","gst"];
    /// <summary>
    /// Purchase header only: the lines in p.Items are not part of this row, and each has its own
    /// row built by the overload that takes the purchase id and a line number. gst is written as
    /// the model value, which ToPurchase reads with Sql.BoolOrNull.
    /// </summary>
    public static Dictionary<string, object?> ToRow(Purchase p) => new()
    {
        ["id"] = p.Id, ["godown_id"] = p.GodownId, ["bill_no"] = p.BillNo, ["date"] = p.Date, ["supplier_id"] = p.SupplierId,
        ["taxable"] = Sql.Money(p.Taxable), ["cgst"] = Sql.Money(p.Cgst), ["sgst"] = Sql.Money(p.Sgst),
        ["igst"] = Sql.Money(p.Igst), ["freight"] = Sql.Money(p.Freight),
        ["total"] = Sql.Money(p.Total), ["notes"] = p.Notes, ["by"] = p.By,
        ["gst"] = p.Gst,
    };
    /// <summary>
    /// The lines must be loaded beforehand, since a reader positioned on the header cannot supply
    /// them; the list passed in becomes Items as it is, and Gst can come back as null through
    /// Sql.BoolOrNull.
    /// </summary>
    public static Purchase ToPurchase(SqliteDataReader r, List<PurchaseLine> lines) => new()
    {
        GodownId = Sql.Str(r, "godown_id"), Id = Sql.Str(r, "id"), BillNo = Sql.Str(r, "bill_no"), Date = Sql.Str(r, "date"), SupplierId = Sql.Str(r, "supplier_id"),
        Items = lines, Taxable = Sql.Num(r, "taxable"),
        Cgst = Sql.Num(r, "cgst"), Sgst = Sql.Num(r, "sgst"), Igst = Sql.Num(r, "igst"),
        Freight = Sql.Num(r, "freight"),
        Total = Sql.Num(r, "total"), Notes = Sql.Str(r, "notes"), By = Sql.Str(r, "by"),
        Gst = Sql.BoolOrNull(r, "gst"),
    };

    /// <summary>
    /// Child rows of a purchase, linked by purchase_id and numbered by line_no; the units column
    /// holds a JSON list of strings.
    /// </summary>
    public static readonly string[] PurchaseLineColumns =
        ["purchase_id", "line_no", "item_id", "qty", "rate", "taxable", "tax_rate", "cgst", "sgst", "igst", "total", "units"];
    /// <summary>
    /// The caller supplies purchaseId and lineNo because PurchaseLine itself holds neither; units
    /// are written as JSON text through ShopJson.Write.
    /// </summary>
    public static Dictionary<string, object?> ToRow(string purchaseId, PurchaseLine l, int lineNo) => new()
    {
        ["purchase_id"] = purchaseId, ["line_no"] = lineNo, ["item_id"] = l.ItemId,
        ["qty"] = l.Qty, ["rate"] = Sql.Money(l.Rate), ["taxable"] = Sql.Money(l.Taxable),
        ["tax_rate"] = Sql.Money(l.TaxRate), ["cgst"] = Sql.Money(l.Cgst), ["sgst"] = Sql.Money(l.Sgst),
        ["igst"] = Sql.Money(l.Igst),
        ["total"] = Sql.Money(l.Total), ["units"] = ShopJson.Write(l.Units),
    };
    /// <summary>
    /// purchase_id and line_no are not read back onto the line, so any ordering of lines must come
    /// from the query that loads them.
    /// </summary>
    public static PurchaseLine ToPurchaseLine(SqliteDataReader r) => new()
    {
        ItemId = Sql.Str(r, "item_id"), Qty = Sql.Int(r, "qty"), Rate = Sql.Num(r, "rate"),
        Taxable = Sql.Num(r, "taxable"), TaxRate = Sql.Num(r, "tax_rate"),
        Cgst = Sql.Num(r, "cgst"), Sgst = Sql.Num(r, "sgst"), Igst = Sql.Num(r, "igst"),
        Total = Sql.Num(r, "total"), Units = ShopJson.Read(Sql.Str(r, "units"), new List<string>()),
    };

    // ═══════════════════════════ purchase returns ═══════════════════════════
    public static readonly string[] PurchaseReturnColumns =
        ["no", "godown_id", "date", "purchase_id", "supplier_id", "units", "taxable", "reason", "by"];
    /// <summary>
    /// Return rows are keyed by the return number no; the returned units go into one JSON text
    /// column, and only the taxable amount is stored, with no tax split.
    /// </summary>
    public static Dictionary<string, object?> ToRow(PurchaseReturn p) => new()
    {
        ["no"] = p.No, ["godown_id"] = p.GodownId, ["date"] = p.Date,
        ["purchase_id"] = p.PurchaseId, ["supplier_id"] = p.SupplierId,
        ["units"] = ShopJson.Write(p.Units), ["taxable"] = Sql.Money(p.Taxable),
        ["reason"] = p.Reason, ["by"] = p.By,
    };
    /// <summary>
    /// Units parse back from JSON with an empty string list as the fallback argument.
    /// </summary>
    public static PurchaseReturn ToPurchaseReturn(SqliteDataReader r) => new()
    {
        GodownId = Sql.Str(r, "godown_id"), No = Sql.Str(r, "no"), Date = Sql.Str(r, "date"), PurchaseId = Sql.Str(r, "purchase_id"),
        SupplierId = Sql.Str(r, "supplier_id"), Units = ShopJson.Read(Sql.Str(r, "units"), new List<string>()),
        Taxable = Sql.Num(r, "taxable"), Reason = Sql.Str(r, "reason"), By = Sql.Str(r, "by"),
    };

    // ═══════════════════════════ invoices ═══════════════════════════
    public static readonly string[] InvoiceColumns =
        ["id","no","godown_id","date","party_id","gstin","b2b","place_of_supply","inter_state","salesperson",
         "type","status","cancel_reason","cancelled_by","cancelled_at",
         "settle","taxable","discount","cgst","sgst","igst","other_charges","round_off",
         "grand_total","exchange","net_payable","tax_summary","due","due_date",
         "reprints","by","time","note"];
    /// <summary>
    /// Invoice header; lines and payments are not part of this row and have their own overloads
    /// taking the invoice id. Eleven amount fields go through Sql.Money, the tax_summary list
    /// becomes JSON text, and the cancellation fields are written even when null.
    /// </summary>
    public static Dictionary<string, object?> ToRow(Invoice i) => new()
    {
        ["id"] = i.Id, ["godown_id"] = i.GodownId, ["no"] = i.No, ["date"] = i.Date, ["party_id"] = i.PartyId,
        ["gstin"] = i.Gstin, ["b2b"] = i.B2b, ["place_of_supply"] = i.PlaceOfSupply,
        ["inter_state"] = i.InterState, ["salesperson"] = i.Salesperson,
        ["type"] = i.Type, ["status"] = i.Status, ["cancel_reason"] = i.CancelReason,
        ["cancelled_by"] = i.CancelledBy, ["cancelled_at"] = i.CancelledAt,
        ["settle"] = i.Settle,
        ["taxable"] = Sql.Money(i.Taxable), ["discount"] = Sql.Money(i.Discount),
        ["cgst"] = Sql.Money(i.Cgst), ["sgst"] = Sql.Money(i.Sgst), ["igst"] = Sql.Money(i.Igst),
        ["other_charges"] = Sql.Money(i.OtherCharges), ["round_off"] = Sql.Money(i.RoundOff),
        ["grand_total"] = Sql.Money(i.GrandTotal), ["exchange"] = Sql.Money(i.Exchange),
        ["net_payable"] = Sql.Money(i.NetPayable), ["tax_summary"] = ShopJson.Write(i.TaxSummary),
        ["due"] = Sql.Money(i.Due), ["due_date"] = i.DueDate,
        ["reprints"] = i.Reprints, ["by"] = i.By, ["time"] = i.Time, ["note"] = i.Note,
    };
    /// <summary>
    /// Takes lines and payments already loaded from their own tables and uses both lists as they
    /// are; cancelled_by, cancelled_at, settle, due_date and note are read with Sql.StrOrNull,
    /// while cancel_reason is read with Sql.Str.
    /// </summary>
    public static Invoice ToInvoice(SqliteDataReader r, List<InvoiceLine> lines, List<InvoicePayment> payments) => new()
    {
        GodownId = Sql.Str(r, "godown_id"), Id = Sql.Str(r, "id"), No = Sql.Str(r, "no"), Date = Sql.Str(r, "date"), PartyId = Sql.Str(r, "party_id"),
        Gstin = Sql.Str(r, "gstin"), B2b = Sql.Bool(r, "b2b"),
        PlaceOfSupply = Sql.Str(r, "place_of_supply"), InterState = Sql.Bool(r, "inter_state"),
        Salesperson = Sql.Str(r, "salesperson"),
        Type = Sql.Str(r, "type"), Status = Sql.Str(r, "status"), CancelReason = Sql.Str(r, "cancel_reason"),
        CancelledBy = Sql.StrOrNull(r, "cancelled_by"), CancelledAt = Sql.StrOrNull(r, "cancelled_at"),
        Settle = Sql.StrOrNull(r, "settle"),
        Lines = lines, Taxable = Sql.Num(r, "taxable"), Discount = Sql.Num(r, "discount"),
        Cgst = Sql.Num(r, "cgst"), Sgst = Sql.Num(r, "sgst"), Igst = Sql.Num(r, "igst"),
        OtherCharges = Sql.Num(r, "other_charges"),
        RoundOff = Sql.Num(r, "round_off"), GrandTotal = Sql.Num(r, "grand_total"),
        Exchange = Sql.Num(r, "exchange"), NetPayable = Sql.Num(r, "net_payable"),
        TaxSummary = ShopJson.Read(Sql.Str(r, "tax_summary"), new List<TaxSummaryRow>()),
        Payments = payments, Due = Sql.Num(r, "due"), DueDate = Sql.StrOrNull(r, "due_date"),
        Reprints = Sql.Int(r, "reprints"), By = Sql.Str(r, "by"), Time = Sql.Str(r, "time"),
        Note = Sql.StrOrNull(r, "note"),
    };

    // ═══════════════════════════ stock transfers ═══════════════════════════
    public static readonly string[] TransferColumns =
        ["id", "date", "godown_id", "to_godown_id", "lines", "note", "by"];
    /// <summary>
    /// A transfer is stored in a single row holding both godown_id and to_godown_id, and its lines
    /// are packed into one JSON column instead of a child table.
    /// </summary>
    public static Dictionary<string, object?> ToRow(StockTransfer t) => new()
    {
        ["id"] = t.Id, ["date"] = t.Date, ["godown_id"] = t.GodownId, ["to_godown_id"] = t.ToGodownId,
        ["lines"] = ShopJson.Write(t.Lines), ["note"] = t.Note, ["by"] = t.By,
    };
    /// <summary>
    /// Lines come back from JSON with an empty TransferLine list as the fallback argument.
    /// </summary>
    public static StockTransfer ToTransfer(SqliteDataReader r) => new()
    {
        Id = Sql.Str(r, "id"), Date = Sql.Str(r, "date"),
        GodownId = Sql.Str(r, "godown_id"), ToGodownId = Sql.Str(r, "to_godown_id"),
        Lines = ShopJson.Read(Sql.Str(r, "lines"), new List<TransferLine>()),
        Note = Sql.Str(r, "note"), By = Sql.Str(r, "by"),
    };

    /// <summary>
    /// Each invoice line stores its own name, hsn, tax_rate and warranty, so the line keeps its own
    /// copy of those values apart from the item row.
    /// </summary>
    public static readonly string[] InvoiceLineColumns = ["invoice_id", "idx", "item_id", "name", "hsn", "tax_rate",
        "qty", "rate", "disc", "unit_ids", "warranty", "taxable", "tax", "cgst", "sgst", "igst", "total"];

    /// <summary>
    /// idx keeps the line's own Idx when it has one and falls back to the caller's position: a line
    /// with Idx 4 at position 1 is stored with idx 4, while a line with null Idx at position 1 gets
    /// idx 1. unit_ids become JSON text.
    /// </summary>
    public static Dictionary<string, object?> ToRow(string invoiceId, InvoiceLine l, int position) => new()
    {
        ["invoice_id"] = invoiceId, ["idx"] = l.Idx ?? position, ["item_id"] = l.ItemId, ["name"] = l.Name,
        ["hsn"] = l.Hsn, ["tax_rate"] = Sql.Money(l.TaxRate), ["qty"] = l.Qty,
        ["rate"] = Sql.Money(l.Rate), ["disc"] = Sql.Money(l.Disc),
        ["unit_ids"] = ShopJson.Write(l.UnitIds),
        ["warranty"] = l.Warranty, ["taxable"] = Sql.Money(l.Taxable), ["tax"] = Sql.Money(l.Tax),
        ["cgst"] = Sql.Money(l.Cgst), ["sgst"] = Sql.Money(l.Sgst), ["igst"] = Sql.Money(l.Igst),
        ["total"] = Sql.Money(l.Total),
    };
    /// <summary>
    /// Always sets Idx from the stored column, so a line first written with a null Idx comes back
    /// carrying its position number, and a later save keeps that number.
    /// </summary>
    public static InvoiceLine ToInvoiceLine(SqliteDataReader r) => new()
    {
        Idx = Sql.Int(r, "idx"), ItemId = Sql.Str(r, "item_id"),
        Name = Sql.Str(r, "name"), Hsn = Sql.Str(r, "hsn"), TaxRate = Sql.Num(r, "tax_rate"),
        Qty = Sql.Int(r, "qty"), Rate = Sql.Num(r, "rate"), Disc = Sql.Num(r, "disc"),
        UnitIds = ShopJson.Read(Sql.Str(r, "unit_ids"), new List<string>()),
        Warranty = Sql.Int(r, "warranty"), Taxable = Sql.Num(r, "taxable"), Tax = Sql.Num(r, "tax"),
        Cgst = Sql.Num(r, "cgst"), Sgst = Sql.Num(r, "sgst"), Igst = Sql.Num(r, "igst"),
        Total = Sql.Num(r, "total"),
    };

    /// <summary>
    /// Payment legs of an invoice: mode, amount and account_id get their own columns, and the
    /// remaining properties of the payment object are kept in the extra JSON column.
    /// </summary>
    public static readonly string[] InvoicePaymentColumns =
        ["invoice_id", "leg_no", "mode", "amount", "account_id", "extra"];
    /// <summary>
    /// Splits one InvoicePayment into its own columns plus a JSON remainder; legNo is the leg's
    /// position, supplied by the caller.
    /// </summary>
    public static Dictionary<string, object?> ToRow(string invoiceId, InvoicePayment p, int legNo)
    {
        // Serializes the whole payment with ShopJson.Options, so the remainder uses the same
        // property names and converters as the read side; if serialization yields null, an empty
        // JsonObject is used.
        var obj = System.Text.Json.JsonSerializer.SerializeToNode(p, ShopJson.Options)?.AsObject() ?? new JsonObject();
        // Drops the three properties that already have columns; these key names must match what
        // ShopJson.Options produces for Mode, Amount and AccountId, or they stay in extra as well.
        // A payment with those three and two other properties leaves extra holding just the two
        // others.
        obj.Remove("mode"); obj.Remove("amount"); obj.Remove("accountId");
        // The row takes Mode and AccountId as they are, the amount through Sql.Money, and extra as
        // the JSON text of the trimmed object.
        return new()
        {
            ["invoice_id"] = invoiceId, ["leg_no"] = legNo, ["mode"] = p.Mode,
            ["amount"] = Sql.Money(p.Amount), ["account_id"] = p.AccountId,
            ["extra"] = obj.ToJsonString(ShopJson.Options),
        };
    }
    /// <summary>
    /// Reverses ToRow: it starts from the extra JSON, puts back the three column values and
    /// deserializes the merged object into an InvoicePayment.
    /// </summary>
    public static InvoicePayment ToInvoicePayment(SqliteDataReader r)
    {
        // Reads extra as a JsonObject with an empty object as the fallback argument, and guards a
        // null result with a second empty object, so the assignments below always have an object
        // to write into.
        var obj = ShopJson.Read<JsonObject>(Sql.Str(r, "extra"), new JsonObject()) ?? new JsonObject();
        // Column values overwrite any same-named keys in extra, so the dedicated columns win; the
        // keys match the names ToRow removed, so the serializer maps them back onto Mode and
        // Amount.
        obj["mode"] = Sql.Str(r, "mode"); obj["amount"] = Sql.Num(r, "amount");
        // account_id is read with Sql.Str and put back under accountId as a string.
        obj["accountId"] = Sql.Str(r, "account_id");
        // Deserializing with the same options as ToRow keeps names and converters matched on both
        // sides; a null result falls back to a default InvoicePayment.
        return System.Text.Json.JsonSerializer.Deserialize<InvoicePayment>(obj, ShopJson.Options) ?? new();
    }

    // ═══════════════════════════ sale returns ═══════════════════════════
    public static readonly string[] SaleReturnColumns =
        ["no", "godown_id", "date", "invoice_no", "party_id", "lines", "taxable", "cgst",
         "sgst", "igst", "total", "refund_mode", "reason", "by"];
    /// <summary>
    /// Sale return row keyed by its number no and recording invoice_no; the returned lines are one
    /// JSON column, with the tax split into cgst, sgst and igst alongside the total.
    /// </summary>
    public static Dictionary<string, object?> ToRow(SaleReturn s) => new()
    {
        ["no"] = s.No, ["godown_id"] = s.GodownId, ["date"] = s.Date, ["invoice_no"] = s.InvoiceNo, ["party_id"] = s.PartyId,
        ["lines"] = ShopJson.Write(s.Lines),
        ["taxable"] = Sql.Money(s.Taxable), ["cgst"] = Sql.Money(s.Cgst), ["sgst"] = Sql.Money(s.Sgst),
        ["igst"] = Sql.Money(s.Igst), ["total"] = Sql.Money(s.Total),
        ["refund_mode"] = s.RefundMode, ["reason"] = s.Reason, ["by"] = s.By,
    };
    /// <summary>
    /// Lines parse back from JSON with an empty SaleReturnLine list as the fallback argument;
    /// refund_mode is read as plain text.
    /// </summary>
    public static SaleReturn ToSaleReturn(SqliteDataReader r) => new()
    {
        GodownId = Sql.Str(r, "godown_id"), No = Sql.Str(r, "no"), Date = Sql.Str(r, "date"), InvoiceNo = Sql.Str(r, "invoice_no"),
        PartyId = Sql.Str(r, "party_id"),
        Lines = ShopJson.Read(Sql.Str(r, "lines"), new List<SaleReturnLine>()),
        Taxable = Sql.Num(r, "taxable"), Cgst = Sql.Num(r, "cgst"), Sgst = Sql.Num(r, "sgst"),
        Igst = Sql.Num(r, "igst"), Total = Sql.Num(r, "total"),
        RefundMode = Sql.Str(r, "refund_mode"), Reason = Sql.Str(r, "reason"), By = Sql.Str(r, "by"),
    };

    // ═══════════════════════════ payments ═══════════════════════════
    public static readonly string[] PaymentColumns =
        ["id","godown_id","type","date","party_id","account_id","amount","ref","mode","status","bank","cheque_date","note",
         "allocations"];
    /// <summary>
    /// A money movement whose kind is given by type; its list of PaymentAllocation entries is
    /// packed into one JSON column, and mode, status, bank and cheque_date are written even when
    /// null.
    /// </summary>
    public static Dictionary<string, object?> ToRow(PaymentTransaction p) => new()
    {
        ["id"] = p.Id, ["godown_id"] = p.GodownId, ["type"] = p.Type, ["date"] = p.Date, ["party_id"] = p.PartyId,
        ["account_id"] = p.AccountId, ["amount"] = Sql.Money(p.Amount), ["ref"] = p.Ref,
        ["mode"] = p.Mode, ["status"] = p.Status, ["bank"] = p.Bank,
        ["cheque_date"] = p.ChequeDate, ["note"] = p.Note,
        ["allocations"] = ShopJson.Write(p.Allocations),
    };
    /// <summary>
    /// mode, status, bank and cheque_date are read with Sql.StrOrNull, while ref and note use
    /// Sql.Str; allocations come back from JSON with an empty list as the fallback argument.
    /// </summary>
    public static PaymentTransaction ToPayment(SqliteDataReader r) => new()
    {
        GodownId = Sql.Str(r, "godown_id"), Id = Sql.Str(r, "id"), Type = Sql.Str(r, "type"), Date = Sql.Str(r, "date"),
        PartyId = Sql.Str(r, "party_id"), AccountId = Sql.Str(r, "account_id"),
        Amount = Sql.Num(r, "amount"), Ref = Sql.Str(r, "ref"),
        Mode = Sql.StrOrNull(r, "mode"), Status = Sql.StrOrNull(r, "status"),
        Bank = Sql.StrOrNull(r, "bank"), ChequeDate = Sql.StrOrNull(r, "cheque_date"),
        Note = Sql.Str(r, "note"),
        Allocations = ShopJson.Read(Sql.Str(r, "allocations"), new List<PaymentAllocation>()),
    };

    // ═══════════════════════════ audit ═══════════════════════════
    public static readonly string[] AuditColumns =
        ["date", "user", "module", "action", "reason"];
    /// <summary>
    /// Audit rows have no id in AuditColumns; each entry is written as its date, user, module,
    /// action and reason.
    /// </summary>
    public static Dictionary<string, object?> ToRow(AuditEntry a) => new()
    {
        ["date"] = a.Date, ["user"] = a.User, ["module"] = a.Module, ["action"] = a.Action, ["reason"] = a.Reason,
    };
    /// <summary>
    /// Reads the five audit columns back by name, each through Sql.Str.
    /// </summary>
    public static AuditEntry ToAudit(SqliteDataReader r) => new()
    {
        Date = Sql.Str(r, "date"), User = Sql.Str(r, "user"), Module = Sql.Str(r, "module"),
        Action = Sql.Str(r, "action"), Reason = Sql.Str(r, "reason"),
    };

}

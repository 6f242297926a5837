using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// The purchase journal's writes. Each one updates unit stock, stock by
/// quantity, party balances and the audit trail together, and hands the
/// changed records to the repository as one sync payload.
/// </summary>
public sealed class PurchasingService
{
    private readonly ShopRepository repository;

    public PurchasingService(ShopRepository shop)
    {
        repository = shop;
    }

    /// <summary>
    /// What a purchase of <paramref name="item"/> COST the shop per piece.
    /// </summary>
    /// <remarks>
    /// Unless the purchase is marked as non-GST, the rate entered includes tax,
    /// so the cost is the rate less tax at the item's rate (18% when the item
    /// is unknown). A non-GST purchase costs exactly the rate entered.
    /// </remarks>
    public static double CostOf(Purchase purchase, double rate, Item? item)
        => Engine.R2(purchase.Gst is false ? rate : rate / (1 + (item?.TaxRate ?? 18) / 100));

    /// <summary>
    /// Whether a supplier's bill is inter-state, so IGST: both state codes must be present and
    /// different. If either is blank, the bill counts as local.
    /// </summary>
    public static bool InterState(string? mine, string? theirs) =>
        !string.IsNullOrWhiteSpace(mine) && !string.IsNullOrWhiteSpace(theirs) && theirs != mine;

    /// <summary>
    /// Saves a draft purchase: expands its unit lines into real stock, books the
    /// bill against the supplier and iterates the stock by quantity.
    /// </summary>
    /// <remarks>
    /// The purchase number and the unit ids come from one sequence allocation.
    /// Unit ids are minted once, straight into the draft's lines, so the
    /// persisted record and the object handed back name the same units. A
    /// quantity-tracked line folds into stock by quantity and mints no ids.
    /// </remarks>
    /// <param name="data">The shop to update in place.</param>
    /// <param name="draft">The validated bill the editor filled in; saved as-is.</param>
    /// <param name="lines">The same lines, which carry the units being received.</param>
    /// <param name="by">Who recorded it, for the audit trail.</param>
    /// <param name="godownId">The godown the received units are placed in.</param>
    public Purchase Save(ShopData data, Purchase draft, List<IncomingLine> lines, string by, string godownId = "MAIN")
    {
        ArgumentNullException.ThrowIfNull(draft);

        Dictionary<string, Item> items = data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        // Counts every unit on an integer-tracked line; an item missing from the catalogue counts
        // as integer-tracked, so its units also need ids.
        int integerUnits = lines.Where(l => IsIntegerUnit(items, l.ItemId)).Sum(l => l.Units.Count);

        SeqAllocation sequence = repository.AllocateSeq(new Dictionary<string, int> { ["pur"] = 1, ["unit"] = integerUnits });
        Purchase purchase = draft;
        // The purchase number is taken from the "pur" counter of the same allocation as the unit
        // ids, so both advance together in one repository call and one synced Seq.
        purchase.Id = DeviceIds.Mark(data, "P" + sequence.Allocated["pur"].ToString("000"));
        purchase.By = by;

        // Unit ids continue from the first allocated "unit" value; e.g. a first value of 41 and
        // three units give U0041, U0042 and U0043, in line order and then unit order.
        int unitCursor = sequence.Allocated.GetValueOrDefault("unit", 1);
        // Quantity-tracked lines get an empty list, which keeps unitIds index-aligned with lines
        // so unitIds[n] always belongs to lines[n].
        List<List<string>> unitIds = lines.Select(l => IsIntegerUnit(items, l.ItemId)
            ? l.Units.Select(_ => DeviceIds.Mark(data, "U" + unitCursor++.ToString("0000"))).ToList()
            : new List<string>()).ToList();

        List<StockUnit> newUnits = new();
        List<StockQtyRow> stockRows = new();
        for (int n = 0; n < lines.Count; n++)
        {
            IncomingLine line = lines[n];
            Item? item = items.GetValueOrDefault(line.ItemId);
            double cost = CostOf(purchase, line.Rate, item);
            if (!IsIntegerUnit(items, line.ItemId))
            {
                // A later line of the same item starts from the row the earlier line made, and
                // replaces it, so one row per item carries its final level.
                StockQtyRow? earlier = stockRows.Find(r => r.ItemId == line.ItemId);
                StockLevel existing = earlier != null ? new StockLevel { Qty = earlier.Qty, AvgCost = earlier.AvgCost }
                    : data.StockQty.GetValueOrDefault(line.ItemId) ?? new StockLevel();
                int qty = existing.Qty + line.Qty;
                // Weighted average: 10 on hand at 100 plus 5 bought at 130 gives (1000 + 650) / 15
                // = 110. When the new quantity is zero the division is skipped and the incoming
                // cost is used.
                if (earlier != null) stockRows.Remove(earlier);
                stockRows.Add(new StockQtyRow { ItemId = line.ItemId, Qty = qty,
                    AvgCost = qty == 0 ? cost : Engine.R2((existing.AvgCost * existing.Qty + cost * line.Qty) / qty) });
                continue;
            }

            for (int u = 0; u < line.Units.Count; u++)
            {
                IncomingUnit incoming = line.Units[u];
                newUnits.Add(new StockUnit
                {
                    Id = unitIds[n][u], ItemId = line.ItemId, GodownId = godownId,
                    Imei1 = incoming.Imei1, Imei2 = incoming.Imei2, Serial = incoming.Serial,
                    Source = "purchase", PurchaseId = purchase.Id, Cost = cost, Status = "in_stock",
                    InDate = purchase.Date, LabelPrinted = purchase.Date
                });
            }
        }
        // Writes the minted ids back into the draft's own lines, so the record that is synced and
        // the object returned name the same units; this relies on purchase.Items being in the same
        // order as lines.
        for (int n = 0; n < purchase.Items.Count && n < unitIds.Count; n++) purchase.Items[n].Units = unitIds[n];

        List<Party> partyRows = new();
        Party? supplier = data.Parties.FirstOrDefault(p => p.Id == purchase.SupplierId);
        double nextBalance = 0;
        if (supplier != null)
        {
            // A purchase raises what the shop owes the supplier by the bill total, freight
            // included.
            nextBalance = Engine.R2(supplier.Balance + purchase.Total);
            // The supplier row is a copy carrying the new balance, so the in-memory party stays
            // unchanged until Sync has run; it is updated further down.
            partyRows.Add(new Party { Id = supplier.Id, Type = supplier.Type, Name = supplier.Name, Mobile = supplier.Mobile,
                Email = supplier.Email, Address = supplier.Address, City = supplier.City, Pin = supplier.Pin, State = supplier.State,
                StateCode = supplier.StateCode, Gstin = supplier.Gstin, Opening = supplier.Opening, Balance = nextBalance,
                CreditLimit = supplier.CreditLimit, WalkIn = supplier.WalkIn, Draft = supplier.Draft });
        }

        AuditEntry entry = new() { Date = Engine.Today, User = by, Module = "Purchase", Action = "Recorded " + purchase.BillNo + " · " + Engine.Rs(purchase.Total) };
        // Sync runs before any in-memory change, so if it throws, the shop data still matches what
        // the repository had.
        repository.Sync(new SyncPayload
        {
            Purchases = Delta<Purchase>.Of(purchase), StockUnits = new Delta<StockUnit> { Upsert = newUnits },
            StockQty = new Delta<StockQtyRow> { Upsert = stockRows }, Parties = new Delta<Party> { Upsert = partyRows },
            Audit = [entry], Seq = sequence.Seq
        });

        data.StockUnits.AddRange(newUnits);
        data.Purchases.Add(purchase);
        foreach (StockQtyRow row in stockRows)
        {
            // Creates the stock level on first receipt of an item; a row's Qty and AvgCost replace
            // the old values rather than adding to them, since they were already combined above.
            StockLevel level = data.StockQty.TryGetValue(row.ItemId, out StockLevel? existing) ? existing : data.StockQty[row.ItemId] = new StockLevel();
            level.Qty = row.Qty; level.AvgCost = row.AvgCost;
            data.KeepBranchRow(row.ItemId, level);
        }
        if (supplier != null) supplier.Balance = nextBalance;
        // Audit entries are kept newest first.
        data.Audit.Insert(0, entry);
        data.Seq = sequence.Seq;
        return purchase;
    }

    /// <summary>
    /// Corrects a recorded purchase: rebuilds its lines and totals from the
    /// corrected rates and quantities, moves supplier balances by the
    /// difference, and re-costs every unit of it still on the shelf.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Units no longer <c>in_stock</c> keep their cost, date and numbers.
    /// Every line must keep a quantity and a rate above zero.
    /// </para>
    /// <para>
    /// Quantity stock moves by the change in each line's quantity and never
    /// drops below zero.
    /// </para>
    /// </remarks>
    public Outcome Update(ShopData data, string id, Correction changes, string by)
    {
        ArgumentNullException.ThrowIfNull(changes);
        Purchase? purchase = data.Purchases.FirstOrDefault(p => p.Id == id);
        if (purchase == null) return new Outcome(false, "That purchase is no longer on file");
        if (changes.BillNo.Trim().Length == 0) return new Outcome(false, "A bill number is required");
        // Bill numbers must be unique per supplier, compared trimmed and without regard to case;
        // the purchase being corrected is left out so it can keep its own number.
        if (data.Purchases.FirstOrDefault(p => p.Id != id && p.SupplierId == changes.SupplierId
            && string.Equals(p.BillNo.Trim(), changes.BillNo.Trim(), StringComparison.OrdinalIgnoreCase)) != null)
            return new Outcome(false, changes.BillNo + " is already on file for this supplier");

        Dictionary<string, Item> items = data.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        Party? supplier = data.Parties.FirstOrDefault(p => p.Id == changes.SupplierId);
        // The purchase screen's rule, through InterState; an unknown supplier is treated as in-state.
        bool igstApplies = supplier != null && InterState(data.Company?.StateCode, supplier.StateCode);

        // Rebuild the lines from the numbers entered, arithmetic and all, so a
        // correction can never store a total its own rows do not add to.
        List<PurchaseLine> lines = new();
        for (int i = 0; i < purchase.Items.Count; i++)
        {
            PurchaseLine existing = purchase.Items[i];
            bool integer = items.GetValueOrDefault(existing.ItemId)?.Tracking != "qty";
            double rate = changes.Rates.TryGetValue(i, out double r) ? r : existing.Rate;
            // Integer-tracked lines take their quantity from the units already received, so a
            // correction cannot change how many devices the bill holds; only quantity-tracked
            // lines take a new quantity from changes.Qtys.
            int qty = integer
                ? existing.Units.Count > 0 ? existing.Units.Count : existing.Qty
                : changes.Qtys.TryGetValue(i, out int q) ? q : existing.Qty;
            double total = Engine.R2(rate * qty);
            // The rate includes tax, so the taxable value is backed out of it: a total of 1180 at
            // 18% gives 1000 taxable and 180 tax, split 90 CGST and 90 SGST.
            double taxable = Engine.R2(total / (1 + existing.TaxRate / 100));
            double tax = Engine.R2(total - taxable);
            // SGST is taken as tax minus the rounded half so the two halves always add back to the
            // tax, e.g. 0.05 becomes 0.03 and 0.02.
            double half = Engine.R2(tax / 2);
            lines.Add(new PurchaseLine { ItemId = existing.ItemId, Units = existing.Units.ToList(), Qty = qty, Rate = rate, Taxable = taxable,
                TaxRate = existing.TaxRate, Cgst = igstApplies ? 0 : half, Sgst = igstApplies ? 0 : Engine.R2(tax - half),
                Igst = igstApplies ? tax : 0, Total = total });
        }
        // Checked after the rebuild, so it covers the corrected values as well as any rate or
        // quantity that was left unchanged.
        if (lines.Any(r => r.Qty <= 0 || r.Rate <= 0)) return new Outcome(false, "Every line needs a quantity and a rate above zero");
        foreach ((string unitId, CorrectedUnit unit) in changes.Units)
        {
            // A blank number is refused only for a unit that already has one; a unit that never
            // had a number may stay blank.
            if ((unit.Imei1.Length > 0 ? unit.Imei1 : unit.Serial).Trim().Length == 0)
            {
                StockUnit? held = data.StockUnits.FirstOrDefault(u => u.Id == unitId);
                if (held != null && held.HasNumber) return new Outcome(false, "A unit that already has an IMEI or serial cannot be left without one");
                continue;
            }
            string number = (unit.Imei1.Length > 0 ? unit.Imei1 : unit.Serial).Trim();
            // A number may not match the IMEI1 or serial of any other unit in the shop, on this
            // purchase or any other; units with neither number are left out of the check.
            if (data.StockUnits.FirstOrDefault(u => u.Id != unitId
                && ((u.Imei1.Length > 0 || u.Serial.Length > 0) && (u.Imei1 == number || u.Serial == number))) != null)
                return new Outcome(false, number + " is already on another unit");
        }

        double taxableTotal = Engine.R2(lines.Sum(r => r.Taxable));
        double cgstTotal = Engine.R2(lines.Sum(r => r.Cgst));
        double sgstTotal = Engine.R2(lines.Sum(r => r.Sgst));
        double igstTotal = Engine.R2(lines.Sum(r => r.Igst));
        double freight = changes.Freight;
        double nextTotal = Engine.R2(taxableTotal + cgstTotal + sgstTotal + igstTotal + freight);
        // The old total, supplier and quantities are saved before the purchase is overwritten; the
        // balance and stock moves below are worked out from them.
        double previousTotal = purchase.Total;
        string wasSupplier = purchase.SupplierId;
        List<int> oldQtys = purchase.Items.Select(r => r.Qty).ToList();

        purchase.BillNo = changes.BillNo.Trim();
        purchase.Date = changes.Date;
        purchase.SupplierId = changes.SupplierId;
        purchase.Notes = changes.Notes;
        purchase.Items = lines;
        purchase.Taxable = taxableTotal;
        purchase.Cgst = cgstTotal;
        purchase.Sgst = sgstTotal;
        purchase.Igst = igstTotal;
        purchase.Freight = freight;
        purchase.Total = nextTotal;

        List<Party> partyRows = new();
        // When the supplier changes, the whole old total is taken off the old supplier and the
        // whole new total is put on the new one; otherwise only the difference is applied.
        if (wasSupplier != changes.SupplierId)
        {
            Party? from = data.Parties.FirstOrDefault(p => p.Id == wasSupplier);
            if (from != null) { from.Balance = Engine.R2(from.Balance - previousTotal); partyRows.Add(from); }
            if (supplier != null) { supplier.Balance = Engine.R2(supplier.Balance + nextTotal); partyRows.Add(supplier); }
        }
        else if (supplier != null)
        {
            supplier.Balance = Engine.R2(supplier.Balance + Engine.R2(nextTotal - previousTotal));
            partyRows.Add(supplier);
        }

        Dictionary<string, double> costs = new();
        // Keyed by item id, so when two lines carry the same item the later line's cost applies to
        // all of that item's units.
        foreach (PurchaseLine row in lines) costs[row.ItemId] = CostOf(purchase, row.Rate, items.GetValueOrDefault(row.ItemId));

        List<StockUnit> movedUnits = new();
        foreach (StockUnit unit in data.StockUnits.Where(u => u.PurchaseId == id))
        {
            bool onShelf = unit.Status == "in_stock";
            // Units already sold or moved keep their numbers, cost and date; they are still synced
            // unchanged.
            if (onShelf && changes.Units.TryGetValue(unit.Id, out CorrectedUnit? corrected))
            {
                unit.Imei1 = corrected.Imei1; unit.Imei2 = corrected.Imei2; unit.Serial = corrected.Serial;
            }
            if (onShelf) { unit.Cost = costs.GetValueOrDefault(unit.ItemId, unit.Cost); unit.InDate = changes.Date; }
            movedUnits.Add(unit);
        }

        List<StockQtyRow> stockRows = new();
        for (int i = 0; i < lines.Count; i++)
        {
            PurchaseLine row = lines[i];
            if (items.GetValueOrDefault(row.ItemId)?.Tracking != "qty") continue;
            int was = i < oldQtys.Count ? oldQtys[i] : 0;
            if (!data.StockQty.TryGetValue(row.ItemId, out StockLevel? level)) { level = new StockLevel(); data.StockQty[row.ItemId] = level; }
            // Moves stock by this line's change in quantity, clamped at zero; the new cost
            // replaces the average outright instead of blending with it.
            int qty = Math.Max(0, level.Qty + (row.Qty - was));
            level.Qty = qty;
            if (qty > 0) level.AvgCost = costs.GetValueOrDefault(row.ItemId, level.AvgCost);
            data.KeepBranchRow(row.ItemId, level);
            // One row per item, carrying its final level: the server moves stock by each row.
            stockRows.RemoveAll(r => r.ItemId == row.ItemId);
            stockRows.Add(new StockQtyRow { ItemId = row.ItemId, Qty = qty, AvgCost = level.AvgCost });
        }

        AuditEntry entry = new() { Date = Engine.Today, User = by, Module = "Purchase", Action = "Corrected " + purchase.BillNo + " · " + Engine.Rs(purchase.Total) };
        // Here the data is changed before Sync, unlike in Save, so a failed Sync leaves the
        // in-memory data ahead of the repository.
        data.Audit.Insert(0, entry);
        repository.Sync(new SyncPayload
        {
            Purchases = Delta<Purchase>.Of(purchase), StockUnits = new Delta<StockUnit> { Upsert = movedUnits },
            StockQty = new Delta<StockQtyRow> { Upsert = stockRows }, Parties = new Delta<Party> { Upsert = partyRows },
            Audit = [entry]
        });
        return new Outcome(true, purchase.BillNo + " updated");
    }

    /// <summary>
    /// Moves a hand-counted opening balance into the live stock: one stock unit
    /// per uncounted row, counted batches added onto the quantity shelf at the
    /// row's cost. Returns the number of rows imported.
    /// </summary>
    public int ImportOpening(ShopData data, List<OpeningRow> rows, string date, string by)
    {
        // Only uncounted rows need unit ids: one each, whatever their Qty.
        int integerUnits = rows.Count(r => !r.Counted);
        SeqAllocation sequence = repository.AllocateSeq(new Dictionary<string, int> { ["unit"] = integerUnits });
        int cursor = sequence.Allocated.GetValueOrDefault("unit", 1);
        List<StockUnit> newUnits = new();
        List<StockQtyRow> stockRows = new();
        foreach (OpeningRow row in rows)
        {
            if (row.Counted)
            {
                StockLevel level = data.StockQty.TryGetValue(row.ItemId, out StockLevel? existing) ? existing : data.StockQty[row.ItemId] = new StockLevel();
                level.Qty += row.Qty;
                // The count re-costs this product: the rate the shop carries it at.
                level.AvgCost = row.Cost;
                data.KeepBranchRow(row.ItemId, level);
                // One row per model, carrying its final level: the server moves stock by each row.
                stockRows.RemoveAll(r => r.ItemId == row.ItemId);
                stockRows.Add(new StockQtyRow { ItemId = row.ItemId, Qty = level.Qty, AvgCost = level.AvgCost });
                continue;
            }
            newUnits.Add(new StockUnit
            {
                Id = DeviceIds.Mark(data, "U" + cursor++.ToString("0000")), ItemId = row.ItemId,
                Imei1 = row.Imei1, Imei2 = row.Imei2,
                Serial = row.Serial, Source = "opening",
                Cost = row.Cost, Status = "in_stock", InDate = date
            });
        }
        data.StockUnits.AddRange(newUnits);
        data.Seq = sequence.Seq;
        AuditEntry entry = new() { Date = Engine.Today, User = by, Module = "Opening stock",
            Action = $"Imported {rows.Count} units as opening stock" };
        data.Audit.Insert(0, entry);
        repository.Sync(new SyncPayload { StockUnits = new Delta<StockUnit> { Upsert = newUnits }, StockQty = new Delta<StockQtyRow> { Upsert = stockRows }, Audit = [entry], Seq = sequence.Seq });
        // Returns the number of rows, counted batches included, not the number of pieces.
        return rows.Count;
    }

    private static bool IsIntegerUnit(Dictionary<string, Item> items, string itemId)
        => items.GetValueOrDefault(itemId)?.Tracking != "qty";

    /// <summary>
    /// One physical unit being received on a unit-tracked line, with the IMEIs
    /// or serial entered for it.
    /// </summary>
    public sealed record IncomingUnit(string Imei1 = "", string Imei2 = "", string Serial = "");

    /// <summary>
    /// One line of a purchase being entered: what the shop is buying, how many,
    /// and what it cost.
    /// </summary>
    public sealed class IncomingLine
    {
        public string ItemId { get; set; } = "";
        /// <summary>The quantity received; a quantity-tracked line folds into stock on this.</summary>
        public int Qty { get; set; }
        public double Rate { get; set; }
        /// <summary>
        /// The physical units; one per piece for an integer-tracked line, empty
        /// otherwise. Each becomes one stock unit, in order, carrying its IMEIs
        /// and serial.
        /// </summary>
        public List<IncomingUnit> Units { get; set; } = new();
    }

    /// <summary>
    /// One row of an opening-stock import: an uncounted row is one device
    /// (<see cref="Counted"/> false), a counted row is a batch of pieces
    /// (<see cref="Qty"/>).
    /// </summary>
    public sealed record OpeningRow(
        string ItemId,
        string Imei1,
        string Imei2,
        string Serial,
        double Cost,
        bool Counted,
        int Qty = 1);

    /// <summary>
    /// What the purchase window hands to <see cref="Update"/>: the corrected
    /// header, the corrected rate per line, and the corrected units keyed by id.
    /// </summary>
    public sealed class Correction
    {
        public string BillNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string SupplierId { get; set; } = "";
        public double Freight { get; set; }
        public string Notes { get; set; } = "";
        /// <summary>Rate per line index that differs from the recorded one; others keep theirs.</summary>
        public Dictionary<int, double> Rates { get; set; } = new();
        /// <summary>Quantity per line index for a qty-tracked item; others keep theirs.</summary>
        public Dictionary<int, int> Qtys { get; set; } = new();
        /// <summary>IMEIs and serials as typed, keyed by stock unit id.</summary>
        public Dictionary<string, CorrectedUnit> Units { get; set; } = new();
    }

    public sealed class CorrectedUnit
    {
        public string Imei1 { get; set; } = "";
        public string Imei2 { get; set; } = "";
        public string Serial { get; set; } = "";
    }

    public sealed record Outcome(bool Ok, string Message);
}

using TellaLor.Shop.Models;

namespace TellaLor.Shop;

/// <summary>
/// Everything about stock that is not a sale or a purchase - adjusting it in,
/// taking it off, moving it between godowns - plus the durable records those
/// actions leave behind (an audit line and a sync delta).
///
/// These edit the data snapshot the operator opened, then hand one group of
/// sync deltas to <see cref="ShopRepository.Sync"/>.
/// </summary>
public sealed class StockOpsService
{
    private ShopRepository _shop;

    public StockOpsService(ShopRepository shop)
    {
        _shop = shop;
    }

    /// <summary>Add or reduce stock without a bill. Useful, but never silent - it leaves a line in the audit log.</summary>
    public StockAdjustment? Adjust(ShopData data, string itemId, string type, int qty, string reason, string note, string by)
    {
        Item? item = data.Items.FirstOrDefault(i => i.Id == itemId);
        // Only quantity-tracked items are adjusted here; handsets move one unit at a time through
        // the unit methods. An id with no item is still adjusted, at an average cost of zero.
        if (item is not null && item.Tracking != "qty")
        {
            return null;
        }

        // A missing level is created and stored in the same expression, so the sync below always
        // has a row to send.
        StockLevel level = data.StockQty.TryGetValue(itemId, out StockLevel? found)
            ? found
            : data.StockQty[itemId] = new StockLevel { AvgCost = item?.PurchaseRate ?? 0 };

        // A reduction larger than the stock stops at zero, while the adjustment line still records
        // the quantity asked for, so the line and the change can differ.
        level.Qty = Math.Max(0, level.Qty + (type == "add" ? qty : -qty));
        // The branch's own row in the per-place list follows, as a transfer keeps it.
        data.KeepBranchRow(itemId, level);

        StockAdjustment entry = new()
        {
            Date = Engine.Today,
            ItemId = itemId,
            UnitId = "",
            Type = type,
            Qty = qty,
            Reason = reason,
            Note = note,
            By = by
        };
        data.Adjustments.Insert(0, entry);

        AuditEntry audit = new()
        {
            Date = Engine.Today,
            User = by,
            Module = "Stock",
            Action = $"Adjustment — {type} {qty} {item?.Name}",
            Reason = reason
        };
        data.Audit.Insert(0, audit);

        // The level is sent without a godown id, unlike the per-godown rows a transfer sends.
        _shop.Sync(new SyncPayload
        {
            StockQty = new Delta<StockQtyRow> { Upsert = [new StockQtyRow { ItemId = itemId, Qty = level.Qty, AvgCost = level.AvgCost }] },
            Adjustments = [entry],
            Audit = [audit]
        });

        return entry;
    }

    /// <summary>
    /// A handset off the shelf - written off, or damaged. <see cref="MarkDamaged"/> is this
    /// with the damaged end.
    /// </summary>
    public bool TakeOffShelf(ShopData data, string unitId, string reason, string note, string by, bool damaged)
    {
        StockUnit? unit = data.StockUnits.FirstOrDefault(u => u.Id == unitId);
        // Only a piece on the shelf can be taken off; a sold, damaged or written-off piece returns
        // false and nothing is recorded.
        if (unit is null || unit.Status != "in_stock")
        {
            return false;
        }

        unit.Status = damaged ? "damaged" : "written_off";

        // Pieces without an IMEI or serial are labelled by their unit id in the log.
        string label = unit.HasNumber ? unit.Number : unit.Id;
        StockAdjustment entry = new()
        {
            Date = Engine.Today,
            ItemId = unit.ItemId,
            UnitId = unit.Id,
            Type = "less",
            Qty = 1,
            Reason = reason.Length > 0 ? reason : "Taken off the shelf",
            Note = note.Length > 0 ? label + " — " + note : label,
            By = by
        };
        data.Adjustments.Insert(0, entry);

        AuditEntry audit = new()
        {
            Date = Engine.Today,
            User = by,
            Module = "Stock",
            Action = "Off the shelf — " + label,
            Reason = entry.Reason
        };
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            StockUnits = Delta<StockUnit>.Of(unit),
            Adjustments = [entry],
            Audit = [audit]
        });

        return true;
    }

    /// <summary>
    /// One handset from one godown to another. Stock moves, but nothing is bought, sold or
    /// made up - there is no adjustment line for it, only the audit note, and a synced StockUnit.
    /// The godown it leaves is taken from the unit itself rather than trusted from the caller.
    /// </summary>
    public bool Transfer(ShopData data, string unitId, string toGodownId, string by)
    {
        StockUnit? unit = data.StockUnits.FirstOrDefault(u => u.Id == unitId);
        if (unit is null || unit.Status != "in_stock")
        {
            return false;
        }

        // Sending a piece to the godown it already stands in is refused, so no empty move is
        // audited.
        if (unit.GodownId == toGodownId)
        {
            return false;
        }

        string fromGodownId = unit.GodownId;
        unit.GodownId = toGodownId;

        string label = unit.HasNumber ? unit.Number : unit.Id;
        AuditEntry audit = new()
        {
            Date = Engine.Today,
            User = by,
            Module = "Stock",
            Action = "Transferred — " + label,
            Reason = fromGodownId + " → " + toGodownId
        };
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            StockUnits = Delta<StockUnit>.Of(unit),
            Audit = [audit]
        });

        return true;
    }

    /// <summary>
    /// A godown-to-godown transfer - between two branches, or godowns within one branch.
    ///
    /// <paramref name="fromGodownId"/> defaults to this branch's own godown, and <paramref name="unitIds"/>
    /// to no units named by id.
    ///
    /// The whole transfer - the shipment, the quantity rows on both sides, the units and the audit line -
    /// is one Sync payload, so it lands on every branch together.
    ///
    /// <paramref name="counted"/> carries quantities for stock that is not a handset - they are checked against
    /// the godown ledger and moved with the units above.
    /// </summary>
    public StockTransfer TransferToBranch(ShopData data, string toGodownId,
        IReadOnlyList<string> numbers, IReadOnlyList<(string itemId, int qty)> counted, string note, string by,
        string? fromGodownId = null, IReadOnlyList<string>? unitIds = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A null or empty source falls back to the branch id, which is then used as a godown id.
        string from = string.IsNullOrEmpty(fromGodownId) ? data.Branch : fromGodownId;
        if (!data.Godowns.Any(g => g.Id == from && g.Active))
        {
            throw new InvalidOperationException("Choose where the stock is going from.");
        }
        // A godown is a place within a branch; a branch is a place to send to. Both are valid
        // destinations.
        Godown to = data.Godowns.FirstOrDefault(g => g.Id == toGodownId && g.Active)
                    ?? throw new InvalidOperationException("Choose the branch or godown the stock is going to.");
        string fromName = data.Godowns.FirstOrDefault(g => g.Id == from)?.Name ?? from;
        if (to.Id == from)
        {
            throw new InvalidOperationException("The stock is already at " + fromName + ". Choose another place to send it to.");
        }

        List<TransferLine> lines = [];
        List<StockUnit> units = [];

        // Adds a piece to the shipment only if it is standing where this transfer is leaving
        // from. A handset at another godown cannot be sent from here, and counting it in would
        // silently debit a godown it never left.
        void KeepIfHere(StockUnit unit, string said)
        {
            // A piece named both by number and by unit id, or twice by id, is counted once.
            if (units.Contains(unit))
            {
                return;
            }
            if (unit.Status != "in_stock")
            {
                throw new InvalidOperationException(said + " is not on the shelf - it is " + unit.Status.Replace('_', ' ') + ".");
            }
            // A unit with an empty godown is read as standing at "MAIN", so it only passes when
            // the transfer leaves from the godown with that id.
            string standing = unit.GodownId.Length > 0 ? unit.GodownId : "MAIN";
            if (standing != from)
            {
                string where = data.Godowns.FirstOrDefault(g => g.Id == standing)?.Name ?? standing;
                throw new InvalidOperationException($"{said} is at {where}, not at {fromName}. It can only be sent from there.");
            }
            units.Add(unit);
        }

        // A piece can arrive by its printed number or by unit id. Both take the same step - find the piece,
        // check it is standing where the shipment leaves from; the two loops below differ only in which way
        // they find the piece.
        foreach (string raw in numbers.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct())
        {
            // A number is matched against both IMEIs and the serial, so either IMEI of a dual-SIM
            // handset finds the same piece. Blank entries and repeats were removed just above.
            StockUnit unit = data.StockUnits.FirstOrDefault(u => u.Imei1 == raw || u.Imei2 == raw || u.Serial == raw)
                             ?? throw new InvalidOperationException(raw + " is not in the books.");
            KeepIfHere(unit, raw);
        }
        foreach (string id in unitIds ?? [])
        {
            StockUnit unit = data.StockUnits.FirstOrDefault(u => u.Id == id)
                             ?? throw new InvalidOperationException("A handset on this transfer is no longer in the books.");
            KeepIfHere(unit, unit.HasNumber ? unit.Number : "The piece " + unit.Id);
        }

        foreach (IGrouping<string, StockUnit> group in units.GroupBy(u => u.ItemId))
        {
            lines.Add(new TransferLine { ItemId = group.Key, Qty = group.Count(), UnitIds = group.Select(u => u.Id).ToList() });
        }

        // Everything not serialised goes by quantity. Each item is taken out of the sending godown's row and
        // added to the receiving godown's - on the same wire, so the two are never half a move apart. A row
        // that does not cover the move is refused, not silently completed from stock that is not there.
        List<StockQtyRow> changedQty = [];

        // Lines for the same item are summed before the check, so two lines of 3 and 4 are tested
        // as 7 against the sending row; a per-line check could pass each line while the row holds
        // fewer than the total. Zero and negative quantities are dropped here.
        var countedTotals = counted
            .Where(c => c.qty > 0)
            .GroupBy(c => c.itemId)
            .Select(g => (itemId: g.Key, qty: g.Sum(c => c.qty)))
            .ToList();

        // Every counted item is checked before any row is changed, so a refused item leaves the
        // rows of the others as they were.
        foreach (var (itemId, qty) in countedTotals)
        {
            Item item = data.Items.FirstOrDefault(i => i.Id == itemId)
                        ?? throw new InvalidOperationException("One of the items is not in the books.");
            StockQtyRow? sent = data.StockQtyAll.FirstOrDefault(r => r.ItemId == itemId && r.GodownId == from);
            if (sent is null || sent.Qty < qty)
            {
                throw new InvalidOperationException($"{fromName} has {sent?.Qty ?? 0} of {item.Name}, not {qty}.");
            }
        }

        foreach (var (itemId, qty) in countedTotals)
        {
            // The item and its sending row passed the check above.
            StockQtyRow sent = data.StockQtyAll.First(r => r.ItemId == itemId && r.GodownId == from);

            StockQtyRow? received = data.StockQtyAll.FirstOrDefault(r => r.ItemId == itemId && r.GodownId == to.Id);
            if (received is null)
            {
                received = new StockQtyRow { ItemId = itemId, GodownId = to.Id, AvgCost = sent.AvgCost };
                data.StockQtyAll.Add(received);
            }
            // The incoming stock's cost is blended with what the receiving row already holds,
            // weighted by quantity. Example: 4 at 100 received onto 6 at 150 gives (6×150 + 4×100)
            // / 10 = 130. A zero total falls back to the sender's cost rather than dividing by
            // zero.
            received.AvgCost = received.Qty + qty == 0
                ? sent.AvgCost
                : Engine.R2((received.Qty * received.AvgCost + qty * sent.AvgCost) / (received.Qty + qty));
            sent.Qty -= qty;
            received.Qty += qty;

            // The cached level is a global slot rather than a per-godown one, so it is kept equal to the
            // branch's own godown row whenever this device is the one sending or receiving, and left
            // alone otherwise.
            if (from == data.Branch && data.StockQty.TryGetValue(itemId, out StockLevel? level))
            {
                level.Qty = sent.Qty;
            }
            else if (to.Id == data.Branch)
            {
                data.StockQty[itemId] = new StockLevel { Qty = received.Qty, AvgCost = received.AvgCost };
            }

            changedQty.Add(new StockQtyRow { ItemId = itemId, GodownId = from, Qty = sent.Qty, AvgCost = sent.AvgCost });
            changedQty.Add(new StockQtyRow { ItemId = itemId, GodownId = to.Id, Qty = received.Qty, AvgCost = received.AvgCost });
            lines.Add(new TransferLine { ItemId = itemId, Qty = qty });
        }

        // Reached with no lines only when no handset was named and every counted quantity was zero
        // or less.
        if (lines.Count == 0)
        {
            throw new InvalidOperationException("Nothing to send - add handsets or a quantity.");
        }

        // Units move only after every check and the empty-shipment test have passed, so a refused
        // transfer leaves no handset relocated. The quantity rows above are changed only after
        // every counted item has passed its check.
        foreach (StockUnit unit in units)
        {
            unit.GodownId = to.Id;
        }

        StockTransfer transfer = new()
        {
            Id = "TRF-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + (string.IsNullOrEmpty(data.DevicePrefix) ? "" : "-" + data.DevicePrefix),
            Date = Engine.Today,
            GodownId = from,
            ToGodownId = to.Id,
            Lines = lines,
            Note = note,
            By = by
        };

        AuditEntry audit = new()
        {
            Date = Engine.Today,
            User = by,
            Module = "Stock",
            Action = "Sent to " + to.Name + " — " + lines.Sum(l => l.Qty) + " pieces",
            Reason = fromName + " → " + to.Name + (note.Length > 0 ? " · " + note : "")
        };

        data.Transfers.Insert(0, transfer);
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            Transfers = Delta<StockTransfer>.Of(transfer),
            StockUnits = new Delta<StockUnit> { Upsert = units },
            StockQty = new Delta<StockQtyRow> { Upsert = changedQty },
            Audit = [audit]
        });

        return transfer;
    }

    /// <summary>The reverse of <see cref="TakeOffShelf"/> - a piece that was taken off, and never sold.</summary>
    public bool PutBackOnShelf(ShopData data, string unitId, string reason, string by)
    {
        StockUnit? unit = data.StockUnits.FirstOrDefault(u => u.Id == unitId);
        // Only the two off-shelf states come back; a sold piece returns false.
        if (unit is null || unit.Status is not ("damaged" or "written_off"))
        {
            return false;
        }

        unit.Status = "in_stock";

        string label = unit.HasNumber ? unit.Number : unit.Id;
        StockAdjustment entry = new()
        {
            Date = Engine.Today,
            ItemId = unit.ItemId,
            UnitId = unit.Id,
            Type = "add",
            Qty = 1,
            Reason = reason.Length > 0 ? reason : "Put back on the shelf",
            Note = label,
            By = by
        };
        data.Adjustments.Insert(0, entry);

        AuditEntry audit = new()
        {
            Date = Engine.Today,
            User = by,
            Module = "Stock",
            Action = "Back on the shelf — " + label,
            Reason = entry.Reason
        };
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            StockUnits = Delta<StockUnit>.Of(unit),
            Adjustments = [entry],
            Audit = [audit]
        });

        return true;
    }

    /// <summary>
    /// Gives a number - an IMEI, or a serial for a serial-tracked item - to a handset that has none.
    ///
    /// What this deliberately refuses:
    ///   - a number when the unit is not standing on the shelf;
    ///   - a unit that already has a number;
    ///   - an IMEI that is not fifteen digits;
    ///   - a number already on another piece in the books - giving the same number to two
    ///     pieces makes the stock check read one of them as missing.
    ///
    /// Returns null on success, or the operator's plain-English reason for the refusal.
    /// </summary>
    public string? GiveNumber(ShopData data, string unitId, string typed, string by)
    {
        // A null entry is treated as empty and falls into the "type it first" answer below.
        string number = (typed ?? "").Trim();

        StockUnit? unit = data.StockUnits.FirstOrDefault(u => u.Id == unitId);
        if (unit is null)
        {
            return "That piece is no longer in the books.";
        }
        if (unit.Status != "in_stock")
        {
            return "That piece has left the shelf.";
        }
        if (unit.HasNumber)
        {
            return "That piece already has " + unit.Number + ".";
        }

        Item? item = data.Items.FirstOrDefault(i => i.Id == unit.ItemId);
        // An item that is missing, or not serial-tracked, is treated as taking an IMEI.
        bool serial = item?.Tracking == "serial";
        if (number.Length == 0)
        {
            return "Type the " + (serial ? "serial number" : "IMEI") + " first.";
        }

        if (!serial)
        {
            // Only ASCII digits pass; other Unicode digits are refused.
            if (number.Length != 15 || !number.All(char.IsAsciiDigit))
            {
                return number + " is not a 15-digit IMEI.";
            }
        }

        // The check runs across every piece in any status, so a number still on a sold or damaged
        // piece cannot be reused.
        if (data.StockUnits.Any(u => u.Id != unit.Id && (u.Imei1 == number || u.Imei2 == number || u.Serial == number)))
        {
            return number + " is already on another piece in the books.";
        }

        if (serial)
        {
            unit.Serial = number;
        }
        else
        {
            // A new IMEI always goes into the first slot; the second is never set here.
            unit.Imei1 = number;
        }

        AuditEntry audit = new()
        {
            Date = Engine.Today,
            User = by,
            Module = "Stock",
            Action = "Number " + number + " given to " + (item?.Name ?? "a unit"),
            Reason = ""
        };
        data.Audit.Insert(0, audit);

        _shop.Sync(new SyncPayload
        {
            StockUnits = Delta<StockUnit>.Of(unit),
            Audit = [audit]
        });

        return null;
    }

    public bool MarkDamaged(ShopData data, string unitId, string reason, string by)
    {
        // An empty reason is recorded as "Damage" rather than the general off-the-shelf wording.
        return TakeOffShelf(data, unitId, reason.Length > 0 ? reason : "Damage", "", by, true);
    }
}

/*
 * Holds a purchase being entered as plain settable data: supplier details, bill number and date,
 * freight, payment mode and amount paid, total, and its product lines, each an item id with
 * quantity and rate. Total is only stored here, never worked out; the unit count is the one
 * derived value.
 */
using System.Collections.Generic;
using System.Linq;

namespace TellaLor.Shop
{
    /// <summary>The purchase screen's working sheet, kept while it is being filled in.</summary>
    public sealed class PurchaseDraft
    {
        public string Id { get; set; } = "";
        public string At { get; set; } = "";
        public string SupplierId { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string SupplierMobile { get; set; } = "";
        public string SupplierAddress { get; set; } = "";
        public string SupplierCity { get; set; } = "";
        public string SupplierPin { get; set; } = "";
        public string SupplierGstin { get; set; } = "";
        public string SupplierState { get; set; } = "";
        public string SupplierStateCode { get; set; } = "";
        public string BillNo { get; set; } = "";
        public string BillDate { get; set; } = "";
        public bool GstBill { get; set; } = true;
        public double Freight { get; set; }
        /// <summary>
        /// A new draft starts as a credit purchase with nothing paid now.
        /// </summary>
        public string PayMode { get; set; } = "credit";
        public double PaidNow { get; set; }
        public double Total { get; set; }
        public List<PurchaseDraftLine> Lines { get; set; } = new();
        /// <summary>
        /// Summed afresh on every read, so it follows edits to Lines; lines of 2 and 3 give 5, and
        /// no lines give 0.
        /// </summary>
        public int Units => Lines.Sum(l => l.Qty);
    }

    public sealed class PurchaseDraftLine
    {
        public string ItemId { get; set; } = "";
        public int Qty { get; set; }
        public double Rate { get; set; }
        public string Numbers { get; set; } = "";
        public bool NumbersLater { get; set; }
    }
}

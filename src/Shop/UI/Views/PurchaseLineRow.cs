using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One purchase-bill line shown as a row: what the goods are and how many came in. The
/// screen keeps a list of these; the shelf items and units are added once, when the bill
/// is booked, from the same list - so a cancelled or half-finished bill changes nothing.
/// The item's own sale rate and a GST rate ride along on the row - GST can differ from one
/// item of a variant to its neighbour, so the screen does not keep one rate for the whole
/// bill - and the cost is pre-filled from that sale rate with the margin worked out under
/// it, but stays editable for a bill that was priced differently.
/// </summary>
public sealed partial class PurchaseLineRow : ObservableObject
{
    private readonly PurchaseViewModel _screen;

    public PurchaseLineRow(PurchaseViewModel screen)
    {
        _screen = screen;
        // Text properties start empty so the notes and parse never meet a null; quantity starts at
        // 1 so a new line counts one piece.
        ItemId = ""; Name = ""; Brand = ""; Variant = ""; Hsn = ""; Warranty = "";
        NumberLabel = ""; _qty = 1; _numbers = ""; _taxable = ""; _amount = "";
    }

    public string ItemId { get; init; }
    public string Name { get; init; }
    public string Brand { get; init; }
    public string Variant { get; init; }
    public string Hsn { get; init; }

    /// <summary>The item's own GST rate - this line's tax is taken at it, whatever the rest
    /// of the bill is taxed at.</summary>
    public double TaxRate { get; init; }
    public string Warranty { get; init; }

    /// <summary>What the item sells at. The cost defaults to it.</summary>
    public double SaleRate { get; init; }
    public string SaleRateShown => Engine.Rs(SaleRate);

    /// <summary>The margin left over under sale rate when the bill's cost is typed in.</summary>
    public string MarginNote
    {
        get
        {
            var margin = Engine.R2(SaleRate - Rate);
            return margin <= 0
                ? "This cost is at or above the sale rate."
                : $"Margin {Engine.Rs(margin)} a unit at this cost.";
        }
    }
    public bool Tracked { get; init; }
    public string NumberLabel { get; init; }

    [ObservableProperty] private int _qty;

    /// <summary>What each unit costs - from the supplier's original bill, so it matches that
    /// document line by line. Editable: defaults to the item's sale rate on a new bill; a
    /// supplier often prices differently, and a row booked onto open stock needs its real
    /// figure even though it came to the PC with none.</summary>
    [ObservableProperty] private double _rate;

    [ObservableProperty] private string _numbers;

    /// <summary>Tracked goods whose numbers are filled in later, when they get stamped.</summary>
    [ObservableProperty] private bool _numbersLater;

    /// <summary>How many units wait for their number - for the note that says where the
    /// number goes to be filled in.</summary>
    public int Pending => Tracked && NumbersLater
        ? System.Math.Max(0, Qty - ParseNumbers().Count) : 0;

    public bool AnyPending => Pending > 0;

    public string PendingNote => Pending == 1
        ? "1 piece comes in with no number. Fill it in later by opening this bill in the register, "
          + "or at the counter when it sells."
        : $"{Pending} pieces come in with no number. Fill them in later by opening this bill in "
          + "the register, or at the counter when they sell.";

    [ObservableProperty] private string _taxable;

    [ObservableProperty] private string _amount;

    /// <summary>
    /// A quantity change moves both the bill totals and every pasted-count note, since both compare
    /// against Qty.
    /// </summary>
    partial void OnQtyChanged(int value) { _screen.Recalc(); SayWhatWasPasted(); }
    /// <summary>
    /// The margin is sale rate minus cost, rounded to two places: sale 1,200 and cost 1,050 gives
    /// 150 a unit; zero or below shows the at-or-above note instead.
    /// </summary>
    partial void OnRateChanged(double value) { _screen.Recalc(); OnPropertyChanged(nameof(MarginNote)); }
    partial void OnNumbersChanged(string value) => SayWhatWasPasted();
    partial void OnNumbersLaterChanged(bool value) => SayWhatWasPasted();

    /// <summary>Raises every property the "what was pasted" notes are built from.</summary>
    private void SayWhatWasPasted()
    {
        OnPropertyChanged(nameof(PastedCount));
        OnPropertyChanged(nameof(PastedMismatch));
        OnPropertyChanged(nameof(Pending));
        OnPropertyChanged(nameof(AnyPending));
        OnPropertyChanged(nameof(PendingNote));
    }

    /// <summary>How many numbers were pasted against how many units came in — so a sleeve
    /// missing its label is seen now, not at the counter.</summary>
    public string PastedCount
    {
        get
        {
            // An untracked row collects no numbers, so it shows no count and never a mismatch.
            if (!Tracked) return "";
            var (ok, extra) = Read();
            // Reads a 3-piece line with 4 serial lines, one of them with two words, as "4 of 3
            // pasted · 1 extra ignored".
            return extra > 0 ? $"{ok.Count} of {Qty} pasted · {extra} extra ignored"
                             : $"{ok.Count} of {Qty} pasted";
        }
    }

    public bool PastedMismatch
    {
        get
        {
            if (!Tracked) return false;
            var (ok, extra) = Read();
            if (extra > 0) return true;
            // With numbers filled in later, fewer numbers than pieces is expected and only an
            // excess is flagged; otherwise the count must match Qty exactly, so 3 numbers against
            // 4 pieces shows as a mismatch.
            return NumbersLater ? ok.Count > Qty : ok.Count != Qty;
        }
    }

    /// <summary>One number per line. An item labelled by serial takes one word a line; any
    /// other takes a stock number and an optional second word.</summary>
    public List<PurchasingService.IncomingUnit> ParseNumbers() => Read().Ok;

    /// <summary>Reads what was pasted - the well-formed lines and a count of the words that
    /// were not read as a number. One parse for both, so the count the user sees and the
    /// receipt booked from it cannot drift apart, and so rows with leftover cells still
    /// collect their numbers.</summary>
    private (List<PurchasingService.IncomingUnit> Ok, int Extra) Read()
    {
        var ok = new List<PurchasingService.IncomingUnit>();
        // Only a label starting with "Serial" reads one word a line; any other label, or an
        // untracked row, reads a stock number plus an optional second word.
        var serial = Tracked && NumberLabel.StartsWith("Serial");
        var cells = serial ? 1 : 2;
        var extra = 0;

        // Blank lines are dropped before counting, so a pasted list with gaps between numbers
        // still counts only the lines that carry one; null Numbers reads as no lines.
        foreach (var line in (Numbers ?? "").Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var words = line.Split(new[] { ' ', '\t', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Words past the first one (serial) or first two (stock number and second word) are
            // counted as extra, but the line itself is still read, so three words on a stock line
            // give one unit and 1 extra.
            extra += System.Math.Max(0, words.Length - cells);
            ok.Add(serial
                ? new PurchasingService.IncomingUnit("", "", words[0])
                : new PurchasingService.IncomingUnit(words[0], words.Length > 1 ? words[1] : "", ""));
        }
        return (ok, extra);
    }
}

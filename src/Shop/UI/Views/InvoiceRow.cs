using System.Windows;
using System.Windows.Controls;

namespace TellaLor.Shop.UI.Views;

/// <summary>
/// One row of the sale-register grid — an invoice as it comes off the source.
/// </summary>
public sealed class InvoiceRow
{
    /// <summary>The bill location.</summary>
    public string Index { get; init; } = "";

    /// <summary>
    /// No, Date and Time stay strings, so they compare as text rather than as numbers or dates.
    /// </summary>
    public string No { get; init; } = "";
    public string Date { get; init; } = "";
    public string Time { get; init; } = "";

    /// <summary>The customer as the report shows it.</summary>
    public string Customer { get; init; } = "";

    /// <summary>The customer's mobile; blank when there is none.</summary>
    public string Mobile { get; init; } = "";

    /// <summary>The customer's email; blank when there is none.</summary>
    public string Email { get; init; } = "";
    /// <summary>
    /// Net is kept as text, so it is shown exactly as received and compares as text, not as a
    /// number.
    /// </summary>
    public string Net { get; init; } = "";
    /// <summary>
    /// Owing is supplied separately and is not worked out here from Net and Modes.
    /// </summary>
    public string Modes { get; init; } = "";

    /// <summary>Balance due.</summary>
    public string Due { get; init; } = "";

    /// <summary>Has an email to offer.</summary>
    public bool HasEmail { get; init; }

    /// <summary>Paid by a name on the shop's payable-by-name list.</summary>
    public bool B2B { get; init; }

    /// <summary>Net not covered by the payment modes.</summary>
    public bool Owing { get; init; }

    /// <summary>The display text for the Due cell: "Nil" on a cancelled or
    /// settled bill, otherwise the balance due.</summary>
    public string DueText
    {
        get
        {
            // Cancelled wins over Owing, so a cancelled bill that still carries Owing shows "Nil"
            // rather than its old balance.
            if (!Owing || Cancelled)
                return "Nil";
            // Due passes through as given, with no formatting; an empty Due gives an empty cell,
            // not "Nil".
            return Due;
        }
    }

    /// <summary>A standing bill with a mobile to send to.</summary>
    public bool MayWhatsApp => HasMobile && !Cancelled;

    /// <summary>A payment may be received against this bill.</summary>
    public bool MayReceive { get; init; }

    /// <summary>This bill may be edited.</summary>
    public bool MayEdit { get; init; }

    /// <summary>Opacity of the row: a cancelled bill reads faded.</summary>
    public double Fade => Cancelled ? 0.5 : 1d;

    /// <summary>The bill has been cancelled.</summary>
    public bool Cancelled { get; init; }

    /// <summary>The inverse flag. Derived, never stored.</summary>
    public bool Standing => !Cancelled;

    /// <summary>Has a mobile number.</summary>
    public bool HasMobile => Mobile.Length > 0;
}

namespace TellaLor.Shop;

/// <summary>
/// Whether this copy may add to what is recorded, or only read it.
///
/// A shop whose plan is not active has to be told that plainly: the books are still HERE and still open.
/// <para>New rows are refused rather than the window shut, because the owner is still the owner: they
/// can read their stock, print, export and find a customer. What they cannot do is put in new entries.</para>
/// </summary>
public static class Access
{
    /// <summary>True while new rows may be written. Seeded true.</summary>
    public static bool CanWrite
    {
        get => _canWrite;
        set
        {
            // Setting the same value again does nothing and raises no event, so a refresh that
            // repeats itself does not make windows redraw.
            if (_canWrite == value) return;
            _canWrite = value;
            // Once writing is allowed again, the last refusal does not linger as the reason.
            if (value) Reason = Explanation;
            // Raised with a null sender because the class is static. It runs on whatever thread
            // set the value.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Starts writable, so until a verdict sets it otherwise, writes are allowed.
    /// </summary>
    private static bool _canWrite = true;

    /// <summary>
    /// Raised only when this flips - not on every refresh - so a window can add or remove its own
    /// "VIEW ONLY" title.
    /// </summary>
    public static event EventHandler? Changed;

    public const string Explanation =
        "This copy is in view-only mode because the plan is not active. " +
        "Everything already recorded is still here and can still be read, printed and exported - " +
        "only new entries are held back. " +
        "Renew the plan and the counter opens again straight away.";

    /// <summary>This computer is no longer signed in to the plan.</summary>
    public const string SignedOut =
        "This copy is in view-only mode because this computer is not signed in to the plan any more - its seat may have been freed for another machine, or the plan may have ended. " +
        "Everything already recorded is still here and can still be read, printed and exported. " +
        "Sign in again and the counter opens straight away.";

    /// <summary>The plan could not be confirmed for too long.</summary>
    public const string Unconfirmed =
        "This copy is in view-only mode because it has not been able to confirm the plan with Valvidor for two weeks. " +
        "Everything already recorded is still here and can still be read, printed and exported. " +
        "Put this computer online for a moment and the counter opens again by itself.";

    /// <summary>The words for why writing is refused - shown where somebody is about to do it.</summary>
    public static string Reason { get; set; } = Explanation;

    /// <summary>Throws a calm message when the plan does not permit changes. Read paths never call this.</summary>
    public static void RequireWritable()
    {
        // Reason is read at the time of the throw, so the message matches the most recent refusal
        // that was set.
        if (!CanWrite) throw new ViewOnlyException(Reason);
    }
}

/// <summary>
/// Refused because this copy is view-only.
/// Distinct from every other refusal so a window can say it calmly.
/// </summary>
public sealed class ViewOnlyException(string message) : Exception(message);

/// <summary>
/// A change that is not allowed.
/// </summary>
public sealed class NotAllowedException(string message) : Exception(message);

/// <summary>
/// A change that could not be saved.
/// </summary>
public sealed class NotSavedException(string message, bool offline = false) : Exception(message)
{
    /// <summary>True when the save was declined because this copy could not reach the server.</summary>
    public bool Offline { get; } = offline;
}

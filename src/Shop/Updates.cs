namespace TellaLor.Shop;

/// <summary>Whether a newer release exists — a tiny headless singleton.</summary>
public static class Updates
{
    /// <summary>
    /// The newer release recorded by the last check, or <c>null</c> when there is none.
    /// </summary>
    private static string? _available;

    /// <summary>
    /// The newer release recorded by the last check, or <c>null</c> when there is none.
    /// Setting a different value raises <see cref="Changed"/>.
    /// </summary>
    public static string? Available
    {
        get => _available;
        set
        {
            // Equal values return early so that repeated checks reporting the same release raise
            // no Changed event; null compared with null also counts as unchanged.
            if (_available == value)
            {
                return;
            }
            _available = value;
            // The sender is null because the class is static, and the event fires only after the
            // new value is stored so handlers read the new value.
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>Raised when <see cref="Available"/> changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Clears the recorded release without raising <see cref="Changed"/>, and resets
    /// <see cref="Where"/> to the shared download page.
    /// </summary>
    internal static void Forget()
    {
        // Writing the field directly skips the setter, so listeners are not told the release was
        // cleared.
        _available = null;
        Where = "https://downloads.example/mobile-Electronics/#download";
    }

    /// <summary>The link the update prompt opens.</summary>
    public static string Where { get; set; } = "https://downloads.example/mobile-Electronics/#download";
}

namespace TellaLor.Shop;

#region Types exchanged with the page

/// <summary>One named worksheet.</summary>
public sealed class Sheet
{
    /// <summary>The sheet's header row.</summary>
    public List<string> Columns { get; init; } = [];

    /// <summary>The data rows.</summary>
    public List<List<string>> Rows { get; init; } = [];

    /// <summary>True while no row has been added.</summary>
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>The worksheet's tab name.</summary>
    public string Name { get; init; } = "";
    /// <summary>Adds <paramref name="cells"/> as one data row (in column-header order).</summary>
    /// <param name="cells">One value per column; a <c>null</c> cell becomes empty text.</param>
    public void Add(params string[] cells)
        => Rows.Add([.. cells.Select(c => c ?? "")]);
}


/// <summary>
/// Raised when the workbook cannot be read or written. Carries a human-readable
/// <see cref="Exception.Message"/>.
/// </summary>
public sealed class WorkbookException(string message) : Exception(message) { }

#endregion

namespace TellaLor.Shop;

/// <summary>
/// What one part of a shop workbook brought in, shown as one line of the import preview.
/// </summary>
public sealed class ShopBookSection
{
    public string Name { get; init; } = "";
    public int Added { get; init; }
    public int Changed { get; init; }
    public int Skipped { get; init; }
    /// <summary>Listed for the reader only; nothing of it is imported.</summary>
    public bool Informational { get; init; }
    /// <summary>A part with nothing to tell is left out of the preview.</summary>
    public bool Any => Added + Changed + Skipped > 0;
}

/// <summary>
/// A shop workbook read back: what it would bring in, per part, and the payload that brings it.
/// </summary>
public sealed class ShopBookResult
{
    public List<ShopBookSection> Sections { get; init; } = [];
    public List<ParseIssue> Issues { get; init; } = [];
    public Models.SyncPayload Payload { get; init; } = new();
    public List<string> Notes { get; init; } = [];

    public int Added => Sections.Where(s => !s.Informational).Sum(s => s.Added);
    public int Changed => Sections.Where(s => !s.Informational).Sum(s => s.Changed);
    /// <summary>Whether importing would change anything at all.</summary>
    public bool Anything => Added + Changed > 0;
    /// <summary>
    /// Example: "12 new, 3 changed, 2 skipped".
    /// </summary>
    public string Summary
    {
        get
        {
            int skipped = Sections.Where(s => !s.Informational).Sum(s => s.Skipped);
            return $"{Added} new, {Changed} changed" + (skipped > 0 ? $", {skipped} skipped" : "");
        }
    }
}

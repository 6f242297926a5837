namespace TellaLor.Shop.UI.Views;

/// <summary>One handset or serialised unit found by the IMEI search.</summary>
public sealed class UnitRow
{
    /// <summary>The stock unit's id, to load its history when chosen.</summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>"IMEI ..." or "SN ...".</summary>
    public string Number { get; init; } = "";
    public string Sub { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public bool InStock { get; init; }
    public bool Sold { get; init; }
}

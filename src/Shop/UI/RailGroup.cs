namespace TellaLor.Shop.UI;

/// <summary>A group heading in the sidebar rail.</summary>
public sealed class RailGroup(string name) : RailEntry
{
    /// <summary>
    /// Text of the heading, as passed in; it never changes after construction.
    /// </summary>
    public string Name { get; } = name;
}

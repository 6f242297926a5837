/*
 * Theme choices kept as plain strings, each defaulting to empty. Unrecognised JSON keys are
 * retained in Extra and written back on serialization.
 */
namespace TellaLor.Shop.Models;
public sealed class ThemeSettings {
    public string Preset { get; set; } = "";
    public string Primary { get; set; } = "";
    public string Accent { get; set; } = "";
    public string Font { get; set; } = "";
    public string FontSize { get; set; } = "";
    public string Radius { get; set; } = "";
    public string Sidebar { get; set; } = "";
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

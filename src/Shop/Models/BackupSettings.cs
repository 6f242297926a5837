/*
 * Backup options stored as one settings section. Any JSON key not declared here is held in Extra
 * and written back out.
 */
namespace TellaLor.Shop.Models;
public sealed class BackupSettings {
    public bool Auto { get; set; }
    public string Time { get; set; } = "";
    public string Path { get; set; } = "";
    public int KeepDays { get; set; }
    public string LastAt { get; set; } = "";
    public bool Usb { get; set; }
    public string CloudFolder { get; set; } = "";
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

namespace TellaLor.Shop.Models;

/// The shop's own mail account, used to send bills by email.
public sealed class EmailSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// Also the sender's address.
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// Mail can be tried once a server and an account are given.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Configured => Host.Trim().Length > 0 && Username.Trim().Length > 0;
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

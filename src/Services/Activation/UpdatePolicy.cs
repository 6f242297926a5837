using System.Text.Json.Serialization;
namespace TellaLor.Services.Activation;

/// <summary>
/// What the server says about which published versions exist.
///
/// LatestVersion       says AN UPDATE IS AVAILABLE. Nothing refuses to
///                     run below it.
///
/// MinSupportedVersion says THIS VERSION CAN NO LONGER BE USED.
///
/// A server that named neither version makes both questions answer no.
/// </summary>
public sealed record UpdatePolicy(string LatestVersion, string MinSupportedVersion,
    string Message, string DownloadUrl)
{
    /// <summary>Where the download button goes when the server named no
    /// address.</summary>
    public const string DefaultDownloadUrl = "https://valvidor.example/mobile-Electronics/#download";

    /// <summary>{LatestVersion} - what the server last told us exists.</summary>
    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; init; } = LatestVersion;

    /// <summary>{MinSupportedVersion} - below this the version is too old.</summary>
    [JsonPropertyName("minSupportedVersion")]
    public string MinSupportedVersion { get; init; } = MinSupportedVersion;

    /// <summary>{Message}</summary>
    [JsonPropertyName("updateMessage")]
    public string Message { get; init; } = Message;

    /// <summary>{DownloadUrl} - where the button goes.</summary>
    [JsonPropertyName("storeUrl")]
    public string DownloadUrl { get; init; } = DownloadUrl;

    /// <summary>The address the Update button opens, with
    /// <see cref="DefaultDownloadUrl"/> when the server said nothing.</summary>
    public string Where => string.IsNullOrWhiteSpace(DownloadUrl) ? DefaultDownloadUrl : DownloadUrl;

    /// <summary>Is there something newer to offer? False when the server
    /// named no version at all.</summary>
    public bool NewerThan(Version running) =>
        Read(LatestVersion) is { } latest && latest > running;

    /// <summary>Has this version aged out entirely? No minimum in the
    /// message means nothing is refused.</summary>
    public bool ShutsOut(Version running) =>
        Read(MinSupportedVersion) is { } minimum && running < minimum;

    /// <summary>The wording of the offer: the server's own sentence when it
    /// sent one, otherwise the version numbers.</summary>
    public string Line => string.IsNullOrWhiteSpace(Message)
        ? Read(LatestVersion) is { } latest
            ? $"Version {latest.ToString(latest.Build < 0 ? 2 : 3)} is out. Yours is {Running.ToString(3)}."
            : "A newer version of SolneTix is available."
        : Message.Trim();

    /// <summary>The wording shown when this version is too old to keep using,
    /// naming the latest version when the server sent one.</summary>
    public string Refusal => (Read(LatestVersion) is { } latest
            ? "This version of SolneTix is too old to keep using"
                + $" - version {latest.ToString(latest.Build < 0 ? 2 : 3)} is out."
            : "This version of SolneTix is too old to keep using.")
        + " Download it from our website and your books open again exactly as they are; nothing on this computer is touched by updating.";

    /// <summary>The version in hand. Defaults to the assembly; tests may
    /// set it.</summary>
    internal static Version Running { get; set; } = typeof(ActivationService).Assembly.GetName().Version!;

    /// <summary>Tolerant on purpose: a malformed number reads as no version
    /// at all.</summary>
    private static Version? Read(string? value) =>
        Version.TryParse(value?.Trim(), out var parsed) ? parsed : null;
}

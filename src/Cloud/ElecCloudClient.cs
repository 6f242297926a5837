using System.Buffers;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TellaLor.Cloud;

/// <summary>
/// The store's client for its cloud: JSON over HTTP, every request
/// carrying the shop key.
/// </summary>
internal sealed class ElecCloudClient
{
    public const string ShopKeyHeader = "x-shop-key";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _apiRoot;
    private readonly string _shopKey;

    public ElecCloudClient(HttpClient http, string apiRoot, string shopKey)
    {
        _http = http;
        _apiRoot = apiRoot;
        _shopKey = shopKey;
    }

    /// <summary>
    /// The cloud root from an activation base, with a trailing /v1 taken off.
    /// </summary>
    public static string RootOf(string activationBase)
    {
        string root = activationBase.TrimEnd('/');
        return root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? root[..^3]
            : root;
    }

    public sealed record ShopSummary(
        Guid ShopId, string Name, bool HasBooks, long Version, int Epoch, long Rows,
        DateTime? LastChangeAt,
        bool StarterOnly = false);

    /// <summary>The shop's cloud state.</summary>
    public Task<ShopSummary> ShopAsync(CancellationToken cancellationToken)
        => SendAsync<ShopSummary>(HttpMethod.Get, "/elec/shop", null, cancellationToken);

    public sealed record PushResult(List<long> Applied, long Version, int Epoch,
        Dictionary<string, string>? Numbers = null);

    /// <summary>Upload this device's pending changes.</summary>
    public Task<PushResult> PushAsync(string installId,
        IReadOnlyList<(long Id, string PayloadJson)> changes, CancellationToken cancellationToken)
    {
        JsonObject body = new()
        {
            ["installId"] = installId,
            ["changes"] = new JsonArray([.. changes.Select(c => new JsonObject
            {
                ["id"] = c.Id,
                ["payload"] = JsonNode.Parse(c.PayloadJson),
            })]),
        };
        return SendAsync<PushResult>(HttpMethod.Post, "/elec/sync", body, cancellationToken);
    }

    public sealed record PullRow(
        string Table, string Key, string GodownId, JsonElement Data, bool Deleted, long Version);

    public sealed record PullResult(List<PullRow> Rows, long Version, bool More, int Epoch);

    /// <summary>One page of changes this device hasn't applied.</summary>
    public Task<PullResult> PullAsync(long since, int limit, CancellationToken cancellationToken)
        => SendAsync<PullResult>(HttpMethod.Get,
            $"/elec/sync?since={since}&limit={limit}", null, cancellationToken);

    public sealed record DeviceResult(string Prefix, string GodownId, int LiveDevices);

    /// <summary>Register this install with the cloud as a desktop device for the godown.</summary>
    public Task<DeviceResult> RegisterAsync(string installId, string godownId,
        CancellationToken cancellationToken)
        => SendAsync<DeviceResult>(HttpMethod.Post, "/elec/device",
            new JsonObject { ["installId"] = installId, ["godownId"] = godownId, ["kind"] = "desktop" },
            cancellationToken);

    /// <summary>One staff login as the cloud lists it.</summary>
    public sealed record StaffLogin(Guid Id, string Name, string Email, string Role,
        string Status, bool IsOwner, string? BranchId = null)
    {
        /// <summary>The login is still waiting on its one-time code.</summary>
        public bool Waiting => Status == "PendingOtp";
    }

    public sealed record StaffList(List<StaffLogin> Staff);

    public Task<StaffList> StaffAsync(CancellationToken cancellationToken)
        => SendAsync<StaffList>(HttpMethod.Get, "/elec/staff", null, cancellationToken);

    public Task<StaffLogin> InviteStaffAsync(string name, string email, string password,
        string role, string branchId, CancellationToken cancellationToken)
        => SendAsync<StaffLogin>(HttpMethod.Post, "/elec/staff",
            new JsonObject
            {
                ["name"] = name,
                ["email"] = email,
                ["password"] = password,
                ["role"] = role,
                ["branchId"] = branchId,
            },
            cancellationToken);

    /// <summary>Confirm a staff login with the code it was sent.</summary>
    public Task<StaffLogin> ConfirmStaffAsync(Guid id, string code, CancellationToken cancellationToken)
        => SendAsync<StaffLogin>(HttpMethod.Post, $"/elec/staff/{id}/confirm",
            new JsonObject { ["code"] = code }, cancellationToken);

    /// <summary>Send the unconfirmed staff member a fresh code.</summary>
    public Task ResendStaffCodeAsync(Guid id, CancellationToken cancellationToken)
        => SendAsync<JsonElement?>(HttpMethod.Post, $"/elec/staff/{id}/resend",
            new JsonObject(), cancellationToken);

    /// <summary>Models matching the query, for the entry field and its hints.</summary>
    public Task<List<ModelRow>> ModelsAsync(string query, int limit, CancellationToken cancellationToken)
        => SendAsync<List<ModelRow>>(
            HttpMethod.Get,
            $"/elec/models?q={Uri.EscapeDataString(query)}&limit={limit}",
            null, cancellationToken);

    public sealed record ModelAdded(ModelRow Model, bool AlreadyThere);

    /// <summary>
    /// Add a model to the store's cloud copy. AlreadyThere tells that the
    /// server already held it.
    /// </summary>
    public Task<ModelAdded> AddModelAsync(JsonObject model, CancellationToken cancellationToken)
        => SendAsync<ModelAdded>(HttpMethod.Post, "/elec/models", model, cancellationToken);

    // ---- Cloud backups: list what we have, then take one back. ----

    public sealed record CopyInfo(Guid Id, DateTime TakenAt, string Kind, int Rows,
        long SizeBytes, long BooksVersion);

    public sealed record RestoreResult(CopyInfo Restored, CopyInfo Before, int Epoch, long Version);

    /// <summary>Every backup copy the cloud holds (GET /elec/backups).</summary>
    public Task<List<CopyInfo>> CopiesAsync(CancellationToken cancellationToken)
        => SendAsync<List<CopyInfo>>(HttpMethod.Get, "/elec/backups", null, cancellationToken);

    /// <summary>
    /// Bring one copy back.
    /// </summary>
    public Task<RestoreResult> RestoreAsync(Guid copyId, CancellationToken cancellationToken)
        => SendAsync<RestoreResult>(HttpMethod.Post, $"/elec/backups/{copyId}/restore",
            new JsonObject(), cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, JsonNode? body,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(method, _apiRoot.TrimEnd('/') + path);
        // Every request carries the shop key, including GETs that have no body.
        request.Headers.Add(ShopKeyHeader, _shopKey);
        // GETs send no content. Posts that need no fields still send "{}" so the server always
        // receives a JSON body.
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            // Any send failure, including the caller cancelling, comes back as an
            // ElecCloudException marked offline. Callers never see the raw
            // HttpRequestException or cancellation exception.
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Only a refused connection or a failed name lookup counts as "no internet". Timeouts,
            // cancellation and other send failures mean the link dropped mid-request, so the
            // request may have arrived.
            bool connectionFailed = ex is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError };
            throw new ElecCloudException(connectionFailed
                ? NoInternet : "The internet dropped while talking to our server.",
                offline: true, refused: false, maybeArrived: !connectionFailed);
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // A 204 answer returns default without reading the body, so for reference types
                // the caller receives null despite the non-null return type. ResendStaffCodeAsync
                // asks for JsonElement? so that either an empty answer or a JSON body is accepted.
                if (response.StatusCode == HttpStatusCode.NoContent) return default!;
                // A body that is the JSON literal null deserializes to null and is reported as an
                // empty answer rather than returned.
                return (await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken))
                    ?? throw new ElecCloudException("The server answered with nothing.", offline: false, refused: false, maybeArrived: false);
            }

            string msg;
            try
            {
                ErrorBody? err = await response.Content
                    .ReadFromJsonAsync<ErrorBody>(Json, cancellationToken);
                // The message is taken in this order: the plain "error" field, then the first
                // validation message across all fields, then the problem "detail". If none is
                // present, the message is left empty so the status-code fallback below is used.
                msg = err?.Error ?? err?.Errors?.Values.SelectMany(v => v).FirstOrDefault()
                      ?? err?.Detail ?? "";
            }
            catch (Exception) { msg = ""; }

            // Only 401 and 403 are marked refused, since the shop key itself was refused and
            // retrying will not help. Every other status, including 4xx validation errors, is
            // marked as retryable.
            throw new ElecCloudException(msg.Length > 0 ? msg : $"The server did not take it ({(int)response.StatusCode}).",
                offline: false,
                refused: response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden,
                maybeArrived: false);
        }
    }

    // Error envelope: a plain error, a problem detail, or validation errors.
    private sealed record ErrorBody(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("detail")] string? Detail = null,
        [property: JsonPropertyName("errors")] Dictionary<string, string[]>? Errors = null);

    /// <summary>Shown when the request could not reach the server at all.</summary>
    public const string NoInternet = "Internet not connected - nothing was saved.";
}

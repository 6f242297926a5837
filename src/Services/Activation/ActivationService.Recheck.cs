using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using TellaLor.Data;

namespace TellaLor.Services.Activation
{
    public sealed partial class ActivationService
    {
        /// <summary>
        /// Asks the server whether the held token still stands, and writes down its answer:
        /// accepted (a fresh token, plan and update policy), refused (signed out), or no answer,
        /// which changes nothing and leaves <see cref="ConfirmationOverdue"/> to decide.
        ///
        /// Without <paramref name="force"/> a check younger than the timer's interval is kept
        /// as it is.
        /// </summary>
        public async Task RecheckAsync(bool force, CancellationToken cancellationToken = default)
        {
            // Without the build's key the server cannot be asked at all.
            if (!ApiConfig.HasAppKey)
            {
                return;
            }

            // A copy that holds no token has nothing to have verified; signing in is what it needs.
            string? token = TokenStore.Read();
            if (token is null)
            {
                return;
            }

            if (!force && DateTime.UtcNow - LastChecked < CheckEvery)
            {
                return;
            }

            try
            {
                using HttpRequestMessage request = Request(HttpMethod.Post, "/activation/verify", new
                {
                    token,
                    deviceId = DeviceIdentity.Load(_db),
                    version = AppVersion,
                    package = PackageName,
                });
                using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken);

                // As with the password check, only 401 is a refusal; any other failing status is
                // treated like no connection.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Refused();
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return;
                }

                VerifyResponse? body = await response.Content.ReadFromJsonAsync<VerifyResponse>(cancellationToken);
                if (body is not null)
                {
                    Accepted(body.Token, body.Entitlement, body.Config);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Unreachable: nothing is written, so the offline grace runs on from the last check.
            }
        }
    }
}

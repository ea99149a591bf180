using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PDFToolkit.Licensing.Client.Models;

namespace PDFToolkit.Licensing.Client.Services;

/// <summary>
/// Classifies what a call to the licensing server actually tells us. The case "we could not reach
/// anyone" is kept strictly apart from "the server said no".
/// </summary>
public enum ServerOutcome
{
    /// <summary>The server answered with a parsable reply.</summary>
    Answered,
    /// <summary>
    /// No usable answer: no connectivity, a server outage, or an authentication/gateway failure.
    /// This must NEVER be mistaken for "the licence is invalid" - it is "we do not know".
    /// </summary>
    Unreachable,
    /// <summary>The server is reachable but does not know this API (404).</summary>
    NotSupported
}

/// <summary>One reply from the server, with its transport outcome kept separate from its content.</summary>
/// <typeparam name="T">The payload type.</typeparam>
/// <param name="Outcome">What kind of answer this was.</param>
/// <param name="Body">The parsed payload, if any.</param>
/// <param name="Code">The HTTP status, for diagnostics.</param>
/// <param name="Error">A short human-readable reason, for diagnostics - never parsed for control flow.</param>
public sealed record ServerReply<T>(
    ServerOutcome Outcome,
    T? Body,
    HttpStatusCode? Code = null,
    string? Error = null) where T : class;

/// <summary>
/// HTTP transport to the licensing server. It only moves requests and classifies responses.
/// </summary>
public class ApiClient : IDisposable
{
    private readonly HttpClient _httpClient;

    /// <summary>Base URL of the production backend.</summary>
    public const string DefaultApiUrl = "https://licensing.example";

    // Application key sent with every request.
    private const string ApiKey = "YOUR_API_KEY";

    /// <param name="appVersion">
    /// Version reported to the server. Callers without a version get "1.0.0".
    /// </param>
    public ApiClient(string? baseUrl = null, string? appVersion = null)
    {
        // A short timeout keeps a slow or unavailable server from blocking the caller for long;
        // a timeout is reported as unreachable.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUrl ?? DefaultApiUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };

        // These headers go on every request through this client, so all four endpoints share the
        // same key, app id and version.
        _httpClient.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        _httpClient.DefaultRequestHeaders.Add("X-App-Id", "pdfcontent-desktop");
        _httpClient.DefaultRequestHeaders.Add("X-App-Version", appVersion ?? "1.0.0");
    }

    public Task<ServerReply<ActivationResponse>> ActivateAsync(
        ActivationRequest request, CancellationToken ct = default) =>
        PostAsync<ActivationRequest, ActivationResponse>("/api/activate", request, ct);

    public Task<ServerReply<ValidationResponse>> ValidateAsync(
        HeartbeatRequest request, CancellationToken ct = default) =>
        PostAsync<HeartbeatRequest, ValidationResponse>("/api/validate", request, ct);

    /// <summary>
    /// Asks the server whether this machine already has a seat for a licence.
    /// </summary>
    public Task<ServerReply<CheckDeviceResponse>> CheckDeviceAsync(
        CheckDeviceRequest request, CancellationToken ct = default) =>
        PostAsync<CheckDeviceRequest, CheckDeviceResponse>("/api/check-device", request, ct);

    public Task<ServerReply<DeactivationResponse>> DeactivateAsync(
        HeartbeatRequest request, CancellationToken ct = default) =>
        PostAsync<HeartbeatRequest, DeactivationResponse>("/api/deactivate", request, ct);

    /// <summary>
    /// Every endpoint funnels through here, so each call yields exactly one of three outcomes and
    /// never throws for network, timeout or cancellation failures.
    /// </summary>
    private async Task<ServerReply<TResponse>> PostAsync<TRequest, TResponse>(
        string endpoint, TRequest request, CancellationToken ct)
        where TResponse : class
    {
        try
        {
            // The request is serialized before any network call, so a serialization failure throws
            // out of this method rather than becoming an Unreachable reply.
            var json = JsonSerializer.Serialize(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(endpoint, content, ct).ConfigureAwait(false);
            // The body is read for every status, because the 403 check below inspects its text
            // before any status-based decision.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 404 = the server we reached predates this endpoint. Not an error: a missing feature on
            // an old build must never lock the client out, it simply opts out.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Body is null for NotSupported and Unreachable; only Answered carries a payload.
                return new ServerReply<TResponse>(ServerOutcome.NotSupported, null, response.StatusCode);
            }

            // A rejected API key (403 "invalid_api_key") says nothing about whether this licence is
            // real, so it is reported as unreachable rather than as a verdict.
            if (response.StatusCode == HttpStatusCode.Forbidden && body.Contains("invalid_api_key"))
            {
                // A 403 without that marker in the body is not caught here and goes on to parsing.
                return new ServerReply<TResponse>(
                    ServerOutcome.Unreachable, null, response.StatusCode, "API key rejected");
            }

            // 429 (rate limiting) and 5xx are infrastructure, not a verdict on the customer.
            if (response.StatusCode == HttpStatusCode.TooManyRequests
                || (int)response.StatusCode >= 500
                // A non-403 auth failure (e.g. a proxy refusing) says nothing about the key's validity.
                || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // 401 is grouped with 429 and 5xx so none of them can reach the parser and be read
                // as content.
                return new ServerReply<TResponse>(
                    ServerOutcome.Unreachable, null, response.StatusCode, $"HTTP {(int)response.StatusCode}");
            }

            // Parsing is attempted for every status not filtered above, so a 400 or a non-key 403
            // with a readable JSON body comes back as Answered with that status kept in Code.
            TResponse? result = null;
            try
            {
                result = JsonSerializer.Deserialize<TResponse>(body);
            }
            catch (JsonException)
            {
                // Minimal backend or HTML error page: handled below as unreachable.
            }

            // An unparsable body is NOT a confirmation of anything - treating it as such is how a
            // captive portal or a truncated response would silently become a "valid licence".
            return result is null
                ? new ServerReply<TResponse>(ServerOutcome.Unreachable, null, response.StatusCode, "Unexpected response")
                : new ServerReply<TResponse>(ServerOutcome.Answered, result, response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Code stays null here because no response exists; callers that need a status must
            // allow for null on transport failures and timeouts.
            return new ServerReply<TResponse>(ServerOutcome.Unreachable, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Disposing ends the shared HttpClient, so no request method may be called on this instance
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }
}

/*
 * Sends each action as a POST with a JSON body, adds the stored session cookie by hand and returns
 * the answer object. Every failure reaches the caller as ApiException with a code: missing setup,
 * timeout, network, storage, an error status, or an answer that is not a JSON object. A session
 * cookie from any response is stored. The stored cookie is cleared on AUTH_REQUIRED and after a
 * successful logout.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SelsaLin.Services;
/// <summary>
/// An error answer of the server, or one of the client's own codes; Message is the text to fall back on.
/// </summary>
public sealed class ApiException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The server's error code, or one of the client's own: SETUP_REQUIRED, NETWORK_TIMEOUT,
    /// NETWORK_UNAVAILABLE, INVALID_SERVER_RESPONSE, SESSION_STORAGE_UNAVAILABLE.
    /// </summary>
    public string Code { get; } = code;
}
/// <summary>
/// Posts each action as JSON to {API_BASE_URL}/api/{action} and keeps the session cookie in secure storage.
/// </summary>
public sealed class ApiClient
{
    private readonly Uri? baseAddress;
    private readonly ISecureSessionStore sessions = new SecureSessionStore();
    // Cookies are sent by hand from the secure store, so the handler's own cookie container is off.
    private readonly HttpClient http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
    public ApiClient()
    {
        // A missing or relative URL leaves baseAddress null, so each later call throws
        // SETUP_REQUIRED.
        Uri.TryCreate(Environment.GetEnvironmentVariable("API_BASE_URL"), UriKind.Absolute, out baseAddress);
    }
    public async Task<bool> HasSessionAsync() => !string.IsNullOrEmpty(await Store(sessions.ReadAsync));
    public async Task<JsonObject> CallAsync(string action, JsonObject body, CancellationToken cancellationToken = default)
    {
        if (baseAddress is null) throw new ApiException("SETUP_REQUIRED", "API_BASE_URL is not set.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseAddress, $"/api/{action}"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        var cookie = await Store(sessions.ReadAsync);
        if (!string.IsNullOrEmpty(cookie)) request.Headers.Add("Cookie", cookie);
        HttpResponseMessage response;
        string text;
        try
        {
            response = await http.SendAsync(request, cancellationToken);
            text = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout also arrives as TaskCanceledException, but with the caller's token not
            // cancelled; a cancellation by the caller passes through unchanged.
            throw new ApiException("NETWORK_TIMEOUT", "The server did not answer in time.");
        }
        catch (HttpRequestException e)
        {
            throw new ApiException("NETWORK_UNAVAILABLE", e.Message);
        }
        using (response)
        {
            // Read before the status check, so a cookie sent with an error answer is stored too.
            var session = SessionCookie(response.Headers);
            if (session is not null) await Store(() => sessions.WriteAsync(session));
            JsonObject? answer;
            try { answer = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { answer = null; }
            if (!response.IsSuccessStatusCode)
            {
                // An error status without an error code, such as an HTML page, gives
                // INVALID_SERVER_RESPONSE with a message like "HTTP 502".
                var code = answer?["error"]?["code"]?.GetValue<string>() ?? "INVALID_SERVER_RESPONSE";
                if (code == "AUTH_REQUIRED") await Store(sessions.ClearAsync);
                throw new ApiException(code, answer?["error"]?["message"]?.GetValue<string>() ?? $"HTTP {(int)response.StatusCode}");
            }
            // Cleared only after the server has accepted the logout.
            if (action == "logout") await Store(sessions.ClearAsync);
            return answer ?? throw new ApiException("INVALID_SERVER_RESPONSE", "The answer is not a JSON object.");
        }
    }
    // Keeps only the name=value part of the server's session cookie.
    private static string? SessionCookie(HttpResponseHeaders headers) =>
        headers.TryGetValues("Set-Cookie", out var values)
            ? values.Select(v => v.Split(';')[0].Trim()).FirstOrDefault(v => v.StartsWith("session=", StringComparison.Ordinal))
            : null;
    /// <summary>
    /// Any failure of the secure store becomes SESSION_STORAGE_UNAVAILABLE with the store's
    /// message.
    /// </summary>
    private static async Task<T> Store<T>(Func<Task<T>> operation)
    {
        try { return await operation(); }
        catch (Exception e) { throw new ApiException("SESSION_STORAGE_UNAVAILABLE", e.Message); }
    }
    private static Task Store(Func<Task> operation) => Store(async () => { await operation(); return true; });
}

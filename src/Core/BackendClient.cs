/*
 * Sends JSON requests to a backend, adding client and app-version headers and, for authed calls, a
 * bearer access token read from TokenStore. Sign-in runs Login and then VerifyMfa, which saves the
 * access, refresh and email values that later authed calls depend on. Send turns transport
 * failures and unreadable success bodies into Offline errors and error bodies into
 * BackendException. On a 401 TOKEN_EXPIRED it refreshes once and replays the request. AppVersions
 * and SubmitSupportReport build their own requests, so they never refresh, and the trailing
 * records give the response JSON shapes.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Selrivio.Core;

public sealed class BackendClient
{
    /// <summary>
    /// One instance holds one HttpClient that every call shares.
    /// </summary>
    public static readonly BackendClient Shared = new();
    /// <summary>
    /// A call exceeding 15 seconds throws inside SendAsync, and callers see that as Offline.
    /// </summary>
    private readonly System.Net.Http.HttpClient _http = new() { Timeout = System.TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Unauthenticated and never retried; unlike VerifyMfa, it stores nothing.
    /// </summary>
    public Task<LoginResponse> Login(string email, string password) =>
        Post<LoginResponse>("/auth/login", new Dictionary<string, object?> { ["email"] = email, ["password"] = password }, false);

    public async Task<BackendUser> VerifyMfa(string mfaToken, string code)
    {
        var resp = await Post<SessionResponse>("/auth/mfa/verify",
            new Dictionary<string, object?> { ["mfa_token"] = mfaToken, ["code"] = code }, false);
        // Tokens are saved before returning, so the next authed call already carries the new
        // access token.
        StoreSession(resp.AccessToken, resp.RefreshToken, resp.User.Email);
        return resp.User;
    }

    public void StoreSession(string access, string refresh, string email)
    {
        TokenStore.Set(access, "access");
        TokenStore.Set(refresh, "refresh");
        TokenStore.Set(email, "email");
    }

    public async Task Logout()
    {
        // The server is told only when a refresh token exists. The call is authed, so it may
        // refresh first. Any failure is ignored, and local tokens are cleared either way.
        if (TokenStore.Get("refresh") is { } rt)
        {
            try { await Post<JsonElement>("/auth/logout", new Dictionary<string, object?> { ["refresh_token"] = rt }, true); }
            catch { /* best effort */ }
        }
        TokenStore.Clear();
    }

    public async Task<AppVersionsResponse> AppVersions()
    {
        // A plain GET with no body and no Authorization header.
        using var req = new HttpRequestMessage(HttpMethod.Get, BackendConfig.BaseUrl + "/app/versions");
        req.Headers.Add("X-Selrivio-Client", BackendConfig.ClientHeader);
        req.Headers.Add("X-Selrivio-App-Version", UpdateCheck.AppVersion);
        try
        {
            using var resp = await _http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            // Any non-success status, transport error, JSON error or null result ends as Offline.
            // The BackendException catch rethrows so those Offline errors are not wrapped again.
            if (!resp.IsSuccessStatusCode) throw BackendException.Offline();
            return JsonSerializer.Deserialize<AppVersionsResponse>(raw) ?? throw BackendException.Offline();
        }
        catch (BackendException) { throw; }
        catch { throw BackendException.Offline(); }
    }

    public async Task SubmitSupportReport(string email, string message, byte[]? logGz)
    {
        var body = new Dictionary<string, object?>
        {
            ["email"] = email,
            ["platform"] = "windows",
            ["app_version"] = UpdateCheck.AppVersion,
            ["os_version"] = $"Windows {Environment.OSVersion.Version}",
            ["message"] = message,
        };
        // The gzip bytes travel base64-encoded under log_gz; the key is left out when there is no
        // log.
        if (logGz != null) body["log_gz"] = Convert.ToBase64String(logGz);
        using var req = new HttpRequestMessage(HttpMethod.Post, BackendConfig.BaseUrl + "/support/report");
        req.Headers.Add("X-Selrivio-Client", BackendConfig.ClientHeader);
        req.Headers.Add("X-Selrivio-App-Version", UpdateCheck.AppVersion);
        // The token is attached when present, but an expired one is not refreshed here.
        if (TokenStore.Get("access") is { } at) req.Headers.Add("Authorization", "Bearer " + at);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        string raw;
        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req); raw = await resp.Content.ReadAsStringAsync(); }
        catch { throw BackendException.Offline(); }
        using (resp)
        {
            // Success returns without reading the response body.
            if ((int)resp.StatusCode is >= 200 and < 300) return;
            try
            {
                var err = JsonSerializer.Deserialize<ErrorBody>(raw);
                // This BackendException is not a JsonException, so it escapes the catch below.
                if (err != null) throw new BackendException(err.StatusCode, err.Code, err.Message, err.Details);
            }
            catch (System.Text.Json.JsonException) { }
            // Reached when the body is not JSON or reads as null; the real HTTP status is kept.
            throw new BackendException((int)resp.StatusCode, "INTERNAL", "Request failed", null);
        }
    }

    public Task<EntitlementResponse> Activate(string fingerprint, bool takeover = false)
    {
        var body = new Dictionary<string, object?>
        {
            ["fingerprint"] = fingerprint,
            ["platform"] = "windows",
        };
        // takeover is sent only when true, so a normal activation omits the key.
        if (takeover) body["takeover"] = true;
        return Post<EntitlementResponse>("/device/activate", body, true);
    }

    public Task Deactivate(string fingerprint) =>
        Post<JsonElement>("/device/deactivate",
            new Dictionary<string, object?> { ["fingerprint"] = fingerprint }, true);

    /// <summary>
    /// Sent without an access token; the license token and fingerprint go in the body instead.
    /// </summary>
    public Task<EntitlementResponse> Check(string licenseToken, string fingerprint, string reason) =>
        Post<EntitlementResponse>("/license/check", new Dictionary<string, object?>
        {
            ["license_token"] = licenseToken,
            ["fingerprint"] = fingerprint,
            ["reason"] = reason,
        }, false);

    public Task<GrantResponse> Grant(string licenseToken, string fingerprint) =>
        Post<GrantResponse>("/session/grant", new Dictionary<string, object?>
        {
            ["license_token"] = licenseToken,
            ["fingerprint"] = fingerprint,
        }, false);

    public Task<EulaAcceptResponse> AcceptEula(string version) =>
        Post<EulaAcceptResponse>("/eula/accept", new Dictionary<string, object?>
        {
            ["version"] = version,
        }, true);

    /// <summary>
    /// The settings dictionary is serialized as a nested JSON object.
    /// </summary>
    public Task ReportDisplay(string licenseToken, string fingerprint, string name, int width, int height, int hz, string format, string mode, Dictionary<string, object?> settings) =>
        Post<JsonElement>("/session/display", new Dictionary<string, object?>
        {
            ["license_token"] = licenseToken,
            ["fingerprint"] = fingerprint,
            ["display_name"] = name,
            ["output_width"] = width,
            ["output_height"] = height,
            ["refresh_hz"] = hz,
            ["sbs_format"] = format,
            ["session_mode"] = mode,
            ["settings"] = settings,
        }, false);

    private async Task Refresh()
    {
        // With no refresh token this throws 401, which Send's filter turns into SESSION_EXPIRED.
        if (TokenStore.Get("refresh") is not { } rt)
            throw new BackendException(401, "TOKEN_INVALID", "No session", null);
        // allowRetry is false, so a failing refresh cannot start another refresh.
        var resp = await Send<SessionResponse>("/auth/refresh",
            new Dictionary<string, object?> { ["refresh_token"] = rt }, false, false);
        StoreSession(resp.AccessToken, resp.RefreshToken, resp.User.Email);
    }

    // Transport

    private Task<T> Post<T>(string path, Dictionary<string, object?> body, bool authed) =>
        Send<T>(path, body, authed, authed);

    /// <summary>
    /// Post passes authed as allowRetry, so only authed calls refresh on expiry.
    /// </summary>
    private async Task<T> Send<T>(string path, Dictionary<string, object?> body, bool authed, bool allowRetry)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BackendConfig.BaseUrl + path);
        req.Headers.Add("X-Selrivio-Client", BackendConfig.ClientHeader);
        req.Headers.Add("X-Selrivio-App-Version", UpdateCheck.AppVersion);
        // An authed call with no stored token still goes out, just without Authorization.
        if (authed && TokenStore.Get("access") is { } at)
            req.Headers.Add("Authorization", "Bearer " + at);

        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        string raw;
        try
        {
            resp = await _http.SendAsync(req);
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch
        {
            throw BackendException.Offline();
        }

        using (resp)
        {
            if ((int)resp.StatusCode is >= 200 and < 300)
            {
                try
                {
                    // An empty body becomes "{}" so callers such as Deactivate's JsonElement still
                    // parse. A literal "null" body yields null and so Offline.
                    return JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(raw) ? "{}" : raw)
                           ?? throw BackendException.Offline();
                }
                catch (JsonException)
                {
                    throw BackendException.Offline();
                }
            }

            BackendException apiError;
            try
            {
                // Status comes from the body's statusCode, not the HTTP status. A body without
                // that field gives Status 0.
                var err = JsonSerializer.Deserialize<ErrorBody>(raw);
                apiError = err is not null
                    ? new BackendException(err.StatusCode, err.Code, err.Message, err.Details)
                    : new BackendException((int)resp.StatusCode, "INTERNAL", "Request failed", null);
            }
            catch
            {
                // Non-JSON error bodies fall back to INTERNAL with the HTTP status.
                apiError = new BackendException((int)resp.StatusCode, "INTERNAL", "Request failed", null);
            }

            // Only the body's 401 plus TOKEN_EXPIRED triggers a refresh; other errors are thrown
            // directly.
            if (allowRetry && apiError.Status == 401 && apiError.Code == "TOKEN_EXPIRED")
            {
                try { await Refresh(); }
                catch (BackendException re) when (re.Status == 401)
                {
                    // Only a 401 refresh failure clears the tokens, and the email stays stored.
                    // Other refresh errors propagate unchanged.
                    TokenStore.Set(null, "access");
                    TokenStore.Set(null, "refresh");
                    throw new BackendException(401, "SESSION_EXPIRED", "Session expired — please sign in again", null);
                }
                // The body is serialized again into a fresh request carrying the new token.
                // allowRetry false makes a second TOKEN_EXPIRED throw instead of looping.
                return await Send<T>(path, body, authed, false);
            }

            throw apiError;
        }
    }
}

// App-core types

public sealed record EulaAcceptResponse
{
    /// <summary>
    /// Defaults to an empty string when the key is absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("accepted")]
    public string Accepted { get; init; } = "";
}

public sealed record GrantResponse
{
    /// <summary>
    /// All times stay raw strings; nothing here parses them.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("unlimited")] public bool Unlimited { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("plan")] public string? PlanName { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("limits")] public PlanLimits? Limits { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("grant_token")] public string? GrantToken { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("expires_at")] public string? ExpiresAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("session_ends_at")] public string? SessionEndsAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("cooldown_until")] public string? CooldownUntil { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("server_time")] public string? ServerTime { get; init; }
}

public sealed record AppVersionsResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("mac")] public string Mac { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("win")] public string Win { get; init; } = "";
    /// <summary>
    /// Null when the response has no win_update object.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("win_update")] public AppUpdatePayload? WinUpdate { get; init; }
}

public sealed record AppUpdatePayload
{
    [System.Text.Json.Serialization.JsonPropertyName("url")] public string Url { get; init; } = "";
    /// <summary>
    /// Empty when absent, so a missing hash reads as "".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
}

internal sealed record ErrorBody
{
    /// <summary>
    /// An error body without statusCode yields 0, while Code and Message fall back to the defaults
    /// below.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("statusCode")] public int StatusCode { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; init; } = "INTERNAL";
    [System.Text.Json.Serialization.JsonPropertyName("message")] public string Message { get; init; } = "Request failed";
    [System.Text.Json.Serialization.JsonPropertyName("details")] public ErrorDetails? Details { get; init; }
}

/*
 * Exercises the shared BackendClient's account and support calls against a Loopback server on
 * TestEnvironment.ApiPort. Each test installs a responder through Serve, which logs every
 * request's path, Authorization value and body into _requests and then returns the status and body
 * the test chose. Assertions check what the client returned or threw, what it sent, and what
 * session TokenStore kept.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Selrivio.Core;

namespace Selrivio.Tests;

/// <summary>One class, so its tests take turns on the shared API port and token store.</summary>
public class AccountTests
{
    private readonly List<(string Path, string? Auth, string Body)> _requests = [];

    /// <summary>
    /// xUnit builds a new instance for each test, so stored tokens are cleared before every test,
    /// not once per class.
    /// </summary>
    public AccountTests() => TokenStore.Clear();

    /// <summary>
    /// The answer sees only path and Authorization; bodies are kept only for assertions. The append
    /// is locked since the server, not the test, calls this handler.
    /// </summary>
    private Loopback Serve(Func<string, string?, (int, string)> answer) =>
        new(TestEnvironment.ApiPort, (path, auth, body) =>
        {
            lock (_requests) _requests.Add((path, auth, body));
            return answer(path, auth);
        });

    [Fact]
    public async Task MfaVerifyStoresTheSession()
    {
        using var server = Serve((_, _) => (200, """{"access_token":"a1","refresh_token":"r1","user":{"email":"mfa@example.com"}}"""));
        var user = await BackendClient.Shared.VerifyMfa("m1", "123456");
        Assert.Equal("mfa@example.com", user.Email);
        // Path and exact JSON text are compared, so field names and their order matter.
        Assert.Equal(("/auth/mfa/verify", """{"mfa_token":"m1","code":"123456"}"""), (_requests[0].Path, _requests[0].Body));
        // The session lands in TokenStore under the keys access, refresh and email, and line after
        // checks it is also written to disk.
        Assert.Equal(["a1", "r1", "mfa@example.com"], new[] { "access", "refresh", "email" }.Select(TokenStore.Get));
        Assert.True(File.Exists(Path.Combine(TestEnvironment.DataHome, "Selrivio", "tokens.json")));
    }

    /// <summary>
    /// A full error body keeps its own status, code, message and details.eula_version. A body
    /// without statusCode or message gives Status 0 and "Request failed", so Status comes from the
    /// body. A non-JSON body falls back to the HTTP 502 with code INTERNAL.
    /// </summary>
    [Theory]
    [InlineData(409, """{"statusCode":409,"code":"EULA_VERSION_MISMATCH","message":"Another EULA","details":{"eula_version":"2"}}""", 409, "EULA_VERSION_MISMATCH", "Another EULA", "2")]
    [InlineData(401, """{"code":"TOKEN_EXPIRED"}""", 0, "TOKEN_EXPIRED", "Request failed", null)]
    [InlineData(502, "Bad gateway", 502, "INTERNAL", "Request failed", null)]
    public async Task ErrorBodyBecomesBackendException(int http, string body, int status, string code, string message, string? eulaVersion)
    {
        using var server = Serve((_, _) => (http, body));
        var e = await Assert.ThrowsAsync<BackendException>(() => BackendClient.Shared.Login("user@example.com", "x"));
        Assert.Equal((status, code, message, eulaVersion), (e.Status, e.Code, e.Message, e.Details?.EulaVersion));
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndTheCallReplayed()
    {
        BackendClient.Shared.StoreSession("old", "r1", "user@example.com");
        // Refresh always succeeds; any other call carrying the old token gets TOKEN_EXPIRED, and
        // the rest succeed.
        using var server = Serve((path, auth) => path switch
        {
            "/auth/refresh" => (200, """{"access_token":"new","refresh_token":"r2","user":{"email":"user@example.com"}}"""),
            _ when auth == "Bearer old" => (401, """{"statusCode":401,"code":"TOKEN_EXPIRED","message":"expired"}"""),
            _ => (200, """{"accepted":"1"}"""),
        });
        Assert.Equal("1", (await BackendClient.Shared.AcceptEula("1")).Accepted);
        // The expired call, then a refresh sent with no Authorization value (hence the trailing
        // space), then the same call replayed with the new token.
        Assert.Equal(["/eula/accept Bearer old", "/auth/refresh ", "/eula/accept Bearer new"], _requests.Select(r => $"{r.Path} {r.Auth}"));
        Assert.Equal(("new", "r2"), (TokenStore.Get("access"), TokenStore.Get("refresh")));
    }

    [Fact]
    public async Task RefusedRefreshEndsTheSessionButKeepsTheEmail()
    {
        BackendClient.Shared.StoreSession("old", "r1", "user@example.com");
        // Every call fails, and the refresh itself is refused with TOKEN_INVALID.
        using var server = Serve((path, _) => path == "/auth/refresh"
            ? (401, """{"statusCode":401,"code":"TOKEN_INVALID","message":"unknown"}""")
            : (401, """{"statusCode":401,"code":"TOKEN_EXPIRED","message":"expired"}"""));
        var e = await Assert.ThrowsAsync<BackendException>(() => BackendClient.Shared.Activate("fp"));
        // Neither server code reaches the caller; it sees SESSION_EXPIRED with status 401.
        Assert.Equal((401, "SESSION_EXPIRED"), (e.Status, e.Code));
        Assert.Equal((null, null, "user@example.com"), (TokenStore.Get("access"), TokenStore.Get("refresh"), TokenStore.Get("email")));
        // Only one refresh attempt, and no replay once it fails.
        Assert.Equal(["/device/activate", "/auth/refresh"], _requests.Select(r => r.Path));
    }

    [Fact]
    public async Task NoServerIsOffline()
    {
        // With no Serve, nothing answers on the port, and the failed connection becomes Status 0
        // with code OFFLINE.
        var e = await Assert.ThrowsAsync<BackendException>(() => BackendClient.Shared.Login("user@example.com", "x"));
        Assert.Equal((0, "OFFLINE"), (e.Status, e.Code));
    }

    [Fact]
    public async Task UpdateCheckOffersANewerWindowsBuild()
    {
        // The higher mac entry plays no part; version and URL come from the win fields.
        using var server = Serve((_, _) => (200, """{"mac":"9.0.0","win":"1.4.0","win_update":{"url":"http://127.0.0.1/setup.exe","sha256":"ab"}}"""));
        // A null result, meaning no newer build, would make Value throw and fail the test.
        var (version, update) = (await UpdateCheck.FetchNewerVersion())!.Value;
        Assert.Equal(("1.4.0", "http://127.0.0.1/setup.exe"), (version, update?.Url));
    }

    [Fact]
    public async Task ReportGoesOutWithTheLogAndTheSecondIsRateLimited()
    {
        AppLog.Write("report test line");
        // The first report is accepted; the second is refused with 429 RATE_LIMITED.
        var replies = new Queue<(int, string)>([(200, "{}"), (429, """{"statusCode":429,"code":"RATE_LIMITED","message":"wait"}""")]);
        // Only reports take the replies: tests elsewhere that build AppState may call the same port.
        using var server = Serve((path, _) => path == "/support/report" ? replies.Dequeue() : (404, "{}"));
        // Dispatch runs the lambda on the headless UI thread, where the pane must be built and
        // clicked, and returns its results.
        var shown = await HeadlessUnitTestSession.GetOrStartForAssembly(GetType().Assembly).Dispatch(async () =>
        {
            var pane = new ReportPane { DataContext = new { L = new Loc() } };
            var send = () => pane.FindControl<Button>("SendButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var results = new List<string?>();
            pane.FindControl<TextBox>("DetailsBox")!.Text = "Black picture";
            pane.FindControl<TextBox>("EmailBox")!.Text = "not-an-email";
            // An invalid email must show EmailError and send nothing, which the count of two
            // reports below confirms.
            send();
            results.Add(pane.FindControl<TextBlock>("EmailError")!.IsVisible ? "email error" : null);
            pane.FindControl<TextBox>("EmailBox")!.Text = "user@example.com";
            // Each valid send waits, polling every 20 ms, until ResultBox appears, then records
            // ResultText.
            for (var i = 0; i < 2; i++)
            {
                pane.FindControl<TextBox>("DetailsBox")!.Text = "Black picture";
                send();
                while (!pane.FindControl<Border>("ResultBox")!.IsVisible) await Task.Delay(20);
                results.Add(pane.FindControl<TextBlock>("ResultText")!.Text);
            }
            return results;
        }, CancellationToken.None);
        Assert.Equal(["email error", "Your report was sent. Our team will look into the issue for you as soon as possible.",
            "Too many reports in a row — please try again later."], shown);
        var reports = _requests.Where(r => r.Path == "/support/report").ToList();
        Assert.Equal(2, reports.Count);
        // The report carries email, message and log_gz, the log gzipped then base64-encoded.
        var body = JsonDocument.Parse(reports[0].Body).RootElement;
        Assert.Equal(("user@example.com", "Black picture"), (body.GetProperty("email").GetString(), body.GetProperty("message").GetString()));
        using var log = new GZipStream(new MemoryStream(body.GetProperty("log_gz").GetBytesFromBase64()), CompressionMode.Decompress);
        Assert.Contains("report test line", new StreamReader(log).ReadToEnd());
    }
}

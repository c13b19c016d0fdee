/*
 * Talks to the team server: sign-in, session check, folders, multipart uploads, and claiming and
 * patching workflow runs. Every request goes through SendAsync, which prefixes ServerUrl and ends
 * the session on a 401, so SignInAsync or RestoreSession must set ServerUrl first. Failures reach
 * callers in two ways: login and upload return a Fail result, while the other calls throw from
 * EnsureOk.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenShh.Abstraction;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform;

/// <summary>
/// The team server over HTTP (JSON in camelCase). The session is the cookie session_token kept in
/// _cookies; a 401 on any call ends it.
/// </summary>
public sealed class WinServerClient : IServerClient, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null properties are left out
    /// when writing, so unset patch fields are not sent.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private const string SessionCookie = "session_token";
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;

    public bool IsLoggedIn { get; private set; }
    public string ServerUrl { get; private set; } = "";
    public string SessionToken { get; private set; } = "";

    public WinServerClient()
    {
        // The handler stores the cookies the server sets and sends them back on later requests to
        // the same host.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, UseCookies = true });
    }

    public Task<LoginResult> LoginAsync(string serverUrl, string login, string password) =>
        SignInAsync(serverUrl, "/api/auth/login", new { login, password });

    /// <summary>The development sign-in that servers allowing it accept for a user name alone.</summary>
    public Task<LoginResult> DevLoginAsync(string serverUrl, string user) =>
        SignInAsync(serverUrl, "/api/auth/dev-login", new { user });

    private async Task<LoginResult> SignInAsync(string serverUrl, string path, object body)
    {
        try
        {
            // ServerUrl is set before sending, since SendAsync builds the request address from it.
            ServerUrl = Normalize(serverUrl);
            using var resp = await SendAsync(HttpMethod.Post, path, JsonBody(body));
            if (!resp.IsSuccessStatusCode)
                return LoginResult.Fail(await ErrorOf(resp));
            // The token comes from the response body when the body has one, and otherwise from the
            // session cookie the server set.
            var token = (await ReadAsync<TokenBody>(resp))?.Token;
            if (string.IsNullOrEmpty(token))
                token = _cookies.GetCookies(new Uri(ServerUrl))[SessionCookie]?.Value;
            RestoreSession(ServerUrl, token ?? "");
            // RestoreSession only stores the token, so the signed-in flag is set here.
            IsLoggedIn = true;
            return LoginResult.Ok(SessionToken);
        }
        catch (Exception ex)
        {
            return LoginResult.Fail(ex.Message);
        }
    }

    public async Task LogoutAsync()
    {
        // Any exception from the logout request is swallowed; the local session ends either way.
        try { using var _ = await SendAsync(HttpMethod.Post, "/api/auth/logout", null); } catch { }
        EndSession();
    }

    public async Task<bool> ValidateSessionAsync()
    {
        using var resp = await SendAsync(HttpMethod.Get, "/api/auth/session", null);
        // Any status other than success, not only a 401, counts as signed out.
        IsLoggedIn = resp.IsSuccessStatusCode;
        return IsLoggedIn;
    }

    public async Task<FoldersResponse> GetFoldersAsync()
    {
        using var resp = await SendAsync(HttpMethod.Get, "/api/folders", null);
        await EnsureOk(resp);
        return await ReadAsync<FoldersResponse>(resp) ?? new FoldersResponse();
    }

    public async Task<UploadResult> UploadAsync(UploadRequest request)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(File.ReadAllBytes(request.FilePath));
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", Path.GetFileName(request.FilePath));
            form.Add(new StringContent(request.Kind), "kind");
            // Without a title the file name minus its extension is used; for example, cap_ab12.png
            // gives cap_ab12.
            form.Add(new StringContent(request.Title ?? Path.GetFileNameWithoutExtension(request.FilePath)), "title");
            form.Add(new StringContent(request.Description ?? ""), "description");
            if (request.FolderId is { } folderId) form.Add(new StringContent(folderId.ToString()), "folderId");
            if (!string.IsNullOrEmpty(request.Project)) form.Add(new StringContent(request.Project), "project");
            using var resp = await SendAsync(HttpMethod.Post, "/api/uploads", form);
            if (!resp.IsSuccessStatusCode) return UploadResult.Fail(await ErrorOf(resp));
            var result = await ReadAsync<UploadResult>(resp) ?? new UploadResult();
            // Success is set here because a success body need not carry the flag.
            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            return UploadResult.Fail(ex.Message);
        }
    }

    /// <summary>Null when the server has no queued run (204).</summary>
    public async Task<CodexRun> ClaimCodexWorkflowRunAsync(string workerId, string projectKey)
    {
        using var resp = await SendAsync(HttpMethod.Post, "/api/codex-workflow/runs/claim", JsonBody(new { workerId, projectKey }));
        await EnsureOk(resp);
        // A 204 passes EnsureOk as a success, so it is told apart only here, before an empty body
        // is read.
        return resp.StatusCode == HttpStatusCode.NoContent ? null! : (await ReadAsync<CodexRun>(resp))!;
    }

    public async Task<CodexRun> PatchCodexWorkflowRunAsync(long id, CodexRunPatch patch)
    {
        using var resp = await SendAsync(new HttpMethod("PATCH"), $"/api/codex-workflow/runs/{id}", JsonBody(patch));
        await EnsureOk(resp);
        return (await ReadAsync<CodexRun>(resp))!;
    }

    public void RestoreSession(string serverUrl, string sessionToken)
    {
        ServerUrl = Normalize(serverUrl);
        SessionToken = sessionToken ?? "";
        // An empty token adds no cookie, so such a call only sets the server address.
        if (SessionToken.Length > 0)
            _cookies.Add(new Uri(ServerUrl), new Cookie(SessionCookie, SessionToken, "/"));
    }

    private void EndSession()
    {
        IsLoggedIn = false;
        SessionToken = "";
        // Expired cookies are no longer sent, so later requests go out without a session.
        if (ServerUrl.Length > 0)
            foreach (Cookie c in _cookies.GetCookies(new Uri(ServerUrl))) c.Expired = true;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content)
    {
        if (ServerUrl.Length == 0) throw new InvalidOperationException("Сервер не задан");
        var resp = await _http.SendAsync(new HttpRequestMessage(method, ServerUrl + path) { Content = content });
        // The response is still returned after a 401, so callers see its status.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) EndSession();
        return resp;
    }

    private static async Task EnsureOk(HttpResponseMessage resp)
    {
        // The message starts with the numeric status, so a 404 with error text gives 404: followed
        // by that text.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)resp.StatusCode}: {await ErrorOf(resp)}");
    }

    /// <summary>The server's {error} text, else the HTTP status.</summary>
    private static async Task<string> ErrorOf(HttpResponseMessage resp)
    {
        try
        {
            var body = await ReadAsync<ErrorBody>(resp);
            if (!string.IsNullOrWhiteSpace(body?.Error)) return body!.Error!;
        }
        catch { }
        // Other failures read like HTTP 500 Internal Server Error.
        return resp.StatusCode == HttpStatusCode.Unauthorized ? "Требуется вход" : $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        // An empty or whitespace body gives null for reference types, without parsing.
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    private static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

    private static string Normalize(string url)
    {
        var u = (url ?? "").Trim().TrimEnd('/');
        return u.Length == 0 || u.Contains("://") ? u : "http://" + u;
    }

    public void Dispose() => _http.Dispose();

    private sealed class TokenBody { public string? Token { get; set; } }
    private sealed class ErrorBody { public string? Error { get; set; } }
}

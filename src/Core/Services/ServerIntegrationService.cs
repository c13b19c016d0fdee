/*
 * Holds the server session and the cached folder list used by the capture services, and wraps
 * IServerClient calls. Login, logout, session restore and folder refresh keep the credential store
 * and _folders in step with the client and raise StateChanged through Emit. Upload and the
 * workflow-run calls check IsLoggedIn first and return a failure or null without calling the
 * client when there is no session. The folder lookups read only the cached list, so they find
 * nothing until RefreshFoldersAsync has filled it.
 */
using ScreenShh.Abstraction;
using ScreenShh.Core.Domain;

namespace ScreenShh.Core.Services;

/// <summary>
/// Оркестратор серверной интеграции: авторизация, состояние, папки,
/// загрузка. Работает через интерфейсы IServerClient и ICredentialStore.
/// </summary>
public sealed class ServerIntegrationService
{
    private readonly IServerClient _client;
    private readonly ICredentialStore _store;

    public event Action? StateChanged;

    public bool IsLoggedIn => _client.IsLoggedIn;
    public string ServerUrl => _client.ServerUrl;
    public IReadOnlyList<FolderInfo> Folders => _folders;

    /// <summary>
    /// Replaced as a whole by RefreshFoldersAsync and cleared on login and logout; Folders exposes
    /// this same list.
    /// </summary>
    private List<FolderInfo> _folders = new();

    public ServerIntegrationService(IServerClient client, ICredentialStore store)
    {
        _client = client;
        _store = store;
    }

    // ---- Session ----

    /// <summary>Восстановить сессию из сохранённых учётных данных.</summary>
    public async Task<bool> TryRestoreSession()
    {
        // With no stored credentials there is no network call, and the result is false.
        var saved = _store.Load();
        if (saved == null) return false;

        try
        {
            // The stored credentials are cleared whenever restore does not end in a valid session,
            // whether validation returned false or threw.
            _client.RestoreSession(saved.Value.Url, saved.Value.Token);
            var valid = await _client.ValidateSessionAsync();
            if (valid) { Emit(); return true; }
        }
        catch
        {
            _store.Clear();
        }

        // Сессия недействительна — сохранённые данные удаляются
        _store.Clear();
        return false;
    }

    public async Task<LoginResult> LoginAsync(string serverUrl, string login, string password)
    {
        var result = await _client.LoginAsync(serverUrl, login, password);
        if (result.Success)
        {
            // A missing token is stored as an empty string. The folder cache is cleared because it
            // belonged to the previous session.
            _store.Save(_client.ServerUrl, _client.SessionToken ?? "");
            _folders.Clear();
            Emit();
        }
        return result;
    }

    public async Task LogoutAsync()
    {
        // Local state is cleared only after the client logout completes.
        await _client.LogoutAsync();
        _store.Clear();
        _folders.Clear();
        Emit();
    }

    // ---- Folders ----

    public async Task<FoldersResponse?> RefreshFoldersAsync()
    {
        // A null response keeps the old cache and raises no event, while a response with null
        // Folders empties the cache.
        if (!IsLoggedIn) return null;
        var resp = await _client.GetFoldersAsync();
        if (resp != null)
        {
            _folders = resp.Folders ?? new();
            Emit();
        }
        return resp;
    }

    // ---- Upload ----

    /// <summary>Загрузить файл на сервер. Возвращает результат.</summary>
    public async Task<UploadResult> UploadAsync(string filePath, string kind,
        string? description = null, string? title = null,
        long? folderId = null, string? project = null)
    {
        // When logged out, returns a failure without calling the client.
        if (!IsLoggedIn)
            return UploadResult.Fail("Нет подключения к серверу");

        var req = new UploadRequest
        {
            FilePath = filePath,
            Kind = kind,
            Description = description,
            Title = title,
            FolderId = folderId,
            Project = project,
        };

        var result = await _client.UploadAsync(req);
        // Only failed uploads raise StateChanged.
        if (!result.Success)
            Emit(); // Обновить UI после ошибки (например, 'Требуется вход')
        return result;
    }

    /// <summary>Задача для Codex CLI воркера — делегирование в IServerClient
    /// при наличии сессии.</summary>
    public Task<CodexRun?> ClaimCodexWorkflowRunAsync(string workerId, string projectKey) =>
        IsLoggedIn ? _client.ClaimCodexWorkflowRunAsync(workerId, projectKey) : Task.FromResult<CodexRun?>(null);

    /// <summary>
    /// When logged out, returns null without calling the client.
    /// </summary>
    public Task<CodexRun?> PatchCodexWorkflowRunAsync(long id, CodexRunPatch patch) =>
        IsLoggedIn ? _client.PatchCodexWorkflowRunAsync(id, patch) : Task.FromResult<CodexRun?>(null);

    /// <summary>Найти id папки по умолчанию для вида ("screenshot"/"video").</summary>
    public string? FindDefaultFolder(string kind)
    {
        // The kind is compared to "video" case-insensitively; any other kind checks the screenshot
        // flag. The first matching folder in list order wins.
        var isVideo = string.Equals(kind, "video", StringComparison.OrdinalIgnoreCase);
        foreach (var f in _folders)
        {
            if (isVideo && f.IsDefaultVideoTarget) return f.Id.ToString();
            if (!isVideo && f.IsDefaultScreenshotTarget) return f.Id.ToString();
        }
        return null;
    }

    /// <summary>Найти id папки «Главная» (фоллбек).</summary>
    public string? FindFallbackFolder()
    {
        // A private folder with this name, compared case-insensitively, is chosen first; otherwise
        // the first cached folder is used, or null when the cache is empty.
        foreach (var f in _folders)
            if (f.IsPrivate && string.Equals(f.Name, "Главная", StringComparison.OrdinalIgnoreCase))
                return f.Id.ToString();
        return _folders.Count > 0 ? _folders[0].Id.ToString() : null;
    }

    // ---- Helpers ----

    private string? ExtractSessionToken()
    {
        // Reads WinServerClient's non-public cookie container by reflection and returns the
        // session_token cookie for the server URL. Another client type, a missing field or any
        // exception yields null.
        try
        {
            if (_client is ScreenShh.Platform.WinServerClient w)
            {
                var cookies = typeof(ScreenShh.Platform.WinServerClient)
                    .GetField("_cookies", System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance)
                    ?.GetValue(w) as System.Net.CookieContainer;
                if (cookies != null)
                {
                    var serverUri = new Uri(_client.ServerUrl);
                    foreach (System.Net.Cookie c in cookies.GetCookies(serverUri))
                        if (c.Name == "session_token")
                            return c.Value;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Public, so callers can notify listeners without a state change of their own.
    /// </summary>
    public void Emit() => StateChanged?.Invoke();
}

using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Platform;

namespace ScreenShh.Core.Services;

/// <summary>
/// Claims and patches runs on the override server of CodexWorkflowServerUrl, signed in there with
/// the dev login when CodexWorkflowDevLoginEnabled; its session is separate from the main one.
/// </summary>
public sealed class CodexWorkflowApiClient : IDisposable
{
    private WinServerClient? _client;
    private string _url = "";

    public static bool HasOverride(AppConfig config) => !string.IsNullOrWhiteSpace(config.CodexWorkflowServerUrl);

    public async Task<CodexRun?> ClaimAsync(AppConfig config, string workerId, string? projectKey, CancellationToken token)
    {
        var client = await ConnectAsync(config);
        return await client.ClaimCodexWorkflowRunAsync(workerId, projectKey!);
    }

    public async Task<CodexRun> PatchAsync(AppConfig config, long id, CodexRunPatch patch, CancellationToken token)
    {
        var client = await ConnectAsync(config);
        return await client.PatchCodexWorkflowRunAsync(id, patch);
    }

    /// <summary>
    /// Signs in again when the URL changed or the server ended the session (a 401).
    /// </summary>
    private async Task<WinServerClient> ConnectAsync(AppConfig config)
    {
        var url = config.CodexWorkflowServerUrl.Trim().TrimEnd('/');
        if (_client is not null && _url == url && _client.IsLoggedIn) return _client;
        _client?.Dispose();
        _client = new WinServerClient();
        _url = url;
        if (!config.CodexWorkflowDevLoginEnabled)
        {
            _client.RestoreSession(url, "");
            return _client;
        }
        var login = await _client.DevLoginAsync(url, config.CodexWorkflowDevLoginUser);
        if (!login.Success)
            throw new InvalidOperationException($"dev login to {url} as {config.CodexWorkflowDevLoginUser} failed: {login.ErrorMessage}");
        CodexWorkflowRunnerLog.Info($"dev login to {url} as {config.CodexWorkflowDevLoginUser}");
        return _client;
    }

    public void Dispose() => _client?.Dispose();
}

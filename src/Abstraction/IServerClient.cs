/*
 * Contract for a client of a remote server. LoginAsync takes a URL and credentials, and
 * ValidateSessionAsync checks the current session. RestoreSession takes a URL and a token instead
 * of credentials.
 */
using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

public interface IServerClient
{
    bool IsLoggedIn { get; }
    string ServerUrl { get; }
    string SessionToken { get; }
    
    Task<LoginResult> LoginAsync(string serverUrl, string login, string password);
    Task LogoutAsync();
    Task<bool> ValidateSessionAsync();
    Task<FoldersResponse> GetFoldersAsync();
    Task<UploadResult> UploadAsync(UploadRequest request);
    Task<CodexRun> ClaimCodexWorkflowRunAsync(string workerId, string projectKey);
    Task<CodexRun> PatchCodexWorkflowRunAsync(long id, CodexRunPatch patch);
    void RestoreSession(string serverUrl, string sessionToken);
}

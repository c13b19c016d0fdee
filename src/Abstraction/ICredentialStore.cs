namespace ScreenShh.Abstraction;

/// <summary>
/// Keeps the server session between runs; Load gives null when nothing usable is stored.
/// </summary>
public interface ICredentialStore
{
    (string Url, string Token)? Load();
    void Save(string serverUrl, string token);
    void Clear();
}

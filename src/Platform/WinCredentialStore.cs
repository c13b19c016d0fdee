/*
 * Keeps the server URL and token as a small JSON object in session.dat under the app data folder,
 * encrypted with DPAPI for the current user plus fixed entropy bytes. Save overwrites the file.
 * Load returns null when the file is absent or empty or holds a blank field, and deletes the file
 * on any failure, such as a decryption or parse error.
 */
using System.Security.Cryptography;
using System.Text;
using ScreenShh.Abstraction;
using ScreenShh.Config;

namespace ScreenShh.Platform;

/// Шифрованное хранение токена/url в %AppData% через DPAPI (per-user).
public sealed class WinCredentialStore : ICredentialStore
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ScreenShh.session.v1");

    string FilePath => Path.Combine(AppPaths.AppData, "session.dat");

    public (string Url, string Token)? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var cipher = File.ReadAllBytes(FilePath);
            if (cipher.Length == 0) return null;
            // Decryption succeeds only for the same Windows user and the same Entropy bytes, so
            // changing Entropy makes existing files unreadable and the catch deletes them.
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            using var doc = System.Text.Json.JsonDocument.Parse(Encoding.UTF8.GetString(plain));
            var url = doc.RootElement.GetProperty("url").GetString() ?? "";
            var token = doc.RootElement.GetProperty("token").GetString() ?? "";
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token)) return null;
            return (url, token);
        }
        catch
        {
            TryDelete();
            return null;
        }
    }

    public void Save(string serverUrl, string token)
    {
        AppPaths.EnsureCreated();
        var json = System.Text.Json.JsonSerializer.Serialize(new { url = serverUrl, token });
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, cipher);
    }

    public void Clear() => TryDelete();

    void TryDelete()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { /* ignore */ }
    }
}

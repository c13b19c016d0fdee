using Microsoft.Web.WebView2.Core;
using ScreenShh.Config;

namespace ScreenShh.Platform.WebUi;

/// <summary>
/// Shared WebView2 environment for all UI forms, with an isolated user-data folder.
/// </summary>
public static class WebEnv
{
    /// <summary>
    /// One environment per process; concurrent first calls are not guarded and can each create one.
    /// </summary>
    private static CoreWebView2Environment? _env;

    public static async Task<CoreWebView2Environment> GetAsync()
    {
        if (_env is not null) return _env;

        var userData = Path.Combine(AppPaths.Temp, "webview2");
        // The profile folder is wiped once per process; failure, for instance while it is locked,
        // is ignored and the old folder reused.
        try { if (Directory.Exists(userData)) Directory.Delete(userData, true); } catch { }
        Directory.CreateDirectory(userData);

        // Pin the Fixed WebView2 runtime bundled with the app (no system Evergreen dependency).
        _env = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: AppPaths.WebView2Runtime,
            userDataFolder: userData);
        return _env;
    }
}

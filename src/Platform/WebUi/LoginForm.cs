/*
 * Hosts login.html in a WebView2 window and relays its JSON messages: on ready the page receives
 * the config text from SetConfigJson and any server URL saved in settings.json, a login message
 * hands url, login and password to the constructor's callback, ShowLoginResult reports the outcome
 * back, and loginDone closes the window.
 */
using System.IO;
using System.Text.Json;
using ScreenShh.Config;
using ScreenShh.Core.Config;

namespace ScreenShh.Platform.WebUi;

/// <summary>
/// Native window for server configuration via WebView2.
/// </summary>
public sealed class LoginForm : WebForm
{
    private readonly Action<string, string, string> _onLogin;
    /// <summary>
    /// Sent only in reply to ready, so a value set later reaches the page only if it sends ready
    /// again.
    /// </summary>
    private string _configJson = "";

    public LoginForm(Action<string, string, string> onLogin)
    {
        _onLogin = onLogin;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        Text = "ScreenShh — Вход на сервер";
        ShowInTaskbar = true;
        MaximizeBox = false;
        MinimizeBox = true;
        Width = 420;
        Height = 440;
        MinimumSize = new System.Drawing.Size(360, 380);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

        MessageReceived += OnMessage;
        // Navigation waits until the window is shown; PostToWeb calls made before that are dropped
        // by WebForm.
        Shown += async (_, _) => await InitAsync("login.html");
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.GetProperty("type").GetString() ?? "";

            if (type == "ready")
            {
                // Send config to web
                PostToWeb(JsonSerializer.Serialize(new { type = "config", config = _configJson }));
                // Send saved server URL
                var cfg = LoadSavedConfig();
                // LoadSavedConfig returns null for a missing, unreadable or malformed file, so no
                // URL is sent then, nor when ServerUrl is blank.
                if (!string.IsNullOrWhiteSpace(cfg?.ServerUrl))
                    PostToWeb(JsonSerializer.Serialize(new { type = "setUrl", url = cfg!.ServerUrl }));
            }
            else if (type == "login")
            {
                // A missing url, login or password property throws and the empty catch drops the
                // message, so the callback is not run.
                var url     = doc.RootElement.GetProperty("url").GetString() ?? "";
                var login   = doc.RootElement.GetProperty("login").GetString() ?? "";
                var pass    = doc.RootElement.GetProperty("password").GetString() ?? "";
                _onLogin?.Invoke(url, login, pass);
            }
            else if (type == "loginDone")
            {
                Close();
            }
        }
        catch { }
    }

    public void SetConfigJson(string json) => _configJson = json;

    public void ShowLoginResult(bool success, string error)
    {
        PostToWeb(JsonSerializer.Serialize(new { type = "loginResult", success, error }));
    }

    private static AppConfig? LoadSavedConfig()
    {
        try
        {
            var path = Path.Combine(AppPaths.AppData, "settings.json");
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }
}

/*
 * Hosts settings.html in a WebView2 window: on ready the page gets the config JSON given to the
 * constructor, saveSettings raises Saved with the raw text of the page's config and closes, cancel
 * closes, and action raises ActionRequested with the given name on the UI thread.
 */
using System.Text.Json;

namespace ScreenShh.Platform.WebUi;

/// <summary>
/// Native settings window (720×640, resizable).
/// </summary>
public sealed class SettingsForm : WebForm
{
    /// <summary>Raised when settings are saved. Argument — JSON of updated AppConfig.</summary>
    public event Action<string>? Saved;

    /// <summary>Raised for an in-app action (restart configuration, …) so the host does it on the UI thread.</summary>
    public event Action<string>? ActionRequested;

    /// <summary>
    /// Set once; every ready message resends this same text.
    /// </summary>
    private readonly string _configJson;

    public SettingsForm(string configJson)
    {
        _configJson = configJson;

        FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        Text          = "ScreenShh — Настройки";
        ShowInTaskbar = true;
        MaximizeBox   = true;
        MinimizeBox   = true;
        Width         = 720;
        Height        = 640;
        MinimumSize   = new System.Drawing.Size(500, 400);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

        MessageReceived += OnMessage;
        Shown += async (_, _) => await InitAsync("settings.html");
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var type = doc.RootElement.GetProperty("type").GetString() ?? "";

            if (type == "ready")
            {
                // Send config
                var payload = new { type = "config", config = _configJson };
                PostToWeb(JsonSerializer.Serialize(payload));
            }
            else if (type == "saveSettings")
            {
                var configEl = doc.RootElement.GetProperty("config");
                // The element is passed through as written with no check against AppConfig; a
                // missing config property throws and the empty catch drops the message, leaving
                // the window open.
                var updated  = configEl.GetRawText();
                Saved?.Invoke(updated);
                // Saved handlers run first, while the form is still open.
                Close();
            }
            else if (type == "cancel")
            {
                Close();
            }
            else if (type == "action")
            {
                var name = doc.RootElement.GetProperty("name").GetString() ?? "";
                // Empty names are ignored; the event is queued to run after this WebView2 callback
                // returns.
                if (!string.IsNullOrEmpty(name))
                    BeginInvoke(new Action(() => ActionRequested?.Invoke(name)));
            }
        }
        catch { }
    }
}

/*
 * Creates each window on demand and keeps one instance each of the toolbar, settings, login and
 * folders windows, reusing it until it is disposed; each preview gets a new window. Config comes
 * through GetConfig and is passed to the pages as JSON, while page events go out through the On*
 * callbacks. The toolbar page talks by JSON messages: once it reports ready, it gets the config
 * and the cached recording, mode and connection state, and later changes are pushed again.
 */
using System.Text.Json;
using ScreenShh.Abstraction;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Platform.WebUi;

namespace ScreenShh.Platform;

/// <summary>
/// Owns the windows: floating toolbar, settings, preview, login and server folders. Page actions
/// and edits come back through the On* callbacks that Program sets.
/// </summary>
public sealed class WinUiHost : IUiHost
{
    private FloatForm? _float;
    private SettingsForm? _settings;
    private LoginForm? _login;
    private FoldersForm? _folders;
    /// <summary>
    /// This state is cached so that a toolbar page which loads later can be sent the current state.
    /// </summary>
    private bool _recording;
    private string _mode = "region";
    private bool _connected;

    public Func<AppConfig>? GetConfig { get; set; }
    public Action<string>? OnAction { get; set; }
    public Action<string>? OnSettingsSaved { get; set; }
    public Action<int, int>? OnFloatMoved { get; set; }
    public Action<string, string, string>? OnLoginRequested { get; set; }
    public Action? OnRefreshFolders { get; set; }
    public Action<string, string, string, string>? OnFileDropped { get; set; }

    /// <summary>
    /// Without a GetConfig provider, defaults are used; the JSON below is serialised anew on each
    /// access.
    /// </summary>
    private AppConfig Config => GetConfig?.Invoke() ?? AppConfig.CreateDefault();
    private string ConfigJson => JsonSerializer.Serialize(Config);

    // ---- Floating toolbar ----

    public bool IsFloatVisible => _float is { IsDisposed: false, Visible: true };

    public void ShowFloat()
    {
        if (_float is null || _float.IsDisposed)
        {
            _float = new FloatForm();
            _float.MessageReceived += OnFloatMessage;
            var cfg = Config;
            // For example, a working area starting at 0 and 1920 wide, with a 400-wide bar, gives
            // x 760; y is 40 above the working area's bottom, less the bar's height.
            var wa = Screen.PrimaryScreen.WorkingArea;
            // With no saved place the bar starts centred near the bottom of the primary screen.
            _float.Location = cfg.FloatX is { } x && cfg.FloatY is { } y
                ? new Point(x, y)
                : new Point(wa.Left + (wa.Width - _float.Width) / 2, wa.Bottom - _float.Height - 40);
            _float.Show();
            // This is subscribed after the initial placement, so setting Location above is not
            // reported back.
            _float.LocationChanged += (_, _) => ReportFloatPlace();
            // LoadAsync is not awaited; the config and state go out when the page sends ready.
            _ = _float.LoadAsync();
            return;
        }
        _float.Show();
    }

    public void HideFloat() => _float?.Hide();

    /// <summary>
    /// The place is read from the window system, since a window manager that frames the bar may
    /// report its moves relative to the frame.
    /// </summary>
    private void ReportFloatPlace()
    {
        if (_float is not { Visible: true }) return;
        // If GetWindowRect fails, the form's own Location is used.
        var place = Native.NativeMethods.GetWindowRect(_float.Handle, out var r) ? new Point(r.Left, r.Top) : _float.Location;
        OnFloatMoved?.Invoke(place.X, place.Y);
    }

    public void ToggleFloat()
    {
        if (IsFloatVisible) HideFloat();
        else ShowFloat();
    }

    private void OnFloatMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "ready":
                    PushFloatConfig();
                    PushFloatState();
                    break;
                case "action":
                    var name = root.GetProperty("name").GetString() ?? "";
                    // BeginInvoke queues the action on the toolbar's thread, so it runs after this
                    // message handler has returned; an empty name is dropped.
                    if (name.Length > 0) _float!.BeginInvoke(new Action(() => OnAction?.Invoke(name)));
                    break;
                case "size":
                    // Page sizes may be fractional and are rounded up: 312.4 gives 313.
                    _float!.SetBarSize((int)Math.Ceiling(root.GetProperty("width").GetDouble()),
                        (int)Math.Ceiling(root.GetProperty("height").GetDouble()));
                    break;
            }
        }
        catch { /* a malformed page message is ignored */ }
    }

    /// <summary>
    /// The config is serialised twice, so the message carries it as a JSON string inside the JSON.
    /// </summary>
    private void PushFloatConfig() =>
        _float?.PostToWeb(JsonSerializer.Serialize(new { type = "config", config = ConfigJson }));

    private void PushFloatState() =>
        _float?.PostToWeb(JsonSerializer.Serialize(new { type = "state", recording = _recording, mode = _mode, connected = _connected }));

    /// <summary>Sends the current config to the open pages after settings change.</summary>
    public void RefreshConfig()
    {
        PushFloatConfig();
        // Only the toolbar and folders pages are updated; an open settings or login window keeps
        // the config it was given.
        _folders?.SetConfigJson(ConfigJson);
    }

    public void SetRecording(bool recording, string mode)
    {
        _recording = recording;
        _mode = mode;
        PushFloatState();
    }

    public void SetServerState(bool connected)
    {
        _connected = connected;
        PushFloatState();
    }

    // ---- Settings and preview ----

    public void ShowSettings()
    {
        // An open settings window is brought forward instead of a second one being opened.
        if (_settings is { IsDisposed: false }) { _settings.Activate(); return; }
        _settings = new SettingsForm(ConfigJson);
        _settings.Saved += json => OnSettingsSaved?.Invoke(json);
        _settings.ActionRequested += name => OnAction?.Invoke(name);
        _settings.Show();
    }

    /// <summary>Each preview gets its own window, disposed once it has given its result.</summary>
    public void ShowPreview(PreviewRequest request, Action<PreviewResult> onResult)
    {
        PreviewForm? form = null;
        // form is declared before construction so that the callback can refer to it.
        form = new PreviewForm(result =>
        {
            onResult(result);
            // Disposal is queued rather than done inside the form's own callback.
            form!.BeginInvoke(new Action(() => form.Dispose()));
        });
        form.LoadAndShow(request, ConfigJson);
    }

    // ---- Server ----

    public void ShowLogin(Action<string, string, string> onLogin)
    {
        if (_login is { IsDisposed: false }) { _login.Activate(); return; }
        // A null onLogin falls back to OnLoginRequested.
        _login = new LoginForm(onLogin ?? ((url, login, password) => OnLoginRequested?.Invoke(url, login, password)));
        _login.SetConfigJson(ConfigJson);
        _login.Show();
    }

    public void ShowLoginResult(bool success, string? error)
    {
        // The result is dropped when no login window is open.
        if (_login is { IsDisposed: false }) _login.ShowLoginResult(success, error ?? "");
    }

    public void ShowFolders()
    {
        if (_folders is null || _folders.IsDisposed)
        {
            _folders = new FoldersForm();
            _folders.RefreshRequested += () => OnRefreshFolders?.Invoke();
            _folders.FileDropped += (id, project, name, data) => OnFileDropped?.Invoke(id, project, name, data);
            _folders.SetConfigJson(ConfigJson);
        }
        // Calling Show and Activate together brings an already open window to the front.
        _folders.Show();
        _folders.Activate();
    }

    /// <summary>
    /// Does nothing until the folders window has been created.
    /// </summary>
    public void SetFoldersData(string foldersJson) => _folders?.SetFoldersRaw(foldersJson);

    public void HideFolders() => _folders?.Hide();

    public bool IsFoldersVisible => _folders is { IsDisposed: false, Visible: true };

    public void SetLoggedOut() => _folders?.SetLoggedOut();
}

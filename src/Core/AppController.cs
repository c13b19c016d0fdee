/*
 * Routes tray commands and hotkey presses to the screenshot, recording and server services, and
 * passes their state back to the tray and windows. The config is loaded once in the constructor
 * and replaced whole by ApplyConfig; a successful sign-in also writes the server URL into it and
 * saves it. Start must run once, after construction: it subscribes every handler, shows the tray,
 * binds and starts hotkeys, then restores the server session in the background and starts the
 * workflow runner. Server calls run as tasks their callers do not await.
 */
using System.Text.Json;
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Core.Services;
using ScreenShh.Platform;

namespace ScreenShh.Core;

/// <summary>
/// Joins the tray, hotkeys and windows to the capture, recording and server services, and keeps
/// the config they read.
/// </summary>
public sealed class AppController
{
    private readonly IHotkeyManager _hotkeys;
    private readonly ITrayIcon _tray;
    private readonly IUiHost _ui;
    private readonly INotifier _notifier;
    private readonly IConfigProvider _configProvider;
    private readonly IAutostart _autostart;
    private readonly IShell _shell;
    private readonly IClipboard _clipboard;
    private readonly ScreenshotService _screenshot;
    private readonly RecordingService _recording;
    private readonly ServerIntegrationService _server;
    private readonly TaskCodexWorkflowRunnerService _runner;
    /// <summary>
    /// Path of the last screenshot or video saved; both services' Saved events write it, so it
    /// holds whichever saved most recently.
    /// </summary>
    private string? _lastSaved;

    public AppConfig Config { get; private set; }

    public event Action? ExitRequested;

    public AppController(IHotkeyManager hotkeys, ITrayIcon tray, IUiHost ui, INotifier notifier,
        IConfigProvider configProvider, IAutostart autostart, IShell shell, IClipboard clipboard,
        ScreenshotService screenshot, RecordingService recording, ServerIntegrationService server,
        TaskCodexWorkflowRunnerService runner)
    {
        _hotkeys = hotkeys; _tray = tray; _ui = ui; _notifier = notifier; _configProvider = configProvider;
        _autostart = autostart; _shell = shell; _clipboard = clipboard; _screenshot = screenshot;
        _recording = recording; _server = server; _runner = runner;
        // Loaded here so Start and every handler read a config from the first call.
        Config = configProvider.Load();
    }

    public void Start()
    {
        _tray.ToggleFloatRequested += _ui.ToggleFloat;
        _tray.CaptureWindowRequested += CaptureWindow;
        _tray.CaptureRegionRequested += CaptureRegion;
        _tray.RecordWindowRequested += ToggleRecordWindow;
        _tray.RecordRegionRequested += ToggleRecordRegion;
        _tray.StopRecordingRequested += StopRecording;
        _tray.ToggleFoldersRequested += ToggleFolders;
        _tray.LoginRequested += ShowLogin;
        // The logout task is discarded so the tray event handler returns at once.
        _tray.LogoutRequested += () => _ = LogoutAsync();
        _tray.OpenSettingsRequested += ShowSettings;
        _tray.OpenFolderRequested += OpenSaveFolder;
        _tray.ExitRequested += Exit;
        _hotkeys.Pressed += OnHotkey;
        _screenshot.Saved += (path, _) => _lastSaved = path;
        _recording.Saved += (path, _) => _lastSaved = path;
        // One recording event updates both the tray and the floating window, so they cannot show
        // different recording states.
        _recording.StateChanged += (recording, mode) => { _tray.SetRecording(recording); _ui.SetRecording(recording, mode); };
        _server.StateChanged += OnServerStateChanged;

        _tray.SetAccent(Config.AccentHue, IsLight(Config));
        _tray.Show();
        ApplyHotkeys();
        // Listening starts only after ApplyHotkeys has bound the combinations from the config.
        _hotkeys.Start();
        ApplyAutostart();
        if (Config.ShowFloatOnStart) _ui.ShowFloat();
        // Not awaited: Start goes on while the session is restored, and the windows get the server
        // state when that task ends.
        _ = RestoreSessionAsync();
        _runner.Start();
    }

    /// <summary>Takes the edited config: saves it, then rebinds hotkeys, autostart and the accent.</summary>
    public void ApplyConfig(AppConfig next)
    {
        // Config is replaced before saving, and the same object is kept, so a later sign-in writes
        // its ServerUrl into this instance.
        Config = next;
        _configProvider.Save(next);
        ApplyHotkeys();
        ApplyAutostart();
        _tray.SetAccent(next.AccentHue, IsLight(next));
    }

    // ---- Captures ----

    public void CaptureWindow() { if (!RefuseWhileRecording()) _screenshot.CaptureWindow(); }
    /// <summary>
    /// Screenshots are refused during a recording, with a Busy notice instead.
    /// </summary>
    public void CaptureRegion() { if (!RefuseWhileRecording()) _screenshot.CaptureRegion(); }
    public void CaptureRegionToClipboard() { if (!RefuseWhileRecording()) _screenshot.CaptureRegionToClipboard(); }
    /// <summary>
    /// Recording commands skip RefuseWhileRecording, so they reach RecordingService while a
    /// recording runs.
    /// </summary>
    public void ToggleRecording() => _recording.Toggle();
    public void ToggleRecordWindow() => _recording.ToggleWindow();
    public void ToggleRecordRegion() => _recording.ToggleRegion();

    public void StopRecording()
    {
        // Toggle on a running recording stops it; the check keeps Exit or the tray's stop command
        // from starting one when idle.
        if (_recording.IsRecording) _recording.Toggle();
    }

    private bool RefuseWhileRecording()
    {
        // True means the caller must not capture.
        if (!_recording.IsRecording) return false;
        _notifier.Notify(NotificationKind.Busy, Strings.BusyRecordingHint);
        return true;
    }

    /// <summary>The last saved file is shown in its folder; before any save, the save folder opens.</summary>
    public void OpenSaveFolder()
    {
        try
        {
            // File.Exists covers a saved file that was moved or deleted since; then the folder
            // opens instead, with an empty SaveDir meaning the Screenshots folder.
            if (_lastSaved is not null && File.Exists(_lastSaved)) _shell.RevealFile(_lastSaved);
            else _shell.OpenFolder(string.IsNullOrWhiteSpace(Config.SaveDir) ? AppPaths.Screenshots : Config.SaveDir);
        }
        catch (Exception ex) { _notifier.Notify(NotificationKind.SaveError, ex.Message); }
    }

    public void ShowSettings() => _ui.ShowSettings();

    public void SuspendHotkeys() => _hotkeys.SetSuspended(true);
    public void ResumeHotkeys() => _hotkeys.SetSuspended(false);

    // ---- Server ----

    /// <summary>Signed out, the login window comes first; an open folders window is hidden.</summary>
    public void ToggleFolders()
    {
        // Signed out, the login window opens instead; a visible folders window is hidden, so the
        // command toggles.
        if (!_server.IsLoggedIn) { ShowLogin(); return; }
        if (_ui.IsFoldersVisible) { _ui.HideFolders(); return; }
        _ui.ShowFolders();
        // Each time the window is shown its data is fetched again.
        RefreshFolders();
    }

    /// <summary>
    /// The login window calls back with URL, login and password; the sign-in task is started and
    /// not awaited.
    /// </summary>
    public void ShowLogin() => _ui.ShowLogin((url, login, password) => _ = DoLoginAsync(url, login, password));

    public async Task DoLoginAsync(string url, string login, string password)
    {
        var result = await _server.LoginAsync(url, login, password);
        // The window gets the outcome first, whether the sign-in failed or succeeded.
        _ui.ShowLoginResult(result.Success, result.ErrorMessage);
        if (!result.Success) return;
        // The URL kept by the server service after sign-in, not the typed text, goes into Config
        // and is saved.
        Config.ServerUrl = _server.ServerUrl;
        _configProvider.Save(Config);
        RefreshFolders();
    }

    public async Task LogoutAsync()
    {
        await _server.LogoutAsync();
    }

    public void RefreshFolders() => _ = RefreshFoldersAsync();

    private async Task RefreshFoldersAsync()
    {
        try
        {
            var folders = await _server.RefreshFoldersAsync();
            // A null result leaves the window's current data as it is; the JSON uses the server
            // client's serializer options.
            if (folders is not null) _ui.SetFoldersData(JsonSerializer.Serialize(folders, WinServerClient.Json));
        }
        catch
        {
            // A failed call that ended the session shows the logged-out state.
            if (!_server.IsLoggedIn) OnServerStateChanged();
        }
    }

    public async Task UploadToFolderAsync(string filePath, string kind, long folderId, string project)
    {
        // The folder and project chosen in the folders window are passed by name to the upload.
        var result = await _server.UploadAsync(filePath, kind, folderId: folderId, project: project);
        if (!result.Success)
        {
            _notifier.Notify(NotificationKind.SaveError, $"{Strings.NotifyUploadErrorTitle}: {result.ErrorMessage}");
            return;
        }
        // The link is copied only when the server returned a non-blank URL.
        if (!string.IsNullOrWhiteSpace(result.Ref?.Url)) _clipboard.SetText(result.Ref!.Url!);
        // Kind "video" reports VideoSaved; any other kind reports ScreenshotSaved.
        _notifier.Notify(kind == "video" ? NotificationKind.VideoSaved : NotificationKind.ScreenshotSaved,
            result.Deduplicated ? Strings.NotifyUploadDeduplicated : Strings.NotifyUploadedLinkCopied);
        // Folders are fetched again after each successful upload.
        RefreshFolders();
    }

    private async Task RestoreSessionAsync()
    {
        // The folders are fetched as after a sign-in, so uploads find their folder.
        try { if (await _server.TryRestoreSession()) RefreshFolders(); }
        catch { /* start signed out */ }
        // Runs whether the restore succeeded, failed or threw, so the windows always get a state.
        OnServerStateChanged();
    }

    private void OnServerStateChanged()
    {
        _ui.SetServerState(_server.IsLoggedIn);
        if (!_server.IsLoggedIn) _ui.SetLoggedOut();
    }

    // ---- Hotkeys, autostart, exit ----

    private void OnHotkey(HotkeyAction action)
    {
        // An action with no case here does nothing.
        switch (action)
        {
            case HotkeyAction.ToggleFloat: _ui.ToggleFloat(); break;
            case HotkeyAction.CaptureWindow: CaptureWindow(); break;
            case HotkeyAction.CaptureRegion: CaptureRegion(); break;
            case HotkeyAction.CaptureRegionClipboard: CaptureRegionToClipboard(); break;
            case HotkeyAction.RecordToggle: ToggleRecording(); break;
        }
    }

    /// <summary>
    /// Binds the five hotkeys; a combination given to several actions is reported, and only the
    /// last of them keeps it.
    /// </summary>
    private void ApplyHotkeys()
    {
        var bindings = HotkeyBindings(Config);
        // Only the first group of repeated non-empty combinations is reported; for example,
        // CaptureRegion and RecordToggle both set to Ctrl+Shift+F2 gives one HotkeyConflict notice
        // showing "Ctrl+Shift+F2".
        var conflict = bindings.Values.Where(h => !h.IsEmpty).GroupBy(h => h).FirstOrDefault(g => g.Count() > 1);
        if (conflict is not null) _notifier.Notify(NotificationKind.HotkeyConflict, conflict.Key.Display);
        _hotkeys.Apply(bindings);
    }

    /// <summary>
    /// Empty or unreadable text parses to an empty Hotkey, so that action is bound to nothing
    /// rather than failing.
    /// </summary>
    public static IReadOnlyDictionary<HotkeyAction, Hotkey> HotkeyBindings(AppConfig config) => new Dictionary<HotkeyAction, Hotkey>
    {
        [HotkeyAction.ToggleFloat] = HotkeyParser.Parse(config.HotkeyToggleFloat),
        [HotkeyAction.CaptureWindow] = HotkeyParser.Parse(config.HotkeyCaptureWindow),
        [HotkeyAction.CaptureRegion] = HotkeyParser.Parse(config.HotkeyCaptureRegion),
        [HotkeyAction.CaptureRegionClipboard] = HotkeyParser.Parse(config.HotkeyCaptureRegionClipboard),
        [HotkeyAction.RecordToggle] = HotkeyParser.Parse(config.HotkeyRecordToggle),
    };

    private void ApplyAutostart()
    {
        try
        {
            // The switch is written only when it differs from the config, and any error leaves the
            // config value saved.
            if (_autostart.IsEnabled() != Config.Autostart) _autostart.SetEnabled(Config.Autostart);
        }
        catch { /* the registry may be unavailable; the setting stays saved */ }
    }

    /// <summary>
    /// Any theme other than "dark", including an empty one, counts as light.
    /// </summary>
    private static bool IsLight(AppConfig config) => !string.Equals(config.Theme, "dark", StringComparison.OrdinalIgnoreCase);

    private void Exit()
    {
        // Runner and hotkeys stop first so no new work starts while a running recording is
        // stopped; then the host is told to exit.
        _runner.Stop();
        _hotkeys.Stop();
        StopRecording();
        ExitRequested?.Invoke();
    }
}

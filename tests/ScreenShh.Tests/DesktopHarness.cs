/*
 * Builds the whole desktop program for tests inside a throwaway app-data home. The constructor
 * first writes a settings file whose SaveDir points at a fresh out folder, then joins the services
 * and AppController as the program does, with ScriptedUi, ScriptedSelector and one Recorded object
 * filling the roles a person and the operating system would. Tests act through Controller,
 * Recorded.Press or ClickTray, then read back what the scripted objects noted. WaitFor pumps the
 * Windows Forms message loop while work finishes on other threads, and Dispose releases the tray,
 * the server client and the temp home in that order.
 */
using System.Text.Json;
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Core.Services;
using ScreenShh.Platform;

namespace ScreenShh.Tests;

/// <summary>
/// The program joined as Program.Main joins it, with the real capture, storage, recorder, config,
/// tray and server classes; only what a person does (picking, dragging, answering the preview) and
/// what leaves the program (notifications, clipboard, shell, hotkey hook, autostart) are scripted.
/// </summary>
public sealed class DesktopHarness : IDisposable
{
    public readonly TempAppData Home = new();
    public readonly string SaveDir;
    public readonly ScriptedUi Ui = new();
    /// <summary>
    /// This one object fills five parameters of the controller and two of each service, so every
    /// notification, clipboard, shell, hotkey and autostart call ends up in Kinds, Log, Bindings or
    /// its flags.
    /// </summary>
    public readonly Recorded Notes = new();
    /// <summary>
    /// Each service receives this object twice, once as region selector and once as window picker,
    /// so Rect decides both kinds of selection.
    /// </summary>
    public readonly ScriptedSelector Selector = new();
    public readonly WinTrayIcon Tray = new();
    public readonly WinServerClient ServerClient = new();
    /// <summary>
    /// The screenshot and recording services share this gate, so a test that takes it with TryEnter
    /// makes their captures answer Busy.
    /// </summary>
    public readonly OperationGate Gate = new();
    public readonly AppController Controller;

    public DesktopHarness(object? settings = null)
    {
        SaveDir = Path.Combine(Home.Root, "out");
        // With no settings this gives the empty object text {}, which the next step checks for.
        var cfg = JsonSerializer.Serialize(settings ?? new { });
        // Called before the write so that the folder holding SettingsFile exists.
        AppPaths.EnsureCreated();
        // Splices SaveDir in right after the opening brace, adding a comma only when other
        // settings follow. For example, {"Autostart":true} becomes
        // {"SaveDir":"…","Autostart":true}, while {} becomes {"SaveDir":"…"}.
        File.WriteAllText(AppPaths.SettingsFile, cfg.Insert(1, $"\"SaveDir\":{JsonSerializer.Serialize(SaveDir)}" + (cfg == "{}" ? "" : ",")));

        // Mono's WindowsFormsSynchronizationContext posts to the thread that made the first one,
        // not always this test's: the program's posts run on the thread pool instead.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(null);
        AppController? controller = null;
        // The services receive this delegate before the controller exists. It reads
        // controller.Config at call time, so later changes such as a test setting
        // Config.FreezeScreen are seen. A call made before controller is assigned would throw
        // NullReferenceException.
        Func<AppConfig> getConfig = () => controller!.Config;
        var server = new ServerIntegrationService(ServerClient, new WinCredentialStore());
        // Both services share the selector, UI, notifier, gate, config delegate and server, but
        // each gets its own WinStorage.
        var screenshot = new ScreenshotService(new WinScreenCapture(), Selector, Selector, new WinStorage(), Ui, Notes, Notes, Gate, getConfig, server);
        var recording = new RecordingService(new WinRecorder(), Selector, Selector, new WinStorage(), Ui, Notes, Notes, Gate, getConfig, server);
        var runner = new TaskCodexWorkflowRunnerService(server, getConfig, new CodexCliExecutor(), new CodexAppServerExecutor(),
            new CodexWorkflowThreadStore(), new CodexWorkflowApiClient());
        controller = new AppController(Notes, Tray, Ui, Notes, new WinConfigProvider(), Notes, Notes, Notes, screenshot, recording, server, runner);
        Controller = controller;
    }

    /// <summary>
    /// Polls every 50 ms and pumps messages between polls, giving up after ms (15 s by default).
    /// The result comes from one last check after the loop, so a condition met just as time runs
    /// out still counts.
    /// </summary>
    public static bool WaitFor(Func<bool> done, int ms = 15000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(50); }
        return done();
    }

    /// <summary>
    /// Returns an empty array while nothing has created the save folder, so tests can assert Empty
    /// without the folder existing.
    /// </summary>
    public string[] Saved() => Directory.Exists(SaveDir) ? Directory.GetFiles(SaveDir) : new string[0];

    /// <summary>
    /// Only searches top-level items that are menu items, which skips separators. Single throws if
    /// the label is missing or appears twice.
    /// </summary>
    public void ClickTray(string label) =>
        Tray.NotifyIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == label).PerformClick();

    public void Dispose()
    {
        Tray.Dispose();
        ServerClient.Dispose();
        Home.Dispose();
    }
}

/// <summary>Answers the preview as a person would, and records what the UI was told.</summary>
public sealed class ScriptedUi : IUiHost
{
    /// <summary>
    /// When null, the preview request is still recorded, but onResult never runs.
    /// </summary>
    public PreviewResult? Answer;
    public readonly List<PreviewRequest> Previews = new();
    public bool IsFloatVisible { get; set; }
    public int FloatToggles;
    public void ShowFloat() => IsFloatVisible = true;
    public void HideFloat() => IsFloatVisible = false;
    public void ToggleFloat() { FloatToggles++; IsFloatVisible = !IsFloatVisible; }
    public void ShowSettings() { }
    /// <summary>
    /// Calls onResult synchronously, so whatever the service does with the answer has finished
    /// before ShowPreview returns. That is why tests can check saved files right after a capture
    /// call.
    /// </summary>
    public void ShowPreview(PreviewRequest request, Action<PreviewResult> onResult)
    {
        Previews.Add(request);
        if (Answer is not null) onResult(Answer);
    }
    public void SetRecording(bool recording, string mode) { }
    public void ShowLogin(Action<string, string, string> onLogin) { }
    public void ShowLoginResult(bool success, string? error) { }
    public string? FoldersJson;
    public bool IsFoldersVisible { get; set; }
    public void ShowFolders() => IsFoldersVisible = true;
    public void SetFoldersData(string foldersJson) => FoldersJson = foldersJson;
    public void HideFolders() => IsFoldersVisible = false;
    public void SetServerState(bool connected) { }
    public void SetLoggedOut() { }
}

/// <summary>Drags the given rectangle or picks the given window, and notes the frozen frame it was shown.</summary>
public sealed class ScriptedSelector : IRegionSelector, IWindowPicker
{
    /// <summary>
    /// Defaults to a 120 by 80 region at (10, 10), the size the screenshot tests expect. Null acts
    /// as a cancelled selection.
    /// </summary>
    public PixelRect? Rect = new PixelRect(10, 10, 120, 80);
    public bool SawFrozenFrame;
    public PixelRect? SelectRegion(string? frozenImagePath)
    {
        // True only if a path was given and that file exists at the moment of selection. Tests
        // later check that the file is gone.
        SawFrozenFrame = frozenImagePath is not null && File.Exists(frozenImagePath);
        return Rect;
    }
    public PixelRect? PickWindow() => Rect;
}

/// <summary>Records notifications, clipboard, shell, hotkey bindings and autostart.</summary>
public sealed class Recorded : INotifier, IClipboard, IShell, IHotkeyManager, IAutostart
{
    public readonly List<NotificationKind> Kinds = new();
    public readonly List<string> Log = new();
    public IReadOnlyDictionary<HotkeyAction, Hotkey>? Bindings;
    public bool Suspended, Autostart;
    public event Action<HotkeyAction>? Pressed;
    /// <summary>
    /// Log entries take the form "Kind: detail", which tests compare exactly, e.g. "HotkeyConflict:
    /// Ctrl+Shift+F2".
    /// </summary>
    public void Notify(NotificationKind kind, string? detail = null) { Kinds.Add(kind); Log.Add($"{kind}: {detail}"); }
    public void SetImageFromFile(string imagePath) => Log.Add("image " + imagePath);
    public void SetText(string text) => Log.Add("text " + text);
    public void OpenFolder(string folderPath) => Log.Add("open " + folderPath);
    public void RevealFile(string filePath) => Log.Add("reveal " + filePath);
    /// <summary>
    /// Keeps only the most recently applied bindings.
    /// </summary>
    public void Apply(IReadOnlyDictionary<HotkeyAction, Hotkey> bindings) => Bindings = bindings;
    public void Start() { }
    public void Stop() { }
    public void SetSuspended(bool suspended) => Suspended = suspended;
    /// <summary>
    /// Raises Pressed synchronously, so the controller's handler runs on the test thread before
    /// Press returns.
    /// </summary>
    public void Press(HotkeyAction action) => Pressed?.Invoke(action);
    public bool IsEnabled() => Autostart;
    public void SetEnabled(bool enabled) => Autostart = enabled;
}

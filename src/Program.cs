/*
 * Starts the tray application. It refuses to run a second instance, then sets up WinForms with
 * per-monitor DPI awareness and a UI synchronization context. It builds the platform adapters,
 * services and AppController by hand and wires WinUiHost callbacks to them. The services exist
 * before the controller, so they read settings through a getConfig lambda that dereferences it
 * lazily. Application.Run pumps messages until ExitRequested disposes the API clients and tray
 * icon and ends the loop.
 */
using System.Runtime.InteropServices;
using ScreenShh.Core;
using ScreenShh.Core.Config;
using ScreenShh.Core.Services;
using ScreenShh.Platform;
using ScreenShh.Platform.WebUi;

namespace ScreenShh;

static class Program
{
    /// Именованный mutex для single-instance. Держим ссылку, чтобы GC не освободил его (mutex
    /// освобождается автоматически при падении процесса — «залипшего» lock-файла не остаётся).
    static Mutex? _mutex;

    [STAThread]
    static void Main()
    {
        // Защита от двойного запуска (повторные хоткеи, два экземпляра трея, всплывающие окна).
        _mutex = new Mutex(initiallyOwned: true, ScreenShh.Config.AppInfo.SingleInstanceMutex, out bool createdNew);
        if (!createdNew)
        {
            // Уже запущен — выходим молча (второй экземпляр не создаёт второй значок в трее).
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor v2 DPI awareness is requested only on Win32NT platforms, before any window
        // is created.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) Platform.Native.NativeMethods.SetProcessDpiAwarenessContext(Platform.Native.NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        // This is set before anything is started, so any component whose Start runs on this thread
        // and captures SynchronizationContext.Current (WinHotkeyManager, WinRecorder) posts its
        // events back to the UI thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        // Встроенный ffmpeg из бандла кладём в AppData, чтобы рядом с exe ничего не было.
        BundleExtractor.EnsureExtracted();

        var config = new WinConfigProvider();

        // Консоль отладки: если включена в настройках «ffmpeg / Отладка» —
        // поднимаем её на старте, чтобы видеть полный вывод ffmpeg (включая падения).
        try {
            // Load already falls back to defaults on errors, so this catch mainly guards
            // DebugLog.Open.
            var startCfg = config.Load();
            if (startCfg.ShowDebugWindow) DebugLog.Open();
        } catch { /* не мешаем старту */ }
        var capture = new WinScreenCapture();
        var selector = new WinRegionSelector();
        var picker = new WinWindowPicker();
        var hotkeys = new WinHotkeyManager();
        var tray = new WinTrayIcon();
        var clipboard = new WinClipboard();
        var storage = new WinStorage();
        var recorder = new WinRecorder();
        var autostart = new WinAutostart();
        var shell = new WinShell();
        var uiHost = new WinUiHost();
        var notifier = new WinNotifier(tray.NotifyIcon);

        // --- Интеграция с сервером ---
        var cred = new WinCredentialStore();
        var serverClient = new WinServerClient();
        var serverIntegration = new ServerIntegrationService(
            serverClient, cred);

        AppController? controller = null;
        // This may be called only after controller is assigned below; a call during service
        // construction would hit a null reference.
        Func<AppConfig> getConfig = () => controller!.Config;
        // The screenshot and recording services share one OperationGate.
        var gate = new OperationGate();

        var screenshot = new ScreenshotService(capture, selector, picker, storage, uiHost,
            clipboard, notifier, gate, getConfig, serverIntegration);
        var recording = new RecordingService(recorder, selector, picker, storage, uiHost,
            clipboard, notifier, gate, getConfig, serverIntegration);

        // Инфраструктура Runner
        var codexCli = new CodexCliExecutor();
        var codexApp = new CodexAppServerExecutor();
        var codexThreadStore = new CodexWorkflowThreadStore();
        var codexWorkflowApi = new CodexWorkflowApiClient();
        var runnerService = new TaskCodexWorkflowRunnerService(
            serverIntegration, getConfig, codexCli, codexApp, codexThreadStore, codexWorkflowApi);

        controller = new AppController(hotkeys, tray, uiHost, notifier, config, autostart, shell, clipboard, screenshot, recording, serverIntegration, runnerService);

        // Мост UI → домен.
        uiHost.GetConfig = getConfig;
        uiHost.OnAction = name => DispatchUiAction(controller, name);
        uiHost.OnSettingsSaved = json => ApplySettings(controller, config, uiHost, json);
        // Dragging the floating button saves the whole config at once, not just its position.
        uiHost.OnFloatMoved = (x, y) => { controller.Config.FloatX = x; controller.Config.FloatY = y; config.Save(controller.Config); };
        uiHost.OnLoginRequested = (url, login, password) => controller.DoLoginAsync(url, login, password);
        uiHost.OnRefreshFolders = () => controller.RefreshFolders();
        uiHost.OnFileDropped = (folderId, project, fileName, fileData) =>
            _ = HandleFileDrop(controller, serverIntegration, folderId, project, fileName, fileData);

        controller.ExitRequested += () =>
        {
            codexWorkflowApi.Dispose();
            serverClient.Dispose();
            tray.Dispose();
            Application.Exit();
        };
        controller.Start();
        Application.Run();
        GC.KeepAlive(_mutex);
    }

    /// <summary>
    /// Maps the action names sent by the web UI to controller calls; unknown names are ignored.
    /// </summary>
    static void DispatchUiAction(AppController c, string name)
    {
        switch (name)
        {
            case "captureWindow": c.CaptureWindow(); break;
            case "captureRegion": c.CaptureRegion(); break;
            case "recordToggle":  c.ToggleRecording(); break;
            case "recordWindow":  c.ToggleRecordWindow(); break;
            case "recordRegion":  c.ToggleRecordRegion(); break;
            case "stopRecording": c.StopRecording(); break;
            case "openFolder":    c.OpenSaveFolder(); break;
            case "openSettings":  c.ShowSettings(); break;
            case "toggleFolders": c.ToggleFolders(); break;
            case "hotkeyCaptureStart": c.SuspendHotkeys(); break;
            case "hotkeyCaptureEnd":   c.ResumeHotkeys(); break;
        }
    }

    static void ApplySettings(AppController c, WinConfigProvider config, WinUiHost uiHost, string json)
    {
        try
        {
            // Property names are matched ignoring case. The parsed object replaces the current
            // config as a whole, except for the floating button position, which is copied from the
            // old one.
            var next = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(json, JsonOpts);
            if (next is null) return;
            next.FloatX = c.Config.FloatX; // позиция плавающей кнопки не задаётся настройками
            next.FloatY = c.Config.FloatY;
            c.ApplyConfig(next);
            uiHost.RefreshConfig();
            // Окно отладки можно поднять/скрыть без перезапуска.
            DebugLog.SetVisible(next.ShowDebugWindow);
        }
        catch { /* невалидный JSON от UI: молча игнорируем */ }
    }

    /// <summary>
    /// Writes a dropped file, sent as base64, to the temp folder and uploads it to the chosen
    /// server folder. Every error is swallowed, because the caller discards the returned task.
    /// </summary>
    static async Task HandleFileDrop(AppController controller, ServerIntegrationService server,
        string folderId, string project, string fileName, string fileData)
    {
        try
        {
            var tempDir = ScreenShh.Config.AppPaths.Temp;
            // GetFileName strips any directory part, so "..\a.png" still lands in Temp as
            // drop_a.png. Two drops with the same name share one path.
            var tempPath = Path.Combine(tempDir, $"drop_{Path.GetFileName(fileName)}");
            var data = Convert.FromBase64String(fileData);
            await File.WriteAllBytesAsync(tempPath, data);

            var mediaType = IsVideoFile(fileName) ? "video" : "screenshot";
            // A folder id that is not a valid long, such as "" or "abc", becomes 0.
            long.TryParse(folderId, out var folderIdLong);

            await controller.UploadToFolderAsync(tempPath, mediaType, folderIdLong, project);

            // The temp copy is deleted only after the upload returns; if the upload throws, the
            // outer catch leaves the file in place.
            try { File.Delete(tempPath); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Chooses the media type by extension alone, ignoring case. "Clip.MOV" is a video; any other
    /// name, including one with no extension, counts as a screenshot.
    /// </summary>
    static bool IsVideoFile(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".mp4" or ".avi" or ".webm" or ".mov" or ".mkv";
    }

    /// <summary>
    /// Only ApplySettings uses these options; unlike WinConfigProvider's, they do not indent
    /// output.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}

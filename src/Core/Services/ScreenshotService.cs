/*
 * Takes screenshots of a picked window or a selected region, and either copies them to the
 * clipboard or runs them through preview, save, clipboard and an optional upload. Each public
 * capture method takes the shared OperationGate and hides the floating UI while choosing and
 * capturing. It then restores that UI and releases the gate before any preview or saving begins.
 * FinishImage shows the preview or accepts defaults, and OnPreviewResult writes the final file,
 * raises Saved and starts a fire-and-forget upload. Each path that produces a capture ends by
 * passing its temp image to DeleteTemp.
 */
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;

namespace ScreenShh.Core.Services;

/// <summary>
/// Скриншоты: «окно» и «область» (через окно выбора, см. AcquireRegion).
/// Включает поток «выбрать → захватить → предпросмотр → сохранить».
/// </summary>
public sealed class ScreenshotService
{
    private readonly IScreenCapture _capture;
    private readonly IRegionSelector _region;
    private readonly IWindowPicker _picker;
    private readonly IStorage _storage;
    private readonly IUiHost _ui;
    private readonly IClipboard _clipboard;
    private readonly INotifier _notifier;
    private readonly OperationGate _gate;
    private readonly Func<AppConfig> _getConfig;
    /// <summary>
    /// When null, default-folder lookups return nothing and uploads are skipped.
    /// </summary>
    private readonly ServerIntegrationService? _server;

    /// <summary>Вызывается после успешного сохранения скриншота: аргументы — путь и тип ("screenshot").</summary>
    public event Action<string, string>? Saved;

    public ScreenshotService(IScreenCapture capture, IRegionSelector region, IWindowPicker picker,
        IStorage storage, IUiHost ui, IClipboard clipboard, INotifier notifier,
        OperationGate gate, Func<AppConfig> getConfig,
        ServerIntegrationService? server = null)
    {
        _capture = capture; _region = region; _picker = picker; _storage = storage;
        _ui = ui; _clipboard = clipboard; _notifier = notifier; _gate = gate;
        _getConfig = getConfig;
        _server = server;
    }

    public void CaptureWindow()
    {
        // A busy gate reports Busy and does nothing else.
        if (!_gate.TryEnter()) { _notifier.Notify(NotificationKind.Busy, null); return; }
        // Read before hiding, so the floating window is shown again only if it was visible
        // beforehand.
        var floatWasVisible = _ui.IsFloatVisible;
        CaptureResult? cap;
        try
        {
            _ui.HideFloat();
            var target = _picker.PickWindow();
            // A cancelled pick leaves cap null, and the method returns after the UI is restored.
            cap = target is not null ? _capture.CaptureRegion(target.Value) : null;
        }
        finally
        {
            // Restored and released even when picking or capture throws.
            if (floatWasVisible) _ui.ShowFloat();
            _gate.Exit();
        }
        // FinishImage runs outside the gate, which covers only picking and capturing.
        if (cap is null) return;
        FinishImage(cap);
    }

    public void CaptureRegion()
    {
        // Same sequence as CaptureWindow, with the area coming from AcquireRegion and the current
        // config.
        if (!_gate.TryEnter()) { _notifier.Notify(NotificationKind.Busy, null); return; }
        var floatWasVisible = _ui.IsFloatVisible;
        CaptureResult? cap;
        try
        {
            _ui.HideFloat();
            cap = AcquireRegion(_getConfig());
        }
        finally
        {
            if (floatWasVisible) _ui.ShowFloat();
            _gate.Exit();
        }
        if (cap is null) return;
        FinishImage(cap);
    }

    /// <summary>«Область в буфер» — тот же поток выбора, но в буфер обмена
    /// (предпросмотра и записи в папку нет).</summary>
    public void CaptureRegionToClipboard()
    {
        // Gate and floating-UI handling match CaptureRegion; only the last step differs, copying
        // instead of previewing and saving.
        if (!_gate.TryEnter()) { _notifier.Notify(NotificationKind.Busy, null); return; }
        var floatWasVisible = _ui.IsFloatVisible;
        CaptureResult? cap;
        try
        {
            _ui.HideFloat();
            cap = AcquireRegion(_getConfig());
        }
        finally
        {
            if (floatWasVisible) _ui.ShowFloat();
            _gate.Exit();
        }
        if (cap is null) return;
        CopyImageToClipboard(cap);
    }

    /// <summary>
    /// Общий старт области: если включена заморозка экрана, сначала
    /// снимается полный виртуальный рабочий стол, затем окно выбора
    /// рисуется поверх него (на экран выбора выводится ИМЕННО этот
    /// снимок). Выбрали — вырезаем область из того же снимка (точно тот
    /// кадр, который показывался); без заморозки окно выбора рисуется
    /// поверх живого экрана и область захватывается обычным способом.
    /// </summary>
    private CaptureResult? AcquireRegion(AppConfig cfg)
    {
        // frozen stays null when FreezeScreen is off, so SelectRegion gets null as its background
        // and the region is captured live.
        CaptureResult? frozen = null;
        if (cfg.FreezeScreen) frozen = _capture.CaptureFullVirtualScreen();
        try
        {
            var area = _region.SelectRegion(frozen?.TempImagePath);
            if (area is null || area.Value.IsEmpty) return null;
            // In the frozen case the rectangle is cut from the same snapshot the user saw, so
            // changes on screen after selection started do not show up.
            return frozen is not null
                ? _capture.CaptureRegionFromImage(frozen.TempImagePath, area.Value)
                : _capture.CaptureRegion(area.Value);
        }
        finally
        {
            // The full-screen snapshot is deleted in every outcome, including cancel and
            // exceptions.
            if (frozen is not null) _storage.DeleteTemp(frozen.TempImagePath);
        }
    }

    private void CopyImageToClipboard(CaptureResult cap)
    {
        // Clipboard errors become SaveError notifications, and the temp image is deleted either
        // way because nothing is written to the save folder.
        try
        {
            _clipboard.SetImageFromFile(cap.TempImagePath);
            _notifier.Notify(NotificationKind.ScreenshotCopied, null);
        }
        catch (Exception ex) { _notifier.Notify(NotificationKind.SaveError, ex.Message); }
        finally { _storage.DeleteTemp(cap.TempImagePath); }
    }

    private void FinishImage(CaptureResult cap)
    {
        // The same cfg snapshot is passed through the preview, so settings changed while the
        // preview is open do not affect this save.
        var cfg = _getConfig();
        var defaultFormat = NameBuilder.ParseFormat(cfg.Format);
        var suggestedName = NameBuilder.ScreenshotName(DateTime.Now);

        // Looked up before the preview so the preview can show where an upload would go.
        var defFolder = GetDefaultFolderForKind("screenshot");

        if (cfg.ShowPreview)
        {
            var request = new PreviewRequest(cap.TempImagePath, suggestedName,
                defaultFormat, isVideo: false, width: cap.Width, height: cap.Height)
            { DefaultServerFolder = defFolder };
            // With preview on, the save continues when the UI invokes the callback; otherwise an
            // accepted choice with the default format and name, no upload request and no
            // description is used at once.
            _ui.ShowPreview(request, choice => OnPreviewResult(choice, cap, cfg, defaultFormat, suggestedName));
        }
        else
        {
            OnPreviewResult(
                new PreviewResult(true, defaultFormat, suggestedName, false, null),
                cap, cfg, defaultFormat, suggestedName);
        }
    }

    private DefaultFolderInfo? GetDefaultFolderForKind(string kind)
    {
        // Returns null when not logged in, when no folder is marked for the kind, when the id is
        // not a long, or when the id is not cached.
        if (_server?.IsLoggedIn != true) return null;
        var fidStr = _server.FindDefaultFolder(kind);
        if (fidStr == null) return null;
        if (!long.TryParse(fidStr, out var fid)) return null;
        var folder = _server.Folders.FirstOrDefault(x => x.Id == fid);
        if (folder == null) return null;
        return new DefaultFolderInfo { Id = fid, Project = folder.Project, Name = folder.Name };
    }

    private void OnPreviewResult(PreviewResult choice, CaptureResult cap, AppConfig cfg,
        ImageFormat defaultFormat, string suggestedName)
    {
        try
        {
            // A rejected choice deletes the temp image and saves nothing.
            if (!choice.Accepted) { _storage.DeleteTemp(cap.TempImagePath); return; }

            // Saving is refused when ffmpeg is unavailable, and the storage's error text is
            // reported.
            if (!_storage.IsFfmpegAvailable(out var error))
            {
                _notifier.Notify(NotificationKind.FfmpegNotFound, error);
                _storage.DeleteTemp(cap.TempImagePath);
                return;
            }

            var dir = ResolveSaveDir(cfg);
            var name = string.IsNullOrWhiteSpace(choice.FileName) ? suggestedName : choice.FileName;
            // The chosen format sets both the extension through ImagePath and the encoding in
            // SaveImage; JpgQuality is passed for every format.
            var target = NameBuilder.ImagePath(dir, name, choice.Format);
            var saved = _storage.SaveImage(cap.TempImagePath, choice.Format, cfg.JpgQuality, target);

            // Буфер обмена — «простой, стабильный, без впечатывания в битмап».
            _clipboard.SetImageFromFile(saved);
            if (cfg.CopyPathAfterSave) _clipboard.SetText(saved);

            _notifier.Notify(NotificationKind.ScreenshotSaved, saved);
            Saved?.Invoke(saved, "screenshot");
            // Fire-and-forget; after a successful upload with a link, the link is set on the
            // clipboard after the image or path.
            _ = UploadToServerAsync(saved, "screenshot", choice);
        }
        catch (Exception ex) { _notifier.Notify(NotificationKind.SaveError, ex.Message); }
        finally { _storage.DeleteTemp(cap.TempImagePath); }
    }

    /// <summary>
    /// An empty or whitespace SaveDir falls back to AppPaths.Screenshots.
    /// </summary>
    private static string ResolveSaveDir(AppConfig cfg) =>
        string.IsNullOrWhiteSpace(cfg.SaveDir) ? AppPaths.Screenshots : cfg.SaveDir;

    private async Task UploadToServerAsync(string filePath, string kind, PreviewResult choice)
    {
        // Reports like the video upload, but a success uses the ScreenshotSaved notification kind.
        if (_server?.IsLoggedIn != true) return;
        var folder = ResolveUploadFolder(kind, uploadExplicit: choice.UploadToServer);
        if (folder == null) return;

        var r = await _server.UploadAsync(filePath, kind,
            description: choice.Description,
            folderId: folder.Id, project: folder.Project);
        if (r.Success && !string.IsNullOrWhiteSpace(r.Ref?.Url))
        {
            _clipboard.SetText(r.Ref.Url);
            _notifier.Notify(NotificationKind.ScreenshotSaved, Strings.NotifyUploadedLinkCopied);
        }
        else if (!r.Success)
        {
            _notifier.Notify(NotificationKind.SaveError, r.ErrorMessage ?? Strings.NotifyUploadErrorTitle);
        }
    }

    /// <summary>Папка по умолчанию для вида, иначе (только по явной просьбе) фоллбек «Главная» или первая папка.</summary>
    private DefaultFolderInfo? ResolveUploadFolder(string kind, bool uploadExplicit)
    {
        var target = GetDefaultFolderForKind(kind);
        if (target != null) return target;

        // Example: with no default screenshot folder, UploadToServer true, and a fallback of "7"
        // that is not cached, the result is Id 7 with an empty project and name.
        if (_server == null || !uploadExplicit) return null;
        var fb = _server.FindFallbackFolder();
        if (fb == null) return null;
        if (!long.TryParse(fb, out var fbId)) return null;
        var fbFolder = _server.Folders.FirstOrDefault(x => x.Id == fbId);
        return new DefaultFolderInfo { Id = fbId, Project = fbFolder?.Project ?? "", Name = fbFolder?.Name ?? "" };
    }
}

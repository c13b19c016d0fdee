/*
 * Starts and stops screen recordings of a selected region or window, and turns each finished
 * recording into a saved video file that may also be uploaded. A toggle call either stops the
 * running recording or picks an area and starts the recorder. The recorder's Stopped and Failed
 * events, subscribed in the constructor, drive everything after that. On stop, the temp video goes
 * through an optional preview, is saved to the target folder, is announced through Saved, and is
 * handed to a fire-and-forget upload when a server session exists. The shared OperationGate keeps
 * area selection and preview from overlapping with another operation.
 */
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;

namespace ScreenShh.Core.Services;

public sealed class RecordingService
{
    private readonly IRecorder _recorder;
    private readonly IRegionSelector _region;
    private readonly IWindowPicker _picker;
    private readonly IStorage _storage;
    private readonly IUiHost _ui;
    private readonly IClipboard _clipboard;
    private readonly INotifier _notifier;
    private readonly OperationGate _gate;
    private readonly Func<AppConfig> _getConfig;
    private readonly ServerIntegrationService? _server;
    /// <summary>
    /// Mode label, "region" or "window", set before each start and passed with every StateChanged
    /// so listeners know which kind of recording changed.
    /// </summary>
    private string _mode = "region";

    /// <summary>
    /// Raised with true and the mode when recording starts, and with false and the mode when the
    /// recorder reports a stop or a failure.
    /// </summary>
    public event Action<bool, string>? StateChanged;
    public event Action<string, string>? Saved;

    public RecordingService(IRecorder recorder, IRegionSelector region, IWindowPicker picker,
        IStorage storage, IUiHost ui, IClipboard clipboard, INotifier notifier,
        OperationGate gate, Func<AppConfig> getConfig,
        ServerIntegrationService? server = null)
    {
        _recorder = recorder; _region = region; _picker = picker; _storage = storage;
        _ui = ui; _clipboard = clipboard; _notifier = notifier; _gate = gate; _getConfig = getConfig;
        _server = server;
        // Subscribed once for the service's lifetime; the save flow runs in these handlers, not in
        // Stop.
        _recorder.Stopped += OnStopped;
        _recorder.Failed += OnFailed;
    }

    public bool IsRecording => _recorder.IsRecording;

    /// <summary>Горячая клавиша — как раньше: запись области.</summary>
    public void Toggle() => ToggleRegion();

    /// <summary>Запись выбранной области.</summary>
    public void ToggleRegion()
    {
        // A second call while recording stops it instead of starting another, so the same hotkey
        // both starts and stops.
        if (_recorder.IsRecording) { Stop(); return; }
        _mode = "region";
        StartWith(() => _region.SelectRegion(null));
    }

    /// <summary>Запись выбранного окна.</summary>
    public void ToggleWindow()
    {
        if (_recorder.IsRecording) { Stop(); return; }
        _mode = "window";
        StartWith(() => _picker.PickWindow());
    }

    private void StartWith(Func<PixelRect?> select)
    {
        // The ffmpeg check comes before the gate, so a missing encoder is reported without taking
        // the gate.
        if (!_storage.IsFfmpegAvailable(out var error))
        {
            _notifier.Notify(NotificationKind.FfmpegNotFound, error);
            return;
        }
        // The gate is held only while the area is chosen and the recorder starts; finally releases
        // it even on cancel, so the gate stays free while the recording runs.
        if (!_gate.TryEnter())
        {
            _notifier.Notify(NotificationKind.Busy, null);
            return;
        }
        try
        {
            var area = select();
            // A cancelled or zero-size selection ends here silently, and no StateChanged is
            // raised.
            if (area is null || area.Value.IsEmpty) return;
            // Config is read fresh on each start, so changed settings apply to the next recording.
            var cfg = _getConfig();
            var audio = ResolveAudio(cfg);
            _recorder.Start(area.Value, cfg.Fps, cfg.VideoQuality, audio, cfg.VideoFormat);
            _notifier.Notify(NotificationKind.RecordingStarted, null);
            StateChanged?.Invoke(true, _mode);
        }
        finally { _gate.Exit(); }
    }

    private void Stop() => _recorder.Stop();

    private void OnStopped(RecordingResult result)
    {
        StateChanged?.Invoke(false, _mode);
        _notifier.Notify(NotificationKind.RecordingStopped, null);

        var cfg = _getConfig();
        var suggested = NameBuilder.VideoName(DateTime.Now);
        var defFolder = GetDefaultFolderForKind("video");

        // If the gate is busy or preview is off, the video is saved at once under the suggested
        // name; otherwise the gate taken here is released only inside the preview callback.
        if (cfg.ShowPreview && _gate.TryEnter())
        {
            // Width and height are 0 for video; the file extension comes later from
            // cfg.VideoFormat, not from the Png format in the request.
            var request = new PreviewRequest(result.TempVideoPath, suggested, ImageFormat.Png,
                isVideo: true, width: 0, height: 0) { DefaultServerFolder = defFolder };
            _ui.ShowPreview(request, choice =>
            {
                try
                {
                    // A rejected preview deletes the temp video and saves nothing.
                    if (!choice.Accepted) { _storage.DeleteTemp(result.TempVideoPath); return; }
                    FinishVideoSave(result, cfg, suggested, choice);
                }
                finally { _gate.Exit(); }
            });
        }
        else
        {
            // The built-in choice is accepted, uses the suggested name, does not ask for an upload
            // and has no description, so an upload happens only if a default video folder exists.
            FinishVideoSave(result, cfg, suggested, new PreviewResult(true, ImageFormat.Png, suggested, false, null));
        }
    }

    /// <summary>
    /// Returns null when not logged in, when no folder is marked for the kind, when the id does not
    /// parse as a long, or when the id is not in the cached list. Example: "42" with folder 42
    /// cached gives Id 42 with that folder's project and name.
    /// </summary>
    private DefaultFolderInfo? GetDefaultFolderForKind(string kind)
    {
        if (_server?.IsLoggedIn != true) return null;
        var fidStr = _server.FindDefaultFolder(kind);
        if (fidStr == null) return null;
        if (!long.TryParse(fidStr, out var fid)) return null;
        var folder = _server.Folders.FirstOrDefault(x => x.Id == fid);
        if (folder == null) return null;
        return new DefaultFolderInfo { Id = fid, Project = folder.Project, Name = folder.Name };
    }

    /// <summary>
    /// DeleteTemp on the temp path runs in finally after both success and failure. Save errors
    /// become a SaveError notification and do not propagate into the recorder's event.
    /// </summary>
    private void FinishVideoSave(RecordingResult result, AppConfig cfg, string suggested, PreviewResult choice)
    {
        try
        {
            // An empty or whitespace SaveDir falls back to AppPaths.Videos, and an empty name from
            // the preview falls back to the timestamped suggestion.
            var dir = string.IsNullOrWhiteSpace(cfg.SaveDir) ? AppPaths.Videos : cfg.SaveDir;
            var name = string.IsNullOrWhiteSpace(choice.FileName) ? suggested : choice.FileName;
            var target = NameBuilder.VideoPath(dir, name, cfg.VideoFormat);
            var saved = _storage.SaveVideo(result.TempVideoPath, target);
            _notifier.Notify(NotificationKind.VideoSaved, saved);
            Saved?.Invoke(saved, "video");
            // Not awaited; the upload reports its outcome through the clipboard and notifications.
            _ = UploadToServerAsync(saved, "video", choice);
        }
        catch (Exception ex) { _notifier.Notify(NotificationKind.SaveError, ex.Message); }
        finally { _storage.DeleteTemp(result.TempVideoPath); }
    }

    private async Task UploadToServerAsync(string filePath, string kind, PreviewResult choice)
    {
        // Does nothing unless logged in and a folder resolves. A success with a URL copies the
        // link, a success without a URL stays silent, and a failure reports the server message or
        // a generic title.
        if (_server?.IsLoggedIn != true) return;
        var folder = ResolveUploadFolder(kind, uploadExplicit: choice.UploadToServer);
        if (folder == null) return;

        var r = await _server.UploadAsync(filePath, kind,
            description: choice.Description,
            folderId: folder.Id, project: folder.Project);
        if (r.Success && !string.IsNullOrWhiteSpace(r.Ref?.Url))
        {
            _clipboard.SetText(r.Ref.Url);
            _notifier.Notify(NotificationKind.VideoSaved, Strings.NotifyUploadedLinkCopied);
        }
        else if (!r.Success)
        {
            _notifier.Notify(NotificationKind.SaveError, r.ErrorMessage ?? Strings.NotifyUploadErrorTitle);
        }
    }

    private DefaultFolderInfo? ResolveUploadFolder(string kind, bool uploadExplicit)
    {
        // The default folder for the kind wins. The fallback folder is used only when the choice
        // explicitly asked for an upload.
        var target = GetDefaultFolderForKind(kind);
        if (target != null) return target;

        // The fallback applies only when the choice asked for an upload.
        if (_server == null || !uploadExplicit) return null;
        var fb = _server.FindFallbackFolder();
        if (fb == null) return null;
        if (!long.TryParse(fb, out var fbId)) return null;
        var fbFolder = _server.Folders.FirstOrDefault(x => x.Id == fbId);
        // The fallback id may be missing from the cache, in which case project and name are empty
        // strings.
        return new DefaultFolderInfo { Id = fbId, Project = fbFolder?.Project ?? "", Name = fbFolder?.Name ?? "" };
    }

    /// <summary>
    /// A recorder failure resets listeners to not-recording and reports the error text.
    /// </summary>
    private void OnFailed(string error)
    {
        StateChanged?.Invoke(false, _mode);
        _notifier.Notify(NotificationKind.SaveError, error);
    }

    private static AudioSource ResolveAudio(AppConfig cfg)
    {
        // Audio is off unless RecordAudio is set. The source is matched case-insensitively, so
        // "Mic" gives Mic, while null or an unknown value such as "line" gives None.
        if (!cfg.RecordAudio) return AudioSource.None;
        return cfg.AudioSource?.ToLowerInvariant() switch
        {
            "mic" => AudioSource.Mic,
            "system" => AudioSource.System,
            "both" => AudioSource.Both,
            _ => AudioSource.None,
        };
    }
}

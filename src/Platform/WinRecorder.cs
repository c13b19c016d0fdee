using System.Diagnostics;
using ScreenShh.Abstraction;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform;

/// Запись region/window/fullscreen в обёртку через ffmpeg gdigrab. Выходной контейнер задаётся.
public sealed class WinRecorder : IRecorder
{
    Process? _proc;
    SynchronizationContext? _ui;

    public bool IsRecording => _proc != null && !_proc.HasExited;

    public event Action<RecordingResult>? Stopped;
    public event Action<string>? Failed;

    public void Start(PixelRect region, int fps, int quality, AudioSource audio, string container)
    {
        if (IsRecording) return;
        _ui = SynchronizationContext.Current;

        // An empty container falls back to mp4; the extension also picks the output format in the
        // ffmpeg arguments.
        var ext = string.IsNullOrWhiteSpace(container) ? "mp4" : container.ToLowerInvariant();
        Config.AppPaths.EnsureCreated();
        var tempPath = Path.Combine(Config.AppPaths.Temp, $"rec_{Guid.NewGuid():N}.{ext}");

        var gdi = Config.FfmpegConfig.RegionArgs(region.X, region.Y, region.Width, region.Height);
        var audioIn = Config.FfmpegConfig.AudioInput(AudioName(audio));
        // Kept so the result can say whether the file has an audio track; an empty audio input
        // means video only.
        var hasAudio = !string.IsNullOrEmpty(audioIn);
        var args = Config.FfmpegConfig.RecordArgs(fps, quality, gdi, audioIn, tempPath, ext);

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Config.AppPaths.ResolveFfmpeg(),
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true
            };
            _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _proc.Exited += (sender, _) => OnProcExited((Process)sender!, tempPath, hasAudio);
            // ffmpeg's output, crashes included, is shown in the debug window.
            _proc.ErrorDataReceived += (_, e) => { if (e.Data is { } line) Post(() => WebUi.DebugLog.Write(line)); };
            _proc.Start();
            // stderr must be drained asynchronously; if it is not read, ffmpeg can block once the
            // pipe buffer fills.
            _proc.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            _proc = null;
            // The failure is posted rather than raised, so callers always get the error as an
            // event, even from the UI thread.
            Post(() => Failed?.Invoke("Не удалось запустить запись: " + ex.Message));
        }
    }

    public void Stop()
    {
        if (!IsRecording) return;
        try
        {
            // Writing "q" to stdin asks ffmpeg to finish cleanly and close the container; killing
            // it usually leaves a file that cannot be played.
            _proc!.StandardInput.Write("q");
            _proc.StandardInput.Flush();
        }
        catch
        {
            // The process is killed only if stdin cannot be written.
            try { _proc?.Kill(); } catch { /* ignore */ }
        }
    }

    void OnProcExited(Process p, string temp, bool audio)
    {
        // Runs on a thread-pool thread, possibly after the next recording has started: it ends only
        // its own process and file, and events are posted to the UI thread.
        if (_proc == p) _proc = null;
        var code = p.ExitCode;
        p.Dispose();

        // A zero-length file counts as a failure, and the ffmpeg exit code is included in the
        // message.
        if (File.Exists(temp) && new FileInfo(temp).Length > 0)
            Post(() => Stopped?.Invoke(new RecordingResult(temp, audio)));
        else
            Post(() => Failed?.Invoke("Запись не создана (код ffmpeg: " + code + ")"));
    }

    void Post(Action action)
    {
        if (_ui != null) _ui.Post(_ => action(), null);
        else action();
    }

    static string AudioName(AudioSource a) => a switch
    {
        AudioSource.Mic => "mic",
        AudioSource.System => "system",
        AudioSource.Both => "both",
        _ => "none"
    };
}

using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

/// <summary>
/// Screen video recorder; Stopped and Failed are raised on the thread that called Start.
/// </summary>
public interface IRecorder
{
    bool IsRecording { get; }
    event Action<RecordingResult>? Stopped;
    event Action<string>? Failed;
    void Start(PixelRect region, int fps, int quality, AudioSource audio, string container);
    void Stop();
}

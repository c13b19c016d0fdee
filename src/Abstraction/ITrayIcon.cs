/*
 * Tray icon contract with one parameterless event per menu command, plus show, hide, a
 * recording-state switch and an accent colour given as a hue and a light flag.
 */
namespace ScreenShh.Abstraction;

public interface ITrayIcon
{
    event Action ToggleFloatRequested;
    event Action CaptureWindowRequested;
    event Action CaptureRegionRequested;
    event Action RecordWindowRequested;
    event Action RecordRegionRequested;
    event Action OpenSettingsRequested;
    event Action OpenFolderRequested;
    event Action ExitRequested;
    event Action StopRecordingRequested;
    event Action ToggleFoldersRequested;
    event Action LoginRequested;
    event Action LogoutRequested;
    void Show();
    void Hide();
    void SetRecording(bool recording);
    void SetAccent(int hue, bool isLight);
}

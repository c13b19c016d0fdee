/*
 * Window-level UI contract covering the floating panel, settings, a preview with a result
 * callback, recording state, a login dialog, and a server folders view fed as a JSON string.
 */
using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

public interface IUiHost
{
    void ShowFloat();
    void HideFloat();
    void ToggleFloat();
    bool IsFloatVisible { get; }

    void ShowSettings();
    void ShowPreview(PreviewRequest request, Action<PreviewResult> onResult);

    void SetRecording(bool recording, string mode);

    void ShowLogin(Action<string, string, string> onLogin);
    void ShowLoginResult(bool success, string? error);
    void ShowFolders();
    void SetFoldersData(string foldersJson);
    void HideFolders();
    bool IsFoldersVisible { get; }
    void SetServerState(bool connected);
    void SetLoggedOut();
}

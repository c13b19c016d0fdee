/*
 * Shows notifications as a tray-icon balloon tip for three seconds. Map picks a localized title,
 * body and icon for each NotificationKind. It uses the detail text as the body, or a built-in hint
 * for some kinds when detail is empty. Unknown kinds get the app name as their title.
 */
using System.Windows.Forms;
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform;

/// Уведомления через подсказку иконки трея.
public sealed class WinNotifier : INotifier
{
    readonly NotifyIcon _icon;

    public WinNotifier(NotifyIcon icon) => _icon = icon;

    public void Notify(NotificationKind kind, string? detail = null)
    {
        var (title, text, icon) = Map(kind, detail ?? "");
        // ShowBalloonTip rejects empty text, so an empty body takes the title; RecordingStarted,
        // for example, shows its title as both title and text.
        if (string.IsNullOrEmpty(text)) text = title;
        // If the title is empty too, the app's display name fills it.
        if (string.IsNullOrEmpty(title)) title = AppInfo.DisplayName;
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        _icon.BalloonTipIcon = icon;
        _icon.ShowBalloonTip(3000);
    }

    /// <summary>
    /// For HotkeyConflict with detail "Ctrl+1", the body is the conflict hint followed by "
    /// (Ctrl+1)"; with no detail it is the hint alone.
    /// </summary>
    static (string title, string text, ToolTipIcon icon) Map(NotificationKind kind, string detail)
        => kind switch
        {
            NotificationKind.ScreenshotSaved => (Strings.NotifyScreenshotSavedTitle, detail, ToolTipIcon.Info),
            NotificationKind.ScreenshotCopied => (Strings.NotifyScreenshotCopiedTitle, string.IsNullOrEmpty(detail) ? Strings.NotifyScreenshotCopiedHint : detail, ToolTipIcon.Info),
            NotificationKind.VideoSaved => (Strings.NotifyVideoSavedTitle, detail, ToolTipIcon.Info),
            NotificationKind.RecordingStarted => (Strings.NotifyRecordingStartedTitle, "", ToolTipIcon.Info),
            NotificationKind.RecordingStopped => (Strings.NotifyRecordingStoppedTitle, "", ToolTipIcon.Info),
            NotificationKind.SaveError => (Strings.NotifySaveErrorTitle, detail, ToolTipIcon.Error),
            NotificationKind.FfmpegNotFound => (Strings.NotifyFfmpegNotFoundTitle, string.IsNullOrEmpty(detail) ? Strings.FfmpegNotFoundHint : detail, ToolTipIcon.Error),
            NotificationKind.HotkeyConflict => (Strings.NotifyHotkeyConflictTitle, Strings.HotkeyConflictHint + (string.IsNullOrEmpty(detail) ? "" : $" ({detail})"), ToolTipIcon.Warning),
            NotificationKind.Busy => (Strings.NotifyBusyTitle, string.IsNullOrEmpty(detail) ? Strings.BusyHint : detail, ToolTipIcon.Warning),
            _ => (AppInfo.DisplayName, detail, ToolTipIcon.Info)
        };
}

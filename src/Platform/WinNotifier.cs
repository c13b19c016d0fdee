using System.Windows.Forms;
using ScreenShh.Abstraction;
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
        // If the mapping gives no text, the title is repeated as the body, because a balloon with
        // empty text is not shown.
        if (string.IsNullOrEmpty(text)) text = title;
        if (string.IsNullOrEmpty(title)) title = "ScreenShh";
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        _icon.BalloonTipIcon = icon;
        // The timeout is in milliseconds, and newer Windows versions may ignore it and use their
        // own notification duration.
        _icon.ShowBalloonTip(3000);
    }

    static (string title, string text, ToolTipIcon icon) Map(NotificationKind kind, string detail)
        => kind switch
        {
            NotificationKind.ScreenshotSaved => ("Скриншот сохранён", detail, ToolTipIcon.Info),
            NotificationKind.ScreenshotCopied => ("Скриншот скопирован", string.IsNullOrEmpty(detail) ? "Изображение в буфере обмена." : detail, ToolTipIcon.Info),
            NotificationKind.VideoSaved => ("Видео сохранено", detail, ToolTipIcon.Info),
            NotificationKind.RecordingStarted => ("Запись началась", "", ToolTipIcon.Info),
            NotificationKind.RecordingStopped => ("Запись остановлена", "", ToolTipIcon.Info),
            NotificationKind.SaveError => ("Ошибка сохранения", detail, ToolTipIcon.Error),
            NotificationKind.FfmpegNotFound => ("ffmpeg не найден", string.IsNullOrEmpty(detail) ? "Положите ffmpeg.exe рядом с программой или в app-data." : detail, ToolTipIcon.Error),
            NotificationKind.HotkeyConflict => ("Горячая клавиша занята", "Комбинация назначена нескольким действиям." + (string.IsNullOrEmpty(detail) ? "" : $" ({detail})"), ToolTipIcon.Warning),
            NotificationKind.Busy => ("Операция выполняется", string.IsNullOrEmpty(detail) ? "Дождитесь завершения текущей операции." : detail, ToolTipIcon.Warning),
            _ => ("ScreenShh", detail, ToolTipIcon.Info)
        };
}

/*
 * User-facing Russian texts grouped by use: tray menu labels, tray tooltips, notification titles,
 * the hints shown with them, and upload and login messages.
 */
namespace ScreenShh.Config;

public static class Strings
{
    /// <summary>
    /// Tray menu captions. Each names one of the commands that ITrayIcon exposes as an event:
    /// toggling the float, capturing, recording, server folders, login and exit.
    /// </summary>
    public const string MenuToggleFloat = "Показать/скрыть поплавок";
    public const string MenuCaptureWindow = "Скриншот окна";
    public const string MenuCaptureRegion = "Скриншот области";
    public const string MenuRecordWindow = "Запись окна";
    public const string MenuRecordRegion = "Запись области";
    public const string MenuStopRecording = "Остановить видео";
    public const string MenuToggleFolders = "Папки сервера";
    public const string MenuLogin = "Войти на сервер";
    public const string MenuLogout = "Выйти с сервера";
    public const string MenuSettings = "Настройки";
    public const string MenuOpenFolder = "Открыть папку файлов";
    public const string MenuExit = "Выход";

    public const string TrayTooltip = "ScreenShh";
    /// <summary>
    /// Recording variant of the tooltip. It contains an em dash and an ellipsis character, so the
    /// source must stay in a Unicode encoding.
    /// </summary>
    public const string TrayTooltipRecording = "ScreenShh — идёт запись…";

    /// <summary>
    /// Titles line up with the NotificationKind members from ScreenshotSaved through Busy, in the
    /// same order.
    /// </summary>
    public const string NotifyScreenshotSavedTitle = "Скриншот сохранён";
    public const string NotifyScreenshotCopiedTitle = "Скриншот скопирован";
    public const string NotifyScreenshotCopiedHint = "Изображение в буфере обмена.";
    public const string NotifyVideoSavedTitle = "Видео сохранено";
    public const string NotifyRecordingStartedTitle = "Запись началась";
    public const string NotifyRecordingStoppedTitle = "Запись остановлена";
    public const string NotifySaveErrorTitle = "Ошибка сохранения";
    public const string NotifyFfmpegNotFoundTitle = "ffmpeg не найден";
    public const string NotifyHotkeyConflictTitle = "Горячая клавиша занята";
    public const string NotifyBusyTitle = "Операция выполняется";

    /// <summary>
    /// Hints pair with the titles above. BusyRecordingHint is a second busy text, telling the user
    /// to stop recording before taking a screenshot.
    /// </summary>
    public const string FfmpegNotFoundHint = "Положите ffmpeg.exe рядом с программой или в app-data.";
    public const string HotkeyConflictHint = "Комбинация назначена нескольким действиям.";
    public const string BusyHint = "Дождитесь завершения текущей операции.";
    public const string BusyRecordingHint = "Идёт запись видео — остановите её, чтобы сделать скриншот.";

    public const string NotifyUploadedTitle = "Загружено на сервер";
    public const string NotifyUploadedLinkCopied = "Загружено — ссылка скопирована в буфер";
    public const string NotifyUploadDeduplicated = "Файл уже есть на сервере (дедупликация)";
    public const string NotifyUploadErrorTitle = "Ошибка загрузки";
    public const string NotifyLoginSuccess = "Вход выполнен";
    public const string NotifyLoginFailed = "Ошибка входа";
    public const string NotifyLoggedOut = "Выход с сервера";
    public const string NotifySessionRestored = "Сессия восстановлена";
}

/*
 * Shared domain enums for hotkeys, image format, audio source and notification kinds.
 */
namespace ScreenShh.Core.Domain;

/// <summary>
/// Powers of two, so modifiers combine with bitwise OR; for example, Ctrl | Shift is 5.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8
}

public enum HotkeyAction
{
    ToggleFloat,
    CaptureWindow,
    CaptureRegion,
    CaptureRegionClipboard,
    RecordToggle
}

public enum ImageFormat
{
    Png,
    Jpg
}

public enum AudioSource
{
    None = 0,
    Mic = 1,
    System = 2,
    Both = 3
}

public enum NotificationKind
{
    ScreenshotSaved,
    ScreenshotCopied,
    VideoSaved,
    RecordingStarted,
    RecordingStopped,
    SaveError,
    FfmpegNotFound,
    HotkeyConflict,
    Busy
}

/*
 * Default settings values: file name templates, hotkey strings, capture, video and appearance
 * options, float panel, startup and upload flags, and workflow runner options.
 */
namespace ScreenShh.Config;

public static class Defaults
{
    /// <summary>
    /// Composite format with a DateTime argument. The custom pattern uses hyphens and an underscore
    /// instead of colons and spaces, so string.Format yields names like screenshot_ followed by
    /// year-month-day_hour-minute-second, with no extension.
    /// </summary>
    public const string ScreenshotNameTemplate = "screenshot_{0:yyyy-MM-dd_HH-mm-ss}";
    public const string VideoNameTemplate = "video_{0:yyyy-MM-dd_HH-mm-ss}";

    /// <summary>
    /// Hotkeys are written as optional modifier names joined by plus signs before a key. Ctrl
    /// matches the HotkeyModifiers member name.
    /// </summary>
    public const string HotkeyToggleFloat = "F1";
    public const string HotkeyCaptureWindow = "Ctrl+F1";
    public const string HotkeyCaptureRegion = "Ctrl+F2";
    public const string HotkeyCaptureRegionClipboard = "Ctrl+F3";
    public const string HotkeyRecordToggle = "Ctrl+F4";

    /// <summary>
    /// Format is kept as a lowercase string, unlike the ImageFormat enum members Png and Jpg.
    /// </summary>
    public const string DefaultFormat = "png";
    public const int DefaultJpgQuality = 90;

    public const int DefaultFps = 30;
    public const int DefaultVideoQuality = 0;
    public const string DefaultVideoFormat = "mp4";
    /// <summary>
    /// Audio source is likewise a string, not an AudioSource value.
    /// </summary>
    public const string DefaultAudioSource = "none";

    public const string DefaultTheme = "light";
    public const int DefaultAccentHue = 125;
    public const bool DefaultShowBorders = true;
    public const bool DefaultFreezeScreen = false;
    public const string DefaultServerUrl = "";
    public const bool DefaultFloatShowOpenFolder = true;
    public const bool DefaultFloatShowCaptureImage = true;
    public const bool DefaultFloatShowCaptureVideo = true;
    public const bool DefaultFloatShowSettings = true;
    public const string DefaultFloatLayout = "horizontal";
    public const bool DefaultAutostart = false;
    public const bool DefaultShowFloatOnStart = true;
    public const bool DefaultShowPreview = true;
    public const bool DefaultCopyPathAfterSave = false;
    public const bool DefaultAutoUpload = false;

    public const bool DefaultShowDebugWindow = false;

    public const bool DefaultCodexWorkflowRunnerEnabled = true;
    public const string DefaultCodexWorkflowProjectKey = "ai.studio.example";
    public const string DefaultCodexWorkflowWorktreePath = "";
    public const string DefaultCodexWorkflowProjectPathMappings = "";
    public const string DefaultCodexWorkflowSandbox = "workspace-write";
    public const string DefaultCodexWorkflowRunnerMode = "desktop-thread";
    public const string DefaultCodexWorkflowThreadMode = "new";
    public const string DefaultCodexWorkflowServerUrl = "";
    public const bool DefaultCodexWorkflowDevLoginEnabled = true;
    public const string DefaultCodexWorkflowDevLoginUser = "test_superadmin";
    public const bool DefaultCodexWorkflowRefreshDesktopOnThreadCreated = true;
}

/*
 * Holds every user setting as a mutable property whose initial value comes from Defaults, so a new
 * instance is the default config. AppController keeps one instance, replaces it whole through
 * ApplyConfig and saves it through IConfigProvider. Hotkey strings go through HotkeyParser, and
 * Theme and AccentHue set the tray accent.
 */
using ScreenShh.Config;

namespace ScreenShh.Core.Config;

/// <summary>
/// All user settings, stored as settings.json (PascalCase names) and edited whole by the settings
/// page. Text values are lowercase, as in Defaults.
/// </summary>
public sealed class AppConfig
{
    /// <summary>An empty folder means the default Screenshots or Videos folder.</summary>
    public string SaveDir { get; set; } = "";
    /// <summary>
    /// Read by NameBuilder.ParseFormat: "jpg" or "jpeg" gives JPEG, any other text gives PNG.
    /// </summary>
    public string Format { get; set; } = Defaults.DefaultFormat;
    public int JpgQuality { get; set; } = Defaults.DefaultJpgQuality;

    public int Fps { get; set; } = Defaults.DefaultFps;
    public int VideoQuality { get; set; } = Defaults.DefaultVideoQuality;
    public string VideoFormat { get; set; } = Defaults.DefaultVideoFormat;
    public bool RecordAudio { get; set; }
    public string AudioSource { get; set; } = Defaults.DefaultAudioSource;

    /// <summary>
    /// AppController treats any value other than "dark", in any case, as light.
    /// </summary>
    public string Theme { get; set; } = Defaults.DefaultTheme;
    /// <summary>
    /// Passed to the tray's SetAccent at start and after each applied config.
    /// </summary>
    public int AccentHue { get; set; } = Defaults.DefaultAccentHue;
    public bool ShowBorders { get; set; } = Defaults.DefaultShowBorders;
    public bool FreezeScreen { get; set; } = Defaults.DefaultFreezeScreen;
    /// <summary>
    /// Overwritten with the server service's URL and saved after each successful sign-in.
    /// </summary>
    public string ServerUrl { get; set; } = Defaults.DefaultServerUrl;
    public bool FloatShowOpenFolder { get; set; } = Defaults.DefaultFloatShowOpenFolder;
    public bool FloatShowCaptureImage { get; set; } = Defaults.DefaultFloatShowCaptureImage;
    public bool FloatShowCaptureVideo { get; set; } = Defaults.DefaultFloatShowCaptureVideo;
    public bool FloatShowSettings { get; set; } = Defaults.DefaultFloatShowSettings;
    public string FloatLayout { get; set; } = Defaults.DefaultFloatLayout;
    /// <summary>Saved place of the floating toolbar; null until it is first moved.</summary>
    public int? FloatX { get; set; }
    public int? FloatY { get; set; }
    /// <summary>
    /// Compared with the system's current state; the switch is written only when they differ, and a
    /// failure leaves this value saved.
    /// </summary>
    public bool Autostart { get; set; } = Defaults.DefaultAutostart;
    /// <summary>
    /// Read once, in AppController.Start.
    /// </summary>
    public bool ShowFloatOnStart { get; set; } = Defaults.DefaultShowFloatOnStart;
    public bool ShowPreview { get; set; } = Defaults.DefaultShowPreview;
    public bool CopyPathAfterSave { get; set; } = Defaults.DefaultCopyPathAfterSave;
    public bool AutoUpload { get; set; } = Defaults.DefaultAutoUpload;
    public bool ShowDebugWindow { get; set; } = Defaults.DefaultShowDebugWindow;

    /// <summary>
    /// Parsed by HotkeyParser; empty or unreadable text binds nothing, and a combination shared by
    /// several actions is reported with a notice.
    /// </summary>
    public string HotkeyToggleFloat { get; set; } = Defaults.HotkeyToggleFloat;
    public string HotkeyCaptureWindow { get; set; } = Defaults.HotkeyCaptureWindow;
    public string HotkeyCaptureRegion { get; set; } = Defaults.HotkeyCaptureRegion;
    public string HotkeyCaptureRegionClipboard { get; set; } = Defaults.HotkeyCaptureRegionClipboard;
    public string HotkeyRecordToggle { get; set; } = Defaults.HotkeyRecordToggle;

    public bool CodexWorkflowRunnerEnabled { get; set; } = Defaults.DefaultCodexWorkflowRunnerEnabled;
    public string CodexWorkflowProjectKey { get; set; } = Defaults.DefaultCodexWorkflowProjectKey;
    public string CodexWorkflowWorktreePath { get; set; } = Defaults.DefaultCodexWorkflowWorktreePath;
    public string CodexWorkflowProjectPathMappings { get; set; } = Defaults.DefaultCodexWorkflowProjectPathMappings;
    public string CodexWorkflowSandbox { get; set; } = Defaults.DefaultCodexWorkflowSandbox;
    public string CodexWorkflowRunnerMode { get; set; } = Defaults.DefaultCodexWorkflowRunnerMode;
    public string CodexWorkflowThreadMode { get; set; } = Defaults.DefaultCodexWorkflowThreadMode;
    public string CodexWorkflowServerUrl { get; set; } = Defaults.DefaultCodexWorkflowServerUrl;
    public bool CodexWorkflowDevLoginEnabled { get; set; } = Defaults.DefaultCodexWorkflowDevLoginEnabled;
    public string CodexWorkflowDevLoginUser { get; set; } = Defaults.DefaultCodexWorkflowDevLoginUser;
    public bool CodexWorkflowRefreshDesktopOnThreadCreated { get; set; } = Defaults.DefaultCodexWorkflowRefreshDesktopOnThreadCreated;
    /// <summary>Path of the codex command; empty means found on its own (see CodexCliExecutor).</summary>
    public string CodexWorkflowCliPath { get; set; } = "";

    /// <summary>
    /// Every property gets its initializer value, the same as Defaults.
    /// </summary>
    public static AppConfig CreateDefault() => new();
}

/*
 * Fixed absolute paths to a WebView2 runtime folder and an ffmpeg executable.
 */
namespace ScreenShh.Config;

public static class RuntimePaths
{
    public const string WebView2DevFolder = @"g:\DISK\AIC\ScreeenShh\windows\runtime\webview2";
    public const string FfmpegDevExe = @"g:\DISK\AIC\ScreeenShh\windows\runtime\ffmpeg\ffmpeg.exe";
}

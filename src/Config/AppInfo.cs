/*
 * Application name, display name, version and the name of a single-instance mutex.
 */
namespace ScreenShh.Config;

public static class AppInfo
{
    public const string Name = "ScreenShh";
    public const string DisplayName = "ScreenShh";
    public const string Version = "0.1.0";
    public const string SingleInstanceMutex = "ScreenShh.SingleInstance.A4F1";
}

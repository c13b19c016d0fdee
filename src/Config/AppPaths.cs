namespace ScreenShh.Config;

/// <summary>
/// Where the program keeps its settings, temporary files and output, and where it finds its pages,
/// the WebView2 runtime and ffmpeg.
/// </summary>
public static class AppPaths
{
    static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>%AppData%\ScreenShh: settings.json, the stored session, the runner's thread ids.</summary>
    public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Name);
    public static string SettingsFile => Path.Combine(AppData, "settings.json");
    /// <summary>Captures before saving, recordings in progress, logs and the WebView2 profile.</summary>
    public static string Temp => Path.Combine(AppData, "temp");
    public static string Screenshots => Path.Combine(UserFolder(Environment.SpecialFolder.MyPictures), AppInfo.Name);
    public static string Videos => Path.Combine(UserFolder(Environment.SpecialFolder.MyVideos), AppInfo.Name);
    public static string UiDir => Path.Combine(ExeDir, "ui");

    /// <summary>The fixed runtime bundled beside the exe, else the development folder.</summary>
    public static string WebView2Runtime
    {
        get
        {
            var bundled = Path.Combine(ExeDir, "runtime", "webview2");
            return Directory.Exists(bundled) ? bundled : RuntimePaths.WebView2DevFolder;
        }
    }

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(AppData);
        Directory.CreateDirectory(Temp);
    }

    /// <summary>
    /// The copy BundleExtractor put in app-data, then the one beside the exe, then the development
    /// one; when none exists, the path beside the exe.
    /// </summary>
    public static string ResolveFfmpeg()
    {
        var besideExe = Path.Combine(ExeDir, "ffmpeg.exe");
        foreach (var candidate in new[] { Path.Combine(AppData, "ffmpeg.exe"), besideExe, RuntimePaths.FfmpegDevExe })
            if (File.Exists(candidate)) return candidate;
        return besideExe;
    }

    static string UserFolder(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        return string.IsNullOrEmpty(path) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : path;
    }
}

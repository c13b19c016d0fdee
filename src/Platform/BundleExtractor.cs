using ScreenShh.Config;

namespace ScreenShh.Platform;

/// <summary>
/// Writes the ffmpeg.exe embedded in the build, when there is one, into app-data, where
/// AppPaths.ResolveFfmpeg looks first.
/// </summary>
public static class BundleExtractor
{
    public static void EnsureExtracted()
    {
        try
        {
            using var bundled = typeof(BundleExtractor).Assembly.GetManifestResourceStream("ffmpeg.exe");
            if (bundled is null) return;
            var target = Path.Combine(AppPaths.AppData, "ffmpeg.exe");
            // An existing copy of the same size is taken as already extracted.
            if (File.Exists(target) && new FileInfo(target).Length == bundled.Length) return;
            AppPaths.EnsureCreated();
            using var file = File.Create(target);
            bundled.CopyTo(file);
        }
        catch { /* the start goes on; a missing ffmpeg is reported when it is needed */ }
    }
}

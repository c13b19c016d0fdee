using ScreenShh.Core.Domain;

namespace ScreenShh.Config;

/// <summary>
/// File names and paths of saved screenshots and videos.
/// </summary>
public static class NameBuilder
{
    public static string ScreenshotName(DateTime time) => string.Format(Defaults.ScreenshotNameTemplate, time);
    public static string VideoName(DateTime time) => string.Format(Defaults.VideoNameTemplate, time);

    public static string ImagePath(string folder, string name, ImageFormat format) =>
        BuildPath(folder, name, format == ImageFormat.Jpg ? "jpg" : "png");

    /// <summary>The container ("mp4", "webm", ...) is the extension; empty means mp4.</summary>
    public static string VideoPath(string folder, string name, string container) =>
        BuildPath(folder, name, string.IsNullOrWhiteSpace(container) ? "mp4" : container.Trim().ToLowerInvariant());

    /// <summary>"jpg" or "jpeg" in any case is Jpg; anything else is Png.</summary>
    public static ImageFormat ParseFormat(string? text) =>
        text?.Trim().ToLowerInvariant() is "jpg" or "jpeg" ? ImageFormat.Jpg : ImageFormat.Png;

    /// <summary>
    /// Characters a file name cannot hold become "_", and a name already ending in the extension
    /// does not get it twice.
    /// </summary>
    static string BuildPath(string folder, string name, string ext)
    {
        var clean = string.Concat(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c));
        if (clean.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) clean = clean[..^(ext.Length + 1)];
        return Path.Combine(folder, clean + "." + ext);
    }
}

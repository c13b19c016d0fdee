/*
 * Puts captures in their final place: SaveImage runs ffmpeg once to re-encode a temporary PNG into
 * destPath, SaveVideo moves the recording out of temp, and DeleteTemp removes a file, ignoring
 * errors. IsFfmpegAvailable checks the same resolved ffmpeg path that SaveImage starts.
 */
using System.Diagnostics;
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform;

/// <summary>
/// Writes captures to their final place: images are re-encoded by ffmpeg into the chosen format,
/// videos are moved from the temp folder.
/// </summary>
public sealed class WinStorage : IStorage
{
    public bool IsFfmpegAvailable(out string error)
    {
        var path = AppPaths.ResolveFfmpeg();
        error = File.Exists(path) ? "" : $"{Strings.FfmpegNotFoundHint} ({path})";
        return error.Length == 0;
    }

    public string SaveImage(string tempImagePath, ImageFormat format, int jpgQuality, string destPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
        // ffmpeg's JPEG scale runs from 2 (best) to 31; quality 100 maps to 2, quality 1 to 31.
        var quality = format == ImageFormat.Jpg ? $" -q:v {2 + (100 - Math.Clamp(jpgQuality, 1, 100)) * 29 / 99}" : "";
        // With jpgQuality 75 the scale is 2 + 25*29/99 = 9 by integer division; PNG gets no
        // quality option, and -frames:v 1 writes a single image.
        var psi = new ProcessStartInfo(AppPaths.ResolveFfmpeg(),
            $"-y -hide_banner -loglevel error -i \"{tempImagePath}\"{quality} -frames:v 1 \"{destPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using var proc = Process.Start(psi)!;
        // Standard error is read to its end before waiting, so a full pipe cannot stall ffmpeg;
        // its text goes into the IOException.
        var stderr = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0 || !File.Exists(destPath))
            throw new IOException($"ffmpeg ({proc.ExitCode}): {stderr.Trim()}");
        return destPath;
    }

    public string SaveVideo(string tempVideoPath, string destPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
        // File.Move fails when the destination exists, so an earlier file at destPath is deleted
        // first.
        if (File.Exists(destPath)) File.Delete(destPath);
        File.Move(tempVideoPath, destPath);
        return destPath;
    }

    public void DeleteTemp(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

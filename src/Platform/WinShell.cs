using System.Diagnostics;
using ScreenShh.Abstraction;

namespace ScreenShh.Platform;

/// <summary>
/// Opens folders in Explorer, or the desktop's file manager where there is no Explorer.
/// </summary>
public sealed class WinShell : IShell
{
    static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public void OpenFolder(string folderPath)
    {
        Directory.CreateDirectory(folderPath);
        Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>Explorer opens the folder with the file selected; elsewhere the folder opens.</summary>
    public void RevealFile(string filePath)
    {
        if (IsWindows) Process.Start("explorer.exe", $"/select,\"{filePath}\"")?.Dispose();
        else OpenFolder(Path.GetDirectoryName(filePath)!);
    }
}

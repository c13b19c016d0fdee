using System.Diagnostics;
using ScreenShh.Abstraction;

namespace ScreenShh.Platform;

/// <summary>
/// Opens folders in Explorer, or with xdg-open where there is no Explorer.
/// </summary>
public sealed class WinShell : IShell
{
    static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public void OpenFolder(string folderPath)
    {
        Directory.CreateDirectory(folderPath);
        Open(folderPath);
    }

    /// <summary>
    /// Hands a folder or URL to the shell. Mono's shell execute does not pass it on to xdg-open,
    /// so xdg-open is called by name there.
    /// </summary>
    public static void Open(string target)
    {
        if (IsWindows) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        else Start("xdg-open", $"\"{target}\"");
    }

    /// <summary>Explorer opens the folder with the file selected; elsewhere the folder opens.</summary>
    public void RevealFile(string filePath)
    {
        if (IsWindows) Start("explorer.exe", $"/select,\"{filePath}\"");
        else OpenFolder(Path.GetDirectoryName(filePath)!);
    }

    static void Start(string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })?.Dispose();
}

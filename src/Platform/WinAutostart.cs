/*
 * Turns start-at-login on or off for the current user by adding or removing a ScreenShh value
 * under the per-user Run registry key. IsEnabled only checks that the value exists, not that its
 * path still matches the running executable.
 */
using Microsoft.Win32;
using ScreenShh.Abstraction;

namespace ScreenShh.Platform;

/// Автостарт без прав администратора: запись в HKCU\...\Run.
public sealed class WinAutostart : IAutostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, false);
        return k?.GetValue("ScreenShh") != null;
    }

    public void SetEnabled(bool enabled)
    {
        // The key is opened writable, or created if it is missing; if both return null the call
        // does nothing.
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
        if (k is null) return;
        if (enabled)
        {
            var exe = Environment.ProcessPath ?? "";
            if (!string.IsNullOrEmpty(exe))
            {
                k.SetValue("ScreenShh", $"\"{exe}\"");
            }
        }
        else if (k.GetValue("ScreenShh") != null)
        {
            k.DeleteValue("ScreenShh", false);
        }
    }
}

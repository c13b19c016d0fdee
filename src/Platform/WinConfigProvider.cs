/*
 * Reads and writes the app settings as indented JSON at AppPaths.SettingsFile. Load never throws:
 * it falls back to AppConfig.CreateDefault when the file is missing, unreadable or malformed, or
 * when it deserializes to null. Save lets write errors propagate.
 */
using System.Text.Json;
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Config;

namespace ScreenShh.Platform;

/// Конфиг в %AppData%\ScreenShh\settings.json, отделён от старой v0.8-настройки.
public sealed class WinConfigProvider : IConfigProvider
{
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public AppConfig Load()
    {
        try
        {
            var path = AppPaths.SettingsFile;
            if (!File.Exists(path)) return AppConfig.CreateDefault();
            var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Options);
            return cfg ?? AppConfig.CreateDefault();
        }
        catch
        {
            return AppConfig.CreateDefault();
        }
    }

    public void Save(AppConfig config)
    {
        // Creates the settings folder first so the write does not fail on a first run.
        AppPaths.EnsureCreated();
        var json = JsonSerializer.Serialize(config, Options);
        File.WriteAllText(AppPaths.SettingsFile, json);
    }
}

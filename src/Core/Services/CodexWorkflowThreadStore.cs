using System.Text.Json;
using ScreenShh.Config;

namespace ScreenShh.Core.Services;

/// <summary>
/// Codex thread ids by thread key, kept in app-data so a later run of the same key resumes the
/// thread, also after a restart.
/// </summary>
public sealed class CodexWorkflowThreadStore
{
    private readonly object _gate = new();

    public string FilePath => Path.Combine(AppPaths.AppData, "codex-workflow-threads.json");

    public string? Get(string key)
    {
        lock (_gate) return Read().TryGetValue(key, out var id) ? id : null;
    }

    public void Set(string key, string threadId)
    {
        lock (_gate)
        {
            var all = Read();
            all[key] = threadId;
            AppPaths.EnsureCreated();
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    /// <summary>A missing or unreadable file counts as empty.</summary>
    private Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }
}

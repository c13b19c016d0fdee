using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ScreenShh.Core.Services;

/// <summary>
/// Makes a runner's thread visible in the Codex desktop app on Windows: records it in the thread
/// catalog under CODEX_HOME, tells the running app over its IPC pipe, and opens it by deeplink.
/// Every call is failure-safe: an error is logged and reported as false, never thrown.
/// </summary>
internal static class CodexDesktopStateRegistrar
{
    private const string IpcPipeName = "codex-desktop-ipc";
    private static readonly object Gate = new();

    private static string CodexHome =>
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

    public static string CatalogFile => Path.Combine(CodexHome, "desktop-visible-threads.json");

    public static bool TryRegisterVisibleThread(string threadId, string threadName, string cwd)
    {
        try
        {
            lock (Gate)
            {
                var catalog = File.Exists(CatalogFile)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(CatalogFile)) ?? new()
                    : new Dictionary<string, JsonElement>();
                catalog[threadId] = JsonSerializer.SerializeToElement(new { name = threadName, cwd, updatedAt = DateTimeOffset.UtcNow });
                Directory.CreateDirectory(CodexHome);
                File.WriteAllText(CatalogFile, JsonSerializer.Serialize(catalog));
            }
            return true;
        }
        catch (Exception ex)
        {
            CodexWorkflowRunnerLog.Error($"failed to register Codex thread {threadId} as visible", ex);
            return false;
        }
    }

    /// <summary>True only when the running desktop app took the thread-started notice.</summary>
    public static bool TryBroadcastThreadStartedToDesktopIpc(string threadId, string threadName, string cwd)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", IpcPipeName, PipeDirection.Out);
            pipe.Connect(500);
            var line = JsonSerializer.Serialize(new { type = "thread-started", threadId, name = threadName, cwd }) + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex)
        {
            CodexWorkflowRunnerLog.Error("Codex Desktop IPC notification failed", ex);
            return false;
        }
    }

    /// <summary>Hands the thread's deeplink to the shell, which routes it to the desktop app.</summary>
    public static bool TryOpenThreadInDesktopWindow(string threadId)
    {
        try
        {
            Process.Start(new ProcessStartInfo($"codex://threads/{Uri.EscapeDataString(threadId)}") { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            CodexWorkflowRunnerLog.Error($"failed to open Codex thread {threadId} in the desktop app", ex);
            return false;
        }
    }
}

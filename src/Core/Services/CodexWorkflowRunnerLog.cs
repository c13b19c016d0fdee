/*
 * Appends one line per message to a single log file; Error folds the exception's type name and
 * message into the text.
 */
using ScreenShh.Config;

namespace ScreenShh.Core.Services;

/// <summary>
/// The runner's log, codex-workflow-runner.log under AppPaths.Temp. Writing never throws.
/// </summary>
public static class CodexWorkflowRunnerLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.Temp, "codex-workflow-runner.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                AppPaths.EnsureCreated();
                // Each line is local time to the millisecond, then the level, then the message;
                // the lock keeps lines from separate threads whole.
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

/*
 * Carries one turn's success flag, thread and turn ids, status, final message or error, and
 * duration.
 */
namespace ScreenShh.Core.Services;

/// <summary>The outcome of one app-server turn.</summary>
public sealed class CodexAppServerResult
{
    public bool Success { get; set; }
    public string? ThreadId { get; set; }
    public string? TurnId { get; set; }
    public string? Status { get; set; }
    public string FinalMessage { get; set; } = "";
    public string? Error { get; set; }
    public long DurationMs { get; set; }
}

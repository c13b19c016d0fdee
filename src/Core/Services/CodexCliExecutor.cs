/*
 * Runs one prompt through the codex CLI's exec command as a one-shot child process, writing the
 * prompt to stdin and collecting stdout and stderr in memory. The final agent message comes from a
 * temp file the CLI is pointed at, which is read and deleted after exit. ResolveCodexPath picks
 * the executable here and for the app-server executor.
 */
using System;
using System.Diagnostics;
using System.IO;
using ScreenShh.Config;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ScreenShh.Core.Config;

namespace ScreenShh.Core.Services;

/// <summary>
/// Command is a display string joined with single spaces and no quoting, so paths with spaces show
/// unquoted.
/// </summary>
public sealed class CodexCliResult
{
    public bool Success { get; set; }
    public string Command { get; set; } = "";
    public int ExitCode { get; set; }
    public string Stdout { get; set; } = "";
    public string Stderr { get; set; } = "";
    public string FinalMessage { get; set; } = "";
    public long DurationMs { get; set; }
}

public sealed class CodexCliExecutor
{
    /// <summary>
    /// Success means exit code 0. Unlike the app-server path, the sandbox value is only trimmed,
    /// not checked against known names, and the temp file name comes from the current Unix time in
    /// milliseconds.
    /// </summary>
    public async Task<CodexCliResult> ExecuteAsync(string prompt, string cwd, AppConfig config, CancellationToken token)
    {
        var outputFile = Path.Combine(AppPaths.Temp, $"screenshh-codex-last-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.md");
        var fileName = ResolveCodexPath(config.CodexWorkflowCliPath);
        var sandbox = string.IsNullOrWhiteSpace(config.CodexWorkflowSandbox) ? "workspace-write" : config.CodexWorkflowSandbox.Trim();
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = cwd,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("exec");
        startInfo.ArgumentList.Add("--cd");
        startInfo.ArgumentList.Add(cwd);
        startInfo.ArgumentList.Add("--sandbox");
        startInfo.ArgumentList.Add(sandbox);
        startInfo.ArgumentList.Add("--output-last-message");
        startInfo.ArgumentList.Add(outputFile);
        startInfo.ArgumentList.Add("-");

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        var sw = Stopwatch.StartNew();
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Handlers run on other threads and get one line at a time without its newline, so
        // AppendLine restores the line breaks.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The prompt goes to the child as UTF-8 whatever the console's code page.
        var stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
        await stdin.WriteAsync(prompt);
        await stdin.FlushAsync();
        // Closing stdin marks the end of the prompt for the child.
        process.StandardInput.Close();
        // Cancellation kills the process and its children before the wait gives up.
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        sw.Stop();
        var final = "";
        // A missing or unreadable output file leaves FinalMessage empty instead of failing the
        // run; the file is removed once read.
        try { if (File.Exists(outputFile)) final = (await File.ReadAllTextAsync(outputFile, token)).Trim(); } catch { }
        try { File.Delete(outputFile); } catch { }
        return new CodexCliResult { Success = process.ExitCode == 0, Command = $"{fileName} {string.Join(" ", startInfo.ArgumentList)}", ExitCode = process.ExitCode, Stdout = stdout.ToString(), Stderr = stderr.ToString(), FinalMessage = final, DurationMs = sw.ElapsedMilliseconds };
    }

    /// <summary>
    /// A configured path is used only if that file exists. Otherwise the newest codex.exe by last
    /// write time anywhere under LocalApplicationData\OpenAI\Codex\bin wins; a missing folder or
    /// any search error falls back to the bare name "codex".
    /// </summary>
    public static string ResolveCodexPath(string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex", "bin");
        try
        {
            var candidate = Directory.EnumerateFiles(root, "codex.exe", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .FirstOrDefault();
            if (candidate != null) return candidate.FullName;
        }
        catch { }
        return "codex";
    }
}

/*
 * Runs a background poll loop that claims workflow runs and executes their prompts locally, then
 * reports the outcome back on the run. Each tick picks up to two API configs (the logged-in main
 * server first, then an override endpoint), tries each supported project key, and stops at the
 * first run it claims. The claimed run gets a working directory from a fixed order of sources,
 * then goes either to a CLI executor or to an app-server executor. The result is written back with
 * a succeeded or failed patch. Claim and patch calls are routed by HasOverride on whichever config
 * accompanies the run. A thread store maps thread keys to thread ids so later runs can resume the
 * same conversation.
 */
using System.Net.Http;
using System.Text.Json;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;

namespace ScreenShh.Core.Services;

public sealed class TaskCodexWorkflowRunnerService
{
    private readonly ServerIntegrationService _server;
    private readonly Func<AppConfig> _getConfig;
    private readonly CodexCliExecutor _cliExecutor;
    private readonly CodexAppServerExecutor _appServerExecutor;
    private readonly CodexWorkflowThreadStore _threadStore;
    private readonly CodexWorkflowApiClient _workflowApi;
    /// <summary>
    /// Sent with every claim and recorded in app-server patch details; it has the form
    /// "screenshh:MACHINE:USER".
    /// </summary>
    private readonly string _workerId;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Holds the last logged config signature, so a line is logged only when a setting or the login
    /// state changes.
    /// </summary>
    private string? _lastConfigLog;

    public TaskCodexWorkflowRunnerService(
        ServerIntegrationService server,
        Func<AppConfig> getConfig,
        CodexCliExecutor cliExecutor,
        CodexAppServerExecutor appServerExecutor,
        CodexWorkflowThreadStore threadStore,
        CodexWorkflowApiClient workflowApi)
    {
        _server = server;
        _getConfig = getConfig;
        _cliExecutor = cliExecutor;
        _appServerExecutor = appServerExecutor;
        _threadStore = threadStore;
        _workflowApi = workflowApi;
        _workerId = $"screenshh:{Environment.MachineName}:{Environment.UserName}";
    }

    public void Start()
    {
        // A second Start while the loop is still running is a no-op, so only one poll loop polls at
        // a time; a loop that Stop cancelled is left to finish and a new one starts.
        if (_loop is { IsCompleted: false } && _cts is { IsCancellationRequested: false })
        {
            return;
        }

        CodexWorkflowRunnerLog.Info($"workflow runner starting; worker={_workerId}");
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    /// <summary>
    /// Only signals cancellation and does not wait for the loop, so a run in progress may still be
    /// finishing after Stop returns.
    /// </summary>
    public void Stop()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
            // Ignore cancellation failures during app shutdown.
        }
    }

    /// <summary>
    /// A run is executed inside the tick rather than handed off, so the loop is busy for as long as
    /// a run takes. Poll delay, waiting and cancellation are handled in this order.
    /// </summary>
    private async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Idle, disabled and failed ticks wait 10 seconds; a tick that claimed and executed a
            // run waits 5 seconds so queued work drains faster.
            var delay = 10_000;
            try
            {
                var config = _getConfig();
                LogConfigOnce(config);
                // The runner does nothing unless it is enabled and has somewhere to claim from: an
                // override endpoint or a main-server session.
                if (config.CodexWorkflowRunnerEnabled && (CodexWorkflowApiClient.HasOverride(config) || _server.IsLoggedIn))
                {
                    var sawWork = await TickAsync(config, token);
                    delay = sawWork ? 5_000 : 10_000;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a tick is logged and the loop carries on. This includes a
                // patch failure or cancellation during a run.
                CodexWorkflowRunnerLog.Error("workflow runner tick failed", ex);
            }

            try
            {
                // Cancellation during the wait ends the loop here; this is the normal exit after
                // Stop.
                await Task.Delay(delay, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Builds a one-line summary of the effective settings each tick and compares it with the
    /// previous one. Example: turning the runner off changes "enabled=True" to "enabled=False", so
    /// a new line is logged once.
    /// </summary>
    private void LogConfigOnce(AppConfig config)
    {
        var signature = $"enabled={config.CodexWorkflowRunnerEnabled}; override={(string.IsNullOrWhiteSpace(config.CodexWorkflowServerUrl) ? "(none)" : config.CodexWorkflowServerUrl.Trim())}; project={config.CodexWorkflowProjectKey}; worktree={(string.IsNullOrWhiteSpace(config.CodexWorkflowWorktreePath) ? "(auto)" : config.CodexWorkflowWorktreePath.Trim())}; mappings={ParseProjectPathMappings(config).Count}; mode={config.CodexWorkflowRunnerMode}; threadMode={config.CodexWorkflowThreadMode}; mainLoggedIn={_server.IsLoggedIn}";
        if (signature == _lastConfigLog)
        {
            return;
        }

        _lastConfigLog = signature;
        CodexWorkflowRunnerLog.Info($"workflow runner config: {signature}");
    }

    /// <summary>
    /// Walks configs, then project keys, in order and stops at the first non-null claim. Returns
    /// true only when a run was claimed, which shortens the next poll delay.
    /// </summary>
    private async Task<bool> TickAsync(AppConfig config, CancellationToken token)
    {
        CodexRun? run = null;
        AppConfig? runConfig = null;
        foreach (var apiConfig in WorkflowApiConfigs(config))
        {
            foreach (var projectKey in SupportedProjectKeys(apiConfig))
            {
                run = await ClaimRunAsync(apiConfig, projectKey, token);
                if (run is not null)
                {
                    runConfig = apiConfig;
                    break;
                }
            }

            if (run is not null)
            {
                break;
            }
        }

        if (run is null)
        {
            return false;
        }

        CodexWorkflowRunnerLog.Info($"claimed Codex workflow run #{run.Id}");
        // runConfig is the config that produced the claim, so the patch later goes back to the
        // same endpoint.
        await ExecuteRunAsync(run, runConfig ?? config, token);
        return true;
    }

    /// <summary>
    /// A missing working directory fails the run before anything is launched. Otherwise the mode
    /// setting chooses the app-server path or the CLI path.
    /// </summary>
    private async Task ExecuteRunAsync(CodexRun run, AppConfig config, CancellationToken token)
    {
        var worktree = ResolveWorktree(run, config);
        if (string.IsNullOrWhiteSpace(worktree))
        {
            await FailRunAsync(run.Id, "SCREENSHH_CODEX_WORKTREE_PATH is not configured and no Codex worktree was found", new
            {
                hint = "Set SCREENSHH_CODEX_WORKTREE_PATH to the local project root before running SCREENSHH_CODEX_RUNNER_ENABLED."
            }, config, token);
            return;
        }

        if (UseDesktopBridge(config))
        {
            await ExecuteAppServerRunAsync(run, config, worktree, token);
            return;
        }

        CodexCliResult result;
        try
        {
            result = await _cliExecutor.ExecuteAsync(run.Prompt ?? "", worktree, config, token);
        }
        catch (Exception ex)
        {
            CodexWorkflowRunnerLog.Error($"Codex CLI execution failed for run #{run.Id}", ex);
            // Unlike FailRunAsync, a failure of this patch is not caught here; it propagates to
            // LoopAsync, which logs it.
            await PatchRunAsync(config, run.Id,
                new CodexRunPatch
                {
                    Status = "failed",
                    EventType = "screenshh_cli_failed",
                    Message = ex.Message,
                    Error = ex.Message,
                    ErrorDetails = new { worktreePath = worktree, command = config.CodexWorkflowCliPath ?? "codex" }
                },
                token);
            return;
        }

        if (result.Success)
        {
            var summary = BuildSummary(result, run.Id);
            await PatchRunAsync(config, run.Id,
                new CodexRunPatch
                {
                    Status = "succeeded",
                    RuntimeKind = "local_cli",
                    EventType = "screenshh_cli_succeeded",
                    Message = summary,
                    Summary = summary,
                    PatchSummary = new { command = result.Command, exitCode = result.ExitCode, durationMs = result.DurationMs }
                },
                token);
            return;
        }

        // A non-zero exit reports the last 8000 characters of stderr, or of stdout when stderr is
        // blank, so the reported error stays bounded.
        await PatchRunAsync(config, run.Id,
            new CodexRunPatch
            {
                Status = "failed",
                EventType = "screenshh_cli_failed",
                Message = $"Codex CLI exited with code {result.ExitCode}",
                Error = Tail(string.IsNullOrWhiteSpace(result.Stderr) ? result.Stdout : result.Stderr, 8000),
                ErrorDetails = new { command = result.Command, exitCode = result.ExitCode, durationMs = result.DurationMs }
            },
            token);
    }

    /// <summary>
    /// Resumes an existing thread when one is known, otherwise the executor starts a new one. The
    /// thread id is saved both when the thread becomes ready and after the turn ends, so a turn
    /// that fails still leaves its thread reusable.
    /// </summary>
    private async Task ExecuteAppServerRunAsync(CodexRun run, AppConfig config, string cwd, CancellationToken token)
    {
        var threadKey = BuildThreadKey(run, config);
        // Priority order: the thread id carried by the run itself, then the stored id for this
        // thread key when reuse is on, else null for a fresh thread.
        var resumeThreadId = !string.IsNullOrWhiteSpace(run.CodexThreadId)
            ? run.CodexThreadId!.Trim()
            : ShouldReuseThread(config)
                ? _threadStore.Get(threadKey)
                : null;
        var threadName = BuildThreadName(run);
        CodexAppServerResult result;
        try
        {
            // The callback fires once the executor has a thread id, before the turn finishes, so
            // the desktop app can show the thread while it is still working.
            result = await _appServerExecutor.ExecuteAsync(
                run.Prompt ?? "",
                cwd,
                config,
                resumeThreadId,
                threadName,
                token,
                (readyThreadId, readyThreadName) => HandleDesktopThreadReady(config, threadKey, readyThreadId, readyThreadName, cwd));
        }
        catch (Exception ex)
        {
            // As with the CLI, an app-server that fails or exits early fails its run instead of
            // leaving it claimed.
            CodexWorkflowRunnerLog.Error($"Codex app-server execution failed for run #{run.Id}", ex);
            await FailRunAsync(run.Id, ex.Message, new { threadKey, worker = _workerId }, config, token);
            return;
        }

        // Stores the id again in case the ready callback never fired or the executor reported a
        // different id.
        if (ShouldReuseThread(config) && !string.IsNullOrWhiteSpace(result.ThreadId))
        {
            _threadStore.Set(threadKey, result.ThreadId!);
        }

        if (IsDesktopThread(config) && !string.IsNullOrWhiteSpace(result.ThreadId))
        {
            CodexDesktopStateRegistrar.TryRegisterVisibleThread(result.ThreadId!, threadName, cwd);
        }

        if (result.Success)
        {
            var summary = string.IsNullOrWhiteSpace(result.FinalMessage)
                ? $"Codex app-server completed run {run.Id}."
                : result.FinalMessage.Trim();
            await PatchRunAsync(config, run.Id,
                new CodexRunPatch
                {
                    Status = "succeeded",
                    RuntimeKind = RuntimeKind(config),
                    CodexThreadId = result.ThreadId,
                    CodexTaskId = result.TurnId,
                    EventType = IsDesktopThread(config) ? "screenshh_desktop_thread_succeeded" : "screenshh_app_server_succeeded",
                    Message = summary,
                    Summary = summary,
                    PatchSummary = new
                    {
                        turnStatus = result.Status,
                        durationMs = result.DurationMs,
                        threadId = result.ThreadId,
                        turnId = result.TurnId,
                        threadKey,
                        worker = _workerId
                    }
                },
                token);
            return;
        }

        // An unsuccessful turn without an error text is described by its final status, and the
        // thread and turn ids are kept in the details.
        await FailRunAsync(run.Id,
            string.IsNullOrWhiteSpace(result.Error) ? $"Codex app-server turn ended with status {result.Status}" : result.Error!,
            new
            {
                turnStatus = result.Status,
                threadId = result.ThreadId,
                turnId = result.TurnId,
                durationMs = result.DurationMs,
                threadKey,
                worker = _workerId
            },
            config,
            token);
    }

    /// <summary>
    /// Records the thread for reuse and, in desktop-thread mode, makes it visible in the desktop
    /// app. It is invoked from the executor's callback, so every exception is logged and never
    /// thrown back into the executor.
    /// </summary>
    private void HandleDesktopThreadReady(AppConfig config, string threadKey, string threadId, string threadName, string cwd)
    {
        try
        {
            if (ShouldReuseThread(config) && !string.IsNullOrWhiteSpace(threadId))
            {
                _threadStore.Set(threadKey, threadId);
            }

            if (!IsDesktopThread(config) || string.IsNullOrWhiteSpace(threadId))
            {
                return;
            }

            CodexDesktopStateRegistrar.TryRegisterVisibleThread(threadId, threadName, cwd);
            if (!config.CodexWorkflowRefreshDesktopOnThreadCreated)
            {
                return;
            }

            // The open step runs only after the catalog broadcast succeeds; if the broadcast is
            // not delivered, the open step is skipped.
            var deliveredToDesktop = CodexDesktopStateRegistrar.TryBroadcastThreadStartedToDesktopIpc(
                threadId,
                threadName,
                cwd);
            if (!deliveredToDesktop)
            {
                CodexWorkflowRunnerLog.Info("Codex Desktop deeplink skipped: IPC catalog notification was not delivered");
                return;
            }

            // Give the visible Desktop UI a short chance to ingest the side-loaded
            // thread catalog event before Windows routes the Codex deeplink.
            Thread.Sleep(300);
            CodexDesktopStateRegistrar.TryOpenThreadInDesktopWindow(threadId);
        }
        catch (Exception ex)
        {
            CodexWorkflowRunnerLog.Error("failed to prepare visible Codex Desktop thread", ex);
        }
    }

    /// <summary>
    /// Example: run 42 whose prompt has "Task: Fix login" becomes "Workflow #42 - Fix login";
    /// without a Task line it is "Workflow #42".
    /// </summary>
    private static string BuildThreadName(CodexRun run)
    {
        var title = ExtractTaskTitle(run.Prompt);
        return string.IsNullOrWhiteSpace(title)
            ? $"Workflow #{run.Id}"
            : $"Workflow #{run.Id} - {title}";
    }

    /// <summary>
    /// Takes the first line that starts with "Task:" (any case, after trimming) and returns the
    /// text after the prefix, or an empty string when none matches.
    /// </summary>
    private static string ExtractTaskTitle(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return "";
        }

        foreach (var line in prompt.Split('\n'))
        {
            var trimmed = line.Trim();
            const string prefix = "Task:";
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var title = trimmed[prefix.Length..].Trim();
            // Titles over 60 characters are cut to 57 plus "...". For example, an 80-character
            // title becomes at most 60 characters.
            return title.Length <= 60 ? title : title[..57].TrimEnd() + "...";
        }

        return "";
    }

    /// <summary>
    /// Desktop-thread mode gets the desktop failure event type; every other mode, including
    /// app-server, reports the CLI one. A failed patch is logged rather than thrown, so a failure
    /// report cannot fail the tick.
    /// </summary>
    private async Task FailRunAsync(long runId, string message, object? details, AppConfig config, CancellationToken token)
    {
        try
        {
            await PatchRunAsync(config, runId,
                new CodexRunPatch
                {
                    Status = "failed",
                    EventType = IsDesktopThread(config) ? "screenshh_desktop_thread_failed" : "screenshh_cli_failed",
                    Message = message,
                    Error = message,
                    ErrorDetails = details
                },
                token);
        }
        catch (Exception ex)
        {
            CodexWorkflowRunnerLog.Error($"failed to patch failed Codex workflow run #{runId}", ex);
        }
    }

    /// <summary>
    /// Overridden configs go to the separate workflow API client with cancellation support;
    /// otherwise the main server session claims, without the token.
    /// </summary>
    private Task<CodexRun?> ClaimRunAsync(AppConfig config, string projectKey, CancellationToken token)
    {
        return CodexWorkflowApiClient.HasOverride(config)
            ? _workflowApi.ClaimAsync(config, _workerId, projectKey, token)
            : _server.ClaimCodexWorkflowRunAsync(_workerId, projectKey);
    }

    private Task<CodexRun> PatchRunAsync(AppConfig config, long id, CodexRunPatch patch, CancellationToken token)
    {
        return CodexWorkflowApiClient.HasOverride(config)
            ? _workflowApi.PatchAsync(config, id, patch, token)
            : _server.PatchCodexWorkflowRunAsync(id, patch);
    }

    /// <summary>
    /// Sources are tried in this order: the run's own path, the project mapping, the configured
    /// path, the TASK_CODEX_CLI_CWD variable, then auto-detection. The first usable one wins.
    /// </summary>
    private static string? ResolveWorktree(CodexRun run, AppConfig config)
    {
        var runWorktree = CleanPath(run.WorktreePath);
        if (runWorktree is not null && Directory.Exists(runWorktree))
        {
            return runWorktree;
        }

        // The mapped path is returned without a Directory.Exists check, unlike the sources around
        // it.
        var mappedWorktree = ResolveMappedWorktree(run.ProjectKey, config);
        if (mappedWorktree is not null)
        {
            return mappedWorktree;
        }

        var configured = CleanPath(config.CodexWorkflowWorktreePath);
        if (configured is not null && Directory.Exists(configured))
        {
            return configured;
        }

        var envPath = CleanPath(Environment.GetEnvironmentVariable("TASK_CODEX_CLI_CWD"));
        if (envPath is not null && Directory.Exists(envPath))
        {
            return envPath;
        }

        var autoDetected = AutoDetectWorktree(run.ProjectKey, config);
        if (autoDetected is not null)
        {
            CodexWorkflowRunnerLog.Info($"auto-detected Codex worktree: {autoDetected}");
            return autoDetected;
        }

        return null;
    }

    /// <summary>
    /// Tries every root with every candidate name, roots outermost, and returns the first
    /// combination that looks like a project directory.
    /// </summary>
    private static string? AutoDetectWorktree(string? projectKey, AppConfig config)
    {
        foreach (var root in CandidateRoots())
        {
            foreach (var candidateName in CandidateProjectNames(projectKey, config))
            {
                string candidate;
                try
                {
                    // A malformed root or name makes GetFullPath throw; that pair is skipped
                    // instead of ending the search.
                    candidate = Path.GetFullPath(Path.Combine(root, candidateName));
                }
                catch
                {
                    continue;
                }

                if (LooksLikeProjectWorktree(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Roots from the semicolon-separated TASK_CODEX_PROJECT_ROOTS variable come first, then fixed
    /// drive and profile folders. Distinct keeps the first spelling, so explicit roots keep their
    /// priority.
    /// </summary>
    private static string[] CandidateRoots()
    {
        var explicitRoots = (CleanPath(Environment.GetEnvironmentVariable("TASK_CODEX_PROJECT_ROOTS")) is { } rootsValue
            ? rootsValue.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(CleanPath).Where(path => path is not null).Cast<string>()
            : []);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return explicitRoots
            .Concat(new[]
            {
                @"Y:\var\dev",
                @"C:\var\dev",
                @"D:\var\dev",
                Path.Combine(profile, "dev"),
                Path.Combine(profile, "projects"),
                Path.Combine(profile, "source", "repos")
            })
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim().Trim('"'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Produces name variants for the run's project key, then the config key, then fixed fallbacks.
    /// Example: key "acme.web" yields acme.web, acme_web, acme-web and acmeweb. A blank key uses
    /// the config key, or the literal default.
    /// </summary>
    private static string[] CandidateProjectNames(string? projectKey, AppConfig config)
    {
        var key = string.IsNullOrWhiteSpace(projectKey) ? (string.IsNullOrWhiteSpace(config.CodexWorkflowProjectKey) ? "studio.sample.example" : config.CodexWorkflowProjectKey.Trim()) : projectKey.Trim();
        var configKey = string.IsNullOrWhiteSpace(config.CodexWorkflowProjectKey) ? "studio.sample.example" : config.CodexWorkflowProjectKey.Trim();
        return new[]
        {
            key,
            key.Replace(".", "_"),
            key.Replace(".", "-"),
            key.Replace(".", string.Empty),
            configKey,
            configKey.Replace(".", "_"),
            configKey.Replace(".", "-"),
            configKey.Replace(".", string.Empty),
            "studio.sample.example",
            "studio_sample_example",
            "studio-sample-example",
            "demoproj",
            "demoproject"
        }.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A directory counts as a project when it contains a .git folder, a package.json or an
    /// AGENTS.md; access errors count as no match.
    /// </summary>
    private static bool LooksLikeProjectWorktree(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            return Directory.Exists(Path.Combine(path, ".git"))
                || File.Exists(Path.Combine(path, "package.json"))
                || File.Exists(Path.Combine(path, "AGENTS.md"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trims whitespace, then surrounding quotes, so  "C:\src"  becomes C:\src; blank input gives
    /// null.
    /// </summary>
    private static string? CleanPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Entries are separated by newlines or semicolons, so a mapped path cannot itself contain a
    /// semicolon. Lines starting with # are comments, and keys match case-insensitively. Example:
    /// "web=C:\src\web" maps web to C:\src\web.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseProjectPathMappings(AppConfig config)
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawEntry in (config.CodexWorkflowProjectPathMappings ?? "").Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = rawEntry.Trim();
            if (entry.Length == 0 || entry.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            // '=' is preferred and '|' is used only when no '=' exists, so "a|b=c" maps "a|b" to
            // c.
            var separatorIndex = entry.IndexOf('=');
            if (separatorIndex < 0)
            {
                separatorIndex = entry.IndexOf('|');
            }

            if (separatorIndex < 0)
            {
                continue;
            }

            var projectKey = entry[..separatorIndex].Trim();
            var worktreePath = CleanPath(entry[(separatorIndex + 1)..]);
            if (projectKey.Length == 0 || string.IsNullOrWhiteSpace(worktreePath))
            {
                continue;
            }

            // A later entry for the same key replaces an earlier one.
            mappings[projectKey] = worktreePath;
        }

        return mappings;
    }

    private static string? ResolveMappedWorktree(string? projectKey, AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(projectKey))
        {
            return null;
        }

        return ParseProjectPathMappings(config).TryGetValue(projectKey.Trim(), out var path) ? path : null;
    }

    /// <summary>
    /// Example: mappings for web and api plus project key "web" give [web, api]; duplicates
    /// differing only in case collapse.
    /// </summary>
    private static IEnumerable<string> SupportedProjectKeys(AppConfig config)
    {
        var keys = ParseProjectPathMappings(config).Keys
            .Concat(new[] { config.CodexWorkflowProjectKey })
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no keys at all, a single null key is yielded, so each API config still gets one
        // claim attempt.
        return (keys.Length == 0 ? new[] { (string?)null } : keys)!;
    }

    /// <summary>
    /// Yields the main-server copy first and the override config second; both appear when the user
    /// is logged in and an override is set.
    /// </summary>
    private IEnumerable<AppConfig> WorkflowApiConfigs(AppConfig config)
    {
        if (_server.IsLoggedIn)
        {
            yield return CloneForWorkflowServer(config, string.Empty);
        }

        if (CodexWorkflowApiClient.HasOverride(config))
        {
            yield return config;
        }
    }

    /// <summary>
    /// The copy differs from the source only in its workflow server URL, which is set empty. The
    /// settings listed here are the only ones carried over.
    /// </summary>
    private static AppConfig CloneForWorkflowServer(AppConfig source, string serverUrl)
    {
        return new AppConfig
        {
            CodexWorkflowRunnerEnabled = source.CodexWorkflowRunnerEnabled,
            CodexWorkflowProjectKey = source.CodexWorkflowProjectKey,
            CodexWorkflowWorktreePath = source.CodexWorkflowWorktreePath,
            CodexWorkflowProjectPathMappings = source.CodexWorkflowProjectPathMappings,
            CodexWorkflowSandbox = source.CodexWorkflowSandbox,
            CodexWorkflowRunnerMode = source.CodexWorkflowRunnerMode,
            CodexWorkflowThreadMode = source.CodexWorkflowThreadMode,
            CodexWorkflowServerUrl = serverUrl,
            CodexWorkflowDevLoginEnabled = source.CodexWorkflowDevLoginEnabled,
            CodexWorkflowDevLoginUser = source.CodexWorkflowDevLoginUser,
            CodexWorkflowRefreshDesktopOnThreadCreated = source.CodexWorkflowRefreshDesktopOnThreadCreated,
            CodexWorkflowCliPath = source.CodexWorkflowCliPath
        };
    }

    /// <summary>
    /// Prefers the executor's final message; otherwise uses the last 8 non-blank stdout lines;
    /// otherwise a fixed completion sentence naming the run.
    /// </summary>
    private static string BuildSummary(CodexCliResult result, long runId)
    {
        if (!string.IsNullOrWhiteSpace(result.FinalMessage))
        {
            return result.FinalMessage.Trim();
        }

        var lastLines = (result.Stdout ?? "")
            .Split(["\r\n", "\n"], StringSplitOptions.None)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .TakeLast(8);
        var fallback = string.Join("\n", lastLines);
        return string.IsNullOrWhiteSpace(fallback) ? $"Codex command completed for run {runId}." : fallback;
    }

    /// <summary>
    /// Keeps the last max characters. For example, with max 8000 a 10000-character value loses its
    /// first 2000.
    /// </summary>
    private static string Tail(string value, int max)
    {
        var normalized = value ?? "";
        return normalized.Length <= max ? normalized : normalized[^max..];
    }

    /// <summary>
    /// Both "app-server" and "desktop-thread" go through the app-server executor; any other value,
    /// including blank, uses the CLI.
    /// </summary>
    private static bool UseDesktopBridge(AppConfig config)
    {
        return string.Equals(config.CodexWorkflowRunnerMode, "app-server", StringComparison.OrdinalIgnoreCase)
            || IsDesktopThread(config);
    }

    private static bool IsDesktopThread(AppConfig config)
    {
        return string.Equals(config.CodexWorkflowRunnerMode, "desktop-thread", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the mode to desktop thread, app-server or CLI, in that priority.
    /// </summary>
    private static string RuntimeKind(AppConfig config)
    {
        return IsDesktopThread(config) ? "codex_desktop_thread" : UseDesktopBridge(config) ? "local_app_server" : "local_cli";
    }

    /// <summary>
    /// Reuse is on unless the thread mode is "new"; a blank mode therefore reuses threads.
    /// </summary>
    private static bool ShouldReuseThread(AppConfig config)
    {
        return !string.Equals(config.CodexWorkflowThreadMode, "new", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs with the same key share a thread. Example: project web, column 7 gives "web:column:7";
    /// board mode gives "web:board"; action mode with action run 12 gives "web:action:12". Unknown
    /// modes use the column key.
    /// </summary>
    private static string BuildThreadKey(CodexRun run, AppConfig config)
    {
        // Only a null run project key falls back, so an empty key is used as it stands.
        var project = run.ProjectKey ?? (string.IsNullOrWhiteSpace(config.CodexWorkflowProjectKey) ? "default" : config.CodexWorkflowProjectKey.Trim());
        var mode = string.IsNullOrWhiteSpace(config.CodexWorkflowThreadMode) ? "column" : config.CodexWorkflowThreadMode.Trim().ToLowerInvariant();
        var columnId = MetadataString(run, "columnId") ?? "no-column";
        var actionRunId = run.ActionRunId?.ToString() ?? "no-action";
        return mode switch
        {
            "board" => $"{project}:board",
            "action" => $"{project}:action:{actionRunId}",
            _ => $"{project}:column:{columnId}"
        };
    }

    /// <summary>
    /// Returns string values as-is and numbers as their JSON text, so a column id of 7 becomes "7";
    /// any other kind gives null.
    /// </summary>
    private static string? MetadataString(CodexRun run, string key)
    {
        if (run.Metadata is null || !run.Metadata.TryGetValue(key, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            _ => null
        };
    }
}

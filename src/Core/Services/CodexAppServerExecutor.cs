/*
 * Runs one prompt through a Codex app-server child process that speaks line-delimited JSON-RPC
 * over stdin and stdout. ExecuteAsync drives a fixed order: start the process, initialize, resume
 * the given thread or else start a new one (naming only new ones), start a turn, then wait for the
 * turn/completed notification. AppServerProcess matches responses to requests by integer id
 * through a dictionary of pending completion sources that a background stdout reader fills, and it
 * gathers agent message deltas until the turn completes. Disposal kills the process tree, so each
 * ExecuteAsync call gets a fresh process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ScreenShh.Config;
using ScreenShh.Core.Config;

namespace ScreenShh.Core.Services;

public sealed class CodexAppServerExecutor
{
    /// <summary>
    /// Null-valued fields are left out of every outgoing message, so optional values never appear
    /// as explicit nulls on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Success is true only when the reported status equals "completed" ignoring case, so
    /// "Completed" counts but "failed" or "interrupted" do not. A blank threadId always means a new
    /// thread. Failures in start, initialize, thread start or turn start are not caught here and
    /// reach the caller, while resume and naming failures are only logged.
    /// </summary>
    public async Task<CodexAppServerResult> ExecuteAsync(string prompt, string cwd, AppConfig config, string threadId, string threadName, CancellationToken token, Action<string, string>? onThreadReady = null)
    {
        var sw = Stopwatch.StartNew();
        using var client = new AppServerProcess(config);
        CodexWorkflowRunnerLog.Info("app-server: starting process");
        await client.StartAsync(token);
        CodexWorkflowRunnerLog.Info("app-server: initializing");
        await client.InitializeAsync(token);
        var activeThreadId = "";
        // A failed resume is logged and falls through to starting a new thread, so a stale thread
        // id does not fail the run.
        if (!string.IsNullOrWhiteSpace(threadId))
        {
            try
            {
                CodexWorkflowRunnerLog.Info($"app-server: resuming thread {threadId}");
                activeThreadId = await client.ResumeThreadAsync(threadId, cwd, config, token);
                CodexWorkflowRunnerLog.Info($"app-server: resumed thread {activeThreadId}");
            }
            catch (Exception ex)
            {
                CodexWorkflowRunnerLog.Error("app-server: resume failed, will start new thread", ex);
                activeThreadId = "";
            }
        }
        // Taken before StartThreadAsync runs, so only a freshly created thread gets named and a
        // resumed one keeps its existing name.
        var startedNewThread = string.IsNullOrWhiteSpace(activeThreadId);
        if (string.IsNullOrWhiteSpace(activeThreadId))
            CodexWorkflowRunnerLog.Info("app-server: starting new thread");
        if (string.IsNullOrWhiteSpace(activeThreadId))
            activeThreadId = await client.StartThreadAsync(cwd, config, token);
        // A naming failure is logged and the turn still runs.
        if (startedNewThread && !string.IsNullOrWhiteSpace(activeThreadId) && !string.IsNullOrWhiteSpace(threadName))
        {
            try
            {
                CodexWorkflowRunnerLog.Info($"app-server: naming thread {activeThreadId}");
                await client.SetThreadNameAsync(activeThreadId, threadName, token);
            }
            catch (Exception ex)
            {
                CodexWorkflowRunnerLog.Error("app-server: failed to name thread", ex);
            }
        }
        // The callback fires before the turn starts, so the caller learns the thread id even if
        // the turn later fails or is cancelled; a null name is passed as an empty string.
        if (!string.IsNullOrWhiteSpace(activeThreadId))
            onThreadReady?.Invoke(activeThreadId, threadName ?? "");
        CodexWorkflowRunnerLog.Info($"app-server: starting turn in thread {activeThreadId}");
        // A missing turn id comes back as an empty string and the turn is still awaited.
        var turnId = await client.StartTurnAsync(activeThreadId, prompt, cwd, config, token);
        CodexWorkflowRunnerLog.Info($"app-server: waiting for turn {turnId}");
        // The wait ends on the first turn/completed notification, on the end of stdout, or on
        // cancellation.
        var completion = await client.WaitForTurnCompletedAsync(token);
        CodexWorkflowRunnerLog.Info($"app-server: turn completed with status {completion.Status}");
        sw.Stop();
        return new CodexAppServerResult
        {
            Success = string.Equals(completion.Status, "completed", StringComparison.OrdinalIgnoreCase),
            ThreadId = activeThreadId,
            TurnId = turnId,
            Status = completion.Status,
            FinalMessage = completion.FinalMessage,
            Error = completion.Error,
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Owns one app-server process; StartAsync must run before any request, because WriteAsync
    /// throws without a process and only the stdout reader completes pending requests.
    /// </summary>
    private sealed class AppServerProcess : IDisposable
    {
        private readonly AppConfig _config;
        private Process? _process;
        /// <summary>
        /// Incremented atomically before each request, so the first request id is 1.
        /// </summary>
        private int _nextId;
        /// <summary>
        /// Counts every stderr line, but only the first 8 are logged.
        /// </summary>
        private int _stderrLogCount;
        /// <summary>
        /// Entries are removed when their response arrives; the stdout reader fails whatever is
        /// left once output ends.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
        /// <summary>
        /// Completes at most once per process; asynchronous continuations keep the awaiting code
        /// off the stdout reader thread.
        /// </summary>
        private readonly TaskCompletionSource<(string Status, string FinalMessage, string Error)> _turnDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Collects every agent message delta over the process lifetime without clearing, which
        /// matches the single turn each process runs.
        /// </summary>
        private readonly StringBuilder _agentMessage = new();

        public AppServerProcess(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns as soon as the process starts; readiness is confirmed only by the initialize
        /// response. No working directory is set here, since each thread and turn request carries
        /// cwd.
        /// </summary>
        public Task StartAsync(CancellationToken token)
        {
            var fileName = CodexCliExecutor.ResolveCodexPath(_config.CodexWorkflowCliPath);
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("app-server");
            startInfo.ArgumentList.Add("--stdio");
            _process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            _process.Start();
            // The reader must run before any request is written, since nothing else completes the
            // tasks that RequestAsync awaits.
            _ = Task.Run(() => ReadStdoutAsync(token), token);
            // Reading stderr keeps the child from blocking on a full, unread error pipe.
            _ = Task.Run(() => DrainStderrAsync(token), token);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The initialized notification is sent only after the initialize response has arrived.
        /// </summary>
        public async Task InitializeAsync(CancellationToken token)
        {
            await RequestAsync("initialize", new
            {
                clientInfo = new { name = "screenshh", title = AppInfo.DisplayName, version = AppInfo.Version },
                capabilities = new { experimentalApi = true }
            }, token);
            await NotifyAsync("initialized", new { }, token);
        }

        public async Task<string> StartThreadAsync(string cwd, AppConfig config, CancellationToken token)
        {
            var result = await RequestAsync("thread/start", new
            {
                cwd,
                sandbox = NormalizeSandbox(config.CodexWorkflowSandbox),
                approvalPolicy = "never",
                serviceName = "screenshh_workflow"
            }, token);
            // A response without thread.id throws, and ExecuteAsync lets that exception escape.
            return GetString(result, "thread", "id") ?? throw new InvalidOperationException("Codex thread id missing");
        }

        public async Task<string> ResumeThreadAsync(string threadId, string cwd, AppConfig config, CancellationToken token)
        {
            var result = await RequestAsync("thread/resume", new
            {
                threadId,
                cwd,
                sandbox = NormalizeSandbox(config.CodexWorkflowSandbox),
                approvalPolicy = "never"
            }, token);
            // When the response lacks thread.id, the requested id is assumed to still be valid.
            return GetString(result, "thread", "id") ?? threadId;
        }

        public async Task SetThreadNameAsync(string threadId, string name, CancellationToken token)
        {
            await RequestAsync("thread/name/set", new
            {
                threadId,
                name = TrimThreadName(name)
            }, token);
        }

        /// <summary>
        /// The sandbox reaches the turn as a structured policy, unlike the plain name used for
        /// thread start and resume.
        /// </summary>
        public async Task<string> StartTurnAsync(string threadId, string prompt, string cwd, AppConfig config, CancellationToken token)
        {
            var result = await RequestAsync("turn/start", new
            {
                threadId,
                cwd,
                approvalPolicy = "never",
                input = new object[]
                {
                    new { type = "text", text = prompt }
                },
                sandboxPolicy = SandboxPolicy(config.CodexWorkflowSandbox, cwd)
            }, token);
            return GetString(result, "turn", "id") ?? "";
        }

        public async Task<(string Status, string FinalMessage, string Error)> WaitForTurnCompletedAsync(CancellationToken token)
        {
            // Cancellation turns the awaited task into a cancelled one; the registration ends with
            // the wait.
            using var reg = token.Register(() => _turnDone.TrySetCanceled(token));
            return await _turnDone.Task;
        }

        /// <summary>
        /// The completion source is stored before the message is written, so a fast response always
        /// finds its entry; cancellation cancels only the awaited task.
        /// </summary>
        private async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken token)
        {
            var id = Interlocked.Increment(ref _nextId);
            var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = tcs;
            CodexWorkflowRunnerLog.Info($"app-server <= request #{id} {method}");
            // The @params field serializes as "params", and null parameters are sent as an empty
            // object.
            await WriteAsync(new { jsonrpc = "2.0", id, method, @params = parameters ?? new { } }, token);
            using var reg = token.Register(() => tcs.TrySetCanceled(token));
            return await tcs.Task;
        }

        /// <summary>
        /// Notifications carry no id, so nothing waits for an answer.
        /// </summary>
        private Task NotifyAsync(string method, object? parameters, CancellationToken token)
        {
            CodexWorkflowRunnerLog.Info($"app-server <= notify {method}");
            return WriteAsync(new { jsonrpc = "2.0", method, @params = parameters ?? new { } }, token);
        }

        /// <summary>
        /// Each message is one JSON object on its own line, flushed at once so the child reads it
        /// without waiting for more output.
        /// </summary>
        private async Task WriteAsync(object message, CancellationToken token)
        {
            if (_process == null) throw new InvalidOperationException("Codex app-server is not started");
            var line = JsonSerializer.Serialize(message, JsonOpts);
            await _process.StandardInput.WriteLineAsync(line.AsMemory(), token);
            await _process.StandardInput.FlushAsync();
        }

        private async Task ReadStdoutAsync(CancellationToken token)
        {
            if (_process == null) return;
            // Lines still buffered after the process exits are read too; the stream ends with null.
            while (!token.IsCancellationRequested)
            {
                var line = await _process.StandardOutput.ReadLineAsync();
                if (line == null) break;
                HandleMessage(line);
            }
            // Nothing answers once the output has ended: every waiting request and the turn fail.
            var ended = new InvalidOperationException("Codex app-server exited before answering");
            foreach (var pending in _pending.Values) pending.TrySetException(ended);
            _turnDone.TrySetException(ended);
        }

        private async Task DrainStderrAsync(CancellationToken token)
        {
            if (_process == null) return;
            while (!token.IsCancellationRequested)
            {
                var line = await _process.StandardError.ReadLineAsync();
                if (line == null) break;
                // Each logged line is cut to 800 characters; later lines are read and discarded.
                if (Interlocked.Increment(ref _stderrLogCount) <= 8)
                    CodexWorkflowRunnerLog.Info("app-server stderr: " + Truncate(line, 800));
            }
        }

        /// <summary>
        /// A message whose id is an integer counts as a response; anything else is treated as a
        /// notification. The result is cloned because the parsed document is disposed when this
        /// method returns.
        /// </summary>
        private void HandleMessage(string line)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.TryGetProperty("id", out var idElement) && idElement.TryGetInt32(out var id))
                {
                    CodexWorkflowRunnerLog.Info($"app-server => response #{id}");
                    // A response for an unknown or already removed id is dropped.
                    if (_pending.TryRemove(id, out var pending))
                    {
                        if (root.TryGetProperty("error", out var error))
                            pending.TrySetException(new InvalidOperationException(ErrorMessage(error)));
                        else if (root.TryGetProperty("result", out var result))
                            pending.TrySetResult(result.Clone());
                    }
                    return;
                }
                var method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
                // Deltas are left out of the log since many arrive for each message.
                if (!string.IsNullOrWhiteSpace(method) && method != "item/agentMessage/delta")
                    CodexWorkflowRunnerLog.Info($"app-server => event {method}");
                if (!root.TryGetProperty("params", out var p)) return;
                if (method == "item/agentMessage/delta" && p.TryGetProperty("delta", out var delta))
                {
                    _agentMessage.Append(delta.GetString());
                    return;
                }
                // The final message is all deltas joined and trimmed; a missing status defaults to
                // "completed" and a null error becomes empty. A turn/completed without params.turn
                // throws, lands in the catch below, and leaves the turn waiting.
                if (method == "turn/completed")
                {
                    var turn = p.GetProperty("turn");
                    var status = GetString(turn, "status") ?? "completed";
                    var error = "";
                    if (turn.TryGetProperty("error", out var e) && e.ValueKind != JsonValueKind.Null)
                        error = ErrorMessage(e);
                    _turnDone.TrySetResult((status, _agentMessage.ToString().Trim(), error));
                }
            }
            catch (Exception ex)
            {
                // A malformed line is logged, cut to 400 characters, and the reader goes on with
                // the next line.
                CodexWorkflowRunnerLog.Error("app-server: failed to handle stdout line: " + Truncate(line, 400), ex);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; errors are swallowed because the process can
            // exit between the check and the kill.
            try { if (_process != null && !_process.HasExited) _process.Kill(true); } catch { }
            try { _process?.Dispose(); } catch { }
        }

        /// <summary>
        /// Blank or unrecognized values become "workspace-write", and the match is case-sensitive:
        /// " read-only " gives "read-only", but "Read-Only" gives "workspace-write".
        /// </summary>
        private static string NormalizeSandbox(string value)
        {
            var v = string.IsNullOrWhiteSpace(value) ? "workspace-write" : value.Trim();
            return v is "read-only" or "workspace-write" or "danger-full-access" ? v : "workspace-write";
        }

        /// <summary>
        /// Network access is off in both restricted modes, and workspace-write makes only cwd
        /// writable.
        /// </summary>
        private static object SandboxPolicy(string value, string cwd)
        {
            var sandbox = NormalizeSandbox(value);
            if (sandbox == "danger-full-access") return new { type = "dangerFullAccess" };
            if (sandbox == "read-only") return new { type = "readOnly", networkAccess = false };
            return new { type = "workspaceWrite", networkAccess = false, writableRoots = new[] { cwd } };
        }

        /// <summary>
        /// Handles an error that is a plain string, an object with a message, or anything else as
        /// raw JSON text.
        /// </summary>
        private static string ErrorMessage(JsonElement error)
        {
            if (error.ValueKind == JsonValueKind.String) return error.GetString() ?? "";
            if (error.TryGetProperty("message", out var msg)) return msg.GetString() ?? error.ToString();
            return error.ToString();
        }

        /// <summary>
        /// Follows the property names in order and returns null at the first missing step; a
        /// non-string end value comes back as raw JSON text, so a number 42 gives "42".
        /// </summary>
        private static string? GetString(JsonElement element, params string[] path)
        {
            var cur = element;
            foreach (var part in path)
            {
                if (!cur.TryGetProperty(part, out cur)) return null;
            }
            return cur.ValueKind == JsonValueKind.String ? cur.GetString() : cur.ToString();
        }

        /// <summary>
        /// With max 800, a 1000-character value becomes its first 800 characters plus "...", 803 in
        /// all.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            return value[..max] + "...";
        }

        /// <summary>
        /// A blank name becomes "Workflow run"; a name over 80 characters keeps its first 77, drops
        /// trailing spaces and gains "...", so the result never exceeds 80.
        /// </summary>
        private static string TrimThreadName(string? value)
        {
            var v = string.IsNullOrWhiteSpace(value) ? "Workflow run" : value.Trim();
            return v.Length > 80 ? v[..77].TrimEnd() + "..." : v;
        }
    }
}

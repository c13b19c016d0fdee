/*
 * Runs the Codex workflow runner end to end against TestTeamServer. Each RunnerJob seeds the
 * server with queued runs, starts a TaskCodexWorkflowRunnerService on its Config, and polls the
 * server's run list until the runs are patched or a test's own condition holds. Tests vary the
 * server URL, runner and thread mode, worktree paths, mappings and CLI path. They read results
 * through RunView, or from the last-prompt.md that the codex command leaves in the folder it ran
 * in. RunnerJob sets CODEX_HOME and TASK_CODEX_PROJECT_ROOTS for the whole process and clears them
 * in Dispose. That is one reason these classes share the app-data collection, whose tests xUnit
 * does not run in parallel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ScreenShh.Core.Config;
using ScreenShh.Core.Services;
using ScreenShh.Platform;

namespace ScreenShh.Tests;

/// <summary>The runner's jobs: runs queued on the team server stand-in, run through the codex stand-in.</summary>
[Collection("app-data")]
public class RunnerJobTests
{
    [Fact]
    public async Task A_run_is_claimed_through_the_signed_in_main_server()
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Main", projectKey = "p.main" });
        // An empty workflow URL makes the runner go through the server the client is signed in to,
        // here after LoginAsync as alice.
        job.Config.CodexWorkflowServerUrl = "";
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        Assert.True((await job.Server.LoginAsync(job.Team.Url, "alice", "secret")).Success);
        var run = (await job.RunUntil())[0];
        Assert.Equal("succeeded", run.Status);
        Assert.StartsWith("screenshh:", run.Get("claimedBy"));
    }

    [Fact]
    public async Task A_run_is_claimed_through_the_override_server_with_the_dev_login()
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Override", projectKey = "p.main" });
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        // Config keeps the URL RunnerJob set, so without any login the run goes through that
        // server, which the seed allows dev login on.
        var run = (await job.RunUntil())[0];
        Assert.Equal("succeeded", run.Status);
        Assert.False(job.Server.IsLoggedIn);
    }

    [Theory]
    [InlineData("cli", "local_cli")]
    [InlineData("app-server", "local_app_server")]
    [InlineData("desktop-thread", "codex_desktop_thread")]
    public async Task Each_mode_patches_the_run_succeeded_with_its_summary_and_runtime_kind(string mode, string kind)
    {
        // The summary is expected to start with Done: followed by the first line's task text,
        // without the Task: prefix.
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Fix the typo\nIn settings.", projectKey = "p.main" });
        job.Config.CodexWorkflowRunnerMode = mode;
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        var run = (await job.RunUntil())[0];
        Assert.Equal("succeeded", run.Status);
        Assert.Equal(kind, run.Get("runtimeKind"));
        Assert.StartsWith("Done: Fix the typo", run.Get("summary"));
    }

    [Theory]
    [InlineData("column", true, false)]
    [InlineData("board", true, true)]
    [InlineData("action", false, true)]
    [InlineData("new", false, false)]
    public async Task The_next_run_resumes_the_thread_of_its_mode_key_unless_the_mode_is_new(string threadMode, bool firstTwo, bool lastTwo)
    {
        // Runs 1 and 2 share column 7 and runs 2 and 3 share action run 2. So column mode links
        // the first two, action mode the last two, board mode all three, and new mode none.
        object Run(int id, int column, int action) => new { id, prompt = $"Task: Step {id}", projectKey = "p.main", actionRunId = action, metadata = new { columnId = column } };
        using var job = new RunnerJob(Run(1, 7, 1), Run(2, 7, 2), Run(3, 8, 2));
        job.Config.CodexWorkflowRunnerMode = "app-server";
        job.Config.CodexWorkflowThreadMode = threadMode;
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        var threads = (await job.RunUntil()).Select(run => run.Get("codexThreadId")).ToArray();
        Assert.All(threads, Assert.NotNull);
        // Compares thread ids between runs 1 and 2 and between runs 2 and 3 against the row's
        // expected pair.
        Assert.Equal((firstTwo, lastTwo), (threads[0] == threads[1], threads[1] == threads[2]));
    }

    [Fact]
    public async Task The_worktree_comes_from_the_run_the_mapping_or_the_configured_path()
    {
        // Made outside the job's home so that only the run itself names it. It is deleted in
        // finally because RunnerJob does not own it.
        var fromRun = RunnerJob.OwnDir();
        try
        {
            using var job = new RunnerJob(
                new { id = 1, prompt = "Task: A", projectKey = "p.run", worktreePath = fromRun },
                new { id = 2, prompt = "Task: B", projectKey = "p.map" },
                new { id = 3, prompt = "Task: C", projectKey = "p.conf" });
            job.Config.CodexWorkflowProjectKey = "p.conf";
            // p.run is mapped too, but the run's own worktreePath is expected to win. p.map uses
            // its mapping, and p.conf has none, so it falls to CodexWorkflowWorktreePath.
            job.Config.CodexWorkflowProjectPathMappings = $"p.run={job.Dir("unused")}\np.map={job.Dir("map")}";
            job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
            var runs = await job.RunUntil();
            Assert.All(runs, run => Assert.Equal("succeeded", run.Status));
            // Each folder must hold the prompt of its own task.
            foreach (var (dir, task) in new[] { (fromRun, "Task: A"), (job.Dir("map"), "Task: B"), (job.Dir("conf"), "Task: C") })
                Assert.Contains(task, File.ReadAllText(Path.Combine(dir, ".codex-stand-in", "last-prompt.md")));
        }
        finally { Directory.Delete(fromRun, true); }
    }

    [Fact]
    public async Task A_run_without_a_worktree_or_with_a_failing_codex_is_patched_failed()
    {
        var dir = RunnerJob.OwnDir();
        try
        {
            using var job = new RunnerJob(
                new { id = 1, prompt = "Task: Nowhere", projectKey = "p.main" },
                new { id = 2, prompt = "Task: Codex fails", projectKey = "p.main", worktreePath = dir });
            // Run 1 has no worktree because no path is configured. Run 2 has one, but this script
            // reads all input and exits with code 1.
            job.Config.CodexWorkflowCliPath = job.Codex("cat >/dev/null\nexit 1");
            var runs = await job.RunUntil();
            Assert.Equal("failed", runs[0].Status);
            // The failure hint is expected to name the environment variable that gives a worktree.
            Assert.Contains("SCREENSHH_CODEX_WORKTREE_PATH", runs[0].Json.GetProperty("errorDetails").GetProperty("hint").GetString());
            Assert.Equal("failed", runs[1].Status);
            Assert.Contains("exited with code 1", runs[1].Json.GetProperty("events")[0].GetProperty("message").GetString());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task An_app_server_that_exits_before_answering_fails_its_run()
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Dies", projectKey = "p.main" });
        job.Config.CodexWorkflowRunnerMode = "app-server";
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        // The script reads one line, so the request is sent, then exits without writing an answer.
        job.Config.CodexWorkflowCliPath = job.Codex("read request\nexit 1");
        var run = (await job.RunUntil())[0];
        Assert.Equal("failed", run.Status);
        Assert.Contains("exited before answering", run.Json.GetProperty("events")[0].GetProperty("message").GetString());
    }

    [Fact]
    public async Task Stopping_the_runner_kills_the_codex_it_is_running()
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Long", projectKey = "p.main" });
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        var pid = Path.Combine(job.Dir("conf"), "codex.pid");
        // The script writes its shell pid, then exec replaces the shell with sleep under the same
        // pid, so that pid is the long-running codex.
        job.Config.CodexWorkflowCliPath = job.Codex($"echo $$ > '{pid}'\nexec sleep 300");
        // Stops polling once the pid file is complete, ending in a newline. RunUntil's finally
        // then calls Stop.
        await job.RunUntil(_ => File.Exists(pid) && File.ReadAllText(pid).EndsWith("\n"));
        var codex = "/proc/" + File.ReadAllText(pid).Trim();
        // The /proc entry for that pid disappears once the process is gone.
        Assert.True(DesktopHarness.WaitFor(() => !Directory.Exists(codex)), "codex still runs after Stop");
    }

    [Fact]
    public async Task Nothing_is_claimed_while_the_runner_is_disabled()
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Wait", projectKey = "p.main" });
        job.Config.CodexWorkflowRunnerEnabled = false;
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        var log = CodexWorkflowRunnerLog.FilePath;
        var polls = 0;
        // Ends when the run leaves queued, or else on the fifth poll after the log shows
        // enabled=False. ++polls only runs once the log matches, since && short-circuits.
        var runs = await job.RunUntil(r => r[0].Status != "queued"
            || File.Exists(log) && File.ReadAllText(log).Contains("enabled=False") && ++polls > 4);
        Assert.Equal("queued", runs[0].Status);
    }
}

/// <summary>One runner, joined as Program.cs joins it, against the team server stand-in seeded with the given runs.</summary>
sealed class RunnerJob : IDisposable
{
    /// <summary>
    /// Five levels up from the test output folder; the default codex command is taken from
    /// stubs/Codex there.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    readonly TempAppData _home = new();
    readonly WinServerClient _client = new();
    readonly CodexWorkflowApiClient _api = new();
    public readonly TestTeamServer Team;
    public readonly ServerIntegrationService Server;
    public readonly AppConfig Config = AppConfig.CreateDefault();

    public RunnerJob(params object[] runs)
    {
        // These variables are process-wide, so they apply to every runner in this process until
        // Dispose clears them.
        Environment.SetEnvironmentVariable("CODEX_HOME", Dir("codex-home"));
        Environment.SetEnvironmentVariable("TASK_CODEX_PROJECT_ROOTS", Dir("roots"));
        // The seed enables dev login and holds two users; Runs signs in as alice to read the runs
        // back.
        var users = new[] { new { login = "alice", password = "secret" }, new { login = "test_superadmin", password = "x" } };
        var seed = Path.Combine(_home.Root, "seed.json");
        File.WriteAllText(seed, JsonSerializer.Serialize(new { allowDevLogin = true, users, runs }));
        Team = new TestTeamServer(seed);
        Server = new ServerIntegrationService(_client, new WinCredentialStore());
        Config.CodexWorkflowServerUrl = Team.Url;
        Config.CodexWorkflowRunnerMode = "cli";
        Config.CodexWorkflowProjectKey = "p.main";
        Config.CodexWorkflowCliPath = Path.Combine(Repo, "stubs", "Codex", "codex");
    }

    /// <summary>A folder outside app-data, for a run's own worktree path.</summary>
    public static string OwnDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "screenshh-run-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Creates the folder if needed and returns its full path, so repeated calls with one name give
    /// the same folder.
    /// </summary>
    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(_home.Root, name)).FullName;

    /// <summary>A codex command that runs the given shell lines.</summary>
    public string Codex(string script)
    {
        // A fresh name on each call, so several scripts in one job do not overwrite one another.
        var path = Path.Combine(Dir("bin"), $"codex-{Guid.NewGuid():N}");
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // Waits for chmod so the script is executable before its path is handed out.
        Process.Start("chmod", "+x " + path)!.WaitForExit();
        return path;
    }

    /// <summary>
    /// Starts the runner and polls the server's runs until done says so, by default until all are
    /// patched (at most two minutes).
    /// </summary>
    public async Task<RunView[]> RunUntil(Func<RunView[], bool>? done = null)
    {
        // By default the job is done once no run is queued or running.
        done ??= runs => runs.All(run => run.Status is not ("queued" or "running"));
        // A new runner on each call; it reads Config through a delegate, so settings made before
        // the call are seen.
        var runner = new TaskCodexWorkflowRunnerService(Server, () => Config, new CodexCliExecutor(),
            new CodexAppServerExecutor(), new CodexWorkflowThreadStore(), _api);
        runner.Start();
        try
        {
            // 240 polls with 500 ms pauses come to about two minutes, plus the time each Runs call
            // takes.
            for (var i = 0; i < 240; i++)
            {
                var runs = await Runs();
                if (done(runs)) return runs;
                await Task.Delay(500);
            }
            throw new TimeoutException("runs not done: " + File.ReadAllText(CodexWorkflowRunnerLog.FilePath));
        }
        finally { runner.Stop(); }
    }

    public async Task<RunView[]> Runs()
    {
        // A fresh cookie container per call keeps the login session for the GET that follows.
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        var login = new StringContent("{\"login\":\"alice\",\"password\":\"secret\"}", Encoding.UTF8, "application/json");
        (await http.PostAsync(Team.Url + "/api/auth/login", login)).EnsureSuccessStatusCode();
        var runs = JsonSerializer.Deserialize<JsonElement>(await http.GetStringAsync(Team.Url + "/api/codex-workflow/runs"));
        return runs.EnumerateArray().Select(r => new RunView(r)).ToArray();
    }

    public void Dispose()
    {
        Team.Dispose();
        _api.Dispose();
        _client.Dispose();
        _home.Dispose();
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        Environment.SetEnvironmentVariable("TASK_CODEX_PROJECT_ROOTS", null);
    }
}

/// <summary>
/// A view over one run object from the server's list.
/// </summary>
sealed class RunView(JsonElement json)
{
    public JsonElement Json { get; } = json;
    public string? Status => Get("status");
    /// <summary>
    /// Null when the field is missing or is not a string, such as a number or JSON null.
    /// </summary>
    public string? Get(string name) => Json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

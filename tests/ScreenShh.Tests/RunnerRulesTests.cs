using System.Text.Json;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Platform;
using R = ScreenShh.Core.Services.TaskCodexWorkflowRunnerService;

namespace ScreenShh.Tests;

/// <summary>The rules the runner rests on: worktree order, mappings, thread keys, project keys.</summary>
[Collection("app-data")]
public class RunnerRulesTests
{
    static CodexRun Run(string json) => JsonSerializer.Deserialize<CodexRun>(json, WinServerClient.Json)!;

    static AppConfig Config(string key = "p.a", string mappings = "", string worktree = "", string threadMode = "column")
    {
        var c = AppConfig.CreateDefault();
        c.CodexWorkflowProjectKey = key;
        c.CodexWorkflowProjectPathMappings = mappings;
        c.CodexWorkflowWorktreePath = worktree;
        c.CodexWorkflowThreadMode = threadMode;
        return c;
    }

    [Fact]
    public void Worktree_is_the_runs_then_the_mapped_then_the_configured_then_the_environment_then_a_found_project()
    {
        using var home = new TempAppData();
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(home.Root, name)).FullName;
        var (own, conf, env, roots) = (Dir("own"), Dir("conf"), Dir("env"), Dir("roots"));
        Environment.SetEnvironmentVariable("TASK_CODEX_PROJECT_ROOTS", roots);
        try
        {
            var full = Config(mappings: "p.a=/mapped", worktree: conf);
            Assert.Equal(own, R.ResolveWorktree(Run($"{{\"projectKey\":\"p.a\",\"worktreePath\":\"{own}\"}}"), full));
            Assert.Equal("/mapped", R.ResolveWorktree(Run("{\"projectKey\":\"p.a\",\"worktreePath\":\"/gone\"}"), full));
            Assert.Equal(conf, R.ResolveWorktree(Run("{\"projectKey\":\"p.b\"}"), full));
            Assert.Null(R.ResolveWorktree(Run("{\"projectKey\":\"p.b\"}"), Config(worktree: "/gone")));
            Environment.SetEnvironmentVariable("TASK_CODEX_CLI_CWD", env);
            Assert.Equal(env, R.ResolveWorktree(Run("{\"projectKey\":\"p.b\"}"), Config()));
            Environment.SetEnvironmentVariable("TASK_CODEX_CLI_CWD", null);
            Directory.CreateDirectory(Path.Combine(roots, "p_b", ".git"));
            Assert.Equal(Path.Combine(roots, "p_b"), R.ResolveWorktree(Run("{\"projectKey\":\"p.b\"}"), Config()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TASK_CODEX_PROJECT_ROOTS", null);
            Environment.SetEnvironmentVariable("TASK_CODEX_CLI_CWD", null);
        }
    }

    [Fact]
    public void Mappings_are_key_path_entries_by_line_or_semicolon()
    {
        var map = R.ParseProjectPathMappings(Config(mappings:
            "a=/x; b|/y\r\n# c=/z\nno separator\n=/no-key\nd=\nA=\"/x2\"\ne|f=/g"));
        Assert.Equal(new Dictionary<string, string> { ["a"] = "/x2", ["b"] = "/y", ["e|f"] = "/g" }, map);
        Assert.Equal("/x2", map["A"]);
    }

    [Fact]
    public void Thread_keys_follow_the_thread_mode()
    {
        var run = Run("{\"projectKey\":\"p.r\",\"actionRunId\":9,\"metadata\":{\"columnId\":7}}");
        Assert.Equal("p.r:column:7", R.BuildThreadKey(run, Config()));
        Assert.Equal("p.r:column:7", R.BuildThreadKey(run, Config(threadMode: "")));
        Assert.Equal("p.r:board", R.BuildThreadKey(run, Config(threadMode: "Board")));
        Assert.Equal("p.r:action:9", R.BuildThreadKey(run, Config(threadMode: "action")));
        Assert.Equal("p.a:column:review", R.BuildThreadKey(Run("{\"metadata\":{\"columnId\":\"review\"}}"), Config()));
        Assert.Equal("default:column:no-column", R.BuildThreadKey(Run("{}"), Config(key: " ")));
        Assert.Equal("default:action:no-action", R.BuildThreadKey(Run("{}"), Config(key: "", threadMode: "action")));
    }

    [Fact]
    public void Project_keys_are_the_mapped_ones_then_the_configured_one()
    {
        Assert.Equal(new[] { "a", "b", "p.a" }, R.SupportedProjectKeys(Config(mappings: "a=/x\nb=/y\nA=/z")));
        Assert.Equal(new[] { "a" }, R.SupportedProjectKeys(Config(key: "A", mappings: "a=/x")));
        Assert.Equal(new[] { "a" }, R.SupportedProjectKeys(Config(key: "", mappings: "a=/x")));
        Assert.Equal(new string?[] { null }, R.SupportedProjectKeys(Config(key: " ")));
    }
}

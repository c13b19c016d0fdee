/*
 * Checks how the runner chooses a worktree and which runs it claims, by running a RunnerJob and
 * reading the prompt file left in the folder it used. It covers the fallback for a key with no
 * mapping, the text format of the mappings, and the claim rule when the project key is blank.
 */
namespace ScreenShh.Tests;

/// <summary>The runner's rules, through the runner: worktree fallbacks, mappings, claimed keys.</summary>
[Collection("app-data")]
public class RunnerRulesTests
{
    static string LastPrompt(string dir) => File.ReadAllText(Path.Combine(dir, ".codex-stand-in", "last-prompt.md"));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_unmapped_key_falls_to_the_environment_or_a_found_project(bool cwdSet)
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Found", projectKey = "p.b" });
        job.Config.CodexWorkflowProjectKey = "p.b";
        // A folder under TASK_CODEX_PROJECT_ROOTS named p_b for key p.b, holding .git. With no
        // worktree configured the runner is expected to find it, unless TASK_CODEX_CLI_CWD is set,
        // which then wins.
        var found = job.Dir(Path.Combine("roots", "p_b"));
        Directory.CreateDirectory(Path.Combine(found, ".git"));
        // Set or cleared per row, and cleared again in finally because it is process-wide.
        Environment.SetEnvironmentVariable("TASK_CODEX_CLI_CWD", cwdSet ? job.Dir("cwd") : null);
        try
        {
            Assert.Equal("succeeded", (await job.RunUntil())[0].Status);
            Assert.Contains("Task: Found", LastPrompt(cwdSet ? job.Dir("cwd") : found));
        }
        finally { Environment.SetEnvironmentVariable("TASK_CODEX_CLI_CWD", null); }
    }

    [Fact]
    public async Task Mappings_are_key_path_entries_by_line_or_semicolon_the_last_of_a_key_winning_over_a_gone_run_folder()
    {
        using var job = new RunnerJob(
            new { id = 1, prompt = "Task: A", projectKey = "p.a", worktreePath = "/gone" },
            new { id = 2, prompt = "Task: B", projectKey = "p.b" },
            new { id = 3, prompt = "Task: C", projectKey = "p.c" });
        job.Config.CodexWorkflowProjectKey = "p.c";
        // Entries split on newlines or semicolons, with = or | between key and path. The # line,
        // the line without a separator, the empty key and the empty path are expected to be
        // ignored. P.A comes last, so it replaces a1 for key p.a despite the case, and run 1's
        // /gone folder gives way to it.
        job.Config.CodexWorkflowProjectPathMappings =
            $"p.a={job.Dir("a1")}; p.b|{job.Dir("b")}\r\n# p.c={job.Dir("c")}\nno separator\n=/no-key\nd=\nP.A=\"{job.Dir("a2")}\"";
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        var runs = await job.RunUntil();
        Assert.All(runs, run => Assert.Equal("succeeded", run.Status));
        Assert.Contains("Task: A", LastPrompt(job.Dir("a2")));
        Assert.False(File.Exists(Path.Combine(job.Dir("a1"), ".codex-stand-in", "last-prompt.md")));
        Assert.Contains("Task: B", LastPrompt(job.Dir("b")));
        Assert.Contains("Task: C", LastPrompt(job.Dir("conf")));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("p.a", false)]
    public async Task A_run_of_another_project_is_claimed_only_when_no_key_is_set(string mappedKey, bool claimed)
    {
        using var job = new RunnerJob(new { id = 1, prompt = "Task: Other", projectKey = "p.other" });
        // The key is only a space. The rows show the run claimed when there are no mappings, and
        // left queued when a mapping names another key.
        job.Config.CodexWorkflowProjectKey = " ";
        job.Config.CodexWorkflowProjectPathMappings = mappedKey.Length > 0 ? mappedKey + "=" + job.Dir("a") : "";
        job.Config.CodexWorkflowWorktreePath = job.Dir("conf");
        var log = ScreenShh.Core.Services.CodexWorkflowRunnerLog.FilePath;
        var polls = 0;
        // Ends when the run leaves queued, or on the fifth poll after the log shows mappings=1.
        var runs = await job.RunUntil(r => r[0].Status is not ("queued" or "running")
            || File.Exists(log) && File.ReadAllText(log).Contains("mappings=1") && ++polls > 4);
        Assert.Equal(claimed ? "succeeded" : "queued", runs[0].Status);
    }
}

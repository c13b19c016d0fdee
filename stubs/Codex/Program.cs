// Stand-in for the `codex` command (an AI coding-agent CLI): `codex exec ... -` and `codex app-server --stdio`,
// answering from the prompt it is given. App-server threads are kept in $CODEX_HOME (else ~/.codex-stand-in)/threads.json.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var utf8 = new UTF8Encoding(false);
var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };

if (args is ["app-server", "--stdio"]) return AppServer();
if (args.Length > 0 && args[0] == "exec") return Exec();
return Fail("usage: codex exec --cd DIR --sandbox MODE --output-last-message FILE - | codex app-server --stdio");

int Exec()
{
    string? cd = null, sandbox = "workspace-write", outFile = null;
    for (var i = 1; i < args.Length; i++)
    {
        var a = args[i];
        if (a == "-") continue;
        if (a is "--cd" or "--sandbox" or "--output-last-message" && i + 1 < args.Length)
        {
            var v = args[++i];
            if (a == "--cd") cd = v; else if (a == "--sandbox") sandbox = v; else outFile = v;
            continue;
        }
        return Fail($"codex exec: unexpected argument '{a}'");
    }
    if (cd == null || !Directory.Exists(cd)) return Fail($"codex exec: --cd directory missing or not found: '{cd}'");
    if (sandbox is not ("read-only" or "workspace-write" or "danger-full-access")) return Fail($"codex exec: invalid --sandbox '{sandbox}'");
    var prompt = stdin.ReadToEnd();
    stdout.WriteLine($"[codex stand-in] workdir: {Path.GetFullPath(cd)}, sandbox: {sandbox}");
    stdout.WriteLine($"[codex stand-in] prompt received ({prompt.Length} chars)");
    WriteNote(cd, prompt);
    stdout.WriteLine("[codex stand-in] wrote .codex-stand-in/last-prompt.md");
    // Here the answer is built from the prompt's own text. The real codex exec gets its answer
    // from a model run.
    var answer = Answer(prompt, true, "");
    if (outFile != null) File.WriteAllText(outFile, answer + "\n", utf8);
    stdout.WriteLine("[codex stand-in] done");
    return 0;
}

int AppServer()
{
    var home = Environment.GetEnvironmentVariable("CODEX_HOME");
    if (string.IsNullOrEmpty(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex-stand-in");
    var stateFile = Path.Combine(home, "threads.json");
    string? line;
    while ((line = stdin.ReadLine()) != null)
    {
        if (line.Trim().Length == 0) continue;
        JsonNode? id = null;
        try
        {
            var msg = JsonNode.Parse(line)!.AsObject();
            id = msg["id"]?.DeepClone();
            var method = (string?)msg["method"] ?? "";
            var p = msg["params"] as JsonObject ?? new JsonObject();
            if (id == null) continue; // notifications such as "initialized" need no answer
            var result = Handle(method, p, stateFile, out var after);
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
            foreach (var n in after) Send(n);
        }
        catch (RpcException e)
        {
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } });
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = -32700, ["message"] = "invalid message: " + e.Message } });
        }
    }
    return 0;
}

JsonNode Handle(string method, JsonObject p, string stateFile, out List<JsonObject> after)
{
    after = new List<JsonObject>();
    var threads = Load(stateFile);
    var threadId = (string?)p["threadId"] ?? "";
    JsonObject Known() => threads[threadId] as JsonObject ?? throw new RpcException(-32602, $"thread not found: {threadId}");
    switch (method)
    {
        case "initialize":
            // The user agent and version are fixed values, while the real app-server reports its
            // own.
            return new JsonObject { ["userAgent"] = "codex-stand-in/0.1.0", ["serverInfo"] = new JsonObject { ["name"] = "codex-stand-in", ["version"] = "0.1.0" } };
        case "thread/start":
            threadId = "thr_" + Guid.NewGuid().ToString("N")[..12];
            threads[threadId] = new JsonObject { ["name"] = "", ["turns"] = 0, ["cwd"] = (string?)p["cwd"] };
            Save(stateFile, threads);
            return new JsonObject { ["thread"] = new JsonObject { ["id"] = threadId } };
        case "thread/resume":
            var known = Known();
            return new JsonObject { ["thread"] = new JsonObject { ["id"] = threadId, ["name"] = (string?)known["name"] } };
        case "thread/name/set":
            Known()["name"] = (string?)p["name"] ?? "";
            Save(stateFile, threads);
            return new JsonObject();
        case "turn/start":
            var thread = Known();
            var turns = ((int?)thread["turns"] ?? 0) + 1;
            thread["turns"] = turns;
            Save(stateFile, threads);
            var prompt = string.Join("\n", (p["input"] as JsonArray ?? new JsonArray())
                .Select(i => (string?)i?["type"] == "text" ? (string?)i?["text"] : null).Where(t => t != null));
            var cwd = (string?)p["cwd"];
            var noted = !string.IsNullOrEmpty(cwd) && Directory.Exists(cwd);
            if (noted) WriteNote(cwd!, prompt);
            var name = (string?)thread["name"];
            var answer = Answer(prompt, noted, $" This was turn {turns} of thread {threadId}{(string.IsNullOrEmpty(name) ? "" : $" (\"{name}\")")}.");
            var turnId = "turn_" + turns;
            int a = answer.Length / 3, b = 2 * answer.Length / 3;
            if (char.IsLowSurrogate(answer[a])) a++;
            if (char.IsLowSurrogate(answer[b])) b++;
            foreach (var part in new[] { answer[..a], answer[a..b], answer[b..] })
                after.Add(Notify("item/agentMessage/delta", new JsonObject { ["threadId"] = threadId, ["turnId"] = turnId, ["itemId"] = "msg_" + turns, ["delta"] = part }));
            after.Add(Notify("turn/completed", new JsonObject { ["threadId"] = threadId, ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "completed" } }));
            return new JsonObject { ["turn"] = new JsonObject { ["id"] = turnId, ["status"] = "inProgress" } };
        default:
            throw new RpcException(-32601, $"method not found: {method}");
    }
}

static JsonObject Notify(string method, JsonObject p) => new() { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = p };

void Send(JsonObject message) => stdout.WriteLine(message.ToJsonString());

static JsonObject Load(string file) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject() : new JsonObject();

static void Save(string file, JsonObject threads)
{
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    var tmp = file + "." + Environment.ProcessId + ".tmp";
    File.WriteAllText(tmp, threads.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    File.Move(tmp, file, true);
}

static void WriteNote(string dir, string prompt)
{
    var noteDir = Path.Combine(dir, ".codex-stand-in");
    Directory.CreateDirectory(noteDir);
    File.WriteAllText(Path.Combine(noteDir, "last-prompt.md"), $"# Prompt received {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n{prompt}\n");
}

static string Answer(string prompt, bool noted, string extra)
{
    var lines = prompt.Split('\n').Select(l => l.Trim()).ToArray();
    var taskLine = lines.FirstOrDefault(l => l.StartsWith("Task:", StringComparison.OrdinalIgnoreCase));
    var task = taskLine != null ? taskLine[5..].Trim() : lines.FirstOrDefault(l => l.Length > 0) ?? "(empty prompt)";
    var words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    var count = prompt.TrimEnd('\n').Split('\n').Length;
    return $"Done: {task}\n\nThe codex stand-in read the prompt ({count} line{(count == 1 ? "" : "s")}, {words} word{(words == 1 ? "" : "s")}){(noted ? " and saved it to .codex-stand-in/last-prompt.md" : "")}.{extra}";
}

int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}

sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

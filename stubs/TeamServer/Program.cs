// Stand-in for the team server the app signs in to: auth, folders, uploads and codex-workflow runs,
// served for real from a seed data file, state kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

// The data file is the one argument that is not an --option or its value, wherever it stands.
var hostArgs = new List<string>();
string? dataFile = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--"))
    {
        hostArgs.Add(args[i]);
        if (!args[i].Contains('=') && i + 1 < args.Length) hostArgs.Add(args[++i]);
    }
    else dataFile = args[i];
}
if (dataFile == null)
{
    Console.Error.WriteLine("usage: TeamServer [--urls http://127.0.0.1:5080] <data.json>");
    return 2;
}

var json = JsonSerializerOptions.Web;
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(dataFile), json)!;
var uploadDir = Directory.CreateTempSubdirectory("teamserver-uploads-").FullName;
var gate = new object();
var sessions = new Dictionary<string, string>();   // token -> login
var uploads = new List<Upload>();
var runs = seed.Runs ?? new();
foreach (var r in runs) r.Status ??= "queued";
var folders = seed.Folders ?? new();
var users = seed.Users ?? new();

var builder = WebApplication.CreateBuilder(hostArgs.ToArray());
var app = builder.Build();
app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(uploadDir, true));

string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

IResult StartSession(HttpContext ctx, string login)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    lock (gate) sessions[token] = login;
    ctx.Response.Cookies.Append("session_token", token, new CookieOptions { HttpOnly = true, Path = "/" });
    return Results.Json(new { token });
}

string? TokenOf(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return auth[7..].Trim();
    return req.Cookies["session_token"];
}

// Every /api route but the two sign-in routes needs a live session.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (path.StartsWithSegments("/api") && path != "/api/auth/login" && path != "/api/auth/dev-login")
    {
        var token = TokenOf(ctx.Request);
        string? user = null;
        lock (gate) if (token != null) sessions.TryGetValue(token, out user);
        if (user == null)
        {
            await Error(401, "not signed in").ExecuteAsync(ctx);
            return;
        }
        ctx.Items["user"] = user;
        ctx.Items["token"] = token;
    }
    await next();
});

app.MapPost("/api/auth/login", (HttpContext ctx, LoginBody body) =>
    users.Any(u => u.Login == body.Login && u.Password == body.Password)
        ? StartSession(ctx, body.Login!)
        : Error(401, "wrong login or password"));

app.MapPost("/api/auth/dev-login", (HttpContext ctx, DevLoginBody body) =>
    seed.AllowDevLogin && users.Any(u => u.Login == body.User)
        ? StartSession(ctx, body.User!)
        : Error(403, "dev login is not allowed"));

app.MapPost("/api/auth/logout", (HttpContext ctx) =>
{
    lock (gate) sessions.Remove((string)ctx.Items["token"]!);
    ctx.Response.Cookies.Delete("session_token");
    return Results.NoContent();
});

app.MapGet("/api/auth/session", (HttpContext ctx) => Results.Json(new { user = ctx.Items["user"] }));

app.MapGet("/api/folders", (HttpRequest req) =>
{
    var list = folders.Select(f => f with { OpenUrl = $"{BaseUrl(req)}/folders/{f.Id}" }).ToList();
    var defaults = new Dictionary<string, object>();
    var ss = list.FirstOrDefault(f => f.IsDefaultScreenshotTarget);
    var vid = list.FirstOrDefault(f => f.IsDefaultVideoTarget);
    if (ss != null) defaults["screenshot"] = new { folderId = ss.Id };
    if (vid != null) defaults["video"] = new { folderId = vid.Id };
    return Results.Json(new
    {
        total = list.Count,
        folders = list,
        favorites = list.Where(f => f.IsScreenshhFavorite).ToList(),
        defaults,
    });
});

app.MapPost("/api/uploads", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Error(400, "multipart form expected");
    var form = await req.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null) return Error(400, "no file");
    var folder = long.TryParse(form["folderId"].ToString().Trim('"'), out var fid)
        ? folders.FirstOrDefault(f => f.Id == fid) : null;
    if (folder == null) return Error(400, "unknown folder");

    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    var bytes = ms.ToArray();
    var sha = Convert.ToHexString(SHA256.HashData(bytes));
    var name = Path.GetFileName(file.FileName);
    if (string.IsNullOrWhiteSpace(name)) name = "file";

    Upload up;
    bool dedup;
    lock (gate)
    {
        var earlier = uploads.FirstOrDefault(u => u.FolderId == folder.Id && u.Sha256 == sha);
        dedup = earlier != null;
        up = earlier ?? new Upload(uploads.Count + 1, folder.Id, name, sha, form["kind"], form["title"], form["description"]);
        if (!dedup)
        {
            File.WriteAllBytes(Path.Combine(uploadDir, up.Id.ToString()), bytes);
            uploads.Add(up);
        }
    }
    var url = $"{BaseUrl(req)}/files/{up.Id}/{Uri.EscapeDataString(up.Name)}";
    return Results.Json(new { @ref = new { id = up.Id, url }, deduplicated = dedup });
});

app.MapGet("/files/{id:long}/{name}", (long id) =>
{
    Upload? up;
    lock (gate) up = uploads.FirstOrDefault(u => u.Id == id);
    if (up == null) return Results.NotFound();
    if (!new FileExtensionContentTypeProvider().TryGetContentType(up.Name, out var type)) type = "application/octet-stream";
    return Results.File(Path.Combine(uploadDir, id.ToString()), type);
});

app.MapGet("/folders/{id:long}", (long id, HttpRequest req) =>
{
    var folder = folders.FirstOrDefault(f => f.Id == id);
    if (folder == null) return Results.NotFound();
    List<Upload> inFolder;
    lock (gate) inFolder = uploads.Where(u => u.FolderId == id).ToList();
    var items = string.Concat(inFolder.Select(u =>
        $"<li><a href=\"{BaseUrl(req)}/files/{u.Id}/{Uri.EscapeDataString(u.Name)}\">{WebUtility.HtmlEncode(u.Title is { Length: > 0 } t ? t : u.Name)}</a></li>"));
    var name = WebUtility.HtmlEncode(folder.Name);
    return Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>{name}</title><h1>{name}</h1><ul>{items}</ul>", "text/html; charset=utf-8");
});

app.MapPost("/api/codex-workflow/runs/claim", (ClaimBody? body) =>
{
    lock (gate)
    {
        var run = runs.FirstOrDefault(r => r.Status == "queued" &&
            (string.IsNullOrEmpty(body?.ProjectKey) || r.ProjectKey == body.ProjectKey));
        if (run == null) return Results.NoContent();
        run.Status = "running";
        run.ClaimedBy = body?.WorkerId;
        return Results.Json(run);
    }
});

app.MapMethods("/api/codex-workflow/runs/{id:long}", new[] { "PATCH" }, (long id, RunPatch patch) =>
{
    lock (gate)
    {
        var run = runs.FirstOrDefault(r => r.Id == id);
        if (run == null) return Error(404, "unknown run");
        run.Status = patch.Status ?? run.Status;
        run.RuntimeKind = patch.RuntimeKind ?? run.RuntimeKind;
        run.CodexThreadId = patch.CodexThreadId ?? run.CodexThreadId;
        run.CodexTaskId = patch.CodexTaskId ?? run.CodexTaskId;
        run.Summary = patch.Summary ?? run.Summary;
        run.Error = patch.Error ?? run.Error;
        run.ErrorDetails = patch.ErrorDetails ?? run.ErrorDetails;
        run.PatchSummary = patch.PatchSummary ?? run.PatchSummary;
        if (patch.EventType != null || patch.Message != null)
            run.Events.Add(new RunEvent(patch.EventType, patch.Message, run.Status));
        return Results.Json(run);
    }
});

app.MapGet("/api/codex-workflow/runs", () => { lock (gate) return Results.Json(runs); });

app.Run();
return 0;

record Seed(bool AllowDevLogin, List<User>? Users, List<Folder>? Folders, List<Run>? Runs);
record User(string Login, string Password);
record Folder(long Id, long? ParentId, string Name, string? Project, string? ProjectDisplayName,
    string? CompanyName, string? OpenUrl, string? CoverUrl, bool IsPrivate, bool IsDefaultScreenshotTarget,
    bool IsDefaultVideoTarget, bool IsScreenshhFavorite);
record Upload(long Id, long FolderId, string Name, string Sha256, string? Kind, string? Title, string? Description);
record LoginBody(string? Login, string? Password);
record DevLoginBody(string? User);
record ClaimBody(string? WorkerId, string? ProjectKey);
record RunPatch(string? Status, string? RuntimeKind, string? CodexThreadId, string? CodexTaskId, string? EventType,
    string? Message, string? Summary, string? Error, JsonElement? ErrorDetails, JsonElement? PatchSummary);
record RunEvent(string? EventType, string? Message, string? Status);

class Run
{
    public long Id { get; set; }
    public string? Status { get; set; }
    public string? Prompt { get; set; }
    public string? ProjectKey { get; set; }
    public string? WorktreePath { get; set; }
    public string? CodexThreadId { get; set; }
    public long? ActionRunId { get; set; }
    public Dictionary<string, JsonElement>? Metadata { get; set; }
    public string? ClaimedBy { get; set; }
    public string? RuntimeKind { get; set; }
    public string? CodexTaskId { get; set; }
    public string? Summary { get; set; }
    public string? Error { get; set; }
    public JsonElement? ErrorDetails { get; set; }
    public JsonElement? PatchSummary { get; set; }
    public List<RunEvent> Events { get; set; } = new();
}

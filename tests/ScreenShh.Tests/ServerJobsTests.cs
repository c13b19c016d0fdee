/*
 * Each test gets a fresh temporary app-data folder, starts its own team server process and joins a
 * WinServerClient and a WinCredentialStore into a ServerIntegrationService, as the program does.
 * Some tests drive the service directly. Others go through DesktopHarness and poll its UI state
 * and notification log until the background work finishes. A stored session survives into a newly
 * built WinCredentialStore, and the tests use that to stand for the next program start. Clients
 * and servers made by the helpers are kept in _owned, and Dispose releases them before the
 * temporary folder is removed.
 */
using System.Net.Http;
using System.Text.Json;
using ScreenShh.Core.Domain;
using ScreenShh.Core.Services;
using ScreenShh.Platform;

namespace ScreenShh.Tests;

/// <summary>
/// Sign-in, folders, upload after saving and sign-out, and the rules they rest on, against the
/// team server stand-in, through WinServerClient, WinCredentialStore and ServerIntegrationService as
/// Program.cs joins them.
/// </summary>
[Collection("app-data")]
public sealed class ServerJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root. Seed files and
    /// upload files are written under it.
    /// </summary>
    readonly TempAppData _home = new();
    /// <summary>
    /// Holds every client and server the helpers create, so each one is disposed even when an
    /// assertion fails midway.
    /// </summary>
    readonly List<IDisposable> _owned = new();

    /// <summary>
    /// Each call builds a new client and a new credential store, the same pairing a fresh program
    /// start would make.
    /// </summary>
    ServerIntegrationService Service(out WinServerClient client)
    {
        client = new WinServerClient();
        _owned.Add(client);
        return new ServerIntegrationService(client, new WinCredentialStore());
    }

    /// <summary>
    /// Signs in and then loads the folder list, so callers can use Folders and the folder lookups
    /// straight away.
    /// </summary>
    async Task<ServerIntegrationService> SignedIn(TestTeamServer server, string login = "alice", string password = "secret")
    {
        var service = Service(out _);
        Assert.True((await service.LoginAsync(server.Url, login, password)).Success);
        await service.RefreshFoldersAsync();
        return service;
    }

    /// <summary>
    /// With null, the server reads its default seed. Otherwise a seed with the single user
    /// alice/secret is written, and folders must be a JSON array literal.
    /// </summary>
    TestTeamServer Server(string? folders = null)
    {
        string? seed = null;
        if (folders != null)
            File.WriteAllText(seed = Path.Combine(_home.Root, Guid.NewGuid() + ".json"),
                $"{{\"users\":[{{\"login\":\"alice\",\"password\":\"secret\"}}],\"folders\":{folders}}}");
        var server = new TestTeamServer(seed);
        _owned.Add(server);
        return server;
    }

    /// <summary>Distinct content each time, so the server never deduplicates it.</summary>
    string NewFile(string name)
    {
        var path = Path.Combine(_home.Root, name);
        // Sixteen random bytes stand in for the image or video content.
        File.WriteAllBytes(path, Guid.NewGuid().ToByteArray());
        return path;
    }

    [Fact]
    public async Task Sign_in_fails_on_a_wrong_password_then_stores_the_session_the_next_start_restores()
    {
        var server = Server();
        var service = Service(out var client);
        var wrong = await service.LoginAsync(server.Url, "alice", "nope");
        Assert.False(wrong.Success);
        Assert.Equal("wrong login or password", wrong.ErrorMessage);
        Assert.False(client.IsLoggedIn);
        // A failed login leaves nothing in the store.
        Assert.Null(new WinCredentialStore().Load());

        Assert.True((await service.LoginAsync(server.Url, "alice", "secret")).Success);
        // After a successful login, the store returns the server URL and the exact token the
        // client holds.
        Assert.Equal((server.Url, client.SessionToken), new WinCredentialStore().Load());

        // A new service with its own client and store reads the saved session back as a restart
        // would.
        var next = Service(out var nextClient);
        Assert.True(await next.TryRestoreSession());
        Assert.True(nextClient.IsLoggedIn);
        Assert.NotNull(await next.RefreshFoldersAsync());
    }

    [Fact]
    public void Folders_come_with_defaults_and_favourites_the_button_toggles_them_and_a_file_dropped_on_one_lands_there()
    {
        var server = Server();
        using var h = new DesktopHarness();
        var login = h.Controller.DoLoginAsync(server.Url, "alice", "secret");
        Assert.True(DesktopHarness.WaitFor(() => login.IsCompleted));
        h.Controller.ToggleFolders();
        Assert.True(h.Ui.IsFoldersVisible);
        Assert.True(DesktopHarness.WaitFor(() => h.Ui.FoldersJson is not null));
        var json = h.Ui.FoldersJson!;
        // Uses the client's own JSON options, so the field names match what the UI was given.
        var folders = JsonSerializer.Deserialize<FoldersResponse>(json, WinServerClient.Json)!;
        // These counts come from the default seed: five folders, with folder 2 as the only
        // favourite.
        Assert.Equal(5, folders.Total);
        Assert.Equal(new long[] { 2 }, folders.Favorites!.Select(f => f.Id));
        var openUrl = folders.Folders!.Single(f => f.Id == 4).OpenUrl!;
        Assert.Equal($"{server.Url}/folders/4", openUrl);
        // FoldersForm reads these camelCase fields.
        Assert.Contains("\"defaults\":{\"screenshot\":{\"folderId\":2},\"video\":{\"folderId\":4}}", json);
        Assert.Contains("\"parentId\":2", json);
        Assert.Contains("\"companyName\":\"Globex\"", json);
        h.Controller.ToggleFolders();
        Assert.False(h.Ui.IsFoldersVisible);

        // As Program hands a file dropped on folder 4 to the controller.
        var drop = h.Controller.UploadToFolderAsync(NewFile("drop_a.png"), "screenshot", 4, "site");
        Assert.True(DesktopHarness.WaitFor(() => drop.IsCompleted));
        // The last notification starting with "text " carries the uploaded link, and folder 4's
        // page must list it.
        var link = h.Notes.Log.Last(l => l.StartsWith("text ")).Substring("text ".Length);
        Assert.Contains(link, new System.Net.WebClient().DownloadString(openUrl));
    }

    [Fact]
    public async Task Captures_upload_to_the_default_folder_of_their_kind_and_a_failed_upload_says_why()
    {
        var server = Server();
        var service = await SignedIn(server);
        var png = NewFile("shot.png");
        var mp4 = NewFile("clip.mp4");
        using var http = new HttpClient();
        // Pairs each kind with the default folder of the default seed: screenshot goes to 2 and
        // video to 4.
        foreach (var (file, kind, folder) in new[] { (png, "screenshot", 2L), (mp4, "video", 4L) })
        {
            // The default folder id comes back as a string.
            var id = long.Parse(service.FindDefaultFolder(kind)!);
            Assert.Equal(folder, id);
            var up = await service.UploadAsync(file, kind, folderId: id, project: service.Folders.Single(f => f.Id == id).Project);
            Assert.True(up.Success, up.ErrorMessage);
            // The bytes downloaded from the returned URL must equal the file that was sent.
            Assert.Equal(File.ReadAllBytes(file), await http.GetByteArrayAsync(up.Ref!.Url));
            Assert.Contains(up.Ref.Url!, await http.GetStringAsync($"{server.Url}/folders/{folder}"));
        }

        // With the server stopped, the upload returns a failed result with a reason instead of
        // throwing.
        server.Dispose();
        var failed = await service.UploadAsync(png, "screenshot", folderId: 2);
        Assert.False(failed.Success);
        Assert.False(string.IsNullOrWhiteSpace(failed.ErrorMessage));
    }

    [Fact]
    public void Without_a_default_folder_a_saved_capture_goes_to_the_fallback_only_when_asked()
    {
        // This seed has no defaults and one private folder, so a saved capture can only go to the
        // fallback, folder 8.
        var server = Server("[{\"id\":7,\"name\":\"Дизайн\"},{\"id\":8,\"name\":\"Главная\",\"isPrivate\":true}]");
        using var h = new DesktopHarness();
        var login = h.Controller.DoLoginAsync(server.Url, "alice", "secret");
        Assert.True(DesktopHarness.WaitFor(() => login.IsCompleted && h.Ui.FoldersJson is not null));
        // The first pass keeps both captures locally. The second asks for both to be uploaded.
        foreach (var upload in new[] { false, true })
        {
            // The third argument is the text later looked for on the folder page. The last one
            // says whether to upload.
            h.Ui.Answer = new PreviewResult(true, ImageFormat.Png, upload ? "sent" : "kept", upload);
            h.Controller.CaptureRegion();
            h.Ui.Answer = new PreviewResult(true, ImageFormat.Png, upload ? "sent-clip" : "kept-clip", upload);
            h.Controller.ToggleRecordRegion();
            // The recording runs for 1.5 s between the two toggles.
            Thread.Sleep(1500);
            h.Controller.ToggleRecordRegion();
            // The video's file is in place a moment before its preview releases the gate.
            Assert.True(DesktopHarness.WaitFor(() => h.Saved().Length == (upload ? 4 : 2) && !h.Gate.IsBusy), string.Join("\n", h.Notes.Log));
        }
        // Only the second pass uploads, so exactly two link notifications are expected.
        Assert.True(DesktopHarness.WaitFor(() => h.Notes.Log.Count(l => l.StartsWith("text ")) == 2), string.Join("\n", h.Notes.Log));
        var page = new System.Net.WebClient().DownloadString($"{server.Url}/folders/8");
        Assert.Contains(">sent<", page);
        Assert.Contains(">sent-clip<", page);
        // Checking for "kept" also rules out "kept-clip".
        Assert.DoesNotContain("kept", page);
    }

    [Fact]
    public async Task Sign_out_ends_the_session_on_the_server_clears_the_stored_one_and_says_so()
    {
        var server = Server();
        var service = Service(out var client);
        await service.LoginAsync(server.Url, "alice", "secret");
        // The token is kept so the server can be asked about it after sign-out.
        var token = client.SessionToken;
        var changes = 0;
        service.StateChanged += () => changes++;

        await service.LogoutAsync();
        Assert.False(service.IsLoggedIn);
        // Sign-out raises StateChanged exactly once.
        Assert.Equal(1, changes);
        Assert.Null(new WinCredentialStore().Load());
        using var other = new WinServerClient();
        // The old token, restored on another client, must be rejected. This shows the session
        // ended on the server as well as locally.
        other.RestoreSession(server.Url, token);
        Assert.False(await other.ValidateSessionAsync());
    }

    [Fact]
    public async Task Upload_goes_to_the_default_folder_else_a_private_Главная_else_the_first_folder()
    {
        var main = await SignedIn(Server());
        Assert.Equal("2", main.FindDefaultFolder("screenshot"));
        Assert.Equal("4", main.FindDefaultFolder("video"));

        // The private folder is still chosen though its name differs from the one in the test name
        // by letter case.
        var home = await SignedIn(Server("[{\"id\":7,\"name\":\"Дизайн\"},{\"id\":8,\"name\":\"главная\",\"isPrivate\":true}]"));
        Assert.Null(home.FindDefaultFolder("screenshot"));
        Assert.Null(home.FindDefaultFolder("video"));
        Assert.Equal("8", home.FindFallbackFolder());

        // No folder here is private, so the fallback is the first folder, 7.
        var first = await SignedIn(Server("[{\"id\":7,\"name\":\"Дизайн\"},{\"id\":8,\"name\":\"Главная\"}]"));
        Assert.Equal("7", first.FindFallbackFolder());

        // With no folders at all there is no fallback.
        Assert.Null((await SignedIn(Server("[]"))).FindFallbackFolder());
    }

    [Fact]
    public async Task A_stored_session_that_no_longer_validates_is_cleared()
    {
        var server = Server();
        var store = new WinCredentialStore();
        // The server never issued this token.
        store.Save(server.Url, "stale");
        Assert.False(await Service(out var client).TryRestoreSession());
        Assert.False(client.IsLoggedIn);
        Assert.Null(store.Load());

        // Port 1 on loopback has no team server. An unreachable server also leads to the stored
        // session being cleared.
        store.Save("http://127.0.0.1:1", "any");
        Assert.False(await Service(out _).TryRestoreSession());
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task A_401_ends_the_session()
    {
        var server = Server();
        // Signs in, then a second client using the same stored token signs out. This ends the
        // session on the server while the service still believes it holds it.
        async Task<ServerIntegrationService> Ended()
        {
            var service = await SignedIn(server);
            using var other = new WinServerClient();
            other.RestoreSession(server.Url, new WinCredentialStore().Load()!.Value.Token);
            await other.LogoutAsync();
            return service;
        }

        var listing = await Ended();
        // Listing folders throws HttpRequestException and also marks the service signed out.
        await Assert.ThrowsAsync<HttpRequestException>(() => listing.RefreshFoldersAsync());
        Assert.False(listing.IsLoggedIn);

        var uploading = await Ended();
        var changes = 0;
        uploading.StateChanged += () => changes++;
        // An upload returns a failed result rather than throwing, and raises StateChanged once.
        var up = await uploading.UploadAsync(NewFile("a.png"), "screenshot", folderId: 2);
        Assert.False(up.Success);
        Assert.Equal("not signed in", up.ErrorMessage);
        Assert.False(uploading.IsLoggedIn);
        Assert.Equal(1, changes);
    }

    public void Dispose()
    {
        // Server processes are stopped before the folder holding their seed files is deleted.
        foreach (var d in _owned) d.Dispose();
        _home.Dispose();
    }
}

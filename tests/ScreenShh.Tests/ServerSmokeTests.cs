using ScreenShh.Platform;

namespace ScreenShh.Tests;

public class ServerSmokeTests
{
    [Fact]
    public async Task Team_server_stand_in_answers_a_sign_in()
    {
        using var server = new TestTeamServer();
        using var client = new WinServerClient();
        Assert.False((await client.LoginAsync(server.Url, "alice", "wrong")).Success);
        Assert.True((await client.LoginAsync(server.Url, "alice", "secret")).Success);
        Assert.True(client.IsLoggedIn);
    }
}

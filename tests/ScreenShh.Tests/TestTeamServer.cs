/*
 * Starts a team server process for one test. The server project is built only once per test run,
 * through Lazy. Each instance picks a free loopback port by binding port 0 and releasing it, then
 * launches the built dll with that URL and a seed file. The constructor returns only once the port
 * accepts TCP connections. Dispose kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ScreenShh.Tests;

/// <summary>
/// Runs stubs/TeamServer on a free loopback port with a given seed file, for the server and runner
/// tests; the server is built once per test run.
/// </summary>
public sealed class TestTeamServer : IDisposable
{
    /// <summary>
    /// Goes five directory levels up from the test output folder.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The build runs on the first read of Value, and its dll path is reused after that.
    /// </summary>
    static readonly Lazy<string> Built = new(() =>
    {
        var outDir = Path.Combine(Path.GetTempPath(), "screenshh-teamserver-build");
        Run("dotnet", $"build \"{Path.Combine(Repo, "stubs/TeamServer")}\" -o \"{outDir}\" -v q -nologo");
        return Path.Combine(outDir, "TeamServer.dll");
    });

    readonly Process _process;
    public string Url { get; }

    /// <summary>The seed defaults to stubs/TeamServer/seed.json.</summary>
    public TestTeamServer(string? seedPath = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        seedPath ??= Path.Combine(Repo, "stubs/TeamServer/seed.json");
        // The URL and seed path are passed on the command line of the dotnet process.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Built.Value}\" --urls {Url} \"{seedPath}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Both redirected streams are read asynchronously and discarded, so the server never
        // blocks on a full output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Tries up to 150 times, 100 ms apart, for about 15 s in all.
        for (var i = 0; i < 150; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("TeamServer did not start");
    }

    static void Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the build.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args} failed: {output}");
    }

    public void Dispose()
    {
        // Kill may throw if the process has already exited, and that exception is ignored.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}

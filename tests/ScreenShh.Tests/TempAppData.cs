// App-data and the X display are shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenShh.Tests;

/// <summary>
/// Points the program's app-data (XDG_CONFIG_HOME under Mono) and pictures/videos at a fresh folder.
/// </summary>
public sealed class TempAppData : IDisposable
{
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "screenshh-test-" + Guid.NewGuid().ToString("N"));

    public TempAppData()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
        try { Directory.Delete(Root, true); } catch { }
    }
}

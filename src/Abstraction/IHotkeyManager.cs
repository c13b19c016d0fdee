using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

/// <summary>
/// Global hotkeys; Pressed is raised on the thread that called Start.
/// </summary>
public interface IHotkeyManager
{
    event Action<HotkeyAction>? Pressed;
    void Apply(IReadOnlyDictionary<HotkeyAction, Hotkey> bindings);
    void Start();
    void Stop();
    /// <summary>
    /// While suspended no hotkey fires, so the settings page can capture key combinations.
    /// </summary>
    void SetSuspended(bool suspended);
}

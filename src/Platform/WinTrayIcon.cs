/*
 * Builds the tray icon with a context menu and raises one event per item when that item is
 * clicked. SetRecording switches the tooltip and shows the stop item only while recording.
 * SetAccent redraws the icon in an accent hue and swaps it in.
 */
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core;

namespace ScreenShh.Platform;

/// <summary>
/// The tray icon and its menu, one item per Strings.Menu* label, each raising its event.
/// </summary>
public sealed class WinTrayIcon : ITrayIcon, IDisposable
{
    private readonly ToolStripMenuItem _stopItem;
    private Icon? _icon;

    public NotifyIcon NotifyIcon { get; }

    /// <summary>
    /// These are raised from the menu items' click handlers, on the thread that runs the menu.
    /// </summary>
    public event Action? ToggleFloatRequested;
    public event Action? CaptureWindowRequested;
    public event Action? CaptureRegionRequested;
    public event Action? RecordWindowRequested;
    public event Action? RecordRegionRequested;
    public event Action? OpenSettingsRequested;
    public event Action? OpenFolderRequested;
    public event Action? ExitRequested;
    public event Action? StopRecordingRequested;
    public event Action? ToggleFoldersRequested;
    public event Action? LoginRequested;
    public event Action? LogoutRequested;

    public WinTrayIcon()
    {
        var menu = new ContextMenuStrip();
        // Each item calls its raiser on click; ?.Invoke makes an item with no subscriber do
        // nothing.
        ToolStripMenuItem Item(string text, Action raise) => new(text, null, (_, _) => raise());
        _stopItem = Item(Strings.MenuStopRecording, () => StopRecordingRequested?.Invoke());
        // The stop item stays hidden until SetRecording(true).
        _stopItem.Visible = false;
        menu.Items.AddRange(new ToolStripItem[]
        {
            Item(Strings.MenuToggleFloat, () => ToggleFloatRequested?.Invoke()),
            new ToolStripSeparator(),
            Item(Strings.MenuCaptureWindow, () => CaptureWindowRequested?.Invoke()),
            Item(Strings.MenuCaptureRegion, () => CaptureRegionRequested?.Invoke()),
            Item(Strings.MenuRecordWindow, () => RecordWindowRequested?.Invoke()),
            Item(Strings.MenuRecordRegion, () => RecordRegionRequested?.Invoke()),
            _stopItem,
            new ToolStripSeparator(),
            Item(Strings.MenuToggleFolders, () => ToggleFoldersRequested?.Invoke()),
            Item(Strings.MenuLogin, () => LoginRequested?.Invoke()),
            Item(Strings.MenuLogout, () => LogoutRequested?.Invoke()),
            new ToolStripSeparator(),
            Item(Strings.MenuSettings, () => OpenSettingsRequested?.Invoke()),
            Item(Strings.MenuOpenFolder, () => OpenFolderRequested?.Invoke()),
            new ToolStripSeparator(),
            Item(Strings.MenuExit, () => ExitRequested?.Invoke()),
        });
        NotifyIcon = new NotifyIcon { ContextMenuStrip = menu, Text = Strings.TrayTooltip };
        // Draws the first icon in the default hue, using the light variant.
        SetAccent(Defaults.DefaultAccentHue, true);
    }

    public void Show() => NotifyIcon.Visible = true;

    public void Hide() => NotifyIcon.Visible = false;

    public void SetRecording(bool recording)
    {
        // The tooltip and the stop item change together, so the menu offers stop exactly when the
        // tooltip says recording.
        NotifyIcon.Text = recording ? Strings.TrayTooltipRecording : Strings.TrayTooltip;
        _stopItem.Visible = recording;
    }

    /// <summary>A filled circle in the accent colour, with a white dot in its middle.</summary>
    public void SetAccent(int hue, bool isLight)
    {
        var (r, g, b) = AccentColor.MainRgb(hue, isLight);
        using var bmp = new Bitmap(32, 32);
        using (var gr = Graphics.FromImage(bmp))
        {
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(Color.FromArgb(r, g, b));
            // On the 32 by 32 canvas, the circle is 30 pixels inset by 1, and the 10-pixel dot at
            // 11 is centred, since 11 + 5 = 16.
            gr.FillEllipse(fill, 1, 1, 30, 30);
            gr.FillEllipse(Brushes.White, 11, 11, 10, 10);
        }
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        var old = _icon;
        _icon = Icon.FromHandle(bmp.GetHicon());
        NotifyIcon.Icon = _icon;
        old?.Dispose();
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the tray before its resources are released.
        NotifyIcon.Visible = false;
        NotifyIcon.Dispose();
        _icon?.Dispose();
    }
}

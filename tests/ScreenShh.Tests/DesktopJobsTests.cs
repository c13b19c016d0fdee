/*
 * Drives the desktop jobs end to end through DesktopHarness. These cover start-up, region, window
 * and clipboard screenshots, frozen-screen selection, the busy and failed-capture paths, video
 * with audio, the save folder, settings, the toolbar and the global hotkey. Most tests build a
 * fresh harness from an anonymous settings object and act through Controller, Notes.Press or
 * ClickTray. They then check the files in SaveDir, Notes.Log and Notes.Kinds, and that no cap_
 * files remain in AppPaths.Temp. The toolbar and hotkey tests work with WinUiHost and
 * WinHotkeyManager directly, driving the display with xdotool, and the video test inspects its
 * output with ffprobe.
 */
using System.Diagnostics;
using ScreenShh.Config;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Platform;
using ScreenShh.Platform.WebUi;

namespace ScreenShh.Tests;

/// <summary>The desktop jobs through the program's own classes; they need an X display (xvfb-run).</summary>
public class DesktopJobsTests
{
    /// <summary>
    /// Asks for JPG under the name shot, so the file expected is shot.jpg in SaveDir.
    /// </summary>
    static readonly PreviewResult SaveAsJpg = new(true, ImageFormat.Jpg, "shot");

    /// <summary>
    /// Capture files left in the temp folder; every capture test expects none once the job is over.
    /// </summary>
    static string[] TempCaptures() => Directory.GetFiles(AppPaths.Temp, "cap_*");

    [Fact]
    public void Start_shows_tray_and_toolbar_binds_hotkeys_and_exits_from_the_tray()
    {
        using var h = new DesktopHarness(new { Autostart = true });
        var exited = false;
        h.Controller.ExitRequested += () => exited = true;
        h.Controller.Start();
        Assert.True(h.Tray.NotifyIcon.Visible);
        Assert.True(h.Ui.IsFloatVisible);
        Assert.True(h.Notes.Autostart);
        // With no hotkey in the settings, this is the default binding expected for CaptureRegion.
        Assert.Equal(new Hotkey(HotkeyModifiers.Ctrl, 0x71, ""), h.Notes.Bindings![HotkeyAction.CaptureRegion]);

        // The first toggle hides the toolbar that Start showed, and the tray item then shows it
        // again.
        h.Notes.Press(HotkeyAction.ToggleFloat);
        Assert.False(h.Ui.IsFloatVisible);
        h.ClickTray(Strings.MenuToggleFloat);
        Assert.True(h.Ui.IsFloatVisible);
        h.ClickTray(Strings.MenuExit);
        Assert.True(exited);
    }

    [Fact]
    public void Region_screenshot_is_saved_in_the_chosen_format_and_put_on_the_clipboard()
    {
        using var h = new DesktopHarness();
        h.Ui.Answer = SaveAsJpg;
        h.Controller.Start();
        // The whole capture runs inside this call because ScriptedUi answers the preview at once,
        // so the file can be checked straight after.
        h.Notes.Press(HotkeyAction.CaptureRegion);

        var saved = Assert.Single(h.Saved());
        Assert.Equal(Path.Combine(h.SaveDir, "shot.jpg"), saved);
        // The expected size comes from the selector's default 120 by 80 rect. The using releases
        // the image file before the harness deletes the folder.
        using (var img = Image.FromFile(saved)) Assert.Equal(new Size(120, 80), img.Size);
        Assert.Contains("image " + saved, h.Notes.Log);
        Assert.Contains(NotificationKind.ScreenshotSaved, h.Notes.Kinds);
        Assert.Empty(TempCaptures());
    }

    [Fact]
    public void Frozen_screen_is_shown_to_the_selector_and_removed_afterwards()
    {
        using var h = new DesktopHarness(new { FreezeScreen = true });
        h.Ui.Answer = SaveAsJpg;
        // Called directly, without Start, so no tray or hotkeys are involved.
        h.Controller.CaptureRegion();
        Assert.True(h.Selector.SawFrozenFrame);
        Assert.Single(h.Saved());
        Assert.Empty(TempCaptures());
    }

    [Fact]
    public void Window_screenshot_without_preview_saves_at_once_and_copies_the_path()
    {
        using var h = new DesktopHarness(new { ShowPreview = false, CopyPathAfterSave = true });
        h.Controller.Start();
        h.ClickTray(Strings.MenuCaptureWindow);
        var saved = Assert.Single(h.Saved());
        Assert.StartsWith("screenshot_", Path.GetFileName(saved));
        Assert.EndsWith(".png", saved);
        // Takes the last clipboard text, since the log holds other entries as well.
        Assert.Equal("text " + saved, h.Notes.Log.Last(l => l.StartsWith("text ")));
        // With ShowPreview false the service never reaches ScriptedUi, so no request is recorded.
        Assert.Empty(h.Ui.Previews);
    }

    [Fact]
    public void Region_to_clipboard_saves_no_file()
    {
        using var h = new DesktopHarness();
        h.Controller.Start();
        h.Notes.Press(HotkeyAction.CaptureRegionClipboard);
        Assert.Contains(h.Notes.Log, l => l.StartsWith("image "));
        Assert.Contains(NotificationKind.ScreenshotCopied, h.Notes.Kinds);
        Assert.Empty(h.Saved());
        Assert.Empty(TempCaptures());
    }

    [Fact]
    public void Cancelled_preview_or_selection_saves_nothing_a_held_gate_answers_busy_and_a_failed_capture_frees_it()
    {
        using var h = new DesktopHarness();
        h.Ui.Answer = PreviewResult.Cancelled();
        // The region capture reaches the preview and is cancelled there. The window capture with
        // Rect null stops at selection, so only one preview is recorded.
        h.Controller.CaptureRegion();
        h.Selector.Rect = null;
        h.Controller.CaptureWindow();
        Assert.Single(h.Ui.Previews);
        Assert.Empty(h.Saved());
        Assert.Empty(TempCaptures());

        // Holding the gate by hand makes the next capture answer Busy. It is released afterwards
        // so later captures can enter.
        Assert.True(h.Gate.TryEnter());
        h.Controller.CaptureRegion();
        Assert.Equal(NotificationKind.Busy, h.Notes.Kinds.Last());
        h.Gate.Exit();

        // A region off the frozen frame cannot be cut from it; the toolbar comes back and the
        // next capture goes on.
        h.Controller.Config.FreezeScreen = true;
        // The toolbar is set visible first, so the check after the throw shows that it is visible
        // again.
        h.Ui.IsFloatVisible = true;
        // This rect lies far outside the frozen frame, so cutting it throws out of CaptureRegion.
        // The second preview after the next capture shows the gate was not left held.
        h.Selector.Rect = new PixelRect(-5000, -5000, 100, 100);
        Assert.Throws<ArgumentException>(() => h.Controller.CaptureRegion());
        Assert.True(h.Ui.IsFloatVisible);
        h.Selector.Rect = new PixelRect(10, 10, 120, 80);
        h.Controller.CaptureRegion();
        Assert.Equal(2, h.Ui.Previews.Count);
        Assert.Empty(TempCaptures());
    }

    [Fact]
    public void Video_with_audio_is_recorded_stopped_and_saved_while_screenshots_are_refused()
    {
        using var h = new DesktopHarness(new { RecordAudio = true, AudioSource = "mic" });
        // The answer says Png and names the file clip, but the recording is expected to be saved
        // as clip.mp4.
        h.Ui.Answer = new PreviewResult(true, ImageFormat.Png, "clip");
        DebugLog.Open(); // as Program does with ShowDebugWindow on
        h.Controller.Start();
        h.ClickTray(Strings.MenuRecordRegion);
        // The recording starts away from the test thread, so WaitFor pumps messages until
        // RecordingStarted is notified. The sleep then gives the video some length before it is
        // stopped.
        Assert.True(DesktopHarness.WaitFor(() => h.Notes.Kinds.Contains(NotificationKind.RecordingStarted)));
        Thread.Sleep(1500);
        h.Controller.CaptureRegion();
        Assert.Equal("Busy: " + Strings.BusyRecordingHint, h.Notes.Log.Last());

        h.Notes.Press(HotkeyAction.RecordToggle);
        // Joins the notification log into the failure message, so a missing file shows what
        // happened instead.
        Assert.True(DesktopHarness.WaitFor(() => h.Saved().Length == 1), string.Join("\n", h.Notes.Log));
        Assert.Equal(Path.Combine(h.SaveDir, "clip.mp4"), h.Saved()[0]);
        // ffprobe prints one codec_type per stream, so a file with both streams prints both words.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{h.Saved()[0]}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var streams = probe.StandardOutput.ReadToEnd();
        Assert.Contains("video", streams);
        Assert.Contains("audio", streams);
        // Reads the debug window's text box before closing it; the window is expected to have
        // received the recorder's mp4 output header.
        var debugText = Application.OpenForms.OfType<DebugLog>().Single().Controls.OfType<TextBox>().Single().Text;
        DebugLog.CloseWindow();
        Assert.Contains("Output #0, mp4", debugText);
    }

    [Fact]
    public void Save_folder_opens_until_a_file_is_saved_then_the_file_is_revealed_and_save_errors_are_notified()
    {
        using var h = new DesktopHarness(new { ShowPreview = false });
        h.Controller.Start();
        // Before anything is saved, the folder itself is opened; once a capture exists,
        // OpenSaveFolder reveals that file instead.
        h.ClickTray(Strings.MenuOpenFolder);
        Assert.Equal("open " + h.SaveDir, h.Notes.Log.Last());
        h.Controller.CaptureRegion();
        h.Controller.OpenSaveFolder();
        Assert.Equal("reveal " + h.Saved()[0], h.Notes.Log.Last());

        // Folders cannot be created under /proc, so the save fails and SaveError is notified.
        h.Controller.Config.SaveDir = "/proc/no-such-dir";
        h.Controller.CaptureRegion();
        Assert.Equal(NotificationKind.SaveError, h.Notes.Kinds.Last());
    }

    [Fact]
    public void Settings_applied_are_written_and_rebind_hotkeys_autostart_with_conflicts_notified()
    {
        using var h = new DesktopHarness();
        h.Controller.Start();
        h.Controller.SuspendHotkeys();
        Assert.True(h.Notes.Suspended);
        h.Controller.ResumeHotkeys();
        Assert.False(h.Notes.Suspended);

        var next = AppConfig.CreateDefault();
        // Both actions get the same combination. ApplyConfig reports the conflict, CaptureRegion
        // is still bound with Ctrl+Shift, and the new settings are saved, as a fresh provider
        // reads them back.
        next.HotkeyCaptureRegion = "Ctrl+Shift+F2";
        next.HotkeyRecordToggle = "Ctrl+Shift+F2";
        next.Autostart = true;
        h.Controller.ApplyConfig(next);
        Assert.Equal("HotkeyConflict: Ctrl+Shift+F2", h.Notes.Log.Last());
        Assert.Equal(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, h.Notes.Bindings![HotkeyAction.CaptureRegion].Modifiers);
        Assert.True(h.Notes.Autostart);
        Assert.Equal("Ctrl+Shift+F2", new WinConfigProvider().Load().HotkeyCaptureRegion);
    }

    [Fact]
    public void Toolbar_opens_at_its_saved_place_and_toggles()
    {
        // Uses WinUiHost directly rather than the harness, with its own temp home.
        using var home = new TempAppData();
        var cfg = AppConfig.CreateDefault();
        cfg.FloatX = 140;
        cfg.FloatY = 90;
        // As Program saves the place the bar is moved to.
        var ui = new WinUiHost { GetConfig = () => cfg, OnFloatMoved = (x, y) => { cfg.FloatX = x; cfg.FloatY = y; new WinConfigProvider().Save(cfg); } };
        ui.ShowFloat();
        Assert.True(DesktopHarness.WaitFor(() => ui.IsFloatVisible));
        var form = Application.OpenForms.OfType<FloatForm>().Single();
        Assert.Equal(new Point(140, 90), form.Location);

        // The page's grip posts a drag while the left button is held; the bar follows the pointer.
        var page = Path.Combine(AppPaths.Temp, "webview2");
        // Waits until the page log shows float.html navigating, so the page is up before the drag
        // message is written.
        Assert.True(DesktopHarness.WaitFor(() => File.Exists(Path.Combine(page, "webview2.log")) && File.ReadAllText(Path.Combine(page, "webview2.log")).Contains("float.html navigate")));
        // Presses at (150, 100), moves to (190, 130) and releases, a move of 40 by 30. The bar
        // should therefore go from (140, 90) to (180, 120).
        var person = Process.Start("xdotool", "mousemove 150 100 mousedown 1 sleep 1 mousemove 190 130 sleep 0.5 mouseup 1")!;
        // Written while xdotool still holds the button, during its one-second sleep after
        // mousedown.
        File.AppendAllText(Path.Combine(page, "float.html.inbox"), "{\"type\":\"drag\"}\n");
        // Waits for xdotool to finish and for OnFloatMoved to have saved the new X.
        Assert.True(DesktopHarness.WaitFor(() => person.HasExited && new WinConfigProvider().Load().FloatX == 180));
        Assert.Equal(120, new WinConfigProvider().Load().FloatY);
        ui.ToggleFloat();
        Assert.False(ui.IsFloatVisible);
        form.Close();
        form.Dispose();
    }

    [Fact]
    public void Global_hotkey_fires_from_the_keyboard_unless_suspended()
    {
        // The real hotkey manager with no controller; the key presses come from xdotool on the X
        // display.
        var hotkeys = new WinHotkeyManager();
        var pressed = new List<HotkeyAction>();
        hotkeys.Pressed += pressed.Add;
        hotkeys.Apply(new Dictionary<HotkeyAction, Hotkey> { [HotkeyAction.CaptureRegion] = HotkeyParser.Parse("Ctrl+F2") });
        hotkeys.Start();
        try
        {
            // Gives the hook time to start before the first key is sent.
            Thread.Sleep(300);
            Process.Start("xdotool", "key ctrl+F2")!.WaitForExit();
            Assert.True(DesktopHarness.WaitFor(() => pressed.Count == 1, 5000));
            hotkeys.SetSuspended(true);
            Process.Start("xdotool", "key ctrl+F2")!.WaitForExit();
            // Leaves time for a press that suspension should block to arrive before the
            // single-press check.
            Thread.Sleep(500);
            Assert.Single(pressed);
        }
        finally { hotkeys.Stop(); }
    }
}

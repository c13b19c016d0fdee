/*
 * Checks the rules the capture code depends on by calling its helpers with fixed inputs and
 * comparing exact results. These rules cover file names from a timestamp, parsing of image-format
 * text, hotkey text turned into modifiers and virtual-key codes, the text of ffmpeg arguments, and
 * settings saved and loaded through a temporary app-data folder. The settings test also writes the
 * settings file by hand, so it can check how missing and broken input are handled.
 */
using ScreenShh.Config;
using ScreenShh.Core.Config;
using ScreenShh.Core.Domain;
using ScreenShh.Platform;

namespace ScreenShh.Tests;

/// <summary>The rules the capture jobs rest on: names, formats, hotkey text, ffmpeg arguments, settings.</summary>
public class ConfigRulesTests
{
    [Fact]
    public void Names_follow_the_templates_and_paths_take_the_format_extension()
    {
        // The expected names turn this time into _yyyy-MM-dd_HH-mm-ss, so 14:05:09 gives 14-05-09.
        var t = new DateTime(2024, 1, 31, 14, 5, 9);
        Assert.Equal("screenshot_2024-01-31_14-05-09", NameBuilder.ScreenshotName(t));
        Assert.Equal("video_2024-01-31_14-05-09", NameBuilder.VideoName(t));
        Assert.Equal(Path.Combine("d", "a.jpg"), NameBuilder.ImagePath("d", "a", ImageFormat.Jpg));
        // An existing extension is replaced whatever its case, so a.PNG becomes a.png. A slash in
        // the name becomes an underscore.
        Assert.Equal(Path.Combine("d", "a.png"), NameBuilder.ImagePath("d", "a.PNG", ImageFormat.Png));
        Assert.Equal(Path.Combine("d", "a_b.png"), NameBuilder.ImagePath("d", "a/b", ImageFormat.Png));
        // An empty video format falls back to mp4, and WebM is lower-cased to webm.
        Assert.Equal(Path.Combine("d", "v.mp4"), NameBuilder.VideoPath("d", "v", ""));
        Assert.Equal(Path.Combine("d", "v.webm"), NameBuilder.VideoPath("d", "v", "WebM"));
    }

    /// <summary>
    /// Spaces and case are ignored and JPEG counts as jpg. Anything else, bmp and null included,
    /// falls back to Png.
    /// </summary>
    [Theory]
    [InlineData("jpg", ImageFormat.Jpg)]
    [InlineData(" JPEG ", ImageFormat.Jpg)]
    [InlineData("png", ImageFormat.Png)]
    [InlineData("bmp", ImageFormat.Png)]
    [InlineData(null, ImageFormat.Png)]
    public void Format_text_is_parsed_as_the_settings_write_it(string? text, ImageFormat expected) =>
        Assert.Equal(expected, NameBuilder.ParseFormat(text));

    [Fact]
    public void Hotkey_text_gives_modifiers_and_virtual_key()
    {
        // The order of modifiers in the text does not matter, and Display always lists Ctrl before
        // Shift.
        var hk = HotkeyParser.Parse("Shift+Ctrl+F2");
        Assert.Equal(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, hk.Modifiers);
        Assert.Equal(0x71, hk.Key);
        Assert.Equal("Ctrl+Shift+F2", hk.Display);
        // A bare key has no modifiers and an empty Display.
        Assert.Equal(new Hotkey(HotkeyModifiers.None, 0x70, ""), HotkeyParser.Parse("F1"));
        // Keys map to Windows virtual-key codes: F1 0x70, F2 0x71, a letter or digit its uppercase
        // ASCII code, PrintScreen 0x2C.
        Assert.Equal(0x41, HotkeyParser.Parse("alt+a").Key);
        Assert.Equal(0x37, HotkeyParser.Parse("Win+7").Key);
        Assert.Equal(0x2C, HotkeyParser.Parse("PrintScreen").Key);
        // Empty text, modifiers with no key, an unknown modifier and an unknown key each give an
        // empty hotkey.
        Assert.True(HotkeyParser.Parse("").IsEmpty);
        Assert.True(HotkeyParser.Parse("Ctrl+Shift").IsEmpty);
        Assert.True(HotkeyParser.Parse("Hyper+F1").IsEmpty);
        Assert.True(HotkeyParser.Parse("Ctrl+Nope").IsEmpty);
    }

    [Fact]
    public void Ffmpeg_arguments_grab_an_even_region_and_add_audio_only_when_asked()
    {
        // A width of 301 is trimmed to 300 so the region is even. The negative offset passes
        // through unchanged.
        Assert.Equal("-f gdigrab -draw_mouse 1 -offset_x -10 -offset_y 20 -video_size 300x200 -i desktop",
            FfmpegConfig.RegionArgs(-10, 20, 301, 200));
        Assert.Equal("", FfmpegConfig.AudioInput("none"));
        Assert.Equal("-f dshow -i audio=\"Microphone\"", FfmpegConfig.AudioInput("mic"));
        Assert.Contains("amix=inputs=2", FfmpegConfig.AudioInput("both"));

        // A crf of 0 yields the default 23 for mp4. An empty audio string adds no extra space
        // between R and -c:v.
        var mp4 = FfmpegConfig.RecordArgs(30, 0, "R", "", "o.mp4", "mp4");
        Assert.Equal("-y -hide_banner -framerate 30 R -c:v libx264 -preset ultrafast -crf 23 -pix_fmt yuv420p \"o.mp4\"", mp4);
        var webm = FfmpegConfig.RecordArgs(15, 40, "R", "A", "o.webm", "webm");
        Assert.StartsWith("-y -hide_banner -framerate 15 R A -c:v libvpx-vp9", webm);
        Assert.Contains("-crf 40", webm);
        Assert.EndsWith("-c:a libopus \"o.webm\"", webm);
    }

    [Fact]
    public void Settings_are_saved_and_loaded_with_defaults_for_what_is_missing()
    {
        // With no settings file yet, Load returns the defaults.
        using var home = new TempAppData();
        var provider = new WinConfigProvider();
        Assert.Equal(Defaults.HotkeyCaptureRegion, provider.Load().HotkeyCaptureRegion);

        var cfg = AppConfig.CreateDefault();
        cfg.Format = "jpg";
        cfg.FloatX = 12;
        provider.Save(cfg);
        var loaded = provider.Load();
        Assert.Equal("jpg", loaded.Format);
        Assert.Equal(12, loaded.FloatX);

        // A file that holds only Fps keeps 12 and takes defaults for every other field.
        File.WriteAllText(AppPaths.SettingsFile, "{\"Fps\": 12}");
        loaded = provider.Load();
        Assert.Equal(12, loaded.Fps);
        Assert.Equal(Defaults.DefaultCodexWorkflowRunnerMode, loaded.CodexWorkflowRunnerMode);

        // Text that is not valid JSON loads as defaults instead of throwing.
        File.WriteAllText(AppPaths.SettingsFile, "{ broken");
        Assert.Equal(Defaults.DefaultFps, provider.Load().Fps);
    }
}

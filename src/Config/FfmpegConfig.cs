using System.Globalization;

namespace ScreenShh.Config;

/// <summary>
/// ffmpeg command lines for screen recording: gdigrab for the picture, dshow for sound.
/// </summary>
public static class FfmpegConfig
{
    /// <summary>
    /// gdigrab input of one screen rectangle. Width and height are cut to even numbers, which
    /// the yuv420p encoders need.
    /// </summary>
    public static string RegionArgs(int x, int y, int width, int height) =>
        string.Format(CultureInfo.InvariantCulture,
            "-f gdigrab -draw_mouse 1 -offset_x {0} -offset_y {1} -video_size {2}x{3} -i desktop",
            x, y, Math.Max(2, width & ~1), Math.Max(2, height & ~1));

    /// <summary>
    /// dshow input for "mic", "system" or "both" (mixed into one track); "none" or anything else
    /// gives no audio input.
    /// </summary>
    public static string AudioInput(string source) => source switch
    {
        "mic" => Dshow(AudioDevices.Microphone),
        "system" => Dshow(AudioDevices.SystemLoopback),
        "both" => Dshow(AudioDevices.SystemLoopback) + " " + Dshow(AudioDevices.Microphone)
            + " -filter_complex \"[1:a][2:a]amix=inputs=2[a]\" -map 0:v -map \"[a]\"",
        _ => ""
    };

    /// <summary>
    /// The whole command line. Quality is the encoder's CRF; 0 or less keeps the encoder's own
    /// default. webm uses VP9 and Opus, any other container H.264 and AAC.
    /// </summary>
    public static string RecordArgs(int fps, int quality, string regionArgs, string audioInput, string output, string container)
    {
        var webm = string.Equals(container, "webm", StringComparison.OrdinalIgnoreCase);
        var crf = quality > 0 ? Math.Min(quality, webm ? 63 : 51) : (webm ? 32 : 23);
        var video = webm
            ? $"-c:v libvpx-vp9 -deadline realtime -cpu-used 8 -b:v 0 -crf {crf}"
            : $"-c:v libx264 -preset ultrafast -crf {crf}";
        var audio = string.IsNullOrEmpty(audioInput) ? "" : (webm ? " -c:a libopus" : " -c:a aac");
        var input = $"-y -hide_banner -framerate {Math.Max(1, fps)} {regionArgs}";
        if (!string.IsNullOrEmpty(audioInput)) input += " " + audioInput;
        return $"{input} {video} -pix_fmt yuv420p{audio} \"{output}\"";
    }

    static string Dshow(string device) => $"-f dshow -i audio=\"{device}\"";
}

/*
 * Plain data carriers for capture, recording, preview and login outcomes, plus a hotkey value
 * type. Apart from PreviewRequest.DefaultServerFolder and the LoginResult properties, every value
 * is fixed in a constructor. Hotkey equality compares only modifiers and key, so two hotkeys with
 * different display text are treated as the same binding.
 */
namespace ScreenShh.Core.Domain;

public sealed class CaptureResult
{
    public string TempImagePath { get; }
    public int Width { get; }
    public int Height { get; }
    public CaptureResult(string tempImagePath, int width, int height) { TempImagePath = tempImagePath; Width = width; Height = height; }
}

public sealed class RecordingResult
{
    public string TempVideoPath { get; }
    public bool HasAudio { get; }
    public RecordingResult(string tempVideoPath, bool hasAudio) { TempVideoPath = tempVideoPath; HasAudio = hasAudio; }
}

/// <summary>
/// A default-constructed Hotkey has Key 0 and a null Display, which IsEmpty and ToString both
/// handle.
/// </summary>
public readonly struct Hotkey : IEquatable<Hotkey>
{
    public HotkeyModifiers Modifiers { get; }
    public int Key { get; }
    public string Display { get; }
    public Hotkey(HotkeyModifiers modifiers, int key, string display) { Modifiers = modifiers; Key = key; Display = display; }
    public bool IsEmpty => Key == 0;
    /// <summary>
    /// Display is left out on purpose, so GetHashCode must also ignore it to stay consistent with
    /// this equality.
    /// </summary>
    public bool Equals(Hotkey other) => Modifiers == other.Modifiers && Key == other.Key;
    public override bool Equals(object? obj) => obj is Hotkey h && Equals(h);
    /// <summary>
    /// Multiplication binds tighter than XOR, so this is (modifiers * 397) ^ key.
    /// </summary>
    public override int GetHashCode() => ((int)Modifiers) * 397 ^ Key;
    /// <summary>
    /// Falls back to an empty string because Display is null on a default struct.
    /// </summary>
    public override string ToString() => Display ?? string.Empty;
}

public sealed class PreviewRequest
{
    public string MediaPath { get; }
    public string SuggestedName { get; }
    public ImageFormat DefaultFormat { get; }
    public bool IsVideo { get; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// The only settable property on the request, so a folder can be attached after construction.
    /// </summary>
    public DefaultFolderInfo? DefaultServerFolder { get; set; }
    public PreviewRequest(string mediaPath, string suggestedName, ImageFormat defaultFormat, bool isVideo, int width, int height)
    {
        MediaPath = mediaPath; SuggestedName = suggestedName; DefaultFormat = defaultFormat; IsVideo = isVideo; Width = width; Height = height;
    }
}

public sealed class PreviewResult
{
    public bool Accepted { get; }
    public ImageFormat Format { get; }
    public string FileName { get; }
    public bool UploadToServer { get; }
    public string? Description { get; }
    public PreviewResult(bool accepted, ImageFormat format, string fileName, bool uploadToServer = false, string? description = null)
    {
        Accepted = accepted; Format = format; FileName = fileName; UploadToServer = uploadToServer; Description = description;
    }
    /// <summary>
    /// A declined preview carries Png and an empty file name; callers should check Accepted before
    /// reading them.
    /// </summary>
    public static PreviewResult Cancelled() => new(false, ImageFormat.Png, string.Empty);
}

public sealed class LoginResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SessionToken { get; set; }
    /// <summary>
    /// Ok may leave SessionToken null; Fail always sets ErrorMessage and leaves the token null.
    /// </summary>
    public static LoginResult Ok(string? token = null) => new() { Success = true, SessionToken = token };
    public static LoginResult Fail(string error) => new() { Success = false, ErrorMessage = error };
}

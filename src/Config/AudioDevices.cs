/*
 * Device name constants for system loopback and microphone audio.
 */
namespace ScreenShh.Config;

public static class AudioDevices
{
    public const string SystemLoopback = "virtual-audio-capturer";
    public const string Microphone = "Microphone";
}

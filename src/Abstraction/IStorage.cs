/*
 * Reports ffmpeg availability with an error text, saves temporary image or video files to a
 * destination, and deletes temporaries.
 */
using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

public interface IStorage
{
    bool IsFfmpegAvailable(out string error);
    string SaveImage(string tempImagePath, ImageFormat format, int jpgQuality, string destPath);
    string SaveVideo(string tempVideoPath, string destPath);
    void DeleteTemp(string path);
}

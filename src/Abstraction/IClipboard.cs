/*
 * Puts an image file's picture, or a text such as an upload link, on the clipboard.
 */
namespace ScreenShh.Abstraction;

public interface IClipboard
{
    void SetImageFromFile(string imagePath);
    void SetText(string text);
}

using System.Drawing;
using System.Windows.Forms;
using ScreenShh.Abstraction;

namespace ScreenShh.Platform;

/// Буфер обмена через WinForms.
/// Изображение читаем из потока и копируем в память (Image.FromFile держит файл заблокированным
/// до сборки мусора, что мешает любым операциям над этим файлом в дальнейшем).
public sealed class WinClipboard : IClipboard
{
    public void SetImageFromFile(string imagePath)
    {
        // A missing or blank path is ignored silently, with no exception and no notification.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return;
        using var fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read);
        using var source = Image.FromStream(fileStream);
        // Copying into a new Bitmap detaches the image from the stream, so the file is unlocked
        // once the using blocks end. The copy is left to the clipboard, not disposed: under Mono it
        // is read only when another program pastes it.
        Clipboard.SetImage(new Bitmap(source));
    }

    public void SetText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Clipboard.SetText(text);
    }
}

using System.Drawing.Imaging;
using ScreenShh.Abstraction;
using ScreenShh.Config;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform;

/// <summary>
/// Copies screen pixels into PNG files in the temp folder.
/// </summary>
public sealed class WinScreenCapture : IScreenCapture
{
    public CaptureResult CaptureRegion(PixelRect region)
    {
        LetScreenSettle();
        using var bmp = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(region.X, region.Y, 0, 0, new Size(region.Width, region.Height));
        return Save(bmp);
    }

    public CaptureResult CaptureFullVirtualScreen()
    {
        var vs = SystemInformation.VirtualScreen;
        return CaptureRegion(new PixelRect(vs.X, vs.Y, vs.Width, vs.Height));
    }

    /// <summary>
    /// The full image starts at the virtual screen's origin; the part of the region outside it is
    /// cut off.
    /// </summary>
    public CaptureResult CaptureRegionFromImage(string fullImagePath, PixelRect region)
    {
        var vs = SystemInformation.VirtualScreen;
        using var stream = new FileStream(fullImagePath, FileMode.Open, FileAccess.Read);
        using var full = Image.FromStream(stream);
        var crop = Rectangle.Intersect(new Rectangle(region.X - vs.X, region.Y - vs.Y, region.Width, region.Height),
            new Rectangle(0, 0, full.Width, full.Height));
        if (crop.Width <= 0 || crop.Height <= 0) throw new ArgumentException("Область вне экрана");
        using var bmp = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.DrawImage(full, new Rectangle(0, 0, crop.Width, crop.Height), crop, GraphicsUnit.Pixel);
        return Save(bmp);
    }

    /// <summary>
    /// The picker, the selector and the hidden toolbar were just closed: their window requests are
    /// sent, and the windows beneath get a moment to repaint before the pixels are read.
    /// </summary>
    static void LetScreenSettle()
    {
        Application.DoEvents();
        Thread.Sleep(150);
    }

    static CaptureResult Save(Bitmap bmp)
    {
        AppPaths.EnsureCreated();
        var path = Path.Combine(AppPaths.Temp, $"cap_{Guid.NewGuid():N}.png");
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return new CaptureResult(path, bmp.Width, bmp.Height);
    }
}

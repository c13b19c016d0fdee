using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

/// <summary>
/// Grabs screen pixels into temporary PNG files.
/// </summary>
public interface IScreenCapture
{
    CaptureResult CaptureRegion(PixelRect region);
    CaptureResult CaptureFullVirtualScreen();
    /// <summary>
    /// Crops a region, given in screen coordinates, out of a full virtual-screen image.
    /// </summary>
    CaptureResult CaptureRegionFromImage(string fullImagePath, PixelRect region);
}

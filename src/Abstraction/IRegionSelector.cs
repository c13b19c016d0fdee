using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

/// <summary>
/// Lets the user drag a rectangle over the screen.
/// </summary>
public interface IRegionSelector
{
    /// <summary>
    /// Shows the frozen frame under the selection when a path is given; null means cancelled.
    /// </summary>
    PixelRect? SelectRegion(string? frozenImagePath);
}

/*
 * Single call returning a window's pixel rectangle, or null.
 */
using ScreenShh.Core.Domain;

namespace ScreenShh.Abstraction;

public interface IWindowPicker
{
    PixelRect? PickWindow();
}

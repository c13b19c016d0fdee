namespace ScreenShh.Core.Domain;

/// <summary>
/// A rectangle in physical screen pixels; X and Y may be negative on monitors left of or above the
/// primary one.
/// </summary>
public readonly struct PixelRect
{
    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    public PixelRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

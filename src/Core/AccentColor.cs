/*
 * Turns a hue angle and a light/dark flag into 8-bit RGB: MainRgb wraps the hue and picks
 * lightness and a chroma ceiling, OklchToRgb bisects for the largest chroma whose linear sRGB
 * stays in range, and LinearToSrgb gamma-encodes the result before rounding.
 */
namespace ScreenShh.Core;

/// <summary>Converts an accent hue to sRGB via OKLCH, reducing chroma until the colour fits the sRGB gamut.</summary>
public static class AccentColor
{
    public static (int r, int g, int b) MainRgb(int hue, bool isLight)
    {
        // Wraps any int into 0..359, e.g. -30 gives (-30 + 360) % 360 = 330 and 725 gives 5.
        var h = ((hue % 360) + 360) % 360;
        // Light mode uses lightness 0.65 with chroma ceiling 0.67, dark mode 0.85 with 0.47; only
        // chroma is lowered to fit the gamut.
        return OklchToRgb(isLight ? 0.65 : 0.85, isLight ? 0.67 : 0.47, h);
    }

    private static double Clamp01(double x) => Math.Max(0, Math.Min(1, x));

    private static double LinearToSrgb(double c)
    {
        c = Clamp01(c);
        return c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
    }

    private static (double r, double g, double b) OklabToLinearSrgb(double L, double a, double b)
    {
        var l = L + 0.3963377774 * a + 0.2158037573 * b;
        var m = L - 0.1055613458 * a - 0.0638541728 * b;
        var s = L - 0.0894841775 * a - 1.291485548 * b;
        var ll = l * l * l;
        var mm = m * m * m;
        var ss = s * s * s;
        return (
            +4.0767416621 * ll - 3.3077115913 * mm + 0.2309699292 * ss,
            -1.2684380046 * ll + 2.6097574011 * mm - 0.3413193965 * ss,
            -0.0041960863 * ll - 0.7034186147 * mm + 1.707614701 * ss);
    }

    /// <summary>
    /// The 0.0001 slack keeps rounding noise at the gamut edge from rejecting a chroma.
    /// </summary>
    private static bool InGamut((double r, double g, double b) c) =>
        c.r >= -0.0001 && c.r <= 1.0001 && c.g >= -0.0001 && c.g <= 1.0001 && c.b >= -0.0001 && c.b <= 1.0001;

    private static (int r, int g, int b) OklchToRgb(double L, double C, double hueDeg)
    {
        var hRad = hueDeg * Math.PI / 180;
        double lo = 0, hi = C, ok = 0;
        // Each pass halves [lo, hi]; ok keeps the last in-gamut chroma and stays 0, a neutral
        // grey, if none passes.
        for (var iter = 0; iter < 24; iter++)
        {
            var mid = (lo + hi) / 2;
            var lin = OklabToLinearSrgb(L, mid * Math.Cos(hRad), mid * Math.Sin(hRad));
            if (InGamut(lin))
            {
                ok = mid;
                lo = mid;
            }
            else
                hi = mid;
        }

        var final = OklabToLinearSrgb(L, ok * Math.Cos(hRad), ok * Math.Sin(hRad));
        return (
            (int)Math.Round(Clamp01(LinearToSrgb(final.r)) * 255),
            (int)Math.Round(Clamp01(LinearToSrgb(final.g)) * 255),
            (int)Math.Round(Clamp01(LinearToSrgb(final.b)) * 255));
    }
}

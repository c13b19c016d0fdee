/*
 * Floating topmost bar that hosts the float.html page and clips its window to a rounded-corner
 * polygon each time the handle is created or the size changes. SetBarSize resizes it within fixed
 * bounds. When the user closes it, it is only hidden, so the same instance and its web content can
 * be shown again.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using ScreenShh.Config;
using ScreenShh.Platform.Native;

namespace ScreenShh.Platform.WebUi;

public sealed class FloatForm : WebForm
{
    private const int CornerRadius = 16;
    private const int ArcPoints = 16;
    private const int BaseWidth = 372;
    private const int MinWidth = 48;
    private const int MaxWidth = 1600;
    private const int MinHeight = 48;
    private const int MaxHeight = 1600;

    public FloatForm()
    {
        TopMost = true;
        Width = BaseWidth;
        Height = 64;
        StartPosition = FormStartPosition.Manual;
    }

    public void SetBarSize(int wPx, int hPx)
    {
        int clampedW = Math.Clamp(wPx, MinWidth, MaxWidth);
        if (Width != clampedW) Width = clampedW;

        // A height of zero or less leaves the height alone, so callers can change only the width;
        // e.g. SetBarSize(20, 0) makes the width 48 and keeps the current height.
        if (hPx > 0)
        {
            int clampedH = Math.Clamp(hPx, MinHeight, MaxHeight);
            if (Height != clampedH) Height = clampedH;
        }
    }

    public Task LoadAsync() => InitAsync("float.html");

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyRoundedRegion();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ApplyRoundedRegion();
    }

    private void ApplyRoundedRegion()
    {
        if (!IsHandleCreated) return;
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        int r = CornerRadius;
        // Each quarter arc adds ArcPoints + 1 points because both ends are included, so 16 points
        // per arc gives 68, matching 4*16+4.
        int totalPts = ArcPoints * 4 + 4;
        var pts = new NativeMethods.POINT[totalPts];
        int idx = 0;
        // Arcs run clockwise in screen coordinates (y down): top-left, top-right, bottom-right,
        // bottom-left. Each is centred r pixels in from its corner, and the polygon's straight
        // edges join consecutive arcs.
        AddArc(pts, ref idx, r, r, r, Math.PI, Math.PI * 1.5);
        AddArc(pts, ref idx, w - r, r, r, Math.PI * 1.5, Math.PI * 2);
        AddArc(pts, ref idx, w - r, h - r, r, 0, Math.PI * 0.5);
        AddArc(pts, ref idx, r, h - r, r, Math.PI * 0.5, Math.PI);
        var rgn = NativeMethods.CreatePolygonRgn(pts, totalPts, 2);
        NativeMethods.SetWindowRgn(Handle, rgn, true);
    }

    private static void AddArc(NativeMethods.POINT[] pts, ref int idx,
        int cx, int cy, int r, double startAngle, double endAngle)
    {
        int n = ArcPoints;
        double step = (endAngle - startAngle) / n;
        for (int i = 0; i <= n; i++)
        {
            double a = startAngle + step * i;
            pts[idx].X = (int)Math.Round(cx + r * Math.Cos(a));
            pts[idx].Y = (int)Math.Round(cy + r * Math.Sin(a));
            idx++;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // A user close is cancelled and turned into Hide; other close reasons go through
            // normally.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}

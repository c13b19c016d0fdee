/*
 * Lets the user pick a screen rectangle on a borderless top-most form that covers the whole
 * virtual screen. SelectRegion shows the form modally. Mouse handlers track a drag in form
 * coordinates and repaint its outline. On release the drag is converted to virtual-screen
 * coordinates and the form closes with OK, while Esc or a right click closes it with Cancel.
 */
using ScreenShh.Abstraction;
using ScreenShh.Core.Domain;

namespace ScreenShh.Platform;

/// <summary>
/// Full-screen overlay over the virtual screen, showing the frozen frame when given one; the user
/// drags a rectangle, Esc cancels.
/// </summary>
public sealed class WinRegionSelector : IRegionSelector
{
    public PixelRect? SelectRegion(string? frozenImagePath)
    {
        using var form = new SelectorForm(frozenImagePath);
        // Anything other than OK with a non-empty rectangle gives null.
        if (form.ShowDialog() != DialogResult.OK || form.Selection.IsEmpty) return null;
        return form.Selection;
    }

    private sealed class SelectorForm : Form
    {
        private readonly Image? _frozen;
        private Point? _start;
        private Rectangle _drag;

        public PixelRect Selection { get; private set; }

        public SelectorForm(string? frozenImagePath)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // With no auto-scaling, form coordinates stay in screen pixels.
            AutoScaleMode = AutoScaleMode.None;
            Bounds = SystemInformation.VirtualScreen;
            TopMost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            // KeyPreview sends Esc to OnKeyDown whichever control has focus.
            KeyPreview = true;
            if (frozenImagePath is not null && File.Exists(frozenImagePath))
            {
                using var stream = new FileStream(frozenImagePath, FileMode.Open, FileAccess.Read);
                // Copying into a new Bitmap frees the image from the stream, which
                // Image.FromStream needs open for as long as the image lives and which closes at
                // the end of this block.
                _frozen = new Bitmap(Image.FromStream(stream));
            }
            else
            {
                // The live screen shows through a dimmed overlay.
                BackColor = Color.Black;
                Opacity = 0.3;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) _start = e.Location;
            else if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_start is not { } s) return;
            // This normalises a drag in any direction: a start of (300,200) and a cursor at
            // (100,50) give left 100, top 50, right 300 and bottom 200.
            _drag = Rectangle.FromLTRB(Math.Min(s.X, e.X), Math.Min(s.Y, e.Y), Math.Max(s.X, e.X), Math.Max(s.Y, e.Y));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_start is null || e.Button != MouseButtons.Left) return;
            // This updates _drag to the release point even when no move event came after the last
            // one.
            OnMouseMove(e);
            _start = null;
            // Form coordinates start at the virtual screen's origin.
            var vs = SystemInformation.VirtualScreen;
            // With a monitor left of the primary one the origin is negative: a vs.X of -1920 and a
            // drag at X 100 give -1820.
            Selection = new PixelRect(_drag.X + vs.X, _drag.Y + vs.Y, _drag.Width, _drag.Height);
            // A click without a drag leaves the form open with _start cleared, ready for a new
            // drag.
            if (Selection.IsEmpty) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_frozen is not null)
            {
                e.Graphics.DrawImage(_frozen, 0, 0, _frozen.Width, _frozen.Height);
                // The frozen frame is dimmed outside the selection.
                using var dim = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
                using var outside = new Region(ClientRectangle);
                // Before any drag, _drag is empty, so the whole frame is dimmed.
                outside.Exclude(_drag);
                e.Graphics.FillRegion(dim, outside);
            }
            if (_drag.Width > 0 && _drag.Height > 0)
            {
                using var pen = new Pen(Color.FromArgb(212, 255, 38), 2);
                e.Graphics.DrawRectangle(pen, _drag);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _frozen?.Dispose();
            base.Dispose(disposing);
        }
    }
}

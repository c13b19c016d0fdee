/*
 * Keeps at most one topmost log window alive through a static instance: Open creates or raises it,
 * CloseWindow closes and forgets it, and Write appends timestamped lines only while that window
 * exists. Messages written while the window is closed are dropped.
 */
using System.Windows.Forms;

namespace ScreenShh.Platform.WebUi;

public sealed class DebugLog : Form
{
    private static DebugLog? _instance;
    private readonly TextBox _box;

    public static void Open()
    {
        // A closed window stays referenced but disposed, so the IsDisposed check, not a null
        // check, decides whether the instance can be reused.
        if (_instance is { IsDisposed: false }) { _instance.BringToFront(); return; }
        _instance = new DebugLog();
        _instance.Show();
    }

    public static void CloseWindow()
    {
        if (_instance is { IsDisposed: false })
        {
            _instance.Close();
            _instance = null;
        }
    }

    public static void SetVisible(bool visible)
    {
        if (visible) Open();
        else CloseWindow();
    }

    public static void Write(string msg)
    {
        if (_instance is { IsDisposed: false })
            _instance._box.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine);
    }

    private DebugLog()
    {
        Text = "ScreenShh Debug";
        Width = 700; Height = 400;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        _box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 10),
            BackColor = System.Drawing.Color.FromArgb(18, 18, 20),
            ForeColor = System.Drawing.Color.FromArgb(212, 255, 38)
        };
        Controls.Add(_box);
    }
}

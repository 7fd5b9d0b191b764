/*
 * Draws an indeterminate progress ring: a faint full circle with a 100-degree arc on top, whose
 * start angle a WinForms timer advances by 7 degrees per tick. The timer is created stopped, so
 * nothing moves until Resume is called, and Pause freezes the arc where it is.
 */
namespace TalroVan.Controls;

public sealed class LoadingSpinner : Control
{
    private float _angle;
    private readonly System.Windows.Forms.Timer _timer;
    public LoadingSpinner()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(64, 64);
        // At a nominal 16 ms per tick, the arc turns once every 360 / 7 ≈ 51 ticks, about 0.8
        // seconds.
        _timer = new System.Windows.Forms.Timer { Interval = 16 };
        _timer.Tick += (_, _) =>
        {
            _angle = (_angle + 7f) % 360f;
            Invalidate();
        };
    }
    public void Resume() => _timer.Start();
    public void Pause() => _timer.Stop();
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The 4-unit inset keeps the 4-wide pen inside the control; a 64 by 64 spinner gets a
        // radius of 28.
        float radius = Math.Min(Width, Height) / 2f - 4f;
        float cx = Width / 2f, cy = Height / 2f;
        using (Pen track = new Pen(Color.FromArgb(35, Theme.AccentBlue), 4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
        {
            g.DrawEllipse(track, cx - radius, cy - radius, radius * 2, radius * 2);
            using Pen arc = new Pen(Theme.Cyan, 4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawArc(arc, cx - radius, cy - radius, radius * 2, radius * 2, _angle, 100f);
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}

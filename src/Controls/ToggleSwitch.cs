using System.Drawing.Drawing2D;

namespace TalroVan.Controls;

/// <summary>
/// A pill-shaped on/off switch. Setting IsOn from code only repaints; CheckedChanged is raised
/// when the user flips it, so initial values never echo back into the settings.
/// </summary>
public sealed class ToggleSwitch : Control
{
    private bool _isOn;
    public bool IsOn
    {
        get
        {
            return _isOn;
        }
        set
        {
            _isOn = value;
            Invalidate();
        }
    }
    public event EventHandler? CheckedChanged;
    public ToggleSwitch()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Width = 44;
        Height = 24;
    }
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        IsOn = !IsOn;
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // As in PillButton, the track is one pixel smaller so its outline is not clipped.
        using GraphicsPath track = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using (SolidBrush fill = new SolidBrush(_isOn ? Theme.AccentBlue : Theme.SurfaceAlt))
        {
            g.FillPath(fill, track);
        }
        using (Pen border = new Pen(_isOn ? Theme.AccentBlue : Theme.Border))
        {
            g.DrawPath(border, track);
        }
        // The knob sits 3 px inside the track and slides to the right edge when on.
        int knob = Height - 6;
        int x = _isOn ? Width - knob - 3 : 3;
        using SolidBrush knobBrush = new SolidBrush(_isOn ? Color.White : Theme.TextSecondary);
        g.FillEllipse(knobBrush, x, 3, knob, knob);
    }
}

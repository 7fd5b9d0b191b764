/*
 * A clickable rounded button that paints itself. Hover and press flags set by the mouse handlers
 * pick the shade, and Outline switches between a solid gradient and a tinted wash with a border.
 * An optional icon is laid out beside the text. Setting IsLoading disables the button and starts a
 * timer that spins a small arc at its left end until it is cleared. Each resize rebuilds the
 * control's Region from the rounded path, so clicks outside the curve do not reach it.
 */
using System.Drawing.Drawing2D;

namespace TalroVan.Controls;

public sealed class PillButton : Control
{
    private bool _hover;
    private bool _pressed;
    public Color FillColor
    {
        get;
        set;
    } = Theme.AccentBlue;
    public Color TextColor
    {
        get;
        set;
    } = Color.White;
    public bool Outline
    {
        get;
        set;
    }
    public GlyphKind? Icon
    {
        get;
        set;
    }
    private bool _isLoading;
    private float _spinAngle;
    private readonly System.Windows.Forms.Timer _spinTimer;
    public bool IsLoading
    {
        get
        {
            return _isLoading;
        }
        set
        {
            if (_isLoading == value)
            {
                return;
            }
            _isLoading = value;
            // Loading disables the control, which sends OnPaint down its faded branch. Clearing
            // IsLoading always re-enables the control, even if Enabled was false before loading
            // began.
            Enabled = !value;
            if (value)
            {
                _spinTimer.Start();
            }
            else
            {
                _spinTimer.Stop();
            }
            Invalidate();
        }
    }
    public event EventHandler? Clicked;
    public PillButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Height = 42;
        Cursor = Cursors.Hand;
        Font = Theme.Heading(10.5f, FontStyle.Bold);
        BackColor = Color.Transparent;
        // A nominal 30 ms tick at 10 degrees per tick turns the arc once every 36 ticks, about 1.1
        // seconds. The timer runs only while IsLoading is true.
        _spinTimer = new System.Windows.Forms.Timer { Interval = 30 };
        _spinTimer.Tick += (_, _) => { _spinAngle = (_spinAngle + 10f) % 360f; Invalidate(); };
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) _spinTimer.Dispose();
        base.Dispose(disposing);
    }
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Skips building a path and region when either dimension is zero or less.
        if (Width <= 0 || Height <= 0)
        {
            return;
        }
        using GraphicsPath path = Theme.RoundedRect(new Rectangle(0, 0, Width, Height), Height / 2);
        Region = new Region(path);
    }
    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        _pressed = true;
        Invalidate();
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // Clicked fires after base.OnClick, so ordinary Click handlers run first.
        Clicked?.Invoke(this, e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // The rectangle is one unit smaller than the control so that the outline's right and
        // bottom edges are not cut off.
        Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using GraphicsPath path = Theme.RoundedRect(rect, Height / 2);
        if (!Enabled)
        {
            using SolidBrush faded = new SolidBrush(Color.FromArgb(60, FillColor));
            g.FillPath(faded, path);
        }
        else
        {
            // Outline buttons get a translucent FillColor wash whose alpha rises from 10 at rest
            // to 22 on hover and 38 while pressed, plus a 1.4-wide border.
            if (Outline)
            {
                using SolidBrush wash = new SolidBrush(Color.FromArgb(_pressed ? 38 : _hover ? 22 : 10, FillColor));
                g.FillPath(wash, path);
                using Pen stroke = new Pen(FillColor, 1.4f);
                g.DrawPath(stroke, path);
            }
            else
            {
                // Solid buttons get a vertical gradient: plain FillColor at rest, a lighter top on
                // hover, and a darker top fading to a darker bottom while pressed.
                Color start = _pressed ? ControlPaint.Dark(FillColor, 0.1f) : _hover ? ControlPaint.Light(FillColor, 0.08f) : FillColor;
                Color end = _pressed ? ControlPaint.Dark(FillColor, 0.2f) : FillColor;
                using LinearGradientBrush gradient = new LinearGradientBrush(rect, start, end, LinearGradientMode.Vertical);
                g.FillPath(gradient, path);
            }
        }

        // Disabled text keeps TextColor at alpha 140. Outline buttons draw their text and icon in
        // FillColor instead of TextColor.
        Color foreColor = !Enabled ? Color.FromArgb(140, TextColor) : (Outline ? FillColor : TextColor);
        using StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using SolidBrush textBrush = new SolidBrush(foreColor);
        if (Icon is not null)
        {
            SizeF textSize = g.MeasureString(Text, Font, Width, format);
            // The icon (22), the gap (8) and the text are centred as one group. With Width 200 and
            // text 80 wide, the total is 110 and left is 45, so the icon spans 45 to 67 and the
            // text starts at 75.
            float total = 22 + 8 + textSize.Width;
            float left = (Width - total) / 2f;
            RectangleF iconRect = new RectangleF(left, (Height - 22) / 2f, 22, 22);
            IconGlyph.Draw(g, Icon.Value, iconRect, foreColor);
            RectangleF tr = new RectangleF(left + 22 + 8, 0, textSize.Width, Height);
            using StringFormat lf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            g.DrawString(Text, Font, textBrush, tr, lf);
        }
        else
        {
            g.DrawString(Text, Font, textBrush, rect, format);
        }

        if (_isLoading)
        {
            // The spinner sits at a fixed x of 20, with a radius of 16% of the height (6.72 at the
            // default 42). It is drawn after the text and icon, so it lies on top of whatever is
            // there.
            float r = Height * 0.16f;
            float cx = 20f, cy = Height / 2f;
            Color stroke = Outline ? FillColor : TextColor;
            using var track = new Pen(Color.FromArgb(50, stroke), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawEllipse(track, cx - r, cy - r, r * 2, r * 2);
            using var pen = new Pen(Color.FromArgb(220, stroke), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, _spinAngle, 110f);
        }
    }
}

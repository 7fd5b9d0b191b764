/*
 * Draws a fixed set of small vector icons with GDI+. Every shape is scaled from the rectangle it
 * is given, so the same code works at any size. The control paints its own Kind and Tint through
 * the static Draw method, and other controls call Draw directly with their own rectangle and
 * colour, as PillButton does for its icon. DrawShieldState is a separate entry point: it strokes
 * the shield three times, from wide and faint to narrow and solid, then adds a check or a cross
 * depending on a flag.
 */
using System.Drawing.Drawing2D;

namespace TalroVan.Controls;

public sealed class IconGlyph : Control
{
    /// <summary>
    /// Selects the shape OnPaint draws. Setting it, like setting Tint, does not call Invalidate, so
    /// a change shows only on the next repaint.
    /// </summary>
    public GlyphKind Kind
    {
        get;
        set;
    }
    public Color Tint { get; set; } = Theme.TextSecondary;
    public IconGlyph()
    {
        // SupportsTransparentBackColor must be set before BackColor becomes Color.Transparent
        // below, because WinForms rejects a transparent back colour without that style.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Width = 18;
        Height = 18;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Insets one unit on every side so that half of a 1.6-wide stroke on the outer edge still
        // lands inside the control. An 18 by 18 control gets a 16 by 16 drawing rectangle at (1,
        // 1).
        RectangleF picture = new RectangleF(1f, 1f, Width - 2, Height - 2);
        Draw(graphics, Kind, picture, Tint);
    }
    public static void DrawShieldState(Graphics g, RectangleF r, Color tint, bool ok)
    {
        using GraphicsPath shield = new GraphicsPath();
        shield.AddLines(new PointF[]
        {
            new PointF(r.X + r.Width / 2f, r.Y),
            new PointF(r.X + r.Width, r.Y + r.Height * 0.22f),
            new PointF(r.X + r.Width, r.Y + r.Height * 0.55f),
            new PointF(r.X + r.Width / 2f, r.Y + r.Height),
            new PointF(r.X, r.Y + r.Height * 0.55f),
            new PointF(r.X, r.Y + r.Height * 0.22f)
        });
        shield.CloseFigure();
        // soft glow halo behind the silhouette
        using Pen glow = new Pen(Color.FromArgb(26, tint), 7.0f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using Pen glow2 = new Pen(Color.FromArgb(75, tint), 3.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using Pen stroke = new Pen(tint, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // Drawing the faint 7-wide pen first and the solid 1.8-wide pen last keeps the crisp line
        // on top of the halo.
        g.DrawPath(glow, shield);
        g.DrawPath(glow2, shield);
        g.DrawPath(stroke, shield);
        if (ok)
        {
            PointF[] mark = new PointF[]
            {
                new PointF(r.X + r.Width * 0.30f, r.Y + r.Height * 0.50f),
                new PointF(r.X + r.Width * 0.45f, r.Y + r.Height * 0.65f),
                new PointF(r.X + r.Width * 0.72f, r.Y + r.Height * 0.32f)
            };
            g.DrawLines(glow, mark);
            g.DrawLines(glow2, mark);
            g.DrawLines(stroke, mark);
        }
        else
        {
            using GraphicsPath x = new GraphicsPath();
            x.AddLine(r.X + r.Width * 0.33f, r.Y + r.Height * 0.35f, r.X + r.Width * 0.67f, r.Y + r.Height * 0.60f);
            // Without StartFigure, the second AddLine would join the first into one figure and
            // draw an extra segment between the two strokes of the cross.
            x.StartFigure();
            x.AddLine(r.X + r.Width * 0.67f, r.Y + r.Height * 0.35f, r.X + r.Width * 0.33f, r.Y + r.Height * 0.60f);
            g.DrawPath(glow, x);
            g.DrawPath(glow2, x);
            g.DrawPath(stroke, x);
        }
    }
    /// <summary>
    /// Each case places its points as fractions of r, so the caller chooses size and position, and
    /// a kind with no case draws nothing. The shared pen serves the outlined shapes; filled shapes
    /// make their own brush from tint.
    /// </summary>
    public static void Draw(Graphics g, GlyphKind kind, RectangleF r, Color tint)
    {
        using Pen pen = new Pen(tint, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (kind)
        {
            case GlyphKind.Power:
                // GDI+ measures angles clockwise from the positive x axis. Starting at -60 and
                // sweeping 300 degrees ends at 240, which leaves a 60-degree gap centred on the
                // top. The stem drawn next passes through that gap, from the top edge down to 42%
                // of the height.
                g.DrawArc(pen, r.X, r.Y, r.Width, r.Height, -60, 300f);
                g.DrawLine(pen, r.X + r.Width / 2f, r.Y, r.X + r.Width / 2f, r.Y + r.Height * 0.42f);
                break;
            case GlyphKind.Bolt:
                using (GraphicsPath bolt = new GraphicsPath())
                {
                    bolt.AddLines(new PointF[]
                    {
                        new PointF(r.X + r.Width * 0.58f, r.Y),
                        new PointF(r.X + r.Width * 0.18f, r.Y + r.Height * 0.58f),
                        new PointF(r.X + r.Width * 0.46f, r.Y + r.Height * 0.58f),
                        new PointF(r.X + r.Width * 0.42f, r.Y + r.Height),
                        new PointF(r.X + r.Width * 0.82f, r.Y + r.Height * 0.38f),
                        new PointF(r.X + r.Width * 0.54f, r.Y + r.Height * 0.38f)
                    });
                    bolt.CloseFigure();
                    using SolidBrush fill = new SolidBrush(tint);
                    g.FillPath(fill, bolt);
                }
                break;
            case GlyphKind.Shield:
                using (GraphicsPath shield = new GraphicsPath())
                {
                    shield.AddLines(new PointF[]
                    {
                        new PointF(r.X + r.Width / 2f, r.Y),
                        new PointF(r.X + r.Width, r.Y + r.Height * 0.22f),
                        new PointF(r.X + r.Width, r.Y + r.Height * 0.55f),
                        new PointF(r.X + r.Width / 2f, r.Y + r.Height),
                        new PointF(r.X, r.Y + r.Height * 0.55f),
                        new PointF(r.X, r.Y + r.Height * 0.22f)
                    });
                    shield.CloseFigure();
                    g.DrawPath(pen, shield);
                    g.DrawLines(pen, new PointF[]
                    {
                        new PointF(r.X + r.Width * 0.30f, r.Y + r.Height * 0.50f),
                        new PointF(r.X + r.Width * 0.45f, r.Y + r.Height * 0.65f),
                        new PointF(r.X + r.Width * 0.72f, r.Y + r.Height * 0.32f)
                    });
                }
                break;
            case GlyphKind.Gear:
                // gmin keeps the gear round inside a rectangle that is not square. For a 16 by 16
                // rectangle, tooth tips sit at radius 7.68, tooth shoulders at 6.48, the body
                // between teeth at 5.36 and the hole at 3.04.
                float gcx = r.X + r.Width / 2f, gcy = r.Y + r.Height / 2f;
                float gmin = System.Math.Min(r.Width, r.Height);
                float gOuter = gmin * 0.48f, gInner = gmin * 0.405f, gBody = gmin * 0.335f;
                // Each of the eight 45-degree sectors is walked with these offsets and their
                // matching radii: body, up to the shoulder, out to the tip from -10 to 10 degrees,
                // then back to the body. The offsets span -22.5 to 22.5, so each sector ends where
                // the next begins and the 64 points form one closed outline. For example, gi = 1
                // and gj = 3 gives 35 degrees at the outer radius.
                float[] ga = new float[] { -22.5f, -17f, -17f, -10f, 10f, 17f, 17f, 22.5f };
                float[] gr = new float[] { gBody, gBody, gInner, gOuter, gOuter, gInner, gBody, gBody };
                var gpts = new PointF[8 * ga.Length];
                for (int gi = 0; gi < 8; gi++)
                {
                    for (int gj = 0; gj < ga.Length; gj++)
                    {
                        double gang = ((gi * 45f + ga[gj]) * System.Math.PI) / 180.0;
                        float grad = gr[gj];
                        gpts[gi * ga.Length + gj] = new PointF(gcx + (float)System.Math.Cos(gang) * grad, gcy + (float)System.Math.Sin(gang) * grad);
                    }
                }
                // Alternate fill treats the ellipse inside the polygon as a hole, so filling the
                // path leaves the centre open. The 0.85-wide pen then outlines the same edges.
                using (var gpath = new GraphicsPath(FillMode.Alternate))
                {
                    gpath.AddPolygon(gpts);
                    float ghr = gmin * 0.19f;
                    gpath.AddEllipse(gcx - ghr, gcy - ghr, ghr * 2f, ghr * 2f);
                    using var gbrush = new SolidBrush(tint);
                    using var gpen = new Pen(tint, 0.85f) { LineJoin = LineJoin.Round };
                    g.FillPath(gbrush, gpath);
                    g.DrawPath(gpen, gpath);
                }
                break;
            case GlyphKind.Telegram:
                // This kind ignores tint: the disc is always Theme.TelegramBlue and the four-point
                // plane is always white.
                using (SolidBrush disc = new SolidBrush(Theme.TelegramBlue))
                {
                    g.FillEllipse(disc, r);
                }
                using (GraphicsPath plane = new GraphicsPath())
                {
                    plane.AddLines(new PointF[]
                    {
                        new PointF(r.X + r.Width * 0.86f, r.Y + r.Height * 0.16f),
                        new PointF(r.X + r.Width * 0.20f, r.Y + r.Height * 0.46f),
                        new PointF(r.X + r.Width * 0.46f, r.Y + r.Height * 0.56f),
                        new PointF(r.X + r.Width * 0.34f, r.Y + r.Height * 0.82f)
                    });
                    plane.CloseFigure();
                    using SolidBrush white = new SolidBrush(Color.White);
                    g.FillPath(white, plane);
                }
                break;
            case GlyphKind.Database:
                float dcx = r.X + r.Width / 2f;
                // Three ellipses of half-height rh are stacked at the tops positions, and the
                // first centre sits rh + 1 below r.Y. For r at y = 1 and 16 high, rh is 2.24 and
                // the centres are at 4.24, 8.04 and 13.48. The side lines join the first centre to
                // the last.
                float rw = r.Width * 0.42f;
                float rh = r.Height * 0.14f;
                float[] tops = new float[] { r.Y + rh + 1f, r.Y + r.Height * 0.44f, r.Y + r.Height * 0.78f };
                g.DrawLine(pen, dcx - rw, tops[0], dcx - rw, tops[2]);
                g.DrawLine(pen, dcx + rw, tops[0], dcx + rw, tops[2]);
                foreach (float ry in tops)
                {
                    g.DrawEllipse(pen, dcx - rw, ry - rh, rw * 2f, rh * 2f);
                }
                break;
            case GlyphKind.Speedometer:
                float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, radius = r.Width * 0.46f;
                // Starting at 125 and sweeping 290 degrees ends at 415, that is 55. Because y
                // grows downward, the 70-degree gap between 55 and 125 lies at the bottom. The
                // needle at -50 degrees then points to the upper right and reaches 72% of the
                // radius.
                g.DrawArc(pen, cx - radius, cy - radius, radius * 2f, radius * 2f, 125, 290f);
                double angle = -50 * System.Math.PI / 180.0;
                float nx = cx + (float)System.Math.Cos(angle) * radius * 0.72f;
                float ny = cy + (float)System.Math.Sin(angle) * radius * 0.72f;
                g.DrawLine(pen, cx, cy, nx, ny);
                using (SolidBrush hub = new SolidBrush(tint))
                {
                    g.FillEllipse(hub, cx - 2f, cy - 2f, 4f, 4f);
                }
                break;
            case GlyphKind.Dots:
                // Dots are ds across and gap apart. start is one gap left of centre, so the middle
                // dot is centred. For a 16-wide rectangle, gap is 6.4 and the dots sit at centre -
                // 6.4, centre and centre + 6.4.
                float ds = r.Height * 0.24f, dy = r.Y + r.Height / 2f - ds / 2f, gap = r.Width * 0.40f, start = r.X + r.Width / 2f - gap;
                using (SolidBrush dotBrush = new SolidBrush(tint))
                {
                    for (int i = 0; i < 3; i++)
                    {
                        g.FillEllipse(dotBrush, start + i * gap - ds / 2f, dy, ds, ds);
                    }
                }
                break;
            case GlyphKind.Refresh:
                float cxr = r.X, cyr = r.Y, aw = r.Width, ah = r.Height;
                // The stroke grows with the icon but never drops below 1.65. At 16 wide it is
                // 1.68, and at 22 wide it is 2.31.
                using (Pen refreshPen = new Pen(tint, System.Math.Max(1.65f, aw * 0.105f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                using (GraphicsPath topArc = new GraphicsPath())
                {
                    // Upper-right curve with a flat arrow terminal.
                    topArc.AddBezier(
                        cxr + aw * 0.79f, cyr + ah * 0.39f,
                        cxr + aw * 0.66f, cyr + ah * 0.13f,
                        cxr + aw * 0.32f, cyr + ah * 0.13f,
                        cxr + aw * 0.17f, cyr + ah * 0.40f);
                    g.DrawPath(refreshPen, topArc);
                    // These two lines meet at the arc's start point (79%, 40%) to form a
                    // right-angled arrowhead; the lower pair mirrors this at (21%, 60%).
                    g.DrawLine(refreshPen, cxr + aw * 0.79f, cyr + ah * 0.15f, cxr + aw * 0.79f, cyr + ah * 0.40f);
                    g.DrawLine(refreshPen, cxr + aw * 0.79f, cyr + ah * 0.40f, cxr + aw * 0.56f, cyr + ah * 0.40f);

                    using GraphicsPath bottomArc = new GraphicsPath();
                    // Lower-left curve with its own flat arrow terminal.
                    bottomArc.AddBezier(
                        cxr + aw * 0.21f, cyr + ah * 0.61f,
                        cxr + aw * 0.34f, cyr + ah * 0.87f,
                        cxr + aw * 0.68f, cyr + ah * 0.87f,
                        cxr + aw * 0.83f, cyr + ah * 0.60f);
                    g.DrawPath(refreshPen, bottomArc);
                    g.DrawLine(refreshPen, cxr + aw * 0.21f, cyr + ah * 0.85f, cxr + aw * 0.21f, cyr + ah * 0.60f);
                    g.DrawLine(refreshPen, cxr + aw * 0.21f, cyr + ah * 0.60f, cxr + aw * 0.44f, cyr + ah * 0.60f);
                }
                break;
            case GlyphKind.Gift:
                // The box fills r from 36% of the height down to the bottom. The lid is 12% wider,
                // overhanging each side by 6% and so reaching past r. It starts 12% above the box
                // and is 16% tall, so it overlaps the box top by 4%.
                float boxTop = r.Y + r.Height * 0.36f;
                RectangleF box = new RectangleF(r.X, boxTop, r.Width, r.Bottom - boxTop);
                g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                float lidH = r.Height * 0.16f;
                RectangleF lid = new RectangleF(r.X - r.Width * 0.06f, boxTop - r.Height * 0.12f, r.Width * 1.12f, lidH);
                g.DrawRectangle(pen, lid.X, lid.Y, lid.Width, lid.Height);
                float midX = r.X + r.Width / 2f;
                g.DrawLine(pen, midX, lid.Y, midX, box.Bottom);
                float bow = r.Width * 0.16f;
                // The two bow circles mirror each other about midX, spanning 0.3 to 1.9 bow widths
                // on each side and rising 1.3 bow widths above the lid.
                g.DrawEllipse(pen, midX - bow * 1.9f, lid.Y - bow * 1.3f, bow * 1.6f, bow * 1.6f);
                g.DrawEllipse(pen, midX + bow * 0.3f, lid.Y - bow * 1.3f, bow * 1.6f, bow * 1.6f);
                break;
        }
    }
}

/*
 * Supplies the application's dark blue WinForms look: a fixed color palette, a heading font family
 * loaded from embedded resources, and GDI+ helpers that paint backgrounds, glows, glass cards,
 * window frames, shadows, waves and a dotted world map. Most painting helpers are built from two
 * primitives, DrawGlowBlob (a radial fade from a color to transparent) and RoundedRect. The static
 * constructor loads the fonts once before any member is used, so HeadingFamily never changes
 * afterwards. Most drawing methods set SmoothingMode, and some other quality modes, on the
 * caller's Graphics and leave them changed. It also holds window helpers (rounded region, fade-in,
 * native dark title bar and scrollbar calls, opening https links), and GlassCardCache is the only
 * piece with per-instance state.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace TalroVan;

public static class Theme
{
    // Private font collection with Inter for headings; loaded from embedded Assets/Fonts resources.
    private static readonly PrivateFontCollection HeadingFontCollection = new();
    /// <summary>
    /// Holds the unmanaged buffers passed to AddMemoryFont. GDI+ reads the font from that memory
    /// while the collection uses it, so the buffers are kept here and never released.
    /// </summary>
    private static readonly List<nint> HeadingFontMemoryHandles = new();
    /// <summary>
    /// Assigned once in the static constructor: the first family found in the embedded fonts, or
    /// "Segoe UI" when none loaded.
    /// </summary>
    public static readonly string HeadingFamily;

    /// <summary>
    /// Opaque base colors from darkest to lighter, used for window backgrounds, surfaces and
    /// borders.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(2, 8, 20);
    public static readonly Color BackgroundMid = Color.FromArgb(5, 13, 38);
    public static readonly Color BackgroundDeep = Color.FromArgb(3, 10, 28);
    public static readonly Color Surface = Color.FromArgb(10, 22, 52);
    public static readonly Color SurfaceAlt = Color.FromArgb(14, 29, 68);
    public static readonly Color Border = Color.FromArgb(54, 94, 170);

    // "Liquid glass" card look
    public static readonly Color GlassFillTop = Color.FromArgb(246, 12, 34, 79);
    /// <summary>
    /// The glass fills keep a high alpha, so content behind a card shows through only faintly. The
    /// hover variants are slightly brighter versions of the same gradient.
    /// </summary>
    public static readonly Color GlassFillBottom = Color.FromArgb(242, 4, 14, 39);
    public static readonly Color GlassFillTopHover = Color.FromArgb(250, 18, 48, 101);
    public static readonly Color GlassFillBottomHover = Color.FromArgb(246, 7, 20, 52);
    /// <summary>
    /// The border colors carry their own alpha, so the gradient border blends with whatever is
    /// painted under it.
    /// </summary>
    public static readonly Color GlassBorder = Color.FromArgb(185, 20, 134, 255);
    public static readonly Color GlassBorderHover = Color.FromArgb(235, 46, 193, 255);
    public static readonly Color TextPrimary = Color.FromArgb(240, 244, 255);
    public static readonly Color TextSecondary = Color.FromArgb(159, 188, 234);
    public static readonly Color AccentBlue = Color.FromArgb(30, 136, 255);
    public static readonly Color AccentPurple = Color.FromArgb(139, 92, 246);
    public static readonly Color AccentViolet = Color.FromArgb(119, 91, 255);
    public static readonly Color TelegramBlue = Color.FromArgb(41, 169, 234);
    public static readonly Color Success = Color.FromArgb(52, 211, 153);
    public static readonly Color Warning = Color.FromArgb(251, 191, 36);
    public static readonly Color Danger = Color.FromArgb(255, 82, 102);
    public static readonly Color BrandGradientStart = Color.FromArgb(29, 78, 216);
    public static readonly Color BrandGradientEnd = Color.FromArgb(14, 165, 233);
    public static readonly Color Cyan = Color.FromArgb(34, 211, 238);

    // CS_DROPSHADOW: the system shadow that borderless windows otherwise lack.
    public const int CsDropShadow = 0x00020000;

    /// <summary>
    /// The fixed seed makes the jitter table identical on every run, so the map dots land in the
    /// same places each time it is painted.
    /// </summary>
    private static readonly Random MapNoiseRandom = new(1337);
    /// <summary>
    /// 4096 values in [0, 1), read in order by DrawWorldMapDots and wrapped with a modulo once the
    /// index passes the end.
    /// </summary>
    private static readonly float[] MapNoiseJitter = Enumerable.Range(0, 4096).Select(_ => (float)MapNoiseRandom.NextDouble()).ToArray();
    /// <summary>
    /// Each polygon is in normalized map coordinates, with X and Y from 0 to 1, and is implicitly
    /// closed from the last point back to the first. DrawWorldMapDots scales them to whatever
    /// rectangle it is given, so a rectangle with a different aspect ratio stretches the shapes.
    /// </summary>
    private static readonly PointF[][] ContinentPolys = new[]
    {
        // North America (left, wrapped slightly)
        new[]
        {
            new PointF(0.04f, 0.20f), new PointF(0.07f, 0.16f), new PointF(0.09f, 0.12f), new PointF(0.14f, 0.11f),
            new PointF(0.17f, 0.08f), new PointF(0.21f, 0.09f), new PointF(0.23f, 0.06f), new PointF(0.27f, 0.08f),
            new PointF(0.29f, 0.11f), new PointF(0.33f, 0.13f), new PointF(0.35f, 0.17f), new PointF(0.33f, 0.20f),
            new PointF(0.35f, 0.23f), new PointF(0.32f, 0.27f), new PointF(0.31f, 0.31f), new PointF(0.28f, 0.33f),
            new PointF(0.27f, 0.37f), new PointF(0.24f, 0.39f), new PointF(0.22f, 0.36f), new PointF(0.19f, 0.35f),
            new PointF(0.17f, 0.32f), new PointF(0.15f, 0.31f), new PointF(0.13f, 0.27f), new PointF(0.10f, 0.27f),
            new PointF(0.08f, 0.24f), new PointF(0.05f, 0.24f),
        },
        // Central America + South America
        new[]
        {
            new PointF(0.25f, 0.47f), new PointF(0.29f, 0.47f), new PointF(0.32f, 0.50f), new PointF(0.34f, 0.54f),
            new PointF(0.34f, 0.59f), new PointF(0.33f, 0.64f), new PointF(0.32f, 0.69f), new PointF(0.31f, 0.74f),
            new PointF(0.30f, 0.79f), new PointF(0.29f, 0.84f), new PointF(0.28f, 0.89f), new PointF(0.26f, 0.94f),
            new PointF(0.24f, 0.90f), new PointF(0.24f, 0.85f), new PointF(0.23f, 0.80f), new PointF(0.22f, 0.75f),
            new PointF(0.22f, 0.70f), new PointF(0.21f, 0.65f), new PointF(0.20f, 0.60f), new PointF(0.21f, 0.55f),
            new PointF(0.22f, 0.51f),
        },
        // Europe
        new[]
        {
            new PointF(0.45f, 0.18f), new PointF(0.48f, 0.16f), new PointF(0.50f, 0.17f), new PointF(0.52f, 0.15f),
            new PointF(0.55f, 0.16f), new PointF(0.57f, 0.19f), new PointF(0.60f, 0.20f), new PointF(0.62f, 0.23f),
            new PointF(0.59f, 0.26f), new PointF(0.56f, 0.25f), new PointF(0.54f, 0.28f), new PointF(0.51f, 0.27f),
            new PointF(0.49f, 0.29f), new PointF(0.46f, 0.26f), new PointF(0.44f, 0.23f),
        },
        // Africa
        new[]
        {
            new PointF(0.44f, 0.30f), new PointF(0.48f, 0.28f), new PointF(0.52f, 0.29f), new PointF(0.56f, 0.28f),
            new PointF(0.60f, 0.31f), new PointF(0.62f, 0.36f), new PointF(0.61f, 0.41f), new PointF(0.60f, 0.46f),
            new PointF(0.59f, 0.51f), new PointF(0.57f, 0.57f), new PointF(0.55f, 0.63f), new PointF(0.53f, 0.69f),
            new PointF(0.51f, 0.75f), new PointF(0.49f, 0.80f), new PointF(0.47f, 0.76f), new PointF(0.46f, 0.70f),
            new PointF(0.44f, 0.64f), new PointF(0.43f, 0.58f), new PointF(0.42f, 0.52f), new PointF(0.41f, 0.46f),
            new PointF(0.42f, 0.40f), new PointF(0.42f, 0.35f),
        },
        // Asia (main)
        new[]
        {
            new PointF(0.57f, 0.13f), new PointF(0.61f, 0.10f), new PointF(0.65f, 0.08f), new PointF(0.70f, 0.06f),
            new PointF(0.75f, 0.07f), new PointF(0.80f, 0.05f), new PointF(0.85f, 0.07f), new PointF(0.90f, 0.08f),
            new PointF(0.95f, 0.12f), new PointF(0.98f, 0.17f), new PointF(0.97f, 0.22f), new PointF(0.94f, 0.26f),
            new PointF(0.96f, 0.30f), new PointF(0.93f, 0.34f), new PointF(0.90f, 0.37f), new PointF(0.87f, 0.35f),
            new PointF(0.84f, 0.39f), new PointF(0.81f, 0.40f), new PointF(0.78f, 0.44f), new PointF(0.74f, 0.43f),
            new PointF(0.71f, 0.40f), new PointF(0.68f, 0.42f), new PointF(0.65f, 0.39f), new PointF(0.63f, 0.35f),
            new PointF(0.60f, 0.33f), new PointF(0.58f, 0.29f), new PointF(0.57f, 0.25f), new PointF(0.55f, 0.21f),
            new PointF(0.56f, 0.17f),
        },
        // Australia
        new[]
        {
            new PointF(0.78f, 0.63f), new PointF(0.82f, 0.61f), new PointF(0.87f, 0.62f), new PointF(0.91f, 0.65f),
            new PointF(0.94f, 0.69f), new PointF(0.93f, 0.73f), new PointF(0.90f, 0.76f), new PointF(0.86f, 0.78f),
            new PointF(0.82f, 0.77f), new PointF(0.79f, 0.74f), new PointF(0.77f, 0.69f),
        },
        // Greenland
        new[]
        {
            new PointF(0.32f, 0.08f), new PointF(0.35f, 0.05f), new PointF(0.38f, 0.07f), new PointF(0.39f, 0.11f),
            new PointF(0.37f, 0.16f), new PointF(0.34f, 0.18f), new PointF(0.32f, 0.14f),
        },
    };

    /// <summary>
    /// Static field initializers run before this body, so the font collection and handle list
    /// already exist when LoadEmbeddedFont adds to them.
    /// </summary>
    static Theme()
    {
        // Both files are added to the same collection; a missing or unreadable resource is skipped
        // without an error.
        LoadEmbeddedFont("TalroVan.Assets.Fonts.Inter-Regular.ttf");
        LoadEmbeddedFont("TalroVan.Assets.Fonts.Inter-Bold.ttf");
        // Falls back to a system family name when the collection is empty, so Heading and
        // FontRegular always have a family to use.
        HeadingFamily = HeadingFontCollection.Families.Length > 0 ? HeadingFontCollection.Families[0].Name : "Segoe UI";
    }

    /// <summary>
    /// Copies one manifest resource into unmanaged memory and registers it with
    /// HeadingFontCollection. Every failure is swallowed, so a broken resource only means one fewer
    /// font.
    /// </summary>
    private static void LoadEmbeddedFont(string resourceName)
    {
        try
        {
            // Resource names are the default namespace plus the folder path with dots; a name that
            // matches nothing returns null, not an exception.
            using var stream = typeof(Theme).Assembly.GetManifestResourceStream(resourceName);
            if (stream is null) return;
            var data = new byte[stream.Length];
            // A short read throws here, which the empty catch turns into silently skipping this
            // font.
            if (stream.Read(data, 0, data.Length) != data.Length) throw new EndOfStreamException();
            var ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            // The pointer is recorded only after AddMemoryFont succeeds, so the list holds only
            // buffers the collection is using.
            HeadingFontCollection.AddMemoryFont(ptr, data.Length);
            HeadingFontMemoryHandles.Add(ptr);
        }
        catch { }
    }

    /// <summary>
    /// Returns a new Font the caller owns and must dispose. It differs from FontRegular only in the
    /// default style; both use HeadingFamily.
    /// </summary>
    public static Font Heading(float size, FontStyle style = FontStyle.Bold)
        => new(HeadingFamily, size, style);

    public static Font FontRegular(float size, FontStyle style = FontStyle.Regular)
        => new(HeadingFamily, size, style);

    /// <summary>
    /// Builds a closed path of four 90-degree corner arcs, clockwise from the top-left, joined by
    /// the straight edges GDI+ adds between arcs. The caller disposes the path.
    /// </summary>
    public static GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is capped at the shorter side. For a 100x40 rectangle, radius 12
        // gives d = 24, while radius 30 gives d = 40, so the short ends become full semicircles.
        int d = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        // A zero radius, or an empty or negative size, yields a plain rectangle instead of
        // degenerate arcs.
        if (d <= 0) { path.AddRectangle(bounds); return path; }
        var r = new Rectangle(bounds.Location, new Size(d, d));
        // The same d-by-d square is moved to each corner in turn: top-right, then bottom-right,
        // then bottom-left, so the arcs chain around the outline.
        path.AddArc(r, 180, 90); r.X = bounds.Right - d; path.AddArc(r, 270, 90);
        r.Y = bounds.Bottom - d; path.AddArc(r, 0, 90); r.X = bounds.Left; path.AddArc(r, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Fills the whole bounds with Background and then layers four large translucent radial glows.
    /// The centers are fractions of the bounds, and two of them sit near or past an edge, so only
    /// part of each glow shows.
    /// </summary>
    public static void DrawAmbientGlow(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Background))
            g.FillRectangle(bg, bounds);

        // The diameter is 1.35 times the width and the center is slightly above the top, so this
        // glow spreads over the whole upper area.
        DrawGlowBlob(g, bounds.X + bounds.Width * 0.50f, bounds.Y - bounds.Height * 0.04f, bounds.Width * 1.35f, Color.FromArgb(72, 0, 89, 220));
        DrawGlowBlob(g, bounds.X + bounds.Width * 0.82f, bounds.Y + bounds.Height * 0.42f, bounds.Width * 0.90f, Color.FromArgb(30, 0, 190, 255));
        DrawGlowBlob(g, bounds.X + bounds.Width * 0.88f, bounds.Y + bounds.Height * 0.31f, bounds.Width * 0.76f, Color.FromArgb(27, 83, 47, 210));
        DrawGlowBlob(g, bounds.X + bounds.Width * 0.12f, bounds.Y + bounds.Height * 0.98f, bounds.Width * 0.85f, Color.FromArgb(30, 9, 60, 190));
    }

    /// <summary>
    /// The gradient runs from the given color at the center to the same color at alpha 0 at the
    /// ellipse edge, producing a soft disc. Centers may lie outside the visible area.
    /// </summary>
    private static void DrawGlowBlob(Graphics g, float cx, float cy, float diameter, Color color)
    {
        float r = diameter / 2f;
        using var path = new GraphicsPath();
        path.AddEllipse(cx - r, cy - r, diameter, diameter);
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = color,
            SurroundColors = new[] { Color.FromArgb(0, color) },
            CenterPoint = new PointF(cx, cy),
        };

        g.FillPath(brush, path);
    }

    /// <summary>
    /// Vertical gradient strip plus two glows. The glow centers are computed from width and height
    /// alone, relative to the Graphics origin, and their negative Y places them above the strip so
    /// only their lower parts are visible.
    /// </summary>
    public static void DrawHeaderBackground(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var strip = new LinearGradientBrush(
            bounds,
            Color.FromArgb(9, 24, 51),
            Background,
            LinearGradientMode.Vertical);
        g.FillRectangle(strip, bounds);
        DrawGlowBlob(g, bounds.Width * 0.54f, -bounds.Height * 0.58f, bounds.Width * 0.90f, Color.FromArgb(34, 0, 115, 255));
        DrawGlowBlob(g, bounds.Width * 0.96f, -bounds.Height * 0.15f, bounds.Width * 0.68f, Color.FromArgb(22, 99, 67, 220));
    }

    /// <summary>
    /// Scales the image to fill dest fully while keeping its aspect ratio, by cropping the excess
    /// equally from both sides of the longer dimension. Both heights must be nonzero, since each is
    /// a divisor.
    /// </summary>
    public static void DrawImageCoverFit(Graphics g, Image img, RectangleF dest)
    {
        float imgRatio = (float)img.Width / img.Height;
        float destRatio = dest.Width / dest.Height;
        RectangleF src;
        // The image is wider than the target. For a 1600x900 image into 400x400, cropWidth = 900
        // and the source starts at x = 350, keeping the central square.
        if (imgRatio > destRatio)
        {
            float cropWidth = img.Height * destRatio;
            src = new RectangleF((img.Width - cropWidth) / 2f, 0, cropWidth, img.Height);
        }
        else
        {
            // The image is taller, or equal in ratio. For a 900x1600 image into 400x400,
            // cropHeight = 900 and the source starts at y = 350.
            float cropHeight = img.Width / destRatio;
            src = new RectangleF(0, (img.Height - cropHeight) / 2f, img.Width, cropHeight);
        }

        g.DrawImage(img, dest, src, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Even-odd ray casting: a horizontal ray from (x, y) toward +X is tested against each edge (j,
    /// i), and each crossing flips the result. An odd number of crossings means inside.
    /// </summary>
    private static bool PointInPolygon(float x, float y, PointF[] poly)
    {
        bool inside = false;
        int j = poly.Length - 1;
        for (int i = 0; i < poly.Length; i++)
        {
            // An edge counts only when y lies strictly above one endpoint and not above the other,
            // so a vertex on the ray is counted once. This also guarantees the two Y values
            // differ, so the division on the next line never divides by zero.
            if ((poly[i].Y > y) != (poly[j].Y > y) &&
                x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
            {
                inside = !inside;
            }

            // j trails i by one, starting at the last vertex, so the closing edge from the last
            // point to the first is also tested.
            j = i;
        }

        return inside;
    }

    /// <summary>
    /// Walks a 3.8-pixel grid over mapRect, keeps only points inside any continent polygon, and
    /// draws one small jittered dot for each. Jitter, size, opacity and color all come from a
    /// single noise value per dot.
    /// </summary>
    public static void DrawWorldMapDots(Graphics g, RectangleF mapRect)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        const float step = 3.8f;
        // The cursor advances only for land dots, so a given rectangle size always maps the same
        // noise values to the same dots.
        int noiseCursor = 0;

        for (float y = mapRect.Top; y < mapRect.Bottom; y += step)
        {
            float ny = (y - mapRect.Top) / mapRect.Height;
            for (float x = mapRect.Left; x < mapRect.Right; x += step)
            {
                float nx = (x - mapRect.Left) / mapRect.Width;
                bool insideLand = false;
                // The first polygon that contains the point ends the search; overlapping polygons
                // still produce a single dot.
                for (int i = 0; i < ContinentPolys.Length; i++)
                {
                    if (PointInPolygon(nx, ny, ContinentPolys[i]))
                    {
                        insideLand = true;
                        break;
                    }
                }

                if (!insideLand) continue;

                // Example with noise 0.8: the dot shifts by 0.684 px in X and 0.456 px in Y, alpha
                // is 135 + 60 = 195, the color is Cyan because 0.8 > 0.65, and the size is 1.25 +
                // 0.72 = 1.97 px.
                float noise = MapNoiseJitter[noiseCursor++ % MapNoiseJitter.Length];
                float dx = x + (noise - 0.5f) * step * 0.6f;
                float dy = y + (noise - 0.5f) * step * 0.4f;
                Color accent = noise > 0.65f ? Cyan : AccentBlue;
                using var brush = new SolidBrush(Color.FromArgb((int)(135 + noise * 75), accent));
                float dotSize = 1.25f + noise * 0.9f;
                g.FillEllipse(brush, dx - dotSize / 2f, dy - dotSize / 2f, dotSize, dotSize);
            }
        }
    }

    /// <summary>
    /// Three stacked glows around center. The scale comes from the longer side of heroRect: an
    /// 800x400 rectangle gives major = 496 and an outer glow 992 px across.
    /// </summary>
    public static void DrawHeroGlow(Graphics g, RectangleF heroRect, PointF center)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float major = Math.Max(heroRect.Width, heroRect.Height) * 0.62f;
        DrawGlowBlob(g, center.X, center.Y, major * 2f, Color.FromArgb(94, 0, 74, 255));
        // This middle glow is shifted left of center by 12% of major, which puts a violet tint on
        // one side.
        DrawGlowBlob(g, center.X - major * 0.12f, center.Y, major * 1.45f, Color.FromArgb(40, 90, 56, 255));
        DrawGlowBlob(g, center.X, center.Y, major * 1.2f, Color.FromArgb(82, 0, 204, 255));
    }

    /// <summary>
    /// Unlike DrawHeroGlow, the scale comes from the shorter side, so for an 800x400 rectangle
    /// major = 248. The method draws two slightly flattened outline ellipses centered on center,
    /// then two Bezier arcs from the side edges curving down toward the bottom.
    /// </summary>
    public static void DrawGlobeLimbArcs(Graphics g, RectangleF heroRect, PointF center)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float major = Math.Min(heroRect.Width, heroRect.Height) * 0.62f;

        // The inner ellipse is 2 major wide and 1.88 major tall; its top offset of 0.94 major
        // keeps it vertically centered.
        using (var bright = new Pen(Color.FromArgb(88, AccentBlue), 1.1f))
            g.DrawEllipse(bright, center.X - major, center.Y - major * 0.94f, major * 2f, major * 1.88f);

        using (var soft = new Pen(Color.FromArgb(64, Cyan), 1f))
            g.DrawEllipse(soft, center.X - major * 1.18f, center.Y - major * 1.08f, major * 2.36f, major * 2.16f);

        using var leftArc = new GraphicsPath();
        leftArc.AddBezier(
            new PointF(heroRect.Left + 10, center.Y + heroRect.Height * 0.12f),
            new PointF(heroRect.Left + heroRect.Width * 0.12f, center.Y + heroRect.Height * 0.36f),
            new PointF(center.X - major * 0.9f, heroRect.Bottom - 10),
            new PointF(center.X - major * 0.68f, heroRect.Bottom - 20));

        using var rightArc = new GraphicsPath();
        rightArc.AddBezier(
            new PointF(heroRect.Right - 10, center.Y + heroRect.Height * 0.16f),
            new PointF(heroRect.Right - heroRect.Width * 0.12f, center.Y + heroRect.Height * 0.39f),
            new PointF(center.X + major * 0.9f, heroRect.Bottom - 8),
            new PointF(center.X + major * 0.68f, heroRect.Bottom - 20));

        // Each arc gets the wide translucent glow pen first and the thin bright core pen second,
        // so the core stays visible on top.
        using (var glow = new Pen(Color.FromArgb(54, AccentBlue), 9f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        using (var core = new Pen(Color.FromArgb(160, Cyan), 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawPath(glow, leftArc);
            g.DrawPath(core, leftArc);
            g.DrawPath(glow, rightArc);
            g.DrawPath(core, rightArc);
        }
    }

    /// <summary>
    /// Three glows scaled by the card height rather than its width, so a wide card gets the same
    /// glow size as a narrow one of equal height. The strongest glow takes the caller's state color
    /// and sits near the bottom-right corner.
    /// </summary>
    public static void DrawResultCardLighting(Graphics g, RectangleF bounds, Color stateColor)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawGlowBlob(g, bounds.Right - bounds.Width * 0.08f, bounds.Bottom - bounds.Height * 0.05f, bounds.Height * 2.6f, Color.FromArgb(46, stateColor));
        DrawGlowBlob(g, bounds.Left + bounds.Width * 0.1f, bounds.Top - bounds.Height * 0.4f, bounds.Height * 2.2f, Color.FromArgb(22, AccentBlue));
        DrawGlowBlob(g, bounds.Right - bounds.Width * 0.04f, bounds.Top + bounds.Height * 0.15f, bounds.Height * 1.9f, Color.FromArgb(24, AccentViolet));
    }

    /// <summary>
    /// Paints a full glass card inside bounds in this order: gradient fill, inner glows and top
    /// shine clipped to the rounded shape, then a soft outer stroke and a gradient border.
    /// GlassCardCache relies on this to render into its bitmap.
    /// </summary>
    public static void DrawGlassCard(Graphics g, Rectangle bounds, int radius, bool hover = false)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedRect(bounds, radius);

        Color top = hover ? GlassFillTopHover : GlassFillTop;
        Color bottom = hover ? GlassFillBottomHover : GlassFillBottom;

        using (var fill = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical))
            g.FillPath(fill, path);

        // The top-half rectangle is kept at least one pixel tall, so the shine gradient is never
        // built from an empty rectangle on very short cards.
        var topHalf = new Rectangle(bounds.X, bounds.Y, bounds.Width, Math.Max(1, bounds.Height / 2));
        // The Clip getter returns a copy of the current clip, which is restored later, so the
        // caller's clip survives the temporary intersection.
        var clip = g.Clip;
        // Intersecting with the rounded path keeps the glows and shine from spilling past the card
        // corners.
        g.SetClip(path, CombineMode.Intersect);
        DrawGlowBlob(g, bounds.Left + bounds.Width * 0.04f, bounds.Top + bounds.Height * 0.05f, bounds.Height * 1.7f, Color.FromArgb(48, 0, 132, 255));
        DrawGlowBlob(g, bounds.Right + bounds.Width * 0.12f, bounds.Top + bounds.Height * 0.18f, bounds.Height * 2.1f, Color.FromArgb(42, 91, 55, 225));
        using (var shine = new LinearGradientBrush(topHalf,
            Color.FromArgb(20, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
            g.FillRectangle(shine, topHalf);
        // The clip is restored before the strokes, so the glow and border pens can straddle the
        // card edge instead of being cut off on the outside.
        g.Clip = clip;

        // On hover the glow is both more opaque (64 against 40) and wider (5.5 against 4.5), with
        // the thin border drawn over it.
        using (var blueGlow = new Pen(Color.FromArgb(hover ? 64 : 40, Cyan), hover ? 5.5f : 4.5f))
            g.DrawPath(blueGlow, path);
        using var borderBrush = new LinearGradientBrush(bounds,
            hover ? GlassBorderHover : Color.FromArgb(220, 38, 172, 255),
            hover ? Color.FromArgb(210, AccentViolet) : Color.FromArgb(185, 92, 86, 228),
            LinearGradientMode.Horizontal);
        using var borderPen = new Pen(borderBrush, hover ? 1.55f : 1.35f);
        g.DrawPath(borderPen, path);
    }

    /// <summary>
    /// Caches one rendered glass card per instance, so repeated paints of an unchanged card become
    /// a single image blit.
    /// </summary>
    public sealed class GlassCardCache
    {
        private Bitmap? _bitmap;
        private Size _size;
        private bool _hover;

        public void Draw(Graphics g, Rectangle bounds, int radius, bool hover = false)
        {
            // The extra pixel in each direction gives the right and bottom edges of the path room
            // inside the bitmap; the Max keeps the size at least 1x1 for empty bounds.
            var size = new Size(Math.Max(1, bounds.Width + 1), Math.Max(1, bounds.Height + 1));
            // The bitmap is rebuilt only when the size or hover state changes. A different radius
            // with the same size reuses the old image; a moved bounds only moves the blit.
            if (_bitmap is null || _size != size || _hover != hover)
            {
                // The previous bitmap is disposed before being replaced, so a size or hover change
                // leaves at most one bitmap alive per instance.
                _bitmap?.Dispose();
                _bitmap = new Bitmap(size.Width, size.Height);
                using (var cacheGraphics = Graphics.FromImage(_bitmap))
                    DrawGlassCard(cacheGraphics, new Rectangle(Point.Empty, bounds.Size), radius, hover);
                _size = size;
                _hover = hover;
            }

            // The card is drawn into the bitmap at its origin, and the bitmap is blitted at bounds'
            // own position.
            g.DrawImage(_bitmap, bounds.X, bounds.Y);
        }

        /// <summary>
        /// Releases the cached bitmap. The class does not implement IDisposable, so its owner has
        /// to call this explicitly.
        /// </summary>
        public void Dispose() => _bitmap?.Dispose();
    }

    /// <summary>
    /// Sets the window shape from the form's current size, so it has to be applied again after the
    /// form is resized.
    /// </summary>
    public static void ApplyRoundedRegion(Form form, int radius)
    {
        using var path = RoundedRect(new Rectangle(0, 0, form.Width, form.Height), radius);
        form.Region = new Region(path);
    }

    // Bottom wave accent -- layered strokes (glow + core) over a soft filled area.
    public static void DrawBottomWave(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float baseY = bounds.Bottom - 26;
        int w = bounds.Width;

        // soft filled wave area behind (same path, closed downwards)
        using (var areaPath = new GraphicsPath())
        {
            // The upper edge runs from 8 px below baseY on the left to 34 px above it on the
            // right, so the band rises toward the right side.
            PointF p0 = new(bounds.Left + 4, baseY + 8);
            PointF p1 = new(bounds.Left + w * 0.30f, baseY - 42.4f);
            PointF p2 = new(bounds.Left + w * 0.65f, baseY + 20.6f);
            PointF p3 = new(bounds.Right - 4, baseY - 34);
            // The lower edge is the upper curve shifted down 36 px and traced back from right to
            // left, which closes a band of constant 36 px thickness.
            PointF pd3 = new(p3.X, p3.Y + 36);
            PointF pd0 = new(p0.X, p0.Y + 36);

            areaPath.StartFigure();
            areaPath.AddBezier(p0, p1, p2, p3);
            areaPath.AddLine(p3, pd3);
            areaPath.AddBezier(pd3, new PointF(bounds.Left + w * 0.65f, p2.Y + 36), new PointF(bounds.Left + w * 0.30f, p1.Y + 36), pd0);
            areaPath.AddLine(pd0, p0);
            areaPath.CloseFigure();

            // The gradient covers 58 px starting 70 px above the bottom, fading from a nearly
            // transparent blue at the top to a stronger deep blue lower down.
            using var areaBrush = new LinearGradientBrush(new Rectangle(bounds.Left, bounds.Bottom - 70, bounds.Width, 58),
                Color.FromArgb(12, AccentBlue), Color.FromArgb(190, 0, 64, 210), LinearGradientMode.Vertical);
            g.FillPath(areaBrush, areaPath);
        }

        // The local function uses bounds, w and g from the enclosing method; its baseY parameter
        // replaces the outer one inside it. Example with amp 21: the stroke starts 21 px below
        // baseY and ends 21 px above it, with control points at -29.4 and +33.6.
        void Wave(float baseY, float amp, Color color, float coreWidth)
        {
            using var path = new GraphicsPath();
            path.AddBezier(
                new PointF(bounds.Left + 4, baseY + amp),
                new PointF(bounds.Left + w * 0.30f, baseY - amp * 1.4f),
                new PointF(bounds.Left + w * 0.65f, baseY + amp * 1.6f),
                new PointF(bounds.Right - 4, baseY - amp)
            );
            using var glow = new Pen(Color.FromArgb(55, color), 7) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var core = new Pen(Color.FromArgb(170, color), coreWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawPath(glow, path);
            g.DrawPath(core, path);
        }

        // Drawn in order, so the violet wave ends on top of the cyan and blue ones.
        Wave(baseY, 21, AccentBlue, 2);
        Wave(baseY + 5, 15, Cyan, 1.5f);
        Wave(baseY + 2, 10, AccentViolet, 1.1f);
    }

    /// <summary>
    /// Strokes an open frame made of the left side, a rounded top-left corner, the top edge, a
    /// rounded top-right corner and the right side. The bottom is left open so it can meet
    /// DrawWindowBottomFrame. Coordinates use bounds' width and height from the origin, and
    /// bounds.X and bounds.Y are not used.
    /// </summary>
    public static void DrawWindowTopFrame(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;

        using var path = new GraphicsPath();
        path.StartFigure();
        // The 1.5 px inset keeps the 1.6 px stroke inside the surface, and the 18 px corner is
        // drawn as a Bezier rather than an arc.
        path.AddLine(1.5f, bounds.Height - 0.5f, 1.5f, 18);
        path.AddBezier(new PointF(1.5f, 18), new PointF(1.5f, 8), new PointF(8, 1.5f), new PointF(18, 1.5f));
        path.AddLine(18, 1.5f, bounds.Width - 18, 1.5f);
        path.AddBezier(new PointF(bounds.Width - 18, 1.5f), new PointF(bounds.Width - 8, 1.5f), new PointF(bounds.Width - 1.5f, 8), new PointF(bounds.Width - 1.5f, 18));
        path.AddLine(bounds.Width - 1.5f, 18, bounds.Width - 1.5f, bounds.Height - 0.5f);

        // A wide faint pen goes first as a glow, and the thin gradient pen is drawn over it.
        using (var soft = new Pen(Color.FromArgb(42, 0, 143, 255), 6))
            g.DrawPath(soft, path);

        using var brush = new LinearGradientBrush(bounds,
            Color.FromArgb(235, 0, 166, 255), Color.FromArgb(185, 109, 78, 255),
            LinearGradientMode.Horizontal);
        using var pen = new Pen(brush, 1.6f);
        g.DrawPath(pen, path);
    }

    /// <summary>
    /// Mirror image of DrawWindowTopFrame: the path starts at the top of the left side, goes around
    /// the rounded bottom corners and ends at the top of the right side, leaving the top open. The
    /// colors and pen width are slightly dimmer.
    /// </summary>
    public static void DrawWindowBottomFrame(Graphics g, Rectangle bounds)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;

        using var path = new GraphicsPath();
        path.StartFigure();
        path.AddLine(1.5f, 0.5f, 1.5f, bounds.Height - 18);
        path.AddBezier(new PointF(1.5f, bounds.Height - 18), new PointF(1.5f, bounds.Height - 8), new PointF(8, bounds.Height - 1.5f), new PointF(18, bounds.Height - 1.5f));
        path.AddLine(18, bounds.Height - 1.5f, bounds.Width - 18, bounds.Height - 1.5f);
        path.AddBezier(new PointF(bounds.Width - 18, bounds.Height - 1.5f), new PointF(bounds.Width - 8, bounds.Height - 1.5f), new PointF(bounds.Width - 1.5f, bounds.Height - 8), new PointF(bounds.Width - 1.5f, bounds.Height - 18));
        path.AddLine(bounds.Width - 1.5f, bounds.Height - 18, bounds.Width - 1.5f, 0.5f);

        using (var soft = new Pen(Color.FromArgb(38, 0, 143, 255), 6))
            g.DrawPath(soft, path);

        using var brush = new LinearGradientBrush(bounds,
            Color.FromArgb(210, 0, 119, 255), Color.FromArgb(172, 109, 78, 255),
            LinearGradientMode.Horizontal);
        using var pen = new Pen(brush, 1.5f);
        g.DrawPath(pen, path);
    }

    // Soft multi-layer drop shadow beneath a rounded card.
    public static void DrawCardShadow(Graphics g, Rectangle bounds, int radius)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Nine rounded rectangles from the largest (i = 9, grown 36 px on every side) to the
        // smallest (grown 4 px), each shifted 10 px down. Alpha climbs from 4 on the outermost to
        // 28 on the innermost, and overlapping layers add up to a shadow that darkens toward the
        // card. It must be painted before the card.
        for (int i = 9; i >= 1; i--)
        {
            int grow = i * 4;
            // The radius grows by the same amount as the rectangle, so each layer keeps the same
            // corner shape around the card.
            using var path = RoundedRect(new Rectangle(bounds.X - grow, bounds.Y - grow + 10, bounds.Width + grow * 2, bounds.Height + grow * 2), radius + grow);
            using var b = new SolidBrush(Color.FromArgb(4 + (9 - i) * 3, 0, 0, 0));
            g.FillPath(b, path);
        }
    }

    /// <summary>
    /// Sets Opacity to 0 at once, then a WinForms timer running on the UI thread raises it in
    /// proportion to elapsed time until it reaches 1 after durationMs.
    /// </summary>
    public static void FadeIn(Form form, int durationMs = 140)
    {
        form.Opacity = 0;
        var sw = Stopwatch.StartNew();
        var timer = new System.Windows.Forms.Timer { Interval = 12 };
        timer.Tick += (_, _) =>
        {
            // The timer stops and disposes itself if the form is gone. Call this after the handle
            // exists: a tick that finds no handle ends the fade and leaves Opacity where it was.
            if (form.IsDisposed || !form.IsHandleCreated) { timer.Stop(); timer.Dispose(); return; }
            // Opacity comes from wall-clock time rather than the tick count, so delayed ticks do
            // not lengthen the fade. With 140 ms, a tick 70 ms in sets 0.5.
            var value = Math.Min(1.0, sw.Elapsed.TotalMilliseconds / durationMs);
            form.Opacity = value;
            if (value >= 1.0) { timer.Stop(); timer.Dispose(); }
        };
        timer.Start();
    }

    /// <summary>
    /// Returns true only after handing an absolute https URL to the shell; null, empty, relative,
    /// non-https input or a failure to start the process returns false.
    /// </summary>
    public static bool TryOpenExternalUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // The scheme check rejects anything other than https, such as http or file, before any
        // process is started.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        try
        {
            // UseShellExecute lets the operating system open the URL with its registered handler
            // instead of running it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Native call used only by TryEnableDarkTitleBarAndRoundedCorners; its int result is not
    /// checked.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Applies a named visual theme to a window. The Unicode CharSet matches the wide-string entry
    /// point that ExactSpelling requires.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>
    /// Sets two DWM window attributes, each a 4-byte int. The return codes are ignored, and any
    /// exception, including a missing entry point, is swallowed, so the window keeps its default
    /// look.
    /// </summary>
    public static void TryEnableDarkTitleBarAndRoundedCorners(nint handle)
    {
        try
        {
            int dark = 1;
            DwmSetWindowAttribute(handle, 20, ref dark, 4);
            int roundCorners = 2;
            DwmSetWindowAttribute(handle, 33, ref roundCorners, 4);
        }
        catch { }
    }

    // Dark scrollbars so WinForms containers match the rest of the UI.
    public static void TryEnableDarkScrollBar(nint handle)
    {
        // Any failure is swallowed, and the control keeps its default scrollbars.
        try { SetWindowTheme(handle, "DarkMode_Explorer", null); } catch { }
    }

}

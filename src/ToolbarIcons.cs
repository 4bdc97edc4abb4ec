/*
 * Rasterizes a fixed set of toolbar glyphs into transparent square bitmaps and caches one bitmap
 * per glyph and pixel size. Get validates its arguments, creates a premultiplied-ARGB bitmap and
 * scales a 24-unit drawing grid to the requested size. It then hands the Graphics to Draw, which
 * builds each glyph from small shape helpers. Filled shapes get a pastel fill followed by a Slate
 * outline, and every pen comes from Pen with round caps and joins. Dispose releases all cached
 * bitmaps together, and Get throws after that.
 */
using System.Drawing;

namespace LitePad;

/// <summary>
/// Draws the toolbar glyphs procedurally at requested sizes: rounded rects, polygons,
/// circles and paths with round joins/caps on a 24-unit grid, rasterized with anti-aliasing.
/// </summary>
internal sealed class ToolbarIcons : IDisposable
{
    /// <summary>
    /// Slate is the default stroke color for outlines and lines, while the other colors serve as
    /// fills or accents.
    /// </summary>
    private static readonly Color Slate = Color.FromArgb(91, 111, 130);
    private static readonly Color Blue = Color.FromArgb(177, 211, 240);
    private static readonly Color Mint = Color.FromArgb(181, 222, 205);
    private static readonly Color Lavender = Color.FromArgb(208, 195, 234);
    private static readonly Color Rose = Color.FromArgb(243, 186, 192);
    private static readonly Color Yellow = Color.FromArgb(245, 221, 161);
    private static readonly Color Paper = Color.FromArgb(248, 251, 253);
    /// <summary>
    /// Callers share these bitmaps and must not dispose them, because each one is created once and
    /// released only by Dispose.
    /// </summary>
    private readonly Dictionary<(ToolbarIcon Icon, int Pixels), Bitmap> images = new();
    /// <summary>
    /// Set only by Dispose, this flag makes a repeated Dispose a no-op and makes later Get calls
    /// throw.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// The glyph at a square pixel size, rasterized on demand and cached by
    /// (icon, size). The bitmap is owned by this instance.
    /// </summary>
    public Bitmap Get(ToolbarIcon icon, int pixelSize)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Both bounds are inclusive, so 8 and 512 are accepted while 7 and 513 throw.
        if (pixelSize is < 8 or > 512)
            throw new ArgumentOutOfRangeException(nameof(pixelSize));
        // This rejects integers cast to ToolbarIcon that match no named member, so such values
        // never create a cache entry.
        if (!Enum.IsDefined(icon))
            throw new ArgumentOutOfRangeException(nameof(icon));
        // A repeated request returns the same Bitmap instance as the earlier one.
        if (images.TryGetValue((icon, pixelSize), out var existing))
            return existing;
        var image = new Bitmap(pixelSize, pixelSize, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // If drawing fails, the bitmap is disposed before it can reach the cache, and the
        // exception is rethrown unchanged.
        try
        {
            using var g = Graphics.FromImage(image);
            g.Clear(Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            // Coordinates and pen widths scale together. At 32 px the factor is 32/24 ≈ 1.333, so
            // the point (18, 20) lands at (24, 26.67) and a 1.35 stroke becomes about 1.8 px.
            g.ScaleTransform(pixelSize / 24f, pixelSize / 24f);
            Draw(g, icon);
            // The entry is added only after Draw succeeds, and the earlier TryGetValue check keeps
            // Add from meeting a duplicate key.
            images.Add((icon, pixelSize), image);
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shapes are painted in call order, so later shapes cover earlier ones. For example, the
    /// NewFile badge is drawn over the page.
    /// </summary>
    private static void Draw(Graphics g, ToolbarIcon icon)
    {
        switch (icon)
        {
            case ToolbarIcon.NewFile:
                Polygon(g, Paper, new[] { new PointF(5, 3), new PointF(13, 3), new PointF(18, 8), new PointF(18, 20), new PointF(5, 20) });
                // This triangle shares the vertices (13,3) and (18,8) with the page outline, so
                // the folded corner lines up with the page's cut edge.
                Polygon(g, Blue, new[] { new PointF(13, 3), new PointF(13, 8), new PointF(18, 8) });
                Line(g, 8, 11, 13, 11);
                Line(g, 8, 14, 12, 14);
                Ellipse(g, Mint, 13.5f, 13.5f, 8, 8);
                Line(g, 17.5f, 15.5f, 17.5f, 19.5f);
                Line(g, 15.5f, 17.5f, 19.5f, 17.5f);
                break;
            case ToolbarIcon.Open:
                Polygon(g, Yellow, new[] { new PointF(3, 6), new PointF(9, 6), new PointF(11, 8), new PointF(20, 8), new PointF(20, 20), new PointF(3, 20) });
                Polygon(g, Color.FromArgb(250, 232, 188), new[] { new PointF(3, 10), new PointF(21, 10), new PointF(18.5f, 20), new PointF(4.5f, 20) });
                break;
            case ToolbarIcon.Save:
                Polygon(g, Blue, new[] { new PointF(4, 3.5f), new PointF(17, 3.5f), new PointF(20, 6.5f), new PointF(20, 20.5f), new PointF(4, 20.5f) });
                RoundRect(g, Paper, 7, 3.5f, 9, 6.5f, .7f);
                RoundRect(g, Paper, 7, 13, 10, 7.5f, .7f);
                Line(g, 13.5f, 5.5f, 13.5f, 8);
                Line(g, 9.5f, 16, 14.5f, 16);
                Line(g, 9.5f, 18, 14.5f, 18);
                break;
            case ToolbarIcon.Find:
                Ellipse(g, Blue, 3.5f, 3.5f, 12, 12);
                // The handle is stroked twice, thick Slate first and thinner Lavender on top,
                // which leaves a Slate border around a Lavender core.
                Line(g, 14, 14, 20, 20, 3.1f, Slate);
                Line(g, 14.7f, 14.7f, 19.2f, 19.2f, 1.6f, Lavender);
                // GDI+ angles run clockwise from the positive x-axis because y points down. The
                // sweep from 205° to 290° therefore puts the highlight in the lens's upper-left.
                Arc(g, 6, 6, 7, 7, 205, 85, 1.3f, Paper);
                break;
            case ToolbarIcon.Replace:
                RoundRect(g, Rose, 3.5f, 6, 6, 7, 1);
                RoundRect(g, Mint, 14.5f, 11, 6, 7, 1);
                Line(g, 10, 5, 18, 5);
                // Direction (1,0) with size 2.1 at (18,5) gives barbs at (15.9, 7.1) and (15.9,
                // 2.9), so the head points right.
                ArrowHead(g, 18, 5, 1, 0, 2.1f);
                Line(g, 14, 20, 6, 20);
                ArrowHead(g, 6, 20, -1, 0, 2.1f);
                break;
            case ToolbarIcon.Format:
                RoundRect(g, Lavender, 3, 3.5f, 18, 17, 2);
                Line(g, 7, 7, 17, 7);
                Line(g, 10, 10.5f, 17, 10.5f);
                Line(g, 10, 14, 17, 14);
                Line(g, 7, 17.5f, 17, 17.5f);
                break;
            case ToolbarIcon.Compare:
                RoundRect(g, Blue, 3, 4, 7, 16, 1.2f);
                RoundRect(g, Rose, 14, 4, 7, 16, 1.2f);
                Line(g, 5, 8, 8, 8);
                Line(g, 5, 11, 8, 11);
                Line(g, 16, 8, 19, 8);
                Line(g, 16, 14, 19, 14);
                Line(g, 10.5f, 10, 13.5f, 10, 1.2f);
                ArrowHead(g, 13.5f, 10, 1, 0, 1.3f);
                Line(g, 13.5f, 15, 10.5f, 15, 1.2f);
                ArrowHead(g, 10.5f, 15, -1, 0, 1.3f);
                break;
            case ToolbarIcon.Source:
                RoundRect(g, Blue, 3, 4, 18, 16, 2);
                Polyline(g, new[] { new PointF(8, 8), new PointF(5.5f, 12), new PointF(8, 16) });
                Polyline(g, new[] { new PointF(16, 8), new PointF(18.5f, 12), new PointF(16, 16) });
                Line(g, 13.2f, 7.5f, 10.8f, 16.5f);
                break;
            case ToolbarIcon.Preview:
                using (var eye = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    eye.AddBezier(2.8f, 12, 7, 3.8f, 17, 3.8f, 21.2f, 12);
                    eye.AddBezier(21.2f, 12, 17, 20.2f, 7, 20.2f, 2.8f, 12);
                    eye.CloseFigure();
                    FillStroke(g, eye, Mint);
                }
                Ellipse(g, Lavender, 8, 8, 8, 8);
                // The pupil is drawn without an outline so it stays a solid dot.
                Ellipse(g, Slate, 10.5f, 10.5f, 3, 3, outline: false);
                break;
            case ToolbarIcon.Split:
                RoundRect(g, Paper, 3, 4, 18, 16, 2);
                using (var preview = new SolidBrush(Mint))
                    g.FillRectangle(preview, 13, 5, 7, 14);
                Line(g, 12, 4, 12, 20);
                Polyline(g, new[] { new PointF(7.5f, 8), new PointF(5.5f, 12), new PointF(7.5f, 16) }, 1.25f);
                Line(g, 15, 8, 18, 8, 1.25f);
                Line(g, 15, 11, 18, 11, 1.25f);
                Line(g, 15, 14, 17, 14, 1.25f);
                break;
            case ToolbarIcon.Monitor:
                RoundRect(g, Lavender, 3, 4, 18, 14, 1.5f);
                Polyline(g, new[] { new PointF(5.5f, 14), new PointF(8.5f, 10), new PointF(11.5f, 13), new PointF(15, 8), new PointF(18.5f, 10) }, 1.6f);
                Line(g, 12, 18, 12, 21);
                Line(g, 8, 21, 16, 21);
                break;
            case ToolbarIcon.FollowTail:
                RoundRect(g, Paper, 4, 3, 16, 18, 1.5f);
                Line(g, 7, 6, 17, 6, 1.2f);
                Line(g, 7, 9, 14, 9, 1.2f);
                Polygon(g, Blue, new[] { new PointF(10, 11), new PointF(14, 11), new PointF(14, 15), new PointF(17, 15), new PointF(12, 19), new PointF(7, 15), new PointF(10, 15) });
                break;
            case ToolbarIcon.Stop:
                RoundRect(g, Rose, 5, 5, 14, 14, 2);
                break;
            case ToolbarIcon.Play:
                Polygon(g, Mint, new[] { new PointF(7, 3.5f), new PointF(20, 12), new PointF(7, 20.5f) });
                break;
            case ToolbarIcon.Repeat:
                using (var loop = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Both arcs use the same ellipse. The first covers 205°–335° and the second
                    // 25°–155°, leaving two 50° gaps where the arrowheads sit.
                    loop.AddArc(4, 4.5f, 16, 15, 205, 130);
                    Stroke(g, loop, Blue, 3.3f);
                    // Reset empties the path so it can be reused for the second half, which gets
                    // its own color.
                    loop.Reset();
                    loop.AddArc(4, 4.5f, 16, 15, 25, 130);
                    Stroke(g, loop, Lavender, 3.3f);
                }
                Polygon(g, Blue, new[] { new PointF(20.3f, 5.7f), new PointF(20.3f, 11), new PointF(15.2f, 9.1f) }, 1.1f);
                Polygon(g, Lavender, new[] { new PointF(3.7f, 18.3f), new PointF(3.7f, 13), new PointF(8.8f, 14.9f) }, 1.1f);
                break;
            case ToolbarIcon.Help:
                Ellipse(g, Blue, 3, 3, 18, 18);
                using (var mark = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    mark.AddBezier(9, 8.5f, 9, 5.2f, 15.5f, 5.2f, 15.5f, 9.0f);
                    mark.AddBezier(15.5f, 9.0f, 15.5f, 11.2f, 12, 11.4f, 12, 14.0f);
                    Stroke(g, mark, Slate, 1.8f);
                }
                Ellipse(g, Slate, 11, 16, 2, 2, outline: false);
                break;
            // Any value without a case leaves the bitmap fully transparent.
            default:
                break;
        }
    }

    /// <summary>
    /// A null color falls back to Slate, and the width is in 24-unit grid units, so it scales with
    /// the icon.
    /// </summary>
    private static void Line(Graphics g, float x1, float y1, float x2, float y2, float width = 1.35f, Color? color = null)
    {
        using var pen = Pen(color ?? Slate, width);
        g.DrawLine(pen, x1, y1, x2, y2);
    }

    private static void Polyline(Graphics g, PointF[] points, float width = 1.35f)
    {
        using var pen = Pen(Slate, width);
        g.DrawLines(pen, points);
    }

    /// <summary>
    /// The barbs are placed `size` back along the direction (dx, dy) and `size` to either side of
    /// it. With a unit direction, each barb meets the tip at 45°, forming a right-angled open head.
    /// </summary>
    private static void ArrowHead(Graphics g, float x, float y, float dx, float dy, float size)
        => Polyline(g, new[] { new PointF(x - dx * size - dy * size, y - dy * size + dx * size), new PointF(x, y), new PointF(x - dx * size + dy * size, y - dy * size - dx * size) }, 1.25f);

    private static void Polygon(Graphics g, Color fill, PointF[] points, float width = 1.35f)
    {
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddPolygon(points);
        FillStroke(g, path, fill, width);
    }

    /// <summary>
    /// Four quarter-arcs are added clockwise starting at the top-left. GDI+ joins consecutive arcs
    /// with straight edges, and CloseFigure joins the last arc back to the first. For
    /// (5,5,14,14,2), the corner boxes are 4×4 at (5,5), (15,5), (15,15) and (5,15).
    /// </summary>
    private static void RoundRect(Graphics g, Color fill, float x, float y, float width, float height, float radius)
    {
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        float diameter = radius * 2;
        path.AddArc(x, y, diameter, diameter, 180, 90);
        path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
        path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
        path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        FillStroke(g, path, fill);
    }

    /// <summary>
    /// Pass outline false for small solid dots such as the pupil and the question-mark dot.
    /// </summary>
    private static void Ellipse(Graphics g, Color fill, float x, float y, float width, float height, bool outline = true)
    {
        using var brush = new SolidBrush(fill);
        g.FillEllipse(brush, x, y, width, height);
        if (outline)
        {
            using var pen = Pen(Slate, 1.35f);
            g.DrawEllipse(pen, x, y, width, height);
        }
    }

    private static void Arc(Graphics g, float x, float y, float width, float height, float start, float sweep, float lineWidth, Color color)
    {
        using var pen = Pen(color, lineWidth);
        g.DrawArc(pen, x, y, width, height, start, sweep);
    }

    /// <summary>
    /// The fill is painted first so the Slate outline sits on top of it, with half the stroke width
    /// falling outside the shape.
    /// </summary>
    private static void FillStroke(Graphics g, System.Drawing.Drawing2D.GraphicsPath path, Color fill, float width = 1.35f)
    {
        using var brush = new SolidBrush(fill);
        g.FillPath(brush, path);
        Stroke(g, path, Slate, width);
    }

    private static void Stroke(Graphics g, System.Drawing.Drawing2D.GraphicsPath path, Color color, float width)
    {
        using var pen = Pen(color, width);
        g.DrawPath(pen, path);
    }

    /// <summary>
    /// Each caller owns the returned Pen and disposes it through a using declaration.
    /// </summary>
    private static Pen Pen(Color color, float width) => new(color, width)
    {
        StartCap = System.Drawing.Drawing2D.LineCap.Round,
        EndCap = System.Drawing.Drawing2D.LineCap.Round,
        LineJoin = System.Drawing.Drawing2D.LineJoin.Round
    };

    /// <summary>
    /// Every bitmap previously returned by Get becomes invalid after this call.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        foreach (var image in images.Values)
            image.Dispose();
        images.Clear();
    }
}

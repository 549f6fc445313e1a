using System.Drawing.Drawing2D;

namespace DropFlip.UI;

/// <summary>
/// The DropFlip palette and the drawing primitives MainForm paints with. Sizes are in model units,
/// because MainForm draws under its own scale transform.
/// </summary>
internal static class Design {
    public static readonly Color Ink = Color.FromArgb(9, 13, 11), White = Color.FromArgb(244, 245, 240), Yellow = Color.FromArgb(245, 243, 25),
        Muted = Color.FromArgb(150, 156, 148), Field = Color.FromArgb(32, 41, 35), Line = Color.FromArgb(58, 68, 60), Card = Color.FromArgb(16, 23, 19);

    /// <summary>
    /// Font sizes are pixels, so text scales with the transform. The text is centred vertically,
    /// wraps on words and ends in an ellipsis when it does not fit.
    /// </summary>
    public static void Text(Graphics g, string? text, RectangleF r, float size, Color? color = null, bool bold = false, StringAlignment alignment = StringAlignment.Near) {
        if (string.IsNullOrEmpty(text)) return;
        using var font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color ?? White);
        using var format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(text, font, brush, r, format);
    }

    /// <summary>
    /// Fills a rounded rectangle and strokes a 1 px border when one is given. Radius 0 draws a
    /// plain rectangle.
    /// </summary>
    public static void Box(Graphics g, RectangleF r, Color fill, Color? border = null, float radius = 0) {
        using var path = Round(r, radius);
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        if (border is { } line) using (var pen = new Pen(line, 1)) g.DrawPath(pen, path);
    }

    /// <summary>
    /// The diameter is capped to the shorter side so corner arcs never overlap on small
    /// rectangles. A radius of zero or less, or an empty rectangle, gives the plain rectangle,
    /// because an arc of size zero cannot be drawn.
    /// </summary>
    public static GraphicsPath Round(RectangleF r, float radius) {
        var path = new GraphicsPath();
        float diameter = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (diameter <= 0) { path.AddRectangle(r); return path; }
        path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
        path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
        path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static void LineAt(Graphics g, float x1, float y1, float x2, float y2, Color? color = null, float width = 1) {
        using var pen = new Pen(color ?? Line, width);
        g.DrawLine(pen, x1, y1, x2, y2);
    }

    /// <summary>
    /// Line glyphs drawn in a size × size box whose top-left is (x, y). An unknown name draws
    /// nothing.
    /// </summary>
    public static void Icon(Graphics g, string name, float x, float y, float size, Color color) {
        float u = size / 24f;
        PointF P(float px, float py) => new(x + px * u, y + py * u);
        RectangleF R(float px, float py, float w, float h) => new(x + px * u, y + py * u, w * u, h * u);
        using var pen = new Pen(color, Math.Max(1, 2 * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        switch (name) {
            case "car":
                g.DrawLines(pen, new[] { P(2, 16), P(2, 12), P(5, 11), P(8, 6), P(16, 6), P(19, 11), P(22, 12), P(22, 16), P(2, 16) });
                g.DrawLine(pen, P(5, 11), P(19, 11));
                g.FillEllipse(brush, R(4, 14, 5, 5)); g.FillEllipse(brush, R(15, 14, 5, 5));
                break;
            case "search":
                g.DrawEllipse(pen, R(3, 3, 13, 13));
                g.DrawLine(pen, P(14.5f, 14.5f), P(21, 21));
                break;
            case "sliders":
                foreach (var (row, knob) in new[] { (5f, 8f), (12f, 16f), (19f, 6f) }) {
                    g.DrawLine(pen, P(3, row), P(21, row));
                    g.FillEllipse(brush, R(knob - 2.5f, row - 2.5f, 5, 5));
                }
                break;
            case "profile":
                g.DrawPolygon(pen, new[] { P(5, 2), P(15, 2), P(19, 6), P(19, 22), P(5, 22) });
                g.DrawLine(pen, P(8, 10), P(16, 10)); g.DrawLine(pen, P(8, 14), P(16, 14)); g.DrawLine(pen, P(8, 18), P(13, 18));
                break;
            case "export":
                g.DrawLines(pen, new[] { P(10, 4), P(4, 4), P(4, 20), P(20, 20), P(20, 14) });
                g.DrawLine(pen, P(11, 13), P(21, 3));
                g.DrawLines(pen, new[] { P(14, 3), P(21, 3), P(21, 10) });
                break;
            case "folder":
                g.DrawPolygon(pen, new[] { P(2, 5), P(9, 5), P(11, 8), P(22, 8), P(22, 20), P(2, 20) });
                break;
            case "upload":
                g.DrawLines(pen, new[] { P(3, 15), P(3, 21), P(21, 21), P(21, 15) });
                g.DrawLine(pen, P(12, 3), P(12, 16));
                g.DrawLines(pen, new[] { P(6, 9), P(12, 3), P(18, 9) });
                break;
            case "play":
                g.FillPolygon(brush, new[] { P(6, 3), P(20, 12), P(6, 21) });
                break;
        }
    }
}

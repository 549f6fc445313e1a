/*
 * Draws an interactive two-view layout of a car: a top-down plan where each stem sits at its X and
 * Y, and a side-profile band below it where the same stem sits at its Y and negated Z, with all
 * coordinates normalized to -1..1. PlanBounds and ProfileBounds recompute both rectangles from the
 * client size on every paint and mouse event, so drawing and hit testing use the same geometry. A
 * mouse press picks a stem and a drag plane. Later moves write clamped coordinates back into the
 * shared SpatialStem objects and raise StemMoved, and release clears the drag state. The remaining
 * classes add a buffered label and rounded-rectangle drawing helpers.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CalvaTo;

sealed class CarMapControl : Control
{
    private static readonly Color Back = Color.FromArgb(12, 17, 14);
    private static readonly Color Field = Color.FromArgb(21, 29, 24);
    private static readonly Color Grid = Color.FromArgb(41, 54, 46);
    private static readonly Color TextMuted = Color.FromArgb(122, 139, 128);
    private readonly Color accent;
    /// <summary>
    /// The stems are shown and edited in place. List order is draw order, so later stems paint on
    /// top, and hit testing uses LastOrDefault to pick that topmost one.
    /// </summary>
    private readonly List<SpatialStem> stems;
    /// <summary>
    /// When set, names appear in boxes in side columns, each linked to its dot, instead of under
    /// the dot. Those boxes also act as grab handles.
    /// </summary>
    private readonly bool groupLabels;
    /// <summary>
    /// Pointer offset from the stem's plan point at grab time. It is non-zero only for a grab via a
    /// group label, so the dot keeps its distance from the cursor instead of jumping to it.
    /// </summary>
    private PointF dragOffset;
    /// <summary>
    /// The stem under an active drag, or null when no press landed on a stem.
    /// </summary>
    private SpatialStem? dragging;

    /// <summary>
    /// The view the drag started in. It decides both which bounds the pointer is mapped against and
    /// which coordinates get written.
    /// </summary>
    private DragPlane dragPlane;
    public event Action<SpatialStem>? SelectionChanged;
    public event Action<SpatialStem>? StemMoved;
    public SpatialStem SelectedStem { get; private set; }
    public IReadOnlyList<SpatialStem> Stems => stems;

    /// <summary>
    /// Selects the first stem whose EventName matches; with no match the selection stays as it is.
    /// Only a repaint is requested here, and SelectionChanged is not raised.
    /// </summary>
    public void SelectEvent(string eventName)
    {
        var match = stems.FirstOrDefault(s => s.EventName == eventName);
        if (match != null) { SelectedStem = match; Invalidate(); }
    }

    /// <summary>
    /// A supplied list takes precedence over engineOnly; otherwise the five default stems are
    /// built, or only Engine when engineOnly is set. The list used must hold at least one stem,
    /// because stems[0] becomes the initial selection.
    /// </summary>
    public CarMapControl(Color accent, List<SpatialStem>? suppliedStems = null, bool engineOnly = false, bool groupLabels = false)
    {
        this.accent = accent;
        this.groupLabels = groupLabels;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Back;
        Cursor = Cursors.Cross;
        stems = suppliedStems ?? (engineOnly
            ? new()
            { NewStem("Engine", accent, 0f, -0.63f, 0.20f, 35, 15) }
            : new()
            {
                NewStem("Engine", accent, 0f, -0.63f, 0.20f, 35, 15),
                NewStem("Turbo", Color.FromArgb(237, 146, 48), 0.15f, -0.35f, 0.10f, 42, 10),
                NewStem("Drivetrain", Color.FromArgb(88, 178, 228), 0f, 0.38f, -0.65f, 8, 60),
                NewStem("Exterior", Color.FromArgb(237, 96, 86), -0.15f, 0.87f, -0.35f, 22, 28),
                NewStem("Wind", Color.FromArgb(94, 214, 186), 0f, -0.80f, 0.65f, 28, 0)
            });
        SelectedStem = stems[0];
    }

    /// <summary>
    /// Puts the selected stem back at the position it was created with. It raises StemMoved so
    /// listeners see the change just as they would after a drag.
    /// </summary>
    public void ResetSelectedStem()
    {
        SelectedStem.X = SelectedStem.DefaultX;
        SelectedStem.Y = SelectedStem.DefaultY;
        SelectedStem.Z = SelectedStem.DefaultZ;
        Invalidate();
        StemMoved?.Invoke(SelectedStem);
    }

    /// <summary>
    /// Paint order matters: fields and axes first, then the car, then stems in list order, then
    /// group labels over them. The profile band repeats that sequence with the profile car and
    /// stems.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Back);
        var map = PlanBounds();
        var profile = ProfileBounds();
        using var fieldBrush = new SolidBrush(Field);
        using var gridPen = new Pen(Grid, 1);
        using var axisPen = new Pen(Color.FromArgb(70, accent), 1) { DashStyle = DashStyle.Dash };
        g.FillRoundedRectangle(fieldBrush, map, 18);
        g.DrawRoundedRectangle(gridPen, map, 18);
        g.FillRoundedRectangle(fieldBrush, profile, 18);
        g.DrawRoundedRectangle(gridPen, profile, 18);
        // The dashed centre axes mark X = 0 and Y = 0 on the plan, inset 12 pixels from the field
        // edges.
        g.DrawLine(axisPen, map.Left + map.Width / 2, map.Top + 12, map.Left + map.Width / 2, map.Bottom - 12);
        g.DrawLine(axisPen, map.Left + 12, map.Top + map.Height / 2, map.Right - 12, map.Top + map.Height / 2);
        DrawZoneLabels(g, map);
        DrawTopCar(g, map);
        foreach (var stem in stems) DrawTopStem(g, map, stem);
        if (groupLabels) DrawGroupLabels(g, map);
        g.DrawLine(axisPen, profile.Left + 12, profile.Top + profile.Height / 2,
            profile.Right - 12, profile.Top + profile.Height / 2); DrawProfileLabels(g, profile);
        DrawProfileCar(g, profile);
        foreach (var stem in stems) DrawProfileStem(g, profile, stem);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    /// <summary>
    /// Hit testing runs in priority order: group label boxes (only when groupLabels is set), then
    /// plan dots within 24 pixels, then profile dots within 24 pixels. In each pass the last stem
    /// in the list wins, matching the one drawn on top.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var map = PlanBounds();
        var profile = ProfileBounds();
        dragging = groupLabels ? stems.FirstOrDefault(s => GroupLabelBounds(s).Contains(e.Location)) : null;
        var topDrag = dragging != null;
        dragging ??= stems.LastOrDefault(s => Distance(e.Location, ToPoint(map, s.X, s.Y)) <= 24);
        // This is set before the profile pass, so a label or plan hit keeps Top while the
        // following ??= leaves dragging unchanged.
        dragPlane = dragging == null ? DragPlane.None : DragPlane.Top;
        dragging ??= stems.LastOrDefault(s => Distance(e.Location, ToPoint(profile, s.Y, -s.Z)) <= 24);
        if (dragPlane == DragPlane.None && dragging != null) dragPlane = DragPlane.Profile;
        if (dragging == null) return;
        // The offset is reset first so a dot grab centres the stem on the cursor; only a label
        // grab keeps an offset.
        dragOffset = default;
        if (topDrag)
        {
            var point = ToPoint(map, dragging.X, dragging.Y);
            dragOffset = new PointF(e.X - point.X, e.Y - point.Y);
        }
        SelectedStem = dragging;
        Cursor = Cursors.Hand;
        // Capturing the mouse keeps move and up events arriving when the pointer leaves the
        // control, so the drag still ends in OnMouseUp.
        Capture = true;
        SelectionChanged?.Invoke(SelectedStem);
        Invalidate();
    }

    /// <summary>
    /// Inverts ToPoint. The pointer, less any grab offset, is scaled from the active bounds to
    /// -1..1 and clamped. With Left 100, Width 200 and e.X 150, x = 50 / 200 * 2 - 1 = -0.5, and a
    /// pointer left of the field clamps to -1.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragging == null) return;
        var bounds = dragPlane == DragPlane.Top ? PlanBounds() : ProfileBounds();
        float x = Math.Clamp((e.X - dragOffset.X - bounds.Left) / bounds.Width * 2 - 1, -1, 1);
        float y = Math.Clamp((e.Y - dragOffset.Y - bounds.Top) / bounds.Height * 2 - 1, -1, 1);
        // In the profile, horizontal maps to Y and vertical to negated Z, so dragging upward
        // raises Z. This must mirror the ToPoint(profile, Y, -Z) calls used for drawing and hit
        // testing.
        if (dragPlane == DragPlane.Top) { dragging.X = x; dragging.Y = y; }
        else { dragging.Y = x; dragging.Z = -y; }
        StemMoved?.Invoke(dragging);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The reset runs on any button release, even when no drag was active.
        dragging = null;
        dragPlane = DragPlane.None;
        dragOffset = default;
        Capture = false;
        Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Fits a field with a 0.62 width-to-height ratio, centred, into the space above the profile
    /// band. With an 800 by 900 client: band = 170 and the available area is 768 by 686. Then width
    /// = min(768, 425) = 425 and height = min(686, 685) = 685, placed at (187, 16).
    /// </summary>
    private Rectangle PlanBounds()
    {
        // The band is a quarter of the client height, kept between 120 and 170. ProfileBounds
        // computes the same value, so both must change together.
        int bandHeight = Math.Clamp(ClientSize.Height / 4, 120, 170);
        // The minimums of 100 and 180 keep a usable field on a tiny client, even though the field
        // then extends past the client area.
        var available = new Rectangle(16, 16, Math.Max(100, ClientSize.Width - 32),
            Math.Max(180, ClientSize.Height - bandHeight - 44));
        int width = Math.Min(available.Width, (int)(available.Height * .62f));
        int height = Math.Min(available.Height, (int)(width / .62f));
        return new Rectangle(available.Left + (available.Width - width) / 2,
            available.Top + (available.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Places a band of bandHeight below the plan, 1.15 times the plan height wide where room
    /// allows. In the 800 by 900 example: width = min(768, max(425, 787)) = 768 at x 16, and top =
    /// max(701 + 12, 900 - 170 - 16) = 714.
    /// </summary>
    private Rectangle ProfileBounds()
    {
        var map = PlanBounds();
        int availableWidth = Math.Max(280, ClientSize.Width - 32);
        int width = Math.Min(availableWidth, Math.Max(map.Width, (int)(map.Height * 1.15f)));
        int bandHeight = Math.Clamp(ClientSize.Height / 4, 120, 170);
        return new Rectangle(16 + (availableWidth - width) / 2, Math.Max(map.Bottom + 12,
            ClientSize.Height - bandHeight - 16), width, bandHeight);
    }

    /// <summary>
    /// Maps the display name to an event name and a role; an unknown name is kept as its own event
    /// name and gets the role custom. Default and current positions start equal, and
    /// ResetSelectedStem restores the defaults.
    /// </summary>
    private static SpatialStem NewStem(String name, Color color, float x, float y, float z,
        Int32 subSend, Int32 verticalSend) => new() { Name = name, EventName = name switch
            { "Engine" => "engine_int", "Turbo" => "turbo", "Exterior" => "engine_ext",
              "Wind" => "wind", "Drivetrain" => "transmission", _ => name }, Role = name switch
            { "Engine" => "engine", "Turbo" => "forced_induction", "Exterior" => "exterior",
              "Wind" => "wind", "Drivetrain" => "drivetrain", _ => "custom" }, Color = color, DefaultX = x,
            DefaultY = y, DefaultZ = z, X = x, Y = y, Z = z, SubSend = subSend,
            VerticalSend = verticalSend };

    private static void DrawZoneLabels(Graphics g, Rectangle map)
    {
        using var font = new Font("Segoe UI", 10, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, "FRONT LEFT", font, new Rectangle(map.Left + 16, map.Top + 12, 110, 22), TextMuted);
        TextRenderer.DrawText(g, "FRONT RIGHT", font, new Rectangle(map.Right - 128, map.Top + 12, 112, 22),
            TextMuted, TextFormatFlags.Right);
        TextRenderer.DrawText(g, "REAR LEFT", font, new Rectangle(map.Left + 16, map.Bottom - 32, 110, 22), TextMuted);
        TextRenderer.DrawText(g, "REAR RIGHT", font, new Rectangle(map.Right - 128, map.Bottom - 32, 112, 22),
            TextMuted, TextFormatFlags.Right);
    }

    /// <summary>
    /// Body length fits 85% of the field height and is also capped so the body, 0.42 times its
    /// length wide, fits 85% of the field width. On a 425 by 685 plan that gives length 582.25 and
    /// width 244.5. Axles sit 20% in from each end, with wheels outside the body, and the arrow
    /// points to the top edge, where the FRONT labels are.
    /// </summary>
    private static void DrawTopCar(Graphics g, Rectangle map)
    {
        float cx = map.Left + map.Width / 2f;
        float cy = map.Top + map.Height / 2f;
        float maxLength = map.Height * .85f, maxWidth = map.Width * .85f;
        float length = Math.Min(maxLength, maxWidth / .42f), width = length * .42f;
        var body = new RectangleF(cx - width / 2, cy - length / 2, width, length);
        using var path = RoundedPath(body, 55);
        using var body1 = new LinearGradientBrush(body,
            Color.FromArgb(52, 68, 58),
            Color.FromArgb(27, 37, 31),
            90);
        using var outline = new Pen(Color.FromArgb(89, 109, 94), 2);
        g.FillPath(body1, path);
        g.DrawPath(outline, path);
        using var glass = RoundedPath(new RectangleF(body.Left + body.Width * .18f,
            body.Top + body.Height * .30f, body.Width * .64f, body.Height * .36f), 25);
        using var glassBrush = new SolidBrush(Color.FromArgb(16, 22, 19));
        using var glassPen = new Pen(Color.FromArgb(67, 84, 72), 1.5f);
        g.FillPath(glassBrush, glass);
        g.DrawPath(glassPen, glass);
        using var deck = new Pen(Color.FromArgb(72, 91, 78), 3);
        float frontAxle = body.Top + body.Height * .20f;
        float rearAxle = body.Bottom - body.Height * .20f;
        g.DrawLine(deck, body.Left - 15, frontAxle, body.Right + 15, frontAxle);
        g.DrawLine(deck, body.Left - 15, rearAxle, body.Right + 15, rearAxle);
        using var wheel = new SolidBrush(Color.FromArgb(5, 7, 6));
        foreach (float axle in new[] { frontAxle, rearAxle }) {
            g.FillRoundedRectangle(wheel, new RectangleF(body.Left - 18, axle - 32, 16, 64), 7);
            g.FillRoundedRectangle(wheel, new RectangleF(body.Right + 2, axle - 32, 16, 64), 7); }
        using var arrow = new Pen(Color.FromArgb(135, 157, 142), 2);
        g.DrawLine(arrow, cx, body.Top + 34, cx, body.Top + 12);
        g.DrawLine(arrow, cx, body.Top + 12, cx - 7, body.Top + 21);
        g.DrawLine(arrow, cx, body.Top + 12, cx + 7, body.Top + 21);
    }

    /// <summary>
    /// The selected stem gets a larger dot, a thicker outline and a translucent glow, and muted
    /// stems are filled at alpha 75. MUTE wins over SOLO in the suffix when both flags are set.
    /// </summary>
    private void DrawTopStem(Graphics g, Rectangle map, SpatialStem stem)
    {
        var p = ToPoint(map, stem.X, stem.Y);
        bool selected = ReferenceEquals(stem, SelectedStem);
        float radius = selected ? 17 : 14;
        if (selected) using (var glow = new SolidBrush(Color.FromArgb(42, stem.Color)))
                g.FillEllipse(glow, p.X - 27, p.Y - 27, 54, 54);
        using var fill = new SolidBrush(stem.IsMuted ? Color.FromArgb(75, stem.Color) : stem.Color);
        using var outline = new Pen(Color.White, selected ? 2.4F : 1.2F);
        g.FillEllipse(fill, p.X - radius, p.Y - radius, radius * 2, radius * 2);
        g.DrawEllipse(outline, p.X - radius, p.Y - radius, radius * 2, radius * 2);
        // With group labels the name is drawn in the side boxes, so the label under the dot is
        // skipped.
        if (groupLabels) return;
        var rect = new Rectangle((int)p.X - 70, (int)p.Y + 22, 140, 24);
        using var font = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);
        var suffix = stem.IsMuted ? "  MUTE" : stem.IsSolo ? "  SOLO" : string.Empty;
        TextRenderer.DrawText(g, stem.Name.ToUpperInvariant() + suffix, font, rect, stem.Color, TextFormatFlags.HorizontalCenter);
    }
    /// <summary>
    /// Even indexes go in a column left of the plan and odd ones right, with rows = ceil(count / 2)
    /// spread over the plan height less 40. For 5 stems on a 685-pixel plan, rows = 3 and row =
    /// 215, so index 3 sits on the right at map.Top + 235, 28 pixels high. Painting and OnMouseDown
    /// both call this, so the hit boxes match the drawn boxes.
    /// </summary>
    internal RectangleF GroupLabelBounds(SpatialStem stem)
    {
        var map = PlanBounds();
        int i = stems.IndexOf(stem), rows = (stems.Count + 1) / 2;
        float row = (map.Height - 40) / Math.Max(1, rows);
        float height = Math.Min(28, row - 2);
        return new RectangleF(i % 2 == 0 ? Math.Max(4, map.Left - 140) : Math.Min(ClientSize.Width - 130, map.Right + 14), map.Top + 20 + i / 2 * row, 126, Math.Max(16, height));
    }

    /// <summary>
    /// The link line starts at the box edge nearer the plan, judged by whether the box lies wholly
    /// left of it. Font size is 0.45 of the box height, up to 11 pixels, e.g. 7.2 pixels for the
    /// 16-pixel minimum.
    /// </summary>
    private void DrawGroupLabels(Graphics g, Rectangle map)
    {
        foreach (var stem in stems)
        {
            var rect = GroupLabelBounds(stem);
            var point = ToPoint(map, stem.X, stem.Y);
            bool left = rect.Right < map.Left;
            using var link = new Pen(stem.Color, 1.2F);
            g.DrawLine(link, new PointF(left ? rect.Right : rect.Left, rect.Top + rect.Height / 2), point);
            using var fill = new SolidBrush(ReferenceEquals(stem, SelectedStem) ? Color.FromArgb(45, stem.Color) : Field);
            g.FillRoundedRectangle(fill, rect, 5);
            g.DrawRoundedRectangle(link, Rectangle.Round(rect), 5);
            using var font = new Font("Segoe UI", Math.Min(11, rect.Height * .45F), FontStyle.Bold, GraphicsUnit.Pixel);
            TextRenderer.DrawText(g, stem.Name.ToUpperInvariant(), font, Rectangle.Round(rect), stem.Color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// The labels agree with ToPoint(profile, Y, -Z): front (Y = -1) on the left, rear on the
    /// right, high Z at the top and the floor at the bottom.
    /// </summary>
    private static void DrawProfileLabels(Graphics g, Rectangle map)
    {
        using var font = new Font("Segoe UI", 9, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, "PROFILE  •  FRONT", font, new Rectangle(map.Left + 14, map.Top + 9, 150, 18), TextMuted);
        TextRenderer.DrawText(g, "REAR", font, new Rectangle(map.Right - 70, map.Top + 9, 56, 18),
            TextMuted, TextFormatFlags.Right);
        TextRenderer.DrawText(g, "HIGH", font, new Rectangle(map.Left + 14, map.Top + 30, 55, 18), TextMuted);
        TextRenderer.DrawText(g, "FLOOR / UNDERSEAT", font, new Rectangle(map.Left + 14, map.Bottom - 26, 180, 18),
            TextMuted);
    }

    /// <summary>
    /// The side silhouette is a capsule spanning 84% of the band width and 32% to 70% of its
    /// height. It has a centre line, two verticals at 27% and 73%, and a small bar near the bottom
    /// centre.
    /// </summary>
    private static void DrawProfileCar(Graphics g, Rectangle map)
    {
        var body = new RectangleF(map.Left + map.Width * .08f, map.Top + map.Height * .32f,
            map.Width * .84f, map.Height * .38f);
        using var path = RoundedPath(body, body.Height / 2);
        using var fill = new LinearGradientBrush(body, Color.FromArgb(52, 68, 58),
            Color.FromArgb(27, 37, 31), 90);
        using var outline = new Pen(Color.FromArgb(89, 109, 94), 2);
        g.FillPath(fill, path);
        g.DrawPath(outline, path);
        using var line = new Pen(Color.FromArgb(75, 96, 82), 1.2F);
        g.DrawLine(line, body.Left + body.Width * .08f, body.Top + body.Height / 2,
            body.Right - body.Width * .08f, body.Top + body.Height / 2);
        g.DrawLine(line, body.Left + body.Width * .27f, body.Top + 5, body.Left + body.Width * .27f, body.Bottom - 5);
        g.DrawLine(line, body.Left + body.Width * .73f, body.Top + 5, body.Left + body.Width * .73f, body.Bottom - 5);
        using var body2 = new SolidBrush(Color.FromArgb(85, 120, 102));
        g.FillRoundedRectangle(body2, new RectangleF(map.Left + map.Width * .44f,
            map.Bottom - 20, map.Width * .12f, 8), 4);
    }

    /// <summary>
    /// Z is negated so positive Z draws above the centre line. Profile dots are smaller than plan
    /// dots and carry no text.
    /// </summary>
    private void DrawProfileStem(Graphics g, Rectangle map, SpatialStem stem)
    {
        var p = ToPoint(map, stem.Y, -stem.Z);
        bool selected = ReferenceEquals(stem, SelectedStem);
        float radius = selected ? 12 : 9;
        if (selected) using (var glow = new SolidBrush(Color.FromArgb(42, stem.Color)))
                g.FillEllipse(glow, p.X - 20, p.Y - 20, 40, 40);
        using var fill = new SolidBrush(stem.IsMuted ? Color.FromArgb(75, stem.Color) : stem.Color);
        using var outline = new Pen(Color.White, selected ? 2 : 1);
        g.FillEllipse(fill, p.X - radius, p.Y - radius, radius * 2, radius * 2);
        g.DrawEllipse(outline, p.X - radius, p.Y - radius, radius * 2, radius * 2);
    }

    /// <summary>
    /// Linearly maps -1..1 onto the rectangle: (-1, -1) is the top-left corner, (0, 0) the centre
    /// and (1, 1) the bottom-right. Values outside the range land outside the rectangle.
    /// </summary>
    private static PointF ToPoint(Rectangle map, float x, float y)
    {
        return new PointF(map.Left + (x + 1) / 2 * map.Width, map.Top + (y + 1) / 2 * map.Height);
    }

    private static float Distance(Point a, PointF b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The corner diameter is capped at the shorter side so the arcs cannot overlap. With radius 55
    /// on a 40-pixel-high body the diameter is 40 and the ends become semicircles. AddArc joins
    /// consecutive arcs with straight lines, CloseFigure joins the last to the first, and the
    /// caller disposes the path.
    /// </summary>
    private static GraphicsPath RoundedPath(RectangleF rectangle, float radius)
    {
        float diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        var path = new GraphicsPath();
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private enum DragPlane { None, Top, Profile }
}

/// <summary>
/// A label that paints through an off-screen buffer and repaints fully on resize.
/// </summary>
sealed class BufferedLabel : Label
{
    public BufferedLabel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
    }
}

/// <summary>
/// Each helper builds a fresh rounded path and disposes it once drawn. Rectangle arguments convert
/// implicitly to RectangleF for the shared builder.
/// </summary>
static class GraphicsExtensions
{
    public static void FillRoundedRectangle(this Graphics graphics, Brush brush,
        Rectangle rectangle, float radius)
    {
        using var path = RoundedRectangle(rectangle, radius);
        graphics.FillPath(brush, path);
    }

    public static void FillRoundedRectangle(this Graphics graphics, Brush brush,
        RectangleF rectangle, float radius)
    {
        using var path = RoundedRectangle(rectangle, radius);
        graphics.FillPath(brush, path);
    }

    public static void DrawRoundedRectangle(this Graphics graphics, Pen pen,
        Rectangle rectangle, float radius)
    {
        using var path = RoundedRectangle(rectangle, radius);
        graphics.DrawPath(pen, path);
    }

    /// <summary>
    /// Same geometry as CarMapControl.RoundedPath: the diameter is capped at the shorter side and
    /// the arcs run clockwise from the top-left.
    /// </summary>
    private static GraphicsPath RoundedRectangle(RectangleF rectangle, float radius)
    {
        float diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        var path = new GraphicsPath();
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

/*
 * A custom-drawn horizontal slider for a float range, operated with the mouse or the arrow, Home
 * and End keys. User input goes through SetValue, which clamps, updates the accessible description
 * and raises ValueChanged. Assigning Value directly only clamps and repaints. The track is inset
 * 14 px on each side, for both hit-testing and painting.
 */
using System.Drawing.Drawing2D;

namespace CalvaTo;

internal sealed class AuthoredParameterSlider : Control {
    private readonly float minimum, maximum;
    private float value;
    private bool dragging;
    public event Action<float>? ValueChanged;
    /// <summary>
    /// This setter raises no event. Math.Clamp throws if minimum exceeds maximum.
    /// </summary>
    public float Value { get => value; set { this.value = Math.Clamp(value, minimum, maximum); Invalidate(); } }
    public AuthoredParameterSlider(float minimum, float maximum, float initial) {
        // The initial value is clamped through Value, raising no event, and AccessibleDescription
        // stays unset until the first user change.
        this.minimum = minimum; this.maximum = maximum; Value = initial; Height = 65; TabStop = true;
        Cursor = Cursors.Hand; AccessibleRole = AccessibleRole.Slider;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    /// <summary>
    /// Maps the pointer across the inset track: with Width 228, x = 114 gives 100/200 = 0.5, the
    /// midpoint. Math.Max(1, …) avoids dividing by zero or a negative width on very narrow
    /// controls.
    /// </summary>
    private void SetFromPointer(int x) => SetValue(minimum + Math.Clamp((x - 14f) / Math.Max(1, Width - 28), 0, 1) * (maximum - minimum));
    private void SetValue(float next) {
        Value = next;
        AccessibleDescription = $"{Value:g} of {minimum:g} to {maximum:g}";
        ValueChanged?.Invoke(Value);
    }
    /// <summary>
    /// Mouse capture keeps moves and the release arriving while the pointer is outside the control
    /// during a drag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus(); dragging = true; Capture = true; SetFromPointer(e.X); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) SetFromPointer(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
    /// <summary>
    /// Declaring these keys as input keys keeps them from moving focus, so they reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right or Keys.Home or Keys.End || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Each arrow press moves a thousandth of the range, for example 8 for a range of 0 to
        // 8000.
        float step = (maximum - minimum) / 1000;
        if (e.KeyCode == Keys.Home) SetValue(minimum);
        else if (e.KeyCode == Keys.End) SetValue(maximum);
        else if (e.KeyCode == Keys.Left) SetValue(Value - step);
        else if (e.KeyCode == Keys.Right) SetValue(Value + step);
        else return;
        e.Handled = true;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        float y = Height * .65f, left = 14, right = Width - 14;
        // A zero-width range puts the thumb at the left end instead of dividing by zero.
        float p = maximum > minimum ? (Value - minimum) / (maximum - minimum) : 0f, x = left + p * (right - left);
        using var inactive = new Pen(Color.FromArgb(62, 76, 67), 4) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var active = new Pen(Color.FromArgb(250, 244, 33), 4);
        using var activeFill = new SolidBrush(Color.FromArgb(250, 244, 33));
        g.DrawLine(inactive, left, y, right, y);
        g.DrawLine(active, left, y, x, y);
        g.FillEllipse(activeFill, x - 8, y - 8, 16, 16);
        // The top half is split into thirds, showing the minimum on the left, the current value in
        // the centre and the maximum on the right.
        TextRenderer.DrawText(g, minimum.ToString("g"), Font, new Rectangle(0, 0, Width / 3, Height / 2), ForeColor, TextFormatFlags.Left);
        TextRenderer.DrawText(g, Value.ToString("0.###"), Font, new Rectangle(Width / 3, 0, Width / 3, Height / 2), Color.FromArgb(250, 244, 33), TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, maximum.ToString("g"), Font, new Rectangle(Width * 2 / 3, 0, Width / 3, Height / 2), ForeColor, TextFormatFlags.Right);
        if (Focused) ControlPaint.DrawFocusRectangle(g, ClientRectangle);
    }
}

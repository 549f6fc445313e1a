/*
 * Moves router callbacks onto the UI thread and attaches the form's custom styling to combo boxes
 * and other controls. The router callbacks each queue their work with BeginInvoke, which needs a
 * window handle, so events raised before the handle exists are dropped. The static style helpers
 * act only through handlers they attach to draw, resize, layout and paint events, so their effects
 * are redone whenever those events fire. StyleArmedCombo ties a one-time volume lowering to a
 * timer that SizingBegin starts.
 */
using Microsoft.Win32;
using DropFlip;
using NAudio.CoreAudioApi;

namespace CalvaTo;

internal sealed partial class MainForm : Form
{
    private void OnRouterStatus(string status)
    {
        // BeginInvoke throws without a handle, so a status that arrives before the window exists
        // is discarded rather than stored.
        if (IsHandleCreated)
            BeginInvoke(() =>
            {
                routerStatus = status;
                ShowRouterStatus();
            });
    }

    private void OnRouterFailure(Exception ex)
    {
        if (IsHandleCreated)
            BeginInvoke(() => ShowFailure(ex));
    }

    private void ShowSideStopped(string name)
    {
        if (IsHandleCreated)
            BeginInvoke(() =>
            {
                SetStatus($"{name} speaker stopped: Windows took it away (it may have disconnected, or another app such as Discord is using it for a call). Your other speakers keep playing. To get it back, reconnect it, then switch Wired stereo off and on.", router.IsRunning);
            });
    }

    private static void StyleCombo(BrandComboBox box)
        => box.DrawItem += (_, e) =>
        {
            // Owner drawing passes index -1 when there is no item to paint, and indexing Items
            // with it would throw.
            if (e.Index < 0) return;
            var hot = (e.State & DrawItemState.Selected) != 0;
            var diveter = box.Items[e.Index] is AudioEndpoint;
            // The highlight colour appears only while the list is open, so the closed box paints
            // its selected item on the plain field colour.
            using var bg = new SolidBrush(hot && box.DroppedDown ? Border : Field);
            e.Graphics.FillRectangle(bg, e.Bounds);
            var text = box.Items[e.Index]?.ToString() ?? string.Empty;
            // Text is inset 8 pixels on the left and 4 on the right, and Max stops the width going
            // negative on very narrow boxes.
            var bounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 12), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, box.Font, bounds, diveter ? Accent : TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        };

    private static void RoundControl(Control control, int radius)
    {
        void Apply()
        {
            if (control.Width < 2 || control.Height < 2) return;
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // The corner diameter is capped by the shorter side: radius 10 on a 100x15 control
            // gives d = min(20, 15) = 15, so the ends become half circles.
            var d = Math.Min(radius * 2, Math.Min(control.Width, control.Height));
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(control.Width - d, 0, d, d, 270, 90);
            path.AddArc(control.Width - d, control.Height - d, d, d, 0, 90);
            path.AddArc(0, control.Height - d, d, d, 90, 90);
            path.CloseFigure();
            // The old region is disposed only after the new one is assigned, because the control
            // holds the old one until then.
            var old = control.Region;
            control.Region = new Region(path);
            old?.Dispose();
        }
        control.Resize += (_, _) => Apply();
        control.HandleCreated += (_, _) => Apply();
    }

    private static void StyleDivetComboBox(ComboBox box)
    {
        box.BackColor = Field;
        // The frame fills the box's holder and takes the box inside it.
        var frame = new Panel { Dock = DockStyle.Fill, BackColor = Field };
        // Parent must be set here; the frame joins that holder at the front of its z-order before
        // the box moves inside it.
        box.Parent!.Controls.Add(frame);
        box.Parent.Controls.SetChildIndex(frame, 0);
        frame.BringToFront();
        frame.Controls.Add(box);
        void Layout()
        {
            // A 200-wide frame gives a 176-wide box, 12 pixels in from each side and 8 down, and
            // never narrower than 20.
            box.SetBounds(12, 8, Math.Max(20, frame.Width - 24), box.Height);
            var old = box.Region;
            // Trimming one pixel off each edge hides the combo box's own border, so only the
            // frame's rounded border shows.
            box.Region = new Region(new Rectangle(1, 1, Math.Max(1, box.Width - 2), Math.Max(1, box.Height - 2)));
            old?.Dispose();
        }
        box.TextChanged += (_, _) => { box.BackColor = Field; box.Invalidate(); frame.Invalidate(); };
        frame.Resize += (_, _) => frame.PerformLayout();
        frame.Layout += (_, _) => Layout();
        frame.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rounded shape ends 7 pixels below the box, or at the frame's edge if that is
            // nearer; the 20-pixel arcs give corners of radius 10.
            var r = new RectangleF(1, 1, frame.Width - 3, Math.Min(frame.Height - 3, box.Bottom + 7));
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(r.Left, r.Top, 20, 20, 180, 90);
            path.AddArc(r.Right - 20, r.Top, 20, 20, 270, 90);
            path.AddArc(r.Right - 20, r.Bottom - 20, 20, 20, 0, 90);
            path.AddArc(r.Left, r.Bottom - 20, 20, 20, 90, 90);
            path.CloseFigure();
            using var fill = new SolidBrush(Field);
            using var border = new Pen(Border, 1f);
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(border, path);
        };
    }

    private void StyleArmedCombo(BrandComboBox box)
    {
        // The timer sets the guard 2.5 seconds after SizingBegin fires, then stops and disposes
        // itself; until then, changing the selection leaves volumes alone.
        var arm = new System.Windows.Forms.Timer { Interval = 2500 };
        box.SelectedIndexChanged += (_, _) =>
        {
            // Nothing is lowered while a capture input is selected, or when the chosen device is
            // the source device.
            if (!safeSpeakersArmed || captureInputBox.SelectedItem is AudioEndpoint) return;
            if (box.SelectedItem is not AudioEndpoint chosen) return;
            var s = sourceBox.SelectedItem as AudioEndpoint;
            if (s is not null && s.Device.ID == chosen.Device.ID) return;
            // The counter and the message change only when Apply returns true.
            if (SafeSpeakerLevel.Apply(chosen.Device))
            {
                SafeSpeakersLowered++;
                statusLabel.Text = chosen.Label + ": Windows volume set to 50% to protect it (once). Raise it in Windows if you need more.";
            }
        };
        arm.Tick += (_, _) => { arm.Stop(); arm.Dispose(); safeSpeakersArmed = true; };
        SizingBegin += (_, _) => arm.Start();
    }

    /// <summary>
    /// Matches on the device ID and returns null when no active endpoint has it.
    /// </summary>
    private AudioEndpoint? FindEndpoint(PhysicalOutputSetting x)
        => activeEndpoints.FirstOrDefault(e => e.Device.ID == x.EndpointId);
}

/*
 * Shows an agreement dialog that closes with DialogResult.OK only after the agreement box is
 * ticked and the gold button is pressed. Quit or Escape close it with Cancel. The constructor
 * builds the whole layout: a scrolling upper area with the heading, body text and document links,
 * and a fixed footer with the check box row and the two buttons. Sizes are logical pixels scaled
 * by the screen DPI. Once the controls are in place, both areas are measured and the client size
 * is fitted to them, capped by the working area of the screen under the cursor. Two internal hooks
 * scale the fonts and tick the boxes for tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CalvaTo;

/// <summary>
/// First-run gate (16+ age confirmation; Terms/Privacy/Credits links). Sized and laid out via TableLayoutPanel
/// so nothing clips regardless of DPI.
/// </summary>
internal sealed class TermsForm : Form
{
    private static readonly Color Gold = Color.FromArgb(255, 230, 0);
    private static readonly Color Cream = Color.FromArgb(233, 220, 192);
    private static readonly Color Dim = Color.FromArgb(150, 140, 120);
    private static readonly Color Panel = Color.FromArgb(10, 10, 10);

    /// <summary>Test seam: scales every font on the form.</summary>
    internal static float TestFontScale = 1f;

    public TermsForm()
    {
        Text = "CalvaTo beta terms";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Panel;
        ForeColor = Cream;
        // TestFontScale is read only here, so it must be set before the form is constructed to
        // have any effect.
        Font = new Font("Segoe UI", 10f * TestFontScale);
        // The loaded icon is cloned so the form's copy outlives the disposed original. Any
        // failure, such as a missing file, leaves the default icon in place.
        try { using (var ico = new Icon(Path.Combine(AppContext.BaseDirectory, "CalvaTo.ico"))) Icon = (Icon)ico.Clone(); } catch { }

        // Scale factor from 96 DPI. At 144 DPI k is 1.5, so Px(544) gives 816 and Px(28) gives 42.
        float k = this.ScreenDpi / 96f;
        int Px(int logical) => (int)Math.Round(logical * k);

        int content = Px(544);

        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Padding = new Padding(Px(28), Px(22), Px(28), Px(22)), BackColor = Panel };

        // A maximum width of content with height 0 makes the label wrap at that width and grow
        // downward as far as needed.
        Label Wrap(string text, Font font = null, Color? color = null) => new() { Text = text, AutoSize = true, MaximumSize = new Size(content, 0), Font = font ?? Font, ForeColor = color ?? Cream, Margin = new Padding(0, 0, 0, Px(12)), BackColor = Color.Transparent };

        LinkLabel DocLink(string text, string file)
        {
            var link = new LinkLabel
            {
                Text = text,
                AutoSize = true,
                LinkColor = Gold,
                ActiveLinkColor = Cream,
                VisitedLinkColor = Gold,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, Px(22), Px(4))
            };
            // Each link captures its own file name, so each opens a different document.
            link.LinkClicked += (_, _) => TermsGate.OpenDoc(file);
            return link;
        }

        var heading = Wrap("Before you use CalvaTo 8.6.2", new Font("Segoe UI", 15f * TestFontScale, FontStyle.Bold), Gold);
        var body = Wrap("•  CalvaTo is a free beta, provided as is, with no warranty.\n\n•  Your key works on this PC only. Don't share the installer, the app or your key: friends download their own copy from calvato.example.\n\n•  Safety: before you start, turn your bass shaker amplifier's gain and input levels down, and set your speakers to a low volume. Example Audio Labs is not responsible for hearing loss or for damage to speakers, amplifiers, bass shakers, seats or rigs.\n\n•  Activating sends your name, your PC's machine code and your email (if you give one) to calvato.example. The Privacy Notice explains what we keep and why.\n\n•  You must be 16 or older.");

        var docsLinks = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, MaximumSize = new Size(content, 0), Margin = new Padding(0, 0, 0, Px(10)), BackColor = Color.Transparent };
        docsLinks.Controls.AddRange(new Control[] { DocLink("Read the full Terms", "TERMS.txt"), DocLink("Read the Privacy Notice", "PRIVACY.txt"), DocLink("Credits and licences", "CREDITS.txt") });

        var agreeRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, Px(16)), BackColor = Color.Transparent };
        // The check box has no text; the wrapping label beside it carries the wording, and
        // AccessibleName still exposes it to screen readers.
        var agree = new CheckBox { AutoSize = true, Text = "", Margin = new Padding(0, Px(2), Px(6), 0), BackColor = Color.Transparent };
        agree.AccessibleName = "I am 16 or older and I agree to the CalvaTo Beta Terms and the Privacy Notice.";
        var agreeText = Wrap(agree.AccessibleName);
        // Narrower than content by Px(30), leaving room for the check box and its right margin in
        // column 0.
        agreeText.MaximumSize = new Size(content - Px(30), 0);
        agreeText.Margin = Padding.Empty;
        agreeText.Cursor = Cursors.Hand;
        // Toggling through Checked raises CheckedChanged, so clicking the label enables or
        // disables the OK button too.
        agreeText.Click += (_, _) => agree.Checked = !agree.Checked;
        agreeRow.Controls.Add(agree, 0, 0);
        agreeRow.Controls.Add(agreeText, 1, 0);

        // The minimum width of content plus the two 50% columns push Quit to the left edge and the
        // OK button to the right.
        var buttons = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = content, MinimumSize = new Size(content, 0), BackColor = Color.Transparent, Margin = Padding.Empty };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var quit = new Button { Text = "Quit", AutoSize = true, MinimumSize = new Size(Px(140), Px(40)), Padding = new Padding(Px(10), Px(4), Px(10), Px(4)), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.Gainsboro, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Left, Margin = Padding.Empty };
        quit.FlatAppearance.BorderColor = Dim;
        // The button starts disabled and has no DialogResult of its own; its click handler sets
        // the result.
        var ok = new Button { Text = "Agree and continue", AutoSize = true, MinimumSize = new Size(Px(200), Px(40)), Padding = new Padding(Px(10), Px(4), Px(10), Px(4)), Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Gold, ForeColor = Color.Black, Font = new Font("Segoe UI", 10f * TestFontScale, FontStyle.Bold), Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        ok.FlatAppearance.BorderSize = 0;
        buttons.Controls.Add(quit, 0, 0);
        buttons.Controls.Add(ok, 1, 0);

        agree.CheckedChanged += (_, _) => ok.Enabled = agree.Checked;
        // OK is set only while the box is ticked; Close then ends the dialog.
        ok.Click += (_, _) => { if (agree.Checked) { DialogResult = DialogResult.OK; Close(); } };
        // Escape presses Quit, whose DialogResult is Cancel.
        CancelButton = quit;

        foreach (var c in new Control[] { heading, body, docsLinks }) root.Controls.Add(c);
        var bottomPad = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Bottom, Padding = new Padding(Px(28), Px(8), Px(28), Px(20)), BackColor = Panel };
        bottomPad.Controls.Add(agreeRow);
        bottomPad.Controls.Add(buttons);
        // When the height is capped, this panel scrolls the terms while the footer stays visible.
        var wrapPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Panel };
        wrapPanel.Controls.Add(root);
        Controls.Add(wrapPanel);
        // Added last, so bottomPad is docked first and takes the bottom strip, and the Fill panel
        // gets the rest.
        Controls.Add(bottomPad);

        var content2 = root.GetPreferredSize(Size.Empty);
        var footer = bottomPad.GetPreferredSize(Size.Empty);
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: content 600, footer 580, scroll bar 17 and a 1920-wide work area give 617. The
        // scroll bar width is reserved so vertical scrolling doesn't cover text.
        int width = Math.Min(Math.Max(content2.Width, footer.Width) + SystemInformation.VerticalScrollBarWidth, wa.Width - Px(40));
        // The height is the sum of both areas, capped Px(80) short of the working area height.
        ClientSize = new Size(width, Math.Min(content2.Height + footer.Height, wa.Height - Px(80)));
    }

    /// <summary>Test seam: ticks every check box on the form.</summary>
    internal void TestTick()
    {
        CheckAllBoxes(Controls);
    }

    /// <summary>
    /// Walks the tree depth first, because the check box sits inside nested panels. Setting Checked
    /// raises CheckedChanged, which enables the OK button.
    /// </summary>
    internal static void CheckAllBoxes(Control.ControlCollection cs) { foreach (Control c in cs) { if (c is CheckBox cb) cb.Checked = true; CheckAllBoxes(c.Controls); } }
}

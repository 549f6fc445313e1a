/*
 * Runs the borderless activation dialog, which accepts a license in one of two ways. A pasted key
 * is checked against this PC's machine code. Otherwise, a name and an optional email are sent to
 * the online activation service, and the key it returns is checked the same way. Every position
 * and font size is written in a 640×420 design space and multiplied by the scale S, which the
 * constructor works out from the current monitor before any control is built. On success the key
 * is saved when SaveKey allows it, and the form closes with DialogResult.OK.
 */
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CalvaTo.Licensing;

namespace CalvaTo;

/// <summary>Borderless 640×420 designed at 100% DPI, scaled to the
/// monitor so the same design reads identically at 100/150%. One key box, with a
/// site-fetch field above it: name + optional email → we fetch the key → accepted.</summary>
internal sealed class ActivationForm : Form
{
    const int W = 640, H = 420;

    /// <summary>
    /// _key and _name select the path: a non-empty key box always wins over the name and email
    /// fields.
    /// </summary>
    readonly TextBox _key, _name, _email;
    readonly Label _result;
    readonly Control _activate;
    readonly Image? _bg = LoadAsset("act-bg.png");
    /// <summary>
    /// Computed once when the form is created, then shown in the read-only box, copied by Copy and
    /// passed to every verification.
    /// </summary>
    readonly string _machine = MachineCode.Current();
    /// <summary>
    /// Set only around the online request, so a second Enter or click cannot start a parallel
    /// activation while the awaited request is pending.
    /// </summary>
    bool _busy;
    internal bool SaveKey { get; init; } = true;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

    public ActivationForm(LicenseStatus initial)
    {
        Text = "Activate CalvaTo";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;   // never let WinForms rescale
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // S is assigned before the first Rs or Fs call, because both read it. It is the largest
        // factor that keeps the window within 92% of the working area, held between 1 and 2. A
        // 1920×1040 area gives min(2.76, 2.28), which is clamped to 2, so the client size is
        // 1280×840. A 1366×728 area gives 1.595, so the client size is 1020×669.
        S = Math.Max(1f, Math.Min(2f, Math.Min(screen.Width * 0.92f / W, screen.Height * 0.92f / H)));
        ClientSize = new Size((int)(W * S), (int)(H * S));
        BackColor = Color.FromArgb(10, 10, 10);
        ForeColor = Color.FromArgb(233, 220, 192);
        DoubleBuffered = true;
        Icon = null;
        try { using var tray = new Icon(Path.Combine(AppContext.BaseDirectory, "CalvaTo.ico")); Icon = (Icon)tray.Clone(); } catch { }
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } };

        // All the grey boxes and hairlines live in the art; only live text is ours.
        var nameLabel = Caption("Your name", 44, 196, 268);
        var emailLabel = Caption("Email for beta news · optional", 328, 196, 268);
        _name = Box(44, 216, 268, 28, 15);
        _email = Box(328, 216, 268, 28, 15);
        // Pre-fills the email from the update preferences file; a missing file, bad JSON or
        // unreadable file just leaves the box empty.
        try { _email.Text = SavedBetaEmail(); } catch { }
        // A status that is already valid shows no text; any other status shows its own summary as
        // the first message.
        _result = new Label
        {
            AutoSize = false, BackColor = Color.Transparent, ForeColor = Color.IndianRed, Font = Fs("Segoe UI", 12),
            TextAlign = ContentAlignment.MiddleLeft, Bounds = Rs(44, 250, 552, 18),
            Text = initial.State == LicenseState.Valid ? "" : initial.Summary,
        };
        // Machine code: bold yellow, read-only + Copy. Positions match the art:
        // value at x=44,y=290,w=196,h=24; Copy at x=246,y=290,w=64,h=24.
        var offline = new Label { Text = "No internet? Email this machine code to contact@vendor.example, then paste the key you get.", AutoSize = false, BackColor = Color.Transparent, ForeColor = Color.FromArgb(150, 140, 120), Font = Fs("Segoe UI", 10.5f), Bounds = Rs(44, 272, 552, 16) };
        var code = new TextBox { Text = _machine, ReadOnly = true, TextAlign = HorizontalAlignment.Center, TabStop = false,
            Font = Fs("Consolas", 12, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(14, 14, 14), ForeColor = Color.FromArgb(255, 230, 0),
            Bounds = Rs(44, 290, 196, 24) };
        var copy = MakeLink("Copy", Rs(246, 290, 64, 24));
        copy.Font = Fs("Segoe UI", 11, FontStyle.Underline);
        copy.Click += (_, _) => { try { Clipboard.SetText(_machine); copy.Text = "Copied ✓"; } catch { } };
        _key = Box(316, 290, 280, 24, 12);
        _key.Font = Fs("Consolas", 12);
        _key.PlaceholderText = "Paste the emailed key here";

        _activate = MakeImageButton("act-activate.png", "Activate", Rs(396, 336, 200, 42));
        _activate.Click += Activate;
        var quit = MakeImageButton("act-quit.png", "Quit", Rs(44, 336, 200, 42));
        quit.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // The legal line sits just above the buttons.
        const string legal = "By activating you agree to the CalvaTo Beta Terms and the Privacy Notice.";
        const string termsText = "CalvaTo Beta Terms";
        const string privacyText = "Privacy Notice";
        var terms = new LinkLabel { Text = legal, AutoSize = false, BackColor = Color.Transparent, ForeColor = Color.FromArgb(150, 140, 120),
            LinkColor = Color.FromArgb(201, 162, 75), ActiveLinkColor = Color.FromArgb(233, 220, 192), VisitedLinkColor = Color.FromArgb(201, 162, 75),
            Font = Fs("Segoe UI", 10.5f), Bounds = Rs(44, 318, 552, 16), LinkArea = new LinkArea(0, 0) };
        // LinkArea(0, 0) above stops the whole sentence from acting as a link. Each Links entry
        // then marks only its phrase, found by IndexOf in the legal text, and carries the document
        // file name that TermsGate.OpenDoc receives.
        terms.Links.Add(legal.IndexOf(termsText), termsText.Length, "TERMS.txt");
        terms.Links.Add(legal.IndexOf(privacyText), privacyText.Length, "PRIVACY.txt");
        terms.LinkClicked += (_, e) => TermsGate.OpenDoc((string)e.Link.LinkData!);

        Controls.AddRange([nameLabel, emailLabel, _name, _email, _result, offline, code, copy, _key, terms, _activate, quit]);
        AcceptButton = null;
        // KeyPreview lets the form see Escape and Enter before the focused text box. With no
        // AcceptButton, Enter always runs Activate whichever field has focus.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Activate(null!, EventArgs.Empty); } };
        // Clearing the selection keeps the read-only machine code from appearing highlighted when
        // the form opens.
        Shown += (_, _) => { _name.Focus(); code.SelectionLength = 0; };

        Label Caption(string text, int x, int y, int w) => new()
        { Text = text, AutoSize = false, BackColor = Color.Transparent, Bounds = Rs(x, y, w, 18),
          ForeColor = Color.FromArgb(255, 230, 0), Font = Fs("Segoe UI", 12, FontStyle.Bold) };

        TextBox Box(int x, int y, int w, int h, float px) => new()
        { Font = Fs("Segoe UI", px), BackColor = Color.FromArgb(14, 14, 14), ForeColor = Color.Gainsboro,
          BorderStyle = BorderStyle.FixedSingle, Bounds = Rs(x, y, w, h) };
    }

    readonly float S;
    /// <summary>
    /// Scales a design-space rectangle by S and truncates each value; with S = 1.5, x = 44 becomes
    /// 66 and w = 268 becomes 402.
    /// </summary>
    Rectangle Rs(int x, int y, int w, int h) => new((int)(x * S), (int)(y * S), (int)(w * S), (int)(h * S));
    /// <summary>
    /// Sizes are given in pixels and multiplied by S, so text grows in step with the scaled layout
    /// and does not depend on the system DPI setting.
    /// </summary>
    Font Fs(string family, float px, FontStyle style = FontStyle.Regular) => new(family, px * S, style, GraphicsUnit.Pixel);

    static Image? LoadAsset(string name)
    {
        // The bytes are read up front into a memory stream that stays open with the image, so the
        // file itself is not held. Any failure returns null, and callers then fall back to plain
        // drawing.
        try { return Image.FromStream(new MemoryStream(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", name)))); }
        catch { return null; }
    }

    Label MakeLink(string text, Rectangle bounds) => new()
    { Text = text, Bounds = bounds, AutoSize = false, BackColor = Color.Transparent, ForeColor = Color.FromArgb(201, 162, 75),
      Font = Fs("Segoe UI", 12, FontStyle.Underline), Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft };

    /// <summary>
    /// Without the PNG, the control is a flat Button, coloured yellow only when its label is
    /// exactly "Activate"; with the PNG, it is a stretched PictureBox that still raises Click.
    /// </summary>
    Control MakeImageButton(string png, string label, Rectangle bounds)
    {
        var image = LoadAsset(png);
        if (image is null)
        {
            return new Button { Text = label, Bounds = bounds, FlatStyle = FlatStyle.Flat,
                BackColor = label == "Activate" ? Color.FromArgb(240, 225, 0) : Color.FromArgb(30, 30, 30),
                ForeColor = label == "Activate" ? Color.Black : Color.Gainsboro };
        }
        return new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.StretchImage, Bounds = bounds, Cursor = Cursors.Hand, BackColor = Color.Transparent };
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The art is stretched over the whole scaled client area; when it failed to load, the
        // plain BackColor is painted instead.
        if (_bg is not null) e.Graphics.DrawImage(_bg, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
        else base.OnPaintBackground(e);
    }

    internal string MachineCodeText => _machine;

    internal void TestActivate(string key)
    {
        // Runs the same path as Enter: a non-empty key box means the online branch is never
        // reached.
        _key.Text = key;   // paste path: key box filled, name empty
        Activate(null!, EventArgs.Empty);
    }

    /// <summary>Online acceptance test: run the REAL path; answer text when it ends.</summary>
    internal void TestOnline(string name, string email, Action<string> done)
    {
        _name.Text = name;
        _email.Text = email;
        Activate(null!, EventArgs.Empty);
        // Activate sets _busy before its first await. So, if validation fails, _busy is still
        // false on the first 100 ms tick, and the error text is reported at once.
        var poll = new System.Windows.Forms.Timer { Interval = 100 };
        poll.Tick += (_, _) =>
        {
            if (_busy) return;
            poll.Stop();
            // IsDisposed proves success: a live instance moves on to the app.
            done(IsDisposed || DialogResult == DialogResult.OK ? "ACTIVATED" : _result.Text);
        };
        poll.Start();
    }

    void Fail(string text)
    {
        _result.ForeColor = Color.FromArgb(230, 120, 120);
        _result.Text = text;
    }

    bool Accept(string key)
    {
        // An invalid key returns false with no side effects, which leaves the caller to pick the
        // error text.
        if (!LicenseVerifier.Verify(key, _machine).Ok) return false;
        if (SaveKey) try { LicenseStore.Save(key.Trim()); } catch { }
        DialogResult = DialogResult.OK;
        Close();
        return true;
    }

    /// <summary>
    /// async void is used because this is an event handler. Any exception from the request is
    /// caught below, so none escapes to the message loop.
    /// </summary>
    async void Activate(object sender, EventArgs e)
    {
        if (_busy) return;
        var key = _key.Text.Trim();
        if (key.Length > 0)
        {
            if (Accept(key)) return;
            // Comparing without dashes or case catches a machine code pasted into the key box:
            // "ab12-cd34" against "AB12CD34" matches. Otherwise the verifier runs again only to
            // obtain its Summary for display.
            var self = key.Replace("-", "").Equals(_machine.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
            Fail(self ? "That is your machine code: email it to us, or just type your name and press Activate." : LicenseVerifier.Verify(key, _machine).Summary);
            return;
        }
        var name = _name.Text.Trim();
        var email = _email.Text.Trim();
        if (name.Length == 0) { Fail("Type your name, then press Activate."); _name.Focus(); return; }
        if (email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s<>""]+@[^@\s<>""]+\.[^@\s<>""]+$"))
        { Fail("Check that email, or leave it empty."); _email.Focus(); return; }
        _busy = true;
        // Show a wait cursor while the request runs.
        _activate.Enabled = false;
        Cursor = Cursors.WaitCursor;
        _result.ForeColor = Color.FromArgb(255, 230, 0);
        _result.Text = "Activating…";
        try
        {
            var (fetched, error) = await OnlineActivation.RequestAsync(name, email, _machine);
            // Accept closes the form on success. The finally block still runs after the return and
            // must not touch controls on a disposed form.
            if (fetched is not null && Accept(fetched)) return;
            // A server error message takes precedence; the fixed text covers a key that arrived
            // but failed verification, or no key and no message.
            Fail(error ?? "The key from the server did not fit this PC. Email us your machine code.");
        }
        catch { Fail("Could not reach vendor.example. Check your internet and press Activate again."); }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                _activate.Enabled = true;
                Cursor = Cursors.Default;
            }
        }
    }

    static string SavedBetaEmail()
    {
        var preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalvaTo", "updates.json");
        if (!File.Exists(preferences)) return "";
        using var document = JsonDocument.Parse(File.ReadAllText(preferences));
        return document.RootElement.TryGetProperty("email", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    }
}

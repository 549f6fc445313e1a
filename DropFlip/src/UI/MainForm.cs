/*
 * Draws the whole window by hand in a design space 1536 units wide and routes mouse, keyboard and
 * accessibility input through hit rectangles recorded during each paint. Every OnPaint clears and
 * refills the hits and previewHits lists, so clicks, Tab focus and accessible children refer to
 * what was last drawn. A typed, dropped or chosen car path goes through LoadCar, which runs the
 * Scanner and optionally ParameterProbe, then hands the result to the shared Session, whose
 * Changed event repaints the form. The view string switches between the simple home/preview shell
 * and the workflow screens (events, configure, review), while PreviewPlayer auditions the selected
 * event using slider-set parameter values.
 */
using DropFlip.Domain;
using DropFlip.Services;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text.Json;

namespace DropFlip.UI;

// Hand-drawn approved mockup. All layout uses deterministic design-pixel model
// coordinates; controls are positioned after paint from the same coordinates.
internal sealed class MainForm : Form {
    /// <summary>
    /// Holds the current profile, its unsaved flag, saved path, error and workflow state. Draw
    /// methods read the profile from here on each paint, and its Changed event retitles and
    /// repaints the form.
    /// </summary>
    private readonly DropFlip.Services.Session session = new();
    private readonly Scanner scanner = new();
    private readonly PreviewPlayer previewPlayer = new();
    /// <summary>
    /// Ticks every 20 ms to pump PreviewPlayer.Update, and also drives the once-per-second repaint
    /// of the elapsed analysis clock while a scan is busy.
    /// </summary>
    private readonly System.Windows.Forms.Timer previewTimer = new() { Interval = 20 };
    private readonly TextBox pathBox = new(), searchBox = new();
    /// <summary>
    /// Clickable regions in design coordinates, cleared at the start of every OnPaint and refilled
    /// as items are drawn. Mouse-up, Tab/Enter focus and the accessibility children all read this
    /// list, so its order is the draw order and later entries sit on top of earlier ones.
    /// </summary>
    private readonly List<Hit> hits = new();
    /// <summary>
    /// Slider tracks drawn by DrawPreview in the last paint; OnMouseDown searches these before
    /// ordinary hits are considered on mouse-up.
    /// </summary>
    private readonly List<PreviewHit> previewHits = new();
    /// <summary>
    /// Audition slider values keyed by event Id and FMOD parameter name. A missing key falls back
    /// to the parameter's Default in PreviewValue, and SelectEvent seeds entries from measured
    /// observations.
    /// </summary>
    private readonly Dictionary<(Guid Id, string Parameter), float> previewValues = new();
    /// <summary>
    /// Context menus that have been created and not yet disposed; Menu adds each one, its Closed
    /// handler removes and disposes it, and Dispose releases whatever is left.
    /// </summary>
    private readonly List<ContextMenuStrip> menus = new();
    /// <summary>
    /// view is one of "home", "preview", "events", "configure" or "review"; filter is "All Events"
    /// or a role label; detail is the active Event Details tab; expanded is the name of the open
    /// expander row, or empty when none is open; status is the one-line message drawn at the
    /// bottom.
    /// </summary>
    private string view = "home", filter = "All Events", detail = "Parameters", expanded = "", status = "Select a car to begin. Original car files are never changed.";
    private SoundEvent? selected;
    private CancellationTokenSource? scanCancel;
    private Image? photo;
    /// <summary>
    /// When other is false and neither a search nor a role filter is active, the event table shows
    /// only events whose Scanner.Order is below 10. busy is set for the duration of LoadCar and
    /// blocks most commands and input routes.
    /// </summary>
    private bool other, busy;
    /// <summary>
    /// offset is the first visible row of the events or configure table and is clamped while
    /// drawing; focusIndex is the keyboard-focused entry in hits, with -1 meaning none;
    /// previewOffset is the index of the first of the two sliders shown.
    /// </summary>
    private int offset, focusIndex = -1, previewOffset;
    /// <summary>
    /// Horizontal design-to-pixel factor, recomputed at the start of every paint as client width
    /// divided by 1536.
    /// </summary>
    private float scale = 1;
    /// <summary>
    /// Visible height in design units, recomputed each paint; layouts anchor their bottom edges to
    /// it so taller windows gain usable space.
    /// </summary>
    private float H = 1024;
    /// <summary>
    /// Last mouse position converted to design units; Button compares it with each rectangle to
    /// draw the hover fill.
    /// </summary>
    private PointF pointer;
    private PreviewHit? activePreviewSlider;
    private string previewStatus = "Select an event to audition its authored FMOD sound.";
    private readonly bool devMode;
    /// <summary>
    /// Progress between 0 and 1 shown by DrawAnalysisProgress; quick scans set it from known status
    /// texts and deep analysis sets it from completed trials.
    /// </summary>
    private double analysisFraction;
    private readonly Stopwatch analysisClock = new();
    /// <summary>
    /// Last whole second of analysisClock that triggered a repaint, so the timer repaints once per
    /// second rather than every 20 ms tick.
    /// </summary>
    private int analysisSecond;
    private string analysisPhase = "Quick scan";
    private Image? approvedArtwork;
    /// <summary>
    /// Rectangles of the movable sound dots drawn by DrawSpatialMap, rebuilt on every map paint and
    /// searched by BeginMapDrag.
    /// </summary>
    private readonly List<(RectangleF Rect, SoundEvent Event)> mapObjects = new();
    /// <summary>
    /// Event currently being dragged on the preview map; while it is set, mouse moves edit its
    /// position instead of updating hover.
    /// </summary>
    private SoundEvent? dragObject;
    private readonly Color Green = Color.FromArgb(148, 241, 140);

    /// <summary>
    /// A clickable region in design coordinates, with the name used for accessibility and the
    /// action run on click, Enter or accessible default action.
    /// </summary>
    private record Hit(RectangleF Rect, string Name, Action Action);
    /// <summary>
    /// A slider track with the event and FMOD parameter it controls; dragging along the track
    /// converts the horizontal position into a parameter value.
    /// </summary>
    private record PreviewHit(RectangleF Rect, SoundEvent Event, DropFlip.Domain.ParameterInfo Parameter);

    /// <summary>
    /// Replaces the default accessible object so screen readers can see the painted commands as
    /// well as the two text boxes.
    /// </summary>
    protected override AccessibleObject CreateAccessibilityInstance() => new WorkflowAccessible(this);

    /// <summary>
    /// Lists the real child controls first, then one push button per hit. For example, with two
    /// text boxes and 30 hits there are 32 children, and index 5 maps to hits[3]; any index past
    /// the end returns null.
    /// </summary>
    private sealed class WorkflowAccessible(MainForm owner) : ControlAccessibleObject(owner) {
        public override int GetChildCount() => base.GetChildCount() + owner.hits.Count;
        public override AccessibleObject? GetChild(int index) {
            int controls = base.GetChildCount();
            if (index < controls) return base.GetChild(index);
            int command = index - controls;
            return command < 0 || command >= owner.hits.Count ? null : new CommandAccessible(owner, owner.hits[command], this);
        }
    }

    /// <summary>
    /// Wraps one painted command for accessibility. It holds the Hit captured when the child was
    /// requested, so after a repaint it still describes the older rectangle and action.
    /// </summary>
    private sealed class CommandAccessible(MainForm owner, Hit command, AccessibleObject parent) : AccessibleObject {
        /// <summary>
        /// The name comes from the hit's label; assignments are ignored because the text is fixed
        /// by what was drawn.
        /// </summary>
        public override string Name { get => command.Name; set {} }
        public override string DefaultAction => "Activate";
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override AccessibleStates State => AccessibleStates.Focusable;
        public override AccessibleObject? Parent => parent;
        /// <summary>
        /// Converts the design rectangle to client pixels with the same S and V factors used by the
        /// paint transform, then to screen coordinates.
        /// </summary>
        public override Rectangle Bounds => owner.RectangleToScreen(Rectangle.Round(new RectangleF(command.Rect.X * owner.S, command.Rect.Y * owner.V, command.Rect.Width * owner.S, command.Rect.Height * owner.V)));
        /// <summary>
        /// Posts the command with BeginInvoke so it runs on the UI thread after the accessibility
        /// call returns; nothing is posted once the form is disposed.
        /// </summary>
        public override void DoDefaultAction() { if (!owner.IsDisposed) owner.BeginInvoke(command.Action); }
    }

    /// <summary>
    /// Throws InvalidOperationException when no profile is loaded rather than returning null.
    /// </summary>
    internal CarProfile InspectedProfile => session.Profile ?? throw new InvalidOperationException("No loaded Spatial car.");

    /// <summary>
    /// Runs the public constructor first with no start path, then switches to diagnostics mode.
    /// devMode makes the Shown handler return early, so no session restore or scan starts, and file
    /// dropping is turned back off after the main constructor enabled it.
    /// </summary>
    internal MainForm(CarProfile loaded, bool diagnostics) : this(null!) {
        devMode = true;
        AllowDrop = false;
        session.Set(loaded, null);
        // Opens directly on the event table with the first event selected and every event listed,
        // including those normally hidden.
        selected = loaded.Events.FirstOrDefault();
        view = "events";
        other = true;
        Text = "CalvaTo Spatial · Dev Mode";
        status = "Loaded Spatial session · FMOD identification and compatibility evidence";
    }

    /// <summary>
    /// Builds a borderless, double-buffered form, creates the path and search boxes, and wires
    /// every event that feeds the session, the preview player and loading. The initial argument is
    /// only acted on in the Shown handler, after the window exists.
    /// </summary>
    public MainForm(string? initial = null) {
        Text = "DropFlip • Assetto Corsa";
        BackColor = Design.Ink; ForeColor = Design.White;
        FormBorderStyle = FormBorderStyle.None;
        // Factor from 96 DPI to the screen's DPI, used only for the starting and minimum window
        // sizes; drawing scales through S and V instead.
        var dpi = this.ScreenDpi / 96f;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(960 * dpi), (int)(640 * dpi));
        ClientSize = new Size((int)(1440 * dpi), (int)(960 * dpi));
        var work = Screen.PrimaryScreen!.WorkingArea;
        // The minimum size is clamped to the primary screen's working area so a small screen never
        // gets a minimum larger than itself; the next line then shrinks the window to fit as well.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width), Math.Min(MinimumSize.Height, work.Height));
        if (Height > work.Height || Width > work.Width) Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
        // AutoScaleMode is off because every control and drawing is scaled manually from design
        // coordinates; double buffering keeps full repaints from flickering.
        DoubleBuffered = true; KeyPreview = true; AllowDrop = true; AutoScaleMode = AutoScaleMode.None;
        // These two text boxes are the only child controls; Place positions, shows, hides and
        // resizes them on each paint.
        foreach (var b in new[] { pathBox, searchBox }) {
            b.BorderStyle = BorderStyle.None;
            b.BackColor = Design.Field; b.ForeColor = Design.White;
            b.Font = new Font("Segoe UI", 11); Controls.Add(b);
        }
        pathBox.AccessibleName = "Car folder"; searchBox.AccessibleName = "Search events";
        searchBox.PlaceholderText = "Search events…";
        // Enter in the path box starts a scan of the typed path; SuppressKeyPress stops the box
        // from handling the key itself.
        pathBox.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await LoadCar(pathBox.Text); } };
        // A new search term can shrink the list, so scrolling restarts at the top.
        searchBox.TextChanged += (_, _) => { offset = 0; Invalidate(); };
        // Repaints when playback starts or stops, and during analysis once per elapsed whole
        // second so the mm:ss clock advances without repainting every 20 ms.
        previewTimer.Tick += (_, _) => { bool was = previewPlayer.IsPlaying; previewPlayer.Update(); if (was != previewPlayer.IsPlaying) Invalidate(); if (busy && analysisSecond != (int)analysisClock.Elapsed.TotalSeconds) { analysisSecond = (int)analysisClock.Elapsed.TotalSeconds; Invalidate(); } };
        previewTimer.Start();
        // Any session change retitles the window with an Unsaved marker when the profile is dirty,
        // and repaints.
        session.Changed += () => { Text = "DropFlip" + (session.Dirty ? " • Unsaved" : "") + " • Assetto Corsa"; Invalidate(); };
        // No drop effect is offered while busy, so a second scan cannot be started by dragging;
        // only file-system drops are accepted.
        DragEnter += (_, e) => { if (busy) return; if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        DragDrop += async (_, e) => {
            // Only the first dropped path is scanned; other dropped items are ignored.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths) await LoadCar(paths[0]);
        };
        // While analysis runs, closing is refused and the scan is cancelled instead, so the user
        // must close again after LoadCar's finally clears busy. Otherwise, outside dev mode,
        // unsaved work is offered for saving and a cancelled prompt keeps the window open.
        FormClosing += (_, e) => {
            if (busy) { scanCancel?.Cancel(); e.Cancel = true; status = "Cancelling analysis…"; Invalidate(); }
            else e.Cancel = !devMode && !ConfirmDiscard();
        };
        // An existing .json file is opened as a saved profile, any other path is scanned as a car,
        // and no argument restores the last automatic session save.
        Shown += async (_, _) => {
            if (devMode) return;
            if (initial is not null && File.Exists(initial) && initial.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) LoadSavedProfile(initial);
            else if (initial is not null) await LoadCar(initial);
            else RestoreSession();
        };
    }

    /// <summary>
    /// Horizontal scale factor, the same value as scale, kept short because it appears in every
    /// coordinate conversion.
    /// </summary>
    private float S => scale;
    /// <summary>
    /// The vertical factor never exceeds the horizontal one. At 1920×1080, S is 1.25 and V is
    /// 1080/1024 ≈ 1.055; at a narrow 1000×1024 window, S and V are both ≈ 0.651, which makes H ≈
    /// 1573 design units tall.
    /// </summary>
    private float V => Math.Min(S, ClientSize.Height / 1024f);
    /// <summary>
    /// Maps a design rectangle to pixels with S and V and hides the box when show is false. The
    /// font is set in pixels to 17 × min(S, V), with a floor of 10, and is replaced only when that
    /// size changes, disposing the old Font.
    /// </summary>
    private void Place(TextBox box, RectangleF r, bool show) { box.Visible = show; if (!show) return; box.Bounds = Rectangle.Round(new RectangleF(r.X * S, r.Y * V, r.Width * S, r.Height * V)); var size = Math.Max(10, 17 * Math.Min(S, V)); if (box.Font.Unit != GraphicsUnit.Pixel || Math.Abs(box.Font.Size - size) > .01f) { var old = box.Font; box.Font = new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel); old.Dispose(); } }

    /// <summary>
    /// Recomputes the scale, sets a Graphics transform so all drawing uses design units, rebuilds
    /// the hit lists and draws either the simple shell or the workflow layout.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // scale must be set before V is read, because V depends on S; H then expresses the client
        // height in design units.
        scale = ClientSize.Width / 1536f; H = ClientSize.Height / V;
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.ScaleTransform(S, V);
        // Both hit lists are rebuilt from scratch, so hits from a previous view can never receive
        // clicks.
        hits.Clear(); previewHits.Clear();
        using (var bg = new LinearGradientBrush(new RectangleF(0, 0, 1536, H), Color.FromArgb(19, 27, 13), Design.Ink, 25)) g.FillRectangle(bg, 0, 0, 1536, H);
        // Home and preview use the simple sidebar shell; the text boxes are hidden there and the
        // method returns before any workflow chrome is drawn.
        if (view is "home" or "preview") {
            Place(pathBox, RectangleF.Empty, false); Place(searchBox, RectangleF.Empty, false);
            DrawSimpleShell(g);
            if (view == "preview" && session.Profile is not null) DrawSpatialMap(g); else DrawHome(g);
            Design.Text(g, status, new RectangleF(280, H - 32, 1230, 25), 13, Design.Muted, false, StringAlignment.Near);
            return;
        }
        // Workflow chrome is drawn first, then the main panel, then the side panel and footer, so
        // the later hits take precedence where rectangles overlap.
        DrawHeader(g); DrawNav(g); DrawStepper(g); DrawSource(g);
        // The path box sits over the field drawn by DrawSource and is hidden in dev mode, where
        // that area shows the profile name instead.
        Place(pathBox, new RectangleF(410, 175, 380, 28), !devMode);
        // The search box is shown only on the event table with a loaded profile and no scan
        // running.
        Place(searchBox, new RectangleF(742, 262, 146, 30), session.Profile is not null && view == "events" && !busy);
        // Progress takes priority over every other panel, and a missing profile shows the empty
        // drop area before any view string is checked.
        if (busy) DrawProgress(g);
        else if (session.Profile == null) DrawEmpty(g);
        else if (view is "configure") DrawConfigure(g);
        else if (view == "review") DrawReview(g);
        else DrawEvents(g);
        DrawSide(g); DrawFooter(g);
        // Draws a dotted outline around the hit chosen with Tab; indexes left over from a longer
        // list are skipped by the range check.
        if (focusIndex >= 0 && focusIndex < hits.Count) using (var pen = new Pen(Design.Yellow, 2) { DashStyle = DashStyle.Dot }) { var r = hits[focusIndex].Rect; r.Inflate(3, 3); g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); }
    }

    /// <summary>
    /// Registers a clickable region without drawing anything; the drawing for it is done separately
    /// by the caller.
    /// </summary>
    private void Add(RectangleF r, string name, Action action) => hits.Add(new(r, name, action));
    /// <summary>
    /// Draws a rounded button and registers it as a hit when enabled. A disabled button gets no
    /// hit, so it cannot be clicked, focused with Tab or seen by accessibility.
    /// </summary>
    private void Button(Graphics g, RectangleF r, string label, Action action, bool primary = false, bool enabled = true, float size = 18) {
        var fill = primary ? Design.Yellow : Design.Field;
        // Hover colour depends on pointer from the last mouse move, which is why OnMouseMove
        // repaints when no drag is active.
        if (!enabled) fill = Color.FromArgb(25, 32, 27); else if (r.Contains(pointer)) fill = primary ? Color.FromArgb(255, 255, 106) : Color.FromArgb(44, 54, 40);
        Design.Box(g, r, fill, primary ? Color.FromArgb(220, 217, 30) : Design.Line, 9);
        Design.Text(g, label, r, size, enabled ? (primary ? Design.Ink : Design.White) : Design.Muted, true, StringAlignment.Center);
        if (enabled) Add(r, label, action);
    }

    /// <summary>
    /// Draws the brand block and title, plus minimise, maximise/restore and close buttons that
    /// stand in for the window frame, since the form has no border.
    /// </summary>
    private void DrawHeader(Graphics g) {
        using (var brush = new SolidBrush(Design.Yellow)) g.FillRectangle(brush, 0, 0, 224, 63);
        Design.Text(g, devMode ? "Dev Mode" : "DropFlip", new RectangleF(18, 0, 210, 61), devMode ? 32 : 43, Design.Ink, true);
        Design.Text(g, devMode ? "DropFlip diagnostics" : "v0.4 / Preview", new RectangleF(238, 10, 230, 43), 14);
        Design.Text(g, devMode ? "CalvaTo → Spatial → FMOD event analysis" : "Assetto Corsa FMOD Ingest & Spatial Configuration", new RectangleF(492, 9, 820, 44), 22, Design.White, false, StringAlignment.Center);
        Design.LineAt(g, 224, 63, 1536, 63, Color.FromArgb(103, 107, 15));
        Button(g, new RectangleF(1380, 12, 40, 38), "−", () => WindowState = FormWindowState.Minimized, false, true, 25);
        Button(g, new RectangleF(1428, 12, 40, 38), "□", () => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized, false, true, 24);
        Button(g, new RectangleF(1476, 12, 40, 38), "×", Close, false, true, 27);
    }

    /// <summary>
    /// Draws the yellow five-step sidebar, or a static list of analysis topics in dev mode. Each
    /// step registers a hit that calls Navigate with its index.
    /// </summary>
    private void DrawNav(Graphics g) {
        if (devMode) {
            Design.Text(g, "DEV MODE", new RectangleF(22, 105, 195, 42), 25, Design.Yellow, true);
            Design.Text(g, "FMOD identification\nEvents and GUIDs\nParameters\nClassifications\nConfidence\nDependencies\nCompatibility evidence", new RectangleF(22, 163, 185, 340), 18, Design.White);
            return;
        }
        using (var b = new LinearGradientBrush(new RectangleF(0, 64, 222, H - 64), Design.Yellow, Color.FromArgb(223, 221, 19), 0f)) g.FillRectangle(b, 0, 64, 222, H - 64);
        var steps = new[] { "Select Car", "Scan & Analyse", "Configure for Spatial", "Create Profile", "Open in Spatial" };
        var descriptions = new[] { "Choose a car folder\nor installed car.", "Inspect FMOD events\nand AC data.", "Assign how each\nsound is handled.", "Review the prepared\ncar profile.", "Hand the prepared car\nto Spatial." };
        var icons = new[] { "car", "search", "sliders", "profile", "export" };
        for (int i = 0; i < 5; i++) {
            // step copies i so each lambda keeps its own index; capturing the loop variable would
            // give every action the final value 5. Rows are spaced by min(137, (H − 280) / 5): at
            // H = 1024 that is min(137, 148.8) = 137.
            int step = i; float y = 101 + i * Math.Min(137, (H - 280) / 5);
            Design.Icon(g, icons[i], 24, y + 5, 30, Design.Ink);
            Design.Text(g, $"{i + 1}. {steps[i]}", new RectangleF(68, y - 3, 150, 43), 18, Design.Ink, true);
            Design.Text(g, descriptions[i], new RectangleF(69, y + 40, 144, 62), 14, Design.Ink);
            Add(new RectangleF(10, y - 5, 204, 114), "Navigation: " + steps[i], () => Navigate(step));
        }
        Design.Text(g, "⌂", new RectangleF(23, H - 93, 38, 40), 31, Design.Ink);
        Design.Text(g, "Simple Home", new RectangleF(69, H - 92, 140, 42), 19, Design.Ink, true);
        Add(new RectangleF(16, H - 99, 190, 60), "Simple Home", () => { view = "home"; Invalidate(); });
    }

    /// <summary>
    /// Maps the five workflow steps: 0 opens the folder picker, 1 shows the event table, 2 enters
    /// the spatial preview, 3 shows the review and 4 performs the Spatial handoff. Every step
    /// except 0 needs a loaded profile.
    /// </summary>
    private void Navigate(int step) {
        if (busy) return;
        if (step == 0) { Choose(); return; }
        if (session.Profile == null) { status = "Choose a car before continuing."; Invalidate(); return; }
        if (step == 4) { OpenInSpatial(); return; }
        if (step == 2) { EnterPreview(); return; }
        view = step == 3 ? "review" : "events"; Invalidate();
    }

    /// <summary>
    /// Draws the horizontal copy of the five steps, highlighting the one matching the current view:
    /// 0 with no profile, 2 for configure, 3 for review, and 1 otherwise.
    /// </summary>
    private void DrawStepper(Graphics g) {
        if (devMode) { Design.Text(g, "Spatial / Dev Mode / FMOD event analysis", new RectangleF(252, 86, 795, 52), 25, Design.Yellow, true); return; }
        Design.Box(g, new RectangleF(238, 76, 822, 68), Design.Ink, Color.FromArgb(98, 106, 38), 9);
        string[] labels = { "Select Car", "Scan & Analyse", "Configure for Spatial", "Create Profile", "Open in Spatial" };
        int current = session.Profile == null ? 0 : view == "configure" ? 2 : view == "review" ? 3 : 1;
        for (int i = 0; i < 5; i++) {
            // step copies i for the click lambda; the local selected here is a bool that hides the
            // selected event field inside this loop.
            int step = i; float x = 246 + i * 160; var selected = i == current;
            Design.Box(g, new RectangleF(x, 89, 153, 43), selected ? Color.FromArgb(44, 49, 11) : Design.Card, selected ? Design.Yellow : Design.Line, 20);
            using (var b = new SolidBrush(selected ? Design.Yellow : Color.FromArgb(61, 73, 66))) g.FillEllipse(b, x + 4, 94, 32, 32);
            Design.Text(g, (i + 1).ToString(), new RectangleF(x + 4, 94, 32, 32), 22, Design.Ink, true, StringAlignment.Center);
            // Labels longer than 15 characters, such as "Configure for Spatial", drop to 10.5 pt
            // to fit the 106-unit label box.
            Design.Text(g, labels[i], new RectangleF(x + 43, 93, 106, 33), labels[i].Length > 15 ? 10.5f : 13.5f, selected ? Design.Yellow : Design.White);
            Add(new RectangleF(x, 89, 153, 43), "Workflow: " + labels[i], () => Navigate(step));
        }
    }

    /// <summary>
    /// Draws the car folder row: a frame for the path text box, a browse button and a Scan Car
    /// button, or just the profile name and source in dev mode.
    /// </summary>
    private void DrawSource(Graphics g) {
        if (devMode) {
            Design.Box(g, new RectangleF(238, 153, 822, 68), Design.Card, Design.Line, 9);
            Design.Text(g, session.Profile.Name + "  ·  " + session.Profile.Source, new RectangleF(255, 162, 790, 54), 16, Design.White);
            return;
        }
        Design.Box(g, new RectangleF(238, 153, 822, 68), Design.Card, Design.Line, 9);
        Design.Icon(g, "folder", 258, 177, 29, Design.Yellow);
        Design.Text(g, "Car Folder", new RectangleF(300, 163, 106, 48), 19, Design.White, true);
        Design.Box(g, new RectangleF(405, 169, 393, 39), Design.Field, Design.Muted, 5);
        Button(g, new RectangleF(810, 169, 40, 39), "…", Choose, false, !busy, 18);
        // The primary button scans the typed path, and while busy its label and action switch to
        // cancelling the running scan.
        Button(g, new RectangleF(870, 164, 177, 49), busy ? "Cancel" : "Scan Car", () => { if (busy) scanCancel?.Cancel(); else _ = LoadCar(pathBox.Text); }, true, true, 20);
    }

    /// <summary>
    /// Shown when no profile is loaded; the whole drop rectangle is a hit that opens the folder
    /// picker.
    /// </summary>
    private void DrawEmpty(Graphics g) {
        Design.Box(g, new RectangleF(238, 231, 822, H - 380), Design.Card, Color.FromArgb(100, 103, 36), 9);
        Design.Text(g, "Your car. Its sound. Your space.", new RectangleF(286, 290, 726, 58), 33, Design.Yellow, true, StringAlignment.Center);
        Design.Text(g, "Bring an Assetto Corsa car into DropFlip.", new RectangleF(290, 352, 720, 45), 21, Design.White, false, StringAlignment.Center);
        // The drop area is at least 185 units tall and grows with the window: at H = 1024 it is
        // max(185, 374) = 374.
        var drop = new RectangleF(284, 420, 730, Math.Max(185, H - 650));
        Design.Box(g, drop, Color.FromArgb(15, 26, 19), Design.Line, 9);
        Design.Icon(g, "folder", 630, drop.Y + 28, 40, Design.Yellow);
        Design.Text(g, "DROP ASSETTO CAR HERE", new RectangleF(305, drop.Y + 86, 688, 46), 24, Design.Yellow, true, StringAlignment.Center);
        Design.Text(g, "Car folder or sfx folder • Source files stay untouched", new RectangleF(300, drop.Y + 139, 700, 34), 16, Design.Muted, false, StringAlignment.Center);
        Add(drop, "Choose car folder", Choose);
        Button(g, new RectangleF(376, H - 242, 250, 51), "Choose Car", Choose, true, true, 18);
        Button(g, new RectangleF(648, H - 242, 250, 51), "Open Profile", Open, false, true, 18);
    }

    /// <summary>
    /// Fills the main panel during a scan with the latest status text and the shared progress bar.
    /// </summary>
    private void DrawProgress(Graphics g) {
        Design.Box(g, new RectangleF(238, 231, 822, H - 380), Design.Card, Design.Line, 9);
        Design.Text(g, "Analysing your car", new RectangleF(280, 340, 730, 60), 34, Design.Yellow, true, StringAlignment.Center);
        Design.Text(g, status, new RectangleF(290, 411, 710, 100), 21, Design.White, false, StringAlignment.Center);
        DrawAnalysisProgress(g, new RectangleF(310, 537, 670, 14));
    }

    /// <summary>
    /// Draws the track, a filled part proportional to analysisFraction clamped to 0–1, and a
    /// caption with the phase, percentage and elapsed time.
    /// </summary>
    private void DrawAnalysisProgress(Graphics g, RectangleF track) {
        Design.Box(g, track, Design.Field, Design.Line, 7);
        float width = track.Width * (float)Math.Clamp(analysisFraction, 0, 1);
        // The corner radius is capped at half the fill width so a very short bar stays a small
        // rounded shape.
        if (width > 0) Design.Box(g, new RectangleF(track.X, track.Y, width, track.Height), Design.Yellow, radius: Math.Min(7, width / 2));
        // With a fraction of 0.42 and 75 seconds elapsed, the caption reads like "Pass 2/2 ·
        // Refinement · 42/100 trials · 42 % · 01:15", with the percentage format following the
        // current culture.
        Design.Text(g, $"{analysisPhase} · {analysisFraction:P0} · {analysisClock.Elapsed:mm\\:ss}", new RectangleF(track.X, track.Bottom + 9, track.Width, 38), 15, Design.Muted, false, StringAlignment.Center);
    }

    /// <summary>
    /// Applies the shortlist, the role filter and the search text in that order and returns a new
    /// list, so callers can index and count it safely.
    /// </summary>
    private List<SoundEvent> VisibleEvents() {
        IEnumerable<SoundEvent> events = session.Profile!.Events;
        // The shortlist of events whose Scanner.Order is below 10 applies only when no search or
        // filter is active; searching or filtering reaches every event.
        if (!other && string.IsNullOrWhiteSpace(searchBox.Text) && filter == "All Events") events = events.Where(e => Scanner.Order(e.Name) < 10);
        if (filter != "All Events") events = events.Where(e => RoleNames.Label(e.Role) == filter);
        // Search matches case-insensitively anywhere in the name, category and Id joined with
        // spaces.
        if (!string.IsNullOrWhiteSpace(searchBox.Text)) events = events.Where(e => (e.Name + " " + e.Category + " " + e.Id).Contains(searchBox.Text, StringComparison.OrdinalIgnoreCase));
        return events.ToList();
    }

    /// <summary>
    /// Draws the event table with one row per visible event, starting at offset. Each row has
    /// overlapping hits for selecting the event, toggling movable and opening the role menu.
    /// </summary>
    private void DrawEvents(Graphics g) {
        var profile = session.Profile!; float bottom = H - 149;
        Design.Box(g, new RectangleF(238, 232, 822, bottom - 232), Design.Card, Color.FromArgb(98, 106, 38), 9);
        Design.Text(g, $"FMOD Events ({profile.Events.Count})", new RectangleF(255, 243, 430, 43), 26, Design.Yellow, true);
        Design.Text(g, "Select the sounds you want to manipulate in Spatial.", new RectangleF(255, 287, 720, 30), 16);
        Design.Box(g, new RectangleF(716, 256, 181, 42), Design.Field, Design.Muted, 5);
        Design.Icon(g, "search", 727, 267, 19, Design.White);
        Button(g, new RectangleF(908, 255, 138, 42), "Show: " + filter + " ⌄", ShowFilter, false, true, 13);
        Button(g, new RectangleF(742, 299, 303, 24), "Deep Audio Analysis", () => _ = LoadCar(profile.Source, deepAnalysis: true), false, !busy, 13);
        Design.Box(g, new RectangleF(247, 325, 804, 39), Design.Field, radius: 5);
        Design.Text(g, "✓", new RectangleF(260, 326, 32, 36), 24, Design.Yellow, true);
        Design.Text(g, "Event Name", new RectangleF(308, 326, 157, 37), 16, Design.White, true);
        Design.Text(g, "Category", new RectangleF(473, 326, 144, 37), 16, Design.White, true);
        Design.Text(g, "Suggested Type", new RectangleF(628, 326, 165, 37), 16, Design.White, true);
        Design.Text(g, "Your Selection", new RectangleF(807, 326, 200, 37), 16, Design.White, true);
        // Rows are 40 units tall, with at least 4. At H = 1024, bottom = 875 and (875 − 100 − 366)
        // / 40 = 10.2, giving 10 rows.
        int max = Math.Max(4, (int)((bottom - 100 - 366) / 40));
        // offset is clamped here after the wheel or arrow buttons may have pushed it too far; with
        // 23 events and 10 rows it stays between 0 and 13.
        var visible = VisibleEvents(); offset = Math.Clamp(offset, 0, Math.Max(0, visible.Count - max));
        for (int i = 0; i < Math.Min(max, visible.Count - offset); i++) {
            var ev = visible[i + offset]; float y = 366 + i * 40;
            var r = new RectangleF(247, y, 803, 39);
            if (ev == selected) Design.Box(g, r, Color.FromArgb(66, 66, 12), radius: 0);
            else if (i % 2 == 0) Design.Box(g, r, Color.FromArgb(16, 24, 20), radius: 0);
            // This row-wide hit is added before the checkbox and role hits inside it, so those
            // later, smaller hits win on click because mouse-up picks the last match.
            Add(r, "Select " + ev.Name, () => SelectEvent(ev));
            bool movable = ev.Role == SoundRole.MovableSpatial;
            Design.Box(g, new RectangleF(261, y + 7, 23, 23), movable ? Design.Yellow : Design.Ink, movable ? Design.Yellow : Design.Muted, 3);
            if (movable) Design.Text(g, "✓", new RectangleF(261, y + 5, 23, 25), 20, Design.Ink, true, StringAlignment.Center);
            // The checkbox switches only between MovableSpatial and SharedDefault, so an
            // AutomaticPositional event becomes movable on its first click.
            Add(new RectangleF(254, y, 43, 39), "Toggle movable " + ev.Name, () => ChangeRole(ev, movable ? SoundRole.SharedDefault : SoundRole.MovableSpatial));
            Design.Text(g, ev.Name, new RectangleF(308, y, 157, 39), 16);
            Design.Text(g, ev.Category, new RectangleF(473, y, 145, 39), 14);
            Design.Box(g, new RectangleF(627, y + 4, 165, 31), ev.SuggestedRole == SoundRole.MovableSpatial ? Design.Yellow : Design.Field, radius: 5);
            Design.Text(g, RoleNames.Label(ev.SuggestedRole), new RectangleF(631, y + 4, 157, 31), 14, ev.SuggestedRole == SoundRole.MovableSpatial ? Design.Ink : Design.White, false, StringAlignment.Center);
            Design.Box(g, new RectangleF(804, y + 4, 201, 31), movable ? Design.Yellow : Design.Ink, movable ? Design.Yellow : Design.Muted, 5);
            // A trailing asterisk marks an event whose role is an override rather than the
            // suggested role.
            Design.Text(g, RoleNames.Label(ev.Role) + (ev.IsOverride ? " *" : "") + "  ⌄", new RectangleF(810, y + 4, 187, 31), 14, movable ? Design.Ink : Design.White, movable, StringAlignment.Center);
            Add(new RectangleF(802, y, 206, 39), "Role for " + ev.Name, () => RoleMenu(ev));
            Design.Text(g, "›", new RectangleF(1015, y - 1, 30, 39), 29, Design.Yellow);
        }
        if (visible.Count == 0) Design.Text(g, "No events match your search.", new RectangleF(285, 398, 700, 70), 20, Design.Muted, false, StringAlignment.Center);
        var otherY = bottom - 96; Design.Box(g, new RectangleF(254, otherY, 790, 76), Design.Field, Design.Line, 8);
        // Counts the events left out of the shortlist, whatever the current filter or search.
        int hidden = profile.Events.Count(e => Scanner.Order(e.Name) >= 10);
        Design.Text(g, (other ? "⌃  " : "⌄  ") + $"Other Events ({hidden})", new RectangleF(271, otherY + 5, 440, 32), 18, Design.White, true);
        Design.Text(g, other ? "All events shown. Scroll the table to inspect the full inventory." : "Limiter, gear change, traction control, bodywork, door, horn, etc.", new RectangleF(303, otherY + 36, 655, 28), 14, Design.Muted);
        Add(new RectangleF(254, otherY, 670, 76), "Toggle other events", () => { other = !other; offset = 0; Invalidate(); });
        // Scroll buttons appear only when rows overflow. The down button increments without an
        // upper bound; the clamp on the next paint brings offset back into range.
        if (visible.Count > max) { Button(g, new RectangleF(950, otherY + 10, 35, 30), "↑", () => { offset = Math.Max(0, offset - 1); Invalidate(); }, false, true, 17); Button(g, new RectangleF(993, otherY + 10, 35, 30), "↓", () => { offset++; Invalidate(); }, false, true, 17); Design.Text(g, $"{offset + 1}–{Math.Min(offset + max, visible.Count)} / {visible.Count}", new RectangleF(934, otherY + 43, 101, 23), 12, Design.Muted, false, StringAlignment.Center); }
    }

    /// <summary>
    /// Draws the car card, the preview or identification panel, and the Event Details panel with
    /// its tabs, clipped content and three expander rows.
    /// </summary>
    private void DrawSide(Graphics g) {
        var p = session.Profile; var top = new RectangleF(1072, 76, 452, 138);
        Design.Box(g, top, Design.Ink, Color.FromArgb(110, 117, 28), 9);
        if (photo != null) {
            var clip = new RectangleF(1083, 89, 172, 112);
            // The clip is set to a rounded path for the photo and the graphics state is restored
            // afterwards, so later drawing is not clipped.
            var state = g.Save();
            using (var path = Design.Round(clip, 7)) g.SetClip(path);
            g.DrawImage(photo, clip);
            g.Restore(state);
        }
        else { Design.Box(g, new RectangleF(1083, 89, 172, 112), Design.Field, radius: 9); Design.Icon(g, "car", 1144, 119, 45, Design.Muted); }
        Design.Text(g, p?.Name ?? "Your next car", new RectangleF(1268, 90, 244, 38), p?.Name.Length > 18 ? 19 : 24, Design.White, true);
        Design.Text(g, p is null ? "Select a car to begin" : string.IsNullOrEmpty(p.Author) ? "Assetto Corsa car" : "by " + p.Author, new RectangleF(1270, 129, 239, 26), 15, Design.Muted);
        Design.Text(g, p is null ? "Original sound. Preserved." : $"{p.Events.Count} FMOD events found", new RectangleF(1276, 160, 229, 25), 17, Design.Muted);
        // 1048576 bytes per megabyte: a 5,242,880-byte bank shows as 5.0 MB.
        Design.Text(g, p is null ? "DropFlip / Alpha" : $"{p.BankBytes / 1048576.0:0.0} MB sound package", new RectangleF(1276, 186, 229, 22), 14, Design.Muted);
        var preview = new RectangleF(1072, 225, 452, 220); Design.Box(g, preview, Design.Ink, Design.Line, 9);
        // Dev mode replaces the audition controls with the selected event's path, GUID, confidence
        // and bank.
        if (devMode) Design.Text(g, selected == null ? "Select an FMOD event" : $"FMOD IDENTIFICATION\n{selected.Path}\nGUID: {selected.Id}\nConfidence: {selected.Confidence}\nBank: {selected.Bank}", new RectangleF(1088, 238, 415, 196), 15, Design.White);
        else DrawPreview(g);
        var detailsTop = 455f; var detailsBottom = H - 150; Design.Box(g, new RectangleF(1072, detailsTop, 452, detailsBottom - detailsTop), Design.Ink, Color.FromArgb(90, 98, 31), 9);
        Design.Text(g, "⌃  Event Details", new RectangleF(1087, detailsTop + 5, 420, 39), 21, Design.Yellow, true);
        string[] tabs = { "Parameters", "AC Context", "Notes" };
        // tab copies the loop value for the lambda; the active tab is drawn as a primary button,
        // and switching tabs closes any expander.
        for (int i = 0; i < 3; i++) { string tab = tabs[i]; Button(g, new RectangleF(1088 + i * 139, 503, 133, 37), tab, () => { detail = tab; expanded = ""; Invalidate(); }, detail == tab, true, 15); }
        // The content area is at least 128 units tall; at H = 1024, detailsBottom is 874 and 874 −
        // 711 = 163.
        var content = new RectangleF(1089, 551, 415, Math.Max(128, detailsBottom - 711));
        var gs = g.Save();
        // Content is clipped to its box so long parameter or evidence text cannot overdraw the
        // expander rows below.
        g.SetClip(content);
        // An open expander takes precedence over the selected tab.
        if (expanded != "") DrawExpanded(g, content); else if (detail == "Parameters") DrawParameters(g, content); else if (detail == "AC Context") DrawContext(g, content); else DrawNotes(g, content);
        g.Restore(gs);
        string[] rows = { "AC Configuration Context", "Audio Preview & Analysis", "Advanced / JSON / GUID" };
        // Each expander toggles open or closed. Clicking the Advanced row also opens the modal
        // diagnostics dialog every time, whether it is being opened or closed.
        for (int i = 0; i < 3; i++) { string name = rows[i]; var r = new RectangleF(1079, detailsBottom - 150 + i * 49, 438, 43); Design.Box(g, r, Design.Field, Design.Line, 6); Design.Text(g, (expanded == name ? "⌃  " : "⌄  ") + name, new RectangleF(r.X + 14, r.Y, r.Width - 22, r.Height), 17, Design.White, true); Add(r, name, () => { expanded = expanded == name ? "" : name; if (name.StartsWith("Advanced")) Diagnostics(); Invalidate(); }); }
    }

    /// <summary>
    /// Shows the selected event with up to two sliders for game-controlled parameters, play and
    /// stop buttons, and a pager when there are more than two sliders.
    /// </summary>
    private void DrawPreview(Graphics g) {
        Design.Text(g, "▶  Event Preview", new RectangleF(1088, 234, 419, 38), 21, Design.Yellow, true);
        Design.LineAt(g, 1087, 271, 1510, 271);
        Design.Text(g, selected?.Name ?? "Select an event", new RectangleF(1090, 276, 405, 31), 20, Design.White, true);
        Design.Text(g, selected?.Category ?? "Audition the authored FMOD event.", new RectangleF(1090, 305, 405, 23), 14, Design.Muted);
        if (selected == null) return;
        // Only GAME_CONTROLLED parameters get sliders; others are listed in DrawParameters but
        // cannot be auditioned here.
        var allControls = selected.Parameters.Where(x => x.Type == "GAME_CONTROLLED").ToList();
        // Clamps a page offset left over from another event with more parameters.
        previewOffset = Math.Clamp(previewOffset, 0, Math.Max(0, allControls.Count - 1));
        var controls = allControls.Skip(previewOffset).Take(2).ToList();
        if (controls.Count == 0) Design.Text(g, "No independently controllable FMOD parameter.\nThe authored event can still be played at its defaults.", new RectangleF(1090, 337, 416, 73), 14, Design.Muted);
        for (int row = 0; row < controls.Count; row++) {
            var parameter = controls[row]; float y = 329 + row * 29;
            float current = PreviewValue(selected, parameter);
            Design.Text(g, Friendly(parameter.Name), new RectangleF(1090, y, 226, 19), 12, Design.White, true);
            // Ranges spanning 100 or more show whole numbers: 0–8000 shows "4500", while 0–1 shows
            // "0.35".
            Design.Text(g, current.ToString(Math.Abs(parameter.Maximum - parameter.Minimum) >= 100 ? "0" : "0.00"), new RectangleF(1400, y, 102, 19), 12, Design.Yellow, true, StringAlignment.Far);
            var track = new RectangleF(1092, y + 19, 300, 6);
            Design.Box(g, track, Design.Field, radius: 3);
            // An empty or inverted range places the knob at the start instead of dividing by zero
            // or a negative span.
            float ratio = parameter.Maximum <= parameter.Minimum ? 0 : (current - parameter.Minimum) / (parameter.Maximum - parameter.Minimum);
            using (var brush = new SolidBrush(Design.Yellow)) g.FillRectangle(brush, track.X, track.Y, track.Width * Math.Clamp(ratio, 0, 1), track.Height);
            using (var brush = new SolidBrush(Design.White)) g.FillEllipse(brush, track.X + track.Width * Math.Clamp(ratio, 0, 1) - 6, track.Y - 4, 12, 15);
            // Records the track so OnMouseDown can start a slider drag on it.
            previewHits.Add(new PreviewHit(track, selected, parameter));
        }
        // Play is enabled only for resolved events; the label reads PLAYING when the player is
        // running this event's Id.
        Button(g, new RectangleF(1090, 402, 130, 30), previewPlayer.IsPlaying && previewPlayer.ActiveId == selected.Id ? "PLAYING" : "PLAY", StartPreview, true, selected.Resolved, 14);
        Button(g, new RectangleF(1230, 402, 130, 30), "STOP", StopPreview, false, previewPlayer.IsPlaying, 14);
        // Pages two sliders at a time and wraps. With 5 parameters it shows pages 1/3, 2/3, 3/3 at
        // offsets 0, 2 and 4, then returns to 0.
        if (allControls.Count > 2) Button(g, new RectangleF(1370, 402, 136, 30), $"MORE {previewOffset / 2 + 1}/{(allControls.Count + 1) / 2}", () => { previewOffset = previewOffset + 2 >= allControls.Count ? 0 : previewOffset + 2; Invalidate(); }, false, true, 12);
    }

    /// <summary>
    /// Replaces underscores with spaces and capitalises each word: "engine_rpm" becomes "Engine
    /// Rpm". Empty pieces are removed first, so x[0] always exists.
    /// </summary>
    private static string Friendly(string name) => string.Join(" ", name.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => char.ToUpperInvariant(x[0]) + x[1..]));
    /// <summary>
    /// Uses the stored slider value, or the parameter's Default when none has been set for this
    /// event.
    /// </summary>
    private float PreviewValue(SoundEvent sound, DropFlip.Domain.ParameterInfo parameter) => previewValues.GetValueOrDefault((sound.Id, parameter.Name), parameter.Default);
    /// <summary>
    /// Maps the pointer across the track to the parameter range. With track X 1092 and width 300, a
    /// pointer at 1167 gives ratio 0.25, which is 2000 for a 0–8000 parameter.
    /// </summary>
    private void SetPreviewValue(PreviewHit hit, float pointerX) {
        float ratio = Math.Clamp((pointerX - hit.Rect.Left) / hit.Rect.Width, 0, 1);
        float value = hit.Parameter.Minimum + ratio * (hit.Parameter.Maximum - hit.Parameter.Minimum);
        previewValues[(hit.Event.Id, hit.Parameter.Name)] = value;
        // Pushes the value live only when the player is running this same event. A failure stops
        // playback and shows the exception message.
        if (previewPlayer.IsPlaying && previewPlayer.ActiveId == hit.Event.Id) {
            try { previewPlayer.SetParameter(hit.Parameter.Name, value); } catch (Exception ex) { previewStatus = ex.Message; previewPlayer.Stop(); }
        }
        Invalidate();
    }
    /// <summary>
    /// Builds the starting values from the stored or default slider positions and starts playback;
    /// any failure stops the player, shows the reason and logs it.
    /// </summary>
    private void StartPreview() {
        if (busy || selected is null || session.Profile is null) return;
        try {
            // Parameter names become dictionary keys, so two parameters sharing a name make
            // ToDictionary throw, which is reported through the catch below.
            var parameters = selected.Parameters.Where(x => x.Type == "GAME_CONTROLLED").ToDictionary(x => x.Name, x => PreviewValue(selected, x));
            previewPlayer.Play(selected, parameters);
            previewStatus = "Authentic FMOD event playing through the default Windows output."; status = previewStatus;
        } catch (Exception ex) { previewPlayer.Stop(); previewStatus = "Preview unavailable: " + ex.Message; status = previewStatus; Log.Write("preview.error", ex.ToString()); }
        Invalidate();
    }
    /// <summary>
    /// Also runs whenever the selection changes to a different event, on scans and when leaving the
    /// preview map.
    /// </summary>
    private void StopPreview() { previewPlayer.Stop(); previewStatus = "Preview stopped."; Invalidate(); }
    /// <summary>
    /// Changes the selection, stopping audition when the event Id differs, and seeds slider values
    /// from measurements the first time an event is selected.
    /// </summary>
    private void SelectEvent(SoundEvent? sound) {
        if (selected?.Id != sound?.Id) StopPreview();
        // Seeding happens only when none of the event's parameters already has a stored value, so
        // slider positions the user has set survive reselection.
        if (sound != null && !sound.Parameters.Any(p => previewValues.ContainsKey((sound.Id, p.Name)))) {
            // Picks one probe observation with RMS above 0.001 and a start result of "OK",
            // preferring contexts that mention "AC operating" and then the lowest peak.
            var measured = sound.Semantics.SelectMany(s => s.Observations.Select(o => (s, o))).Where(x => x.o.Rms is > 1e-3 && x.o.Results.GetValueOrDefault("start") == "OK").OrderByDescending(x => x.o.Context.Contains("AC operating")).ThenBy(x => x.o.Peak).FirstOrDefault();
            // The chosen observation's companion values are copied in, and for a game-controlled
            // parameter its requested value too, so audition starts where it was measured.
            if (measured.o != null) { foreach (var value in measured.o.CompanionValues) previewValues[(sound.Id, value.Key)] = value.Value; if (measured.s.GameControlled) previewValues[(sound.Id, measured.s.ParameterName)] = measured.o.Requested; }
        }
        // Each newly selected event starts on the first slider page.
        selected = sound; previewOffset = 0;
        previewStatus = sound is null ? "Select an event to audition its authored FMOD sound." : "Ready to play the authored " + sound.Name + " event.";
        Invalidate();
    }

    /// <summary>
    /// Lists the selected event's parameters with range and type and links to the probe evidence
    /// dialog.
    /// </summary>
    private void DrawParameters(Graphics g, RectangleF r) {
        Design.Text(g, "Parameters · FMOD", new RectangleF(r.X, r.Y, 242, 30), 15, Design.White, true);
        Button(g, new RectangleF(r.X + 245, r.Y, 169, 30), "Probe evidence ↗", ShowSemantics, false, selected is not null, 13);
        Design.Box(g, new RectangleF(r.X, r.Y + 40, r.Width, 34), Design.Field, radius: 9);
        Design.Text(g, "Parameter", new RectangleF(r.X + 9, r.Y + 40, 180, 34), 14, Design.White, true);
        Design.Text(g, "Range", new RectangleF(r.X + 192, r.Y + 40, 130, 34), 14, Design.White, true);
        Design.Text(g, "Type", new RectangleF(r.X + 331, r.Y + 40, 80, 34), 14, Design.White, true);
        if (selected == null) { Design.Text(g, "Choose a sound to inspect its parameters.", new RectangleF(r.X + 8, r.Y + 87, r.Width - 16, 70), 16, Design.Muted); return; }
        // Game-controlled parameters sort first because false orders before true. Rows are 30
        // units tall, with at least one row.
        int max = Math.Max(1, (int)((r.Height - 86) / 30)); var controls = selected.Parameters.OrderBy(x => x.Type != "GAME_CONTROLLED").ToList();
        for (int i = 0; i < Math.Min(max, controls.Count); i++) {
            var p = controls[i]; float y = r.Y + 76 + i * 30;
            Design.Text(g, p.Name, new RectangleF(r.X + 9, y, 178, 29), 14);
            Design.Text(g, $"{p.Minimum:0.##} – {p.Maximum:0.##}", new RectangleF(r.X + 192, y, 139, 29), 14);
            Design.Text(g, p.Type == "GAME_CONTROLLED" ? "Game" : "Auto", new RectangleF(r.X + 331, y, 70, 29), 13, Design.Muted);
            Design.LineAt(g, r.X, y + 29, r.Right, y + 29, Design.Field, 1);
        }
        // An event with no parameters gets a message that depends on whether it was resolved.
        if (selected.Parameters.Count == 0) Design.Text(g, selected.Resolved ? "No exposed game parameters.\nIndependent control is not proven." : "Parameters could not be resolved.\nPlayback stays in the normal mix.", new RectangleF(r.X + 8, r.Y + 83, r.Width - 16, 75), 16, Design.Muted);
        // Points to the diagnostics view when rows were cut off.
        if (selected.Parameters.Count > max) Design.Text(g, "More in Advanced / JSON / GUID", new RectangleF(r.X, r.Bottom - 20, r.Width, 22), 12, Design.Yellow);
    }

    /// <summary>
    /// Shows the car's wheelbase and track widths in metres, or "Unavailable" for missing values,
    /// plus the fixed axis convention.
    /// </summary>
    private void DrawContext(Graphics g, RectangleF r) {
        var p = session.Profile; if (p is null) return;
        Design.Text(g, "AC geometry / metres", new RectangleF(r.X, r.Y, r.Width, 24), 16, Design.White, true);
        var rows = new[] { "Wheelbase          " + (p.Geometry.Wheelbase?.ToString("0.000") ?? "Unavailable"), "Front track           " + (p.Geometry.FrontTrack?.ToString("0.000") ?? "Unavailable"), "Rear track            " + (p.Geometry.RearTrack?.ToString("0.000") ?? "Unavailable"), "X right · Y front · Z up", "Wheel anchors at ground Z = −0.35 m" };
        // Row spacing fits the box but stays between 15 and 22 units.
        float step = Math.Max(15, Math.Min(22, (r.Height - 27) / rows.Length));
        for (int i = 0; i < rows.Length; i++) Design.Text(g, rows[i], new RectangleF(r.X, r.Y + 26 + i * step, r.Width, step), 13, i > 2 ? Design.Muted : Design.White);
    }

    /// <summary>
    /// Shows the suggested role and confidence, then the evidence text for the selected event;
    /// nothing is drawn without a selection.
    /// </summary>
    private void DrawNotes(Graphics g, RectangleF r) { if (selected == null) return; Design.Text(g, RoleNames.Label(selected.SuggestedRole) + " · " + selected.Confidence + " confidence", new RectangleF(r.X, r.Y, r.Width, 27), 15, Design.Yellow, true); Design.Text(g, selected.Evidence, new RectangleF(r.X, r.Y + 29, r.Width, Math.Max(28, r.Height - 31)), 13, Design.Muted); }
    /// <summary>
    /// Chooses expander content by name prefix: "AC" shows geometry, "Audio" summarises
    /// observations that have an RMS value (trial count, maximum peak and RMS range), and any other
    /// row shows notes.
    /// </summary>
    private void DrawExpanded(Graphics g, RectangleF r) { if (expanded.StartsWith("AC")) DrawContext(g, r); else if (expanded.StartsWith("Audio")) { Design.Text(g, "Measured authored output", new RectangleF(r.X, r.Y, r.Width, 29), 17, Design.Yellow, true); var observations = selected?.Semantics.SelectMany(x => x.Observations).Where(x => x.Rms.HasValue).ToList(); Design.Text(g, observations?.Count > 0 ? $"{observations.Count} silent trials · peak {observations.Max(x => x.Peak):0.0000}\nRMS range {observations.Min(x => x.Rms):0.0000} – {observations.Max(x => x.Rms):0.0000}\n350 ms windows · physical routing not tested" : "No objective measurements yet. Run the Parameter Probe from Event Details.", new RectangleF(r.X, r.Y + 30, r.Width, Math.Max(30, r.Height - 32)), 13, Design.Muted); } else DrawNotes(g, r); }
    /// <summary>
    /// Draws the selection summary with up to five chips for movable events, and Back/Next buttons
    /// whose labels and actions follow the current view.
    /// </summary>
    private void DrawFooter(Graphics g) {
        if (devMode) {
            Design.Text(g, status, new RectangleF(250, H - 104, 790, 68), 15, Design.Muted);
            Button(g, new RectangleF(1115, H - 113, 360, 63), "Return to Spatial", Close, true, !busy, 18);
            return;
        }
        var p = session.Profile; float top = H - 135;
        Design.Box(g, new RectangleF(238, top, 822, 99), Design.Ink, Color.FromArgb(164, 164, 31), 9);
        // With no profile, an empty list keeps the count and chip loop valid.
        var selectedAction = p?.Events.Where(e => e.Role == SoundRole.MovableSpatial).ToList() ?? new List<SoundEvent>();
        Design.Text(g, $"●  Selected for Spatial ({selectedAction.Count})", new RectangleF(254, top + 9, 475, 33), 21, Design.Yellow, true);
        Design.Text(g, p is null ? "Waiting for a car" : $"{p.Events.Count(e => e.Role == SoundRole.AutomaticPositional)} automatic  /  {p.Events.Count(e => e.Role == SoundRole.SharedDefault)} shared", new RectangleF(733, top + 10, 305, 30), 15, Design.Muted, false, StringAlignment.Far);
        float x = 287;
        foreach (var ev in selectedAction.Take(5)) {
            // Chip width grows 8 units per character with limits: "engine" (6) gives 84, raised to
            // 105; "turbo_blowoff" (13) gives 140.
            float w = Math.Clamp(ev.Name.Length * 8 + 36, 105, 155);
            Design.Box(g, new RectangleF(x, top + 53, w, 31), Design.Field, Design.Line, 16);
            Design.Text(g, ev.Name, new RectangleF(x + 8, top + 53, w - 14, 31), 14, Design.White, false, StringAlignment.Center);
            Add(new RectangleF(x, top + 53, w, 31), "Inspect " + ev.Name, () => SelectEvent(ev));
            x += w + 8;
        }
        if (selectedAction.Count > 5) Design.Text(g, "+" + (selectedAction.Count - 5), new RectangleF(1000, top + 50, 44, 35), 16, Design.Yellow);
        // On the event table this button opens a profile file; elsewhere it steps back, from
        // review to configure and from configure to events.
        Button(g, new RectangleF(1080, top + 15, 148, 64), view == "events" ? "Open Profile" : "←  Back", () => { if (view == "events") Open(); else { view = view == "review" ? "configure" : "events"; Invalidate(); } }, false, !busy, 18);
        // The primary button moves events to configure and configure to review; on any other view
        // it performs the Spatial handoff.
        string action = view == "events" ? "Next: Configure  →" : view == "configure" ? "Next: Create Profile  →" : "Open in Spatial  →";
        Button(g, new RectangleF(1240, top + 15, 276, 64), action, () => { if (view == "events") view = "configure"; else if (view == "configure") view = "review"; else OpenInSpatial(); Invalidate(); }, true, p is not null && !busy, 19);
        Design.Text(g, status, new RectangleF(240, H - 30, 1266, 25), 13, Design.Muted);
    }

    /// <summary>
    /// Shows role totals and a scrollable table of every event with its control capability and a
    /// role menu per row.
    /// </summary>
    private void DrawConfigure(Graphics g) {
        var p = session.Profile!; float top = H - 149;
        Design.Box(g, new RectangleF(238, 232, 822, top - 232), Design.Card, Color.FromArgb(98, 106, 38), 9);
        Design.Text(g, "Configure for Spatial", new RectangleF(256, 243, 560, 43), 27, Design.Yellow, true);
        Design.Text(g, "Choose how each sound is handled. Use Preview on Home to edit positions before creating a profile.", new RectangleF(256, 287, 780, 31), 15, Design.White);
        var roles = new[] { SoundRole.MovableSpatial, SoundRole.AutomaticPositional, SoundRole.SharedDefault };
        var explanations = new[] { "Individual object", "Wheel-positioned", "Original mix preserved" };
        for (int i = 0; i < roles.Length; i++) {
            var role = roles[i]; var box = new RectangleF(255 + i * 263, 327, 248, 72);
            Design.Box(g, box, role == SoundRole.MovableSpatial ? Color.FromArgb(46, 50, 12) : Design.Field, role == SoundRole.MovableSpatial ? Design.Yellow : Design.Line, 8);
            Design.Text(g, $"{p.Events.Count(e => e.Role == role)}  {RoleNames.Label(role)}", new RectangleF(box.X + 12, box.Y + 6, box.Width - 24, 31), 17, role == SoundRole.MovableSpatial ? Design.Yellow : Design.White, true);
            Design.Text(g, explanations[i], new RectangleF(box.X + 12, box.Y + 38, box.Width - 24, 25), 13, Design.Muted);
        }
        Design.Box(g, new RectangleF(253, 418, 791, 38), Design.Field, radius: 9);
        Design.Text(g, "Event", new RectangleF(268, 418, 210, 38), 15, Design.White, true);
        Design.Text(g, "Control capability", new RectangleF(484, 418, 190, 38), 15, Design.White, true);
        Design.Text(g, "Current playback", new RectangleF(681, 418, 155, 38), 15, Design.White, true);
        Design.Text(g, "Spatial handling", new RectangleF(842, 418, 184, 38), 15, Design.White, true);
        // Rows are 42 units. At H = 1024, (875 − 480) / 42 = 9.4, giving 9 rows with a minimum of
        // 4. This table lists all events, without the shortlist or search.
        int max = Math.Max(4, (int)((top - 480) / 42)); var events = p.Events; offset = Math.Clamp(offset, 0, Math.Max(0, events.Count - max));
        for (int i = 0; i < Math.Min(max, events.Count - offset); i++) {
            var ev = events[i + offset]; float y = 458 + i * 42; var r = new RectangleF(253, y, 791, 40);
            if (ev == selected) Design.Box(g, r, Color.FromArgb(60, 62, 15), radius: 9); else if (i % 2 == 0) Design.Box(g, r, Color.FromArgb(16, 24, 20), radius: 9);
            Add(r, "Inspect " + ev.Name, () => SelectEvent(ev));
            Design.Text(g, ev.Name, new RectangleF(268, y, 208, 40), 15, ev == selected ? Design.Yellow : Design.White, ev == selected);
            Design.Text(g, ev.Capability == ControlCapability.ParametersDiscovered ? "Parameters discovered" : ev.Capability == ControlCapability.NoGameParameters ? "No game control" : "Unresolved", new RectangleF(484, y, 188, 40), 13, Design.Muted);
            // Current playback is always shown as Shared / Default in this column.
            Design.Text(g, "Shared / Default", new RectangleF(681, y, 153, 40), 13, Design.Muted);
            Design.Box(g, new RectangleF(840, y + 5, 190, 30), ev.Role == SoundRole.MovableSpatial ? Design.Yellow : Design.Ink, ev.Role == SoundRole.MovableSpatial ? Design.Yellow : Design.Muted, 5);
            Design.Text(g, RoleNames.Label(ev.Role) + (ev.IsOverride ? " *" : "") + "  ⌄", new RectangleF(846, y + 5, 178, 30), 13, ev.Role == SoundRole.MovableSpatial ? Design.Ink : Design.White, ev.Role == SoundRole.MovableSpatial, StringAlignment.Center);
            Add(new RectangleF(837, y, 198, 40), "Set role for " + ev.Name, () => RoleMenu(ev));
        }
        if (events.Count > max) {
            Button(g, new RectangleF(958, top - 46, 34, 30), "↑", () => { offset = Math.Max(0, offset - 1); Invalidate(); }, false, true, 16);
            Button(g, new RectangleF(1001, top - 46, 34, 30), "↓", () => { offset++; Invalidate(); }, false, true, 16);
            Design.Text(g, $"{offset + 1}–{Math.Min(offset + max, events.Count)} / {events.Count}", new RectangleF(846, top - 45, 105, 29), 12, Design.Muted, false, StringAlignment.Far);
        }
    }

    /// <summary>
    /// Summarises the profile's role counts and receiver status and offers going back or saving.
    /// </summary>
    private void DrawReview(Graphics g) {
        var p = session.Profile!; float top = H - 149;
        Design.Box(g, new RectangleF(238, 232, 822, top - 232), Design.Card, Color.FromArgb(98, 106, 38), 9);
        Design.Text(g, "Create Profile", new RectangleF(258, 246, 750, 48), 28, Design.Yellow, true);
        Design.Text(g, "Review the prepared car, save it, or hand it to the installed Spatial runtime.", new RectangleF(258, 295, 760, 36), 18);
        Design.Box(g, new RectangleF(260, 350, 777, 112), Design.Field, Design.Line, 9);
        Design.Text(g, "PROFILE PREPARED", new RectangleF(280, 363, 733, 42), 27, Design.Yellow, true);
        // FindReceiver is called on every paint of this view, so the message follows receiver
        // changes while the view is open.
        Design.Text(g, Services.SpatialBridge.FindReceiver() is null ? "Spatial profile can be prepared • compatible receiver not found" : "Compatible Spatial receiver ready", new RectangleF(282, 410, 728, 33), 17, Design.Muted);
        string[] stats = { $"{p.Events.Count} sounds", $"{p.Events.Count(e => e.Role == SoundRole.MovableSpatial)} movable", $"{p.Events.Count(e => e.Role == SoundRole.AutomaticPositional)} automatic", $"{p.Events.Count(e => e.Role == SoundRole.SharedDefault)} shared" };
        for (int i = 0; i < 4; i++) { Design.Box(g, new RectangleF(260 + i * 196, 481, 187, 70), Design.Field, radius: 9); Design.Text(g, stats[i], new RectangleF(265 + i * 196, 486, 177, 60), 22, Design.White, true, StringAlignment.Center); }
        Design.Text(g, "Your original sound stays intact.", new RectangleF(277, 572, 729, 37), 22, Design.White, true);
        Design.Text(g, "Automatic recommendations include four locked wheel anchors. Skid control is not invented. Playback remains Shared / Default until the receiving Spatial runtime proves support.", new RectangleF(277, 618, 734, 95), 18, Design.Muted);
        Button(g, new RectangleF(275, top - 92, 224, 48), "Back to Configure", () => { view = "configure"; Invalidate(); }, false, true, 17);
        Button(g, new RectangleF(515, top - 92, 218, 48), "Save / Export", () => Save());
    }

    /// <summary>
    /// Scans a car folder and, when asked, runs the parameter probe, showing progress throughout.
    /// On success the result replaces the session's profile; on cancel or failure the session is
    /// told through Fail and the status explains what happened.
    /// </summary>
    private async Task LoadCar(string path, bool deepAnalysis = false) {
        if (busy) return;
        // An empty path opens the folder picker instead of scanning.
        if (string.IsNullOrWhiteSpace(path)) { Choose(); return; }
        // The unsaved-changes prompt appears only when the new path differs from the current
        // source, ignoring case; rescanning the same folder skips it.
        if (session.Profile != null && !string.Equals(session.Profile.Source, path, StringComparison.OrdinalIgnoreCase) && !ConfirmDiscard()) return;
        StopPreview();
        // busy must be set before any await so further commands, drops and navigation are rejected
        // while the scan runs.
        busy = true; scanCancel = new CancellationTokenSource();
        analysisClock.Restart(); analysisFraction = 0; analysisPhase = "Quick scan"; status = "Preparing analysis…"; Invalidate(); pathBox.Enabled = false;
        try {
            session.BeginScan(path);
            // A Progress created on the UI thread reports back on it, so these handlers can set
            // fields and call Invalidate directly; the busy check ignores reports that arrive
            // after the finally has run.
            var progress = new Progress<string>(text => {
                if (!busy) return;
                status = text;
                // Known quick-scan status texts move the bar to fixed points, e.g. "Reading GUID
                // manifest" sets 0.40; any other text leaves the fraction unchanged. Once a deep
                // pass has renamed the phase, these texts no longer move the bar.
                if (analysisPhase == "Quick scan") analysisFraction = text switch {
                    "Reading Assetto Corsa data" => .20,
                    "Reading GUID manifest" => .40,
                    "Resolving FMOD events and parameters" => .60,
                    "Classifying sounds and preparing profile" => .85,
                    "Analysis complete" => 1,
                    _ => analysisFraction
                };
                Invalidate();
            });
            var p = await scanner.ScanAsync(path, progress, scanCancel.Token);
            if (deepAnalysis) {
                var detailProgress = new Progress<ProbeProgress>(update => {
                    if (!busy) return;
                    // The bar follows finished trials, e.g. 42 of 100 gives 0.42; a total of 0
                    // counts as complete.
                    analysisFraction = update.Total == 0 ? 1 : (double)update.Completed / update.Total;
                    analysisPhase = $"Pass {(update.Refining ? 2 : 1)}/2 · {(update.Refining ? "Refinement" : "Baseline")} · {update.Completed}/{update.Total} trials";
                    status = update.Detail; Invalidate();
                });
                // The probe runs on a worker thread so the UI keeps pumping messages and can still
                // show progress and accept Cancel.
                await Task.Run(() => ParameterProbe.Run(p, cancellationToken: scanCancel.Token, progress: detailProgress), scanCancel.Token);
            } else ParameterProbe.Reuse(p, session.Profile);
            session.ApplyScan(p);
            pathBox.Text = p.Source;
            // The new profile opens with its first event selected, scrolled to the top and with
            // the hidden events collapsed again.
            SelectEvent(p.Events.FirstOrDefault()); offset = 0; other = false;
            photo?.Dispose(); photo = null;
            // The image is copied into a new Bitmap so the file-backed Image can be disposed at
            // once; unreadable or unsupported images are ignored and the placeholder is shown.
            if (p.ImagePath is not null) { try { using var image = Image.FromFile(p.ImagePath); photo = new Bitmap(image); } catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException) { } }
            status = deepAnalysis ? "Deep Audio Analysis complete. Inspect parameter evidence in Advanced." : p.Events.Count + " sounds found. Ready to preview or save. Deep Audio Analysis is optional in Advanced.";
            // Writes the recovery copy after each successful scan.
            RememberSession();
        } catch (OperationCanceledException ex) { session.Fail(ex); status = "Analysis cancelled. Previous profile retained."; }
        catch (Exception ex) { session.Fail(ex); status = ex is InvalidDataException ? ex.Message : "Analysis failed: " + ex.Message; Log.Write("scan.error", ex.ToString()); }
        finally {
            // Always runs: busy is cleared, the clock stops and the cancellation source is
            // released, whether the scan succeeded, was cancelled or failed.
            busy = false; analysisClock.Stop(); scanCancel?.Dispose(); scanCancel = null; pathBox.Enabled = true;
            Invalidate();
        }
    }

    /// <summary>
    /// Opens a folder picker, starting in the typed path when it exists, and starts a scan of the
    /// chosen folder without awaiting it.
    /// </summary>
    private void Choose() {
        if (busy) return;
        using var folder = new FolderBrowserDialog { Description = "Choose an Assetto Corsa car folder or its sfx folder", UseDescriptionForTitle = true, InitialDirectory = Directory.Exists(pathBox.Text) ? pathBox.Text : null };
        if (folder.ShowDialog(this) == DialogResult.OK) _ = LoadCar(folder.SelectedPath);
    }

    /// <summary>
    /// Returns true when it is fine to drop the current profile: it is not dirty, the user picks
    /// No, or the user picks Yes and the save succeeds. Cancel, or a failed or cancelled save,
    /// returns false.
    /// </summary>
    private bool ConfirmDiscard() {
        if (!session.Dirty) return true;
        var result = MessageBox.Show(this, "Save your current profile before continuing?", "Unsaved profile", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (result == DialogResult.Cancel) return false;
        if (result == DialogResult.No) return true;
        return Save();
    }

    /// <summary>
    /// Saves to the known path, or asks for one when there is none or asNew is set. Returns whether
    /// the profile was written; ConfirmDiscard relies on this result.
    /// </summary>
    private bool Save(bool asNew = false) {
        if (busy || session.Profile == null) return false;
        try {
            string? path = asNew ? null : session.SavedPath;
            if (path == null) {
                // The suggested file name splits the profile name at characters invalid in file
                // names and joins with underscores: "My:Car" becomes "My_Car".
                using var dialog = new SaveFileDialog { Title = asNew ? "Save profile variant" : "Export DropFlip profile", Filter = "DropFlip profile (*.dropflip.json)|*.dropflip.json", DefaultExt = "dropflip.json", AddExtension = true, OverwritePrompt = true, FileName = string.Join("_", session.Profile.Name.Split(Path.GetInvalidFileNameChars())), InitialDirectory = Path.Combine(AppContext.BaseDirectory, "profiles") };
                // Creates the profiles folder under the application directory first so the dialog
                // can open inside it.
                Directory.CreateDirectory(dialog.InitialDirectory);
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                path = dialog.FileName;
            }
            session.Save(path);
            RememberSession(); status = "Profile saved — " + path; Invalidate(); return true;
        } catch (Exception ex) { session.Fail(ex); status = "Profile could not be saved: " + ex.Message; Log.Write("save.error", ex.ToString()); Invalidate(); return false; }
    }


    /// <summary>
    /// Prepares a handoff folder for the current profile under the application's handoff directory
    /// and launches the receiver when one is found. Every failure, including a profile that cannot
    /// create one yet, ends up in the status line.
    /// </summary>
    private void OpenInSpatial() {
        if (session.Profile is null) return;
        try {
            if (!session.CanCreate) throw new InvalidDataException("Resolve the current profile before creating a Spatial handoff.");
            // The handoff folder is named after the last part of the source path, so two sources
            // with the same folder name share a handoff location.
            var handoff = SpatialBridge.Prepare(session.Profile, Path.Combine(AppContext.BaseDirectory, "handoff", Path.GetFileName(session.Profile.Source)));
            session.MarkHandoff();
            if (handoff.ReceiverPath is null) status = "Spatial profile prepared — compatible Spatial receiver not found. Handoff: " + handoff.Directory;
            else { SpatialBridge.Launch(handoff); status = "Spatial opened with " + handoff.CarId + " and its validated sound objects."; }
            Log.Write("spatial.handoff", handoff.SpatialProfilePath);
        } catch (Exception ex) { status = "Spatial handoff could not be prepared: " + ex.Message; Log.Write("spatial.error", ex.ToString()); }
        Invalidate();
    }

    /// <summary>
    /// Opens a saved profile chosen by the user after offering to save unsaved work, then resets
    /// the selection, scroll, view and car photo for it.
    /// </summary>
    private void Open() {
        if (busy || !ConfirmDiscard()) return;
        using var dialog = new OpenFileDialog { Title = "Open DropFlip profile", Filter = "DropFlip profiles (*.json)|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The status text depends on whether the profile's source folder still exists; a missing
        // folder still allows editing and export.
        try { var profile = Profiles.Load(dialog.FileName); session.Set(profile, dialog.FileName); SelectEvent(profile.Events.FirstOrDefault()); pathBox.Text = profile.Source; view = "events"; offset = 0; photo?.Dispose(); photo = null; if (profile.ImagePath != null && File.Exists(profile.ImagePath)) { try { using var image = Image.FromFile(profile.ImagePath); photo = new Bitmap(image); } catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException) { } } status = Directory.Exists(profile.Source) ? "Profile loaded. Spatial handoff verification pending." : "Profile loaded offline. Original source folder is unavailable; editing and export remain available."; }
        catch (Exception ex) { status = "Profile could not be opened: " + ex.Message; Log.Write("load.error", ex.ToString()); }
        Invalidate();
    }

    /// <summary>
    /// Applies a role through the session, reselects the event and reports the result; an
    /// InvalidOperationException from the session shows its message instead.
    /// </summary>
    private void ChangeRole(SoundEvent e, SoundRole role) {
        try { session.SetRole(e, role); SelectEvent(e); status = "Role updated. Playback remains safely in the normal mix until runtime handoff is verified."; }
        catch (InvalidOperationException ex) { status = ex.Message; }
        Invalidate();
    }

    /// <summary>
    /// Creates a themed context menu registered in menus. Disposal is posted with BeginInvoke
    /// rather than done inside the Closed handler, so it runs after that handler has returned.
    /// </summary>
    private ContextMenuStrip Menu() {
        var menu = new ContextMenuStrip { BackColor = Design.Field, ForeColor = Design.White, ShowImageMargin = false, Font = new Font("Segoe UI", 11) };
        menus.Add(menu);
        menu.Closed += (_, _) => {
            if (IsDisposed) return;
            BeginInvoke(() => { menus.Remove(menu); menu.Dispose(); });
        };
        return menu;
    }

    /// <summary>
    /// Shows, clicks and closes a throwaway menu, then pumps messages so the posted disposal runs;
    /// the form's handle is created first because BeginInvoke needs one.
    /// </summary>
    internal void VerifyMenuLifecycle() {
        if (!IsHandleCreated) CreateControl();
        var menu = Menu(); var item = new ToolStripMenuItem("Lifecycle check"); menu.Items.Add(item);
        menu.Show(this, new Point(8, 8));
        item.PerformClick();
        menu.Close(); Application.DoEvents();
    }

    /// <summary>
    /// Runs a quick scan of a fixture and requires 19 events, profile creation allowed and no
    /// semantics collected. It then starts a deep scan, cancels once the first pass reports
    /// progress, and requires the session to be Cancelled while still holding the same quick-scan
    /// profile.
    /// </summary>
    internal void VerifyFastScanAndDeepCancellation(string fixture) {
        Async(LoadCar(fixture));
        if (session.Profile is not { Events.Count: 19 } || !session.CanCreate || session.Profile.Events.Any(e => e.Semantics.Count > 0)) throw new InvalidOperationException("Fast scan must enable profile creation without deep audio tests.");
        var quick = session.Profile;
        Async(LoadCar(fixture, true), () => analysisPhase.StartsWith("Pass 1/2") && analysisFraction > 0);
        if (session.State != WorkflowState.Cancelled || !ReferenceEquals(quick, session.Profile) || !session.CanCreate) throw new InvalidOperationException("Cancelling optional deep analysis must retain the usable fast-scan profile.");
    }

    /// <summary>
    /// Waits for a task on the UI thread by pumping messages every 10 ms. It cancels the scan when
    /// cancelWhen first returns true, cancels and throws after 15 seconds, and rethrows the task's
    /// own exception.
    /// </summary>
    private void Async(Task task, Func<bool>? cancelWhen = null) {
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted) {
            Application.DoEvents();
            if (cancelWhen is not null && cancelWhen()) scanCancel?.Cancel();
            if (clock.Elapsed.TotalSeconds > 15) { scanCancel?.Cancel(); throw new InvalidOperationException("Scan workflow exceeded 15 seconds."); }
            Thread.Sleep(10);
        }
        task.GetAwaiter().GetResult();
        Application.DoEvents();
    }

    /// <summary>
    /// Loads a profile, then paints every view at seven window sizes, throwing when any hit lies
    /// outside the 1536 × H design area or when the review screen lacks exactly one Open in Spatial
    /// action. With a capture directory it also saves PNGs, including the expanders and the busy
    /// progress state.
    /// </summary>
    internal void VerifyWorkflowPainting(CarProfile profile, string? captureDirectory = null) {
        // The minimum size is lowered so the 960×640 test size can be applied without being
        // clamped.
        MinimumSize = new Size(480, 320);
        session.Set(profile, "ui-smoke.dropflip.json");
        SelectEvent(profile.Events.FirstOrDefault()); pathBox.Text = profile.Source;
        status = "Analysis complete · original source files preserved.";
        if (profile.ImagePath != null && File.Exists(profile.ImagePath)) {
            photo?.Dispose();
            using var image = Image.FromFile(profile.ImagePath);
            photo = new Bitmap(image);
        }
        if (captureDirectory != null) Directory.CreateDirectory(captureDirectory);
        foreach (var size in new[] { new Size(960, 640), new Size(1366, 768), new Size(1440, 960), new Size(1536, 1024), new Size(1920, 1080), new Size(1920, 1280), new Size(2304, 1536) }) {
            ClientSize = size;
            foreach (var target in new[] { "home", "preview", "events", "configure", "review" }) {
                view = target; using var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height);
                DrawToBitmap(bitmap, new Rectangle(Point.Empty, ClientSize));
                // The hit list checked here is the one just produced by DrawToBitmap's paint of
                // this view at this size.
                if (hits.Any(hit => hit.Rect.Left < 0 || hit.Rect.Top < 0 || hit.Rect.Right > 1536 || hit.Rect.Bottom > H)) throw new InvalidOperationException("Off-screen action in " + target + " at " + size);
                if (captureDirectory != null) bitmap.Save(Path.Combine(captureDirectory, $"{target}-{size.Width}x{size.Height}.png"), System.Drawing.Imaging.ImageFormat.Png);
                if (captureDirectory != null && target == "events") { foreach (var section in new[] { "AC Configuration Context", "Audio Preview & Analysis" }) { expanded = section; using var explanation = new Bitmap(ClientSize.Width, ClientSize.Height); DrawToBitmap(explanation, new Rectangle(Point.Empty, ClientSize)); explanation.Save(Path.Combine(captureDirectory, $"events-{(section.StartsWith("AC") ? "context" : "analysis")}-{size.Width}x{size.Height}.png"), System.Drawing.Imaging.ImageFormat.Png); } expanded = ""; }
                if (target == "review" && hits.Count(h => h.Name.StartsWith("Open in Spatial", StringComparison.OrdinalIgnoreCase)) != 1) throw new InvalidOperationException("Review must expose exactly one Open in Spatial action.");
            }
            if (captureDirectory != null) {
                // busy and the progress fields are set by hand here only to paint the progress
                // screens; busy is cleared again before the next size.
                busy = true; analysisFraction = .42; analysisPhase = "Pass 2/2 · Refinement · 42/100 trials"; status = "engine_ext / rpms = 4500";
                foreach (var target in new[] { "home", "events" }) {
                    view = target; using var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height); DrawToBitmap(bitmap, new Rectangle(Point.Empty, ClientSize));
                    bitmap.Save(Path.Combine(captureDirectory, $"progress-{target}-{size.Width}x{size.Height}.png"), ImageFormat.Png);
                }
                busy = false;
            }
        }
        view = "events";
    }

    /// <summary>
    /// Builds a menu with one checked item per role, enabling only the roles the event can take,
    /// and shows it at the cursor.
    /// </summary>
    private void RoleMenu(SoundEvent ev) {
        var menu = Menu();
        foreach (var role in Enum.GetValues<SoundRole>()) {
            var item = new ToolStripMenuItem(RoleNames.Label(role)) { Checked = ev.Role == role };
            // SharedDefault is always allowed; MovableSpatial needs a resolved event; any other
            // role needs valid car geometry and an automatic strategy other than "None".
            item.Enabled = role == SoundRole.SharedDefault || (role == SoundRole.MovableSpatial ? ev.Resolved : session.Profile!.Geometry.Valid && ev.AutomaticStrategy != "None");
            item.Click += (_, _) => ChangeRole(ev, role);
            menu.Items.Add(item);
        }
        menu.Show(this, PointToClient(Cursor.Position));
    }

    /// <summary>
    /// Offers "All Events" followed by each role's label; choosing one sets the filter and scrolls
    /// to the top.
    /// </summary>
    private void ShowFilter() {
        var menu = Menu();
        foreach (var label in new[] { "All Events" }.Concat(Enum.GetValues<SoundRole>().Select(RoleNames.Label))) {
            var item = new ToolStripMenuItem(label) { Checked = filter == label };
            item.Click += (_, _) => { filter = label; offset = 0; Invalidate(); };
            menu.Items.Add(item);
        }
        menu.Show(this, PointToClient(Cursor.Position));
    }

    /// <summary>
    /// Shows the serialized current profile in a read-only monospace dialog, or the log folder when
    /// no profile is loaded.
    /// </summary>
    private void Diagnostics() {
        string text = session.Profile == null ? "No current analysis. Logs: " + Log.DirectoryPath : Profiles.Serialize(session.Profile);
        using var form = new Form { Text = "DropFlip • Advanced diagnostics", Size = new Size(900, 690), StartPosition = FormStartPosition.CenterParent, BackColor = Design.Ink, ForeColor = Design.White };
        form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = Design.Ink, ForeColor = Design.White, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 11), Text = text });
        form.ShowDialog(this);
    }

    /// <summary>
    /// Shows a modal about box with the shortcut list.
    /// </summary>
    private void Settings() {
        using var form = new Form { Text = "DropFlip • Settings & about", Size = new Size(570, 350), StartPosition = FormStartPosition.CenterParent, BackColor = Design.Ink, ForeColor = Design.White };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(25), Font = new Font("Segoe UI", 12), Text = "DropFlip 0.4 • Handover reconciliation\n\nInspect and audition authored FMOD events, then configure their Spatial handling. Original source audio is preserved.\n\nEvent Preview uses the default Windows output. Open in Spatial creates an isolated handoff and never overwrites your existing CalvaTo settings.\n\nCtrl+O: Open   Ctrl+S: Save   Ctrl+Shift+S: Save As" });
        form.ShowDialog(this);
    }

    /// <summary>
    /// Tracks the pointer in design units. A map drag or slider drag takes the move first;
    /// otherwise it updates the cursor and repaints so button hover follows the mouse.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        pointer = new PointF(e.X / S, e.Y / V);
        if (dragObject is not null) MoveMapObject(pointer);
        else if (activePreviewSlider is not null) { SetPreviewValue(activePreviewSlider, pointer.X); }
        else { Cursor = hits.Any(h => h.Rect.Contains(pointer)) || previewHits.Any(h => h.Rect.Contains(pointer)) ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    /// <summary>
    /// Starts a map drag on the preview view, or a slider drag on a slider track, capturing the
    /// mouse so moves and the release arrive even outside the form. Ordinary buttons act on
    /// mouse-up instead.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e); Focus();
        pointer = new PointF(e.X / S, e.Y / V);
        if (e.Button == MouseButtons.Left) {
            if (view == "preview" && BeginMapDrag(pointer)) return;
            // LastOrDefault picks the most recently drawn slider when tracks overlap, matching the
            // click rule for hits.
            var hit = previewHits.LastOrDefault(x => x.Rect.Contains(pointer));
            if (hit != null) { activePreviewSlider = hit; Capture = true; SetPreviewValue(hit, pointer.X); return; }
        }
    }

    /// <summary>
    /// Ending a map drag saves the recovery session; ending a slider drag just releases capture.
    /// Otherwise a left release runs the last-drawn hit under the pointer, so the top-most of
    /// overlapping regions wins.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (dragObject is not null) { dragObject = null; Capture = false; RememberSession(); return; }
        if (activePreviewSlider is not null) { activePreviewSlider = null; Capture = false; return; }
        if (e.Button == MouseButtons.Left) { pointer = new PointF(e.X / S, e.Y / V); hits.LastOrDefault(x => x.Rect.Contains(pointer))?.Action(); }
    }

    /// <summary>
    /// Scrolls two rows per wheel notch on the event and configure tables; the draw methods clamp
    /// the upper end.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (view is "events" or "configure" && session.Profile is not null) { offset = Math.Max(0, offset + (e.Delta < 0 ? 2 : -2)); Invalidate(); }
    }

    /// <summary>
    /// Handles the shortcuts before the focused control sees them. Dev mode swallows Open, Save and
    /// Save As, and its Escape cancels a scan or closes the window instead of going home.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (devMode && keyData is (Keys.Control | Keys.O) or (Keys.Control | Keys.S) or (Keys.Control | Keys.Shift | Keys.S)) return true;
        if (devMode && keyData == Keys.Escape) { if (busy) scanCancel?.Cancel(); else Close(); return true; }
        if (keyData == (Keys.Control | Keys.O)) { Open(); return true; }
        if (keyData == (Keys.Control | Keys.S)) { Save(); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.S)) { Save(true); return true; }
        if (keyData == Keys.Escape) { if (busy) scanCancel?.Cancel(); else { view = "home"; Invalidate(); } return true; }
        // Tab cycles through hits from the last paint; Math.Max avoids taking a remainder by zero
        // when nothing is clickable. The text boxes keep Tab and Enter while they have focus.
        if (!pathBox.Focused && !searchBox.Focused && keyData == Keys.Tab) { focusIndex = (focusIndex + 1) % Math.Max(1, hits.Count); Invalidate(); return true; }
        // Enter runs the focused hit's action directly, as a click would.
        if (!pathBox.Focused && !searchBox.Focused && keyData == Keys.Enter && focusIndex >= 0 && focusIndex < hits.Count) { hits[focusIndex].Action(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Gives the borderless window resizing and dragging: for WM_NCHITTEST (0x0084) in the normal
    /// state, a 6-pixel band at the edges and corners returns the standard resize hit-test codes,
    /// the top strip between the brand block and the window buttons returns the caption code 2 so
    /// it drags the window, and everything else returns the client code 1.
    /// </summary>
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        if (m.Msg == 0x0084 && WindowState == FormWindowState.Normal) {
            // The screen coordinates are packed as signed 16-bit halves of LParam; the short casts
            // keep negative values from monitors left of or above the primary screen.
            var p = PointToClient(new Point((short)((long)m.LParam & 0xffff), (short)((long)m.LParam >> 16)));
            const int b = 6; bool l = p.X < b, r = p.X > Width - b, t = p.Y < b, btm = p.Y > Height - b;
            m.Result = (IntPtr)(t ? (l ? 13 : r ? 14 : 12) : btm ? (l ? 16 : r ? 17 : 15) : l ? 10 : r ? 11 : p.Y < 55 * S && p.X > 225 * S && p.X < 1360 * S ? 2 : 1);
        }
    }

    /// <summary>
    /// Stops the timer before releasing the player so no Tick can update a disposed player, then
    /// releases the menus, images, tooltip and any cancellation source.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) { previewTimer.Stop(); previewTimer.Dispose(); previewPlayer.Dispose(); foreach (var menu in menus.ToArray()) menu.Dispose(); menus.Clear(); photo?.Dispose(); approvedArtwork?.Dispose(); tooltip.Dispose(); scanCancel?.Dispose(); }
        base.Dispose(disposing);
    }
    private readonly ToolTip tooltip = new();

    /// <summary>
    /// Opens a modal table of the selected event's probed parameters; selecting a row shows that
    /// parameter's full record as JSON using the shared serializer options.
    /// </summary>
    private void ShowSemantics() {
        if (selected is null) return;
        float dpi = this.ScreenDpi / 96f;
        using var form = new Form { Text = "DropFlip · " + selected.Name + " · parameter evidence", BackColor = Design.Ink, ForeColor = Design.White, StartPosition = FormStartPosition.CenterParent, Size = new Size((int)(1060 * dpi), (int)(740 * dpi)), MinimumSize = new Size((int)(760 * dpi), (int)(500 * dpi)) };
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(20) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 75 * dpi));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = selected.Name + " · " + selected.Id + "\nObserved means measured offline. Physical meaning remains unknown unless established by evidence.", Font = new Font("Segoe UI", 12), ForeColor = Design.Yellow }, 0, 0);
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BackColor = Design.Field, ForeColor = Design.White, Font = new Font("Segoe UI", 11) };
        foreach (var (name, width) in new[] { ("Parameter", 170), ("Ownership", 115), ("Range / default", 190), ("Confidence", 100), ("Trials", 60), ("Meaning", 310) }) list.Columns.Add(name, (int)(width * dpi));
        // Ownership reads Game for game-controlled parameters, Automatic for automatic or
        // read-only ones, and Event otherwise; each row keeps its semantic object in Tag for the
        // JSON view.
        foreach (var semantic in selected.Semantics) list.Items.Add(new ListViewItem(new[] { semantic.ParameterName, semantic.GameControlled ? "Game" : semantic.AutomaticOrReadOnly ? "Automatic" : "Event", $"{semantic.Min}…{semantic.Max} / {semantic.Default}", semantic.Confidence, semantic.Observations.Count.ToString(), semantic.InferredSemantics }) { Tag = semantic });
        var json = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = Design.Ink, ForeColor = Design.White, Font = new Font("Consolas", 10), Text = selected.Semantics.Count == 0 ? "No deep analysis report yet. Choose Deep Audio Analysis in Advanced to collect evidence. This optional test takes several minutes; preview and profile creation do not require it." : "Select a parameter to inspect every result code, readback, playback state and measurement." };
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItems.Count > 0) json.Text = JsonSerializer.Serialize(list.SelectedItems[0].Tag, Profiles.Json); };
        panel.Controls.Add(list, 0, 1);
        panel.Controls.Add(json, 0, 2);
        form.Controls.Add(panel);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Draws the sidebar, title bar and window buttons shared by the home and preview views, with
    /// four mode entries whose clicks are ignored while busy.
    /// </summary>
    private void DrawSimpleShell(Graphics g) {
        Design.Box(g, new RectangleF(0, 0, 258, H), Design.Ink, radius: 0);
        Design.Box(g, new RectangleF(0, 0, 258, 87), Design.Yellow, radius: 0);
        Design.Text(g, "DropFlip", new RectangleF(23, 0, 232, 64), 49, Design.Ink, true);
        Design.Text(g, "F O R  A S S E T T O  C O R S A", new RectangleF(29, 60, 217, 23), 12, Design.Ink, true);
        Design.LineAt(g, 258, 0, 258, H); Design.LineAt(g, 258, 57, 1536, 57);
        string[] modes = { "Home", "Preview", "Create Profile", "Advanced" };
        string[] labels = { "Drop a car and go", "Hear it in your space", "Build for CalvaTo", "Full control (Pro Dev)" };
        string[] icons = { "car", "play", "profile", "sliders" };
        for (int i = 0; i < 4; i++) {
            // Only Home and Preview can be highlighted; the other two modes run actions instead of
            // switching to a highlighted view.
            int n = i; float y = 110 + i * 101; bool selected = (view == "home" && i == 0) || (view == "preview" && i == 1);
            if (selected) Design.Box(g, new RectangleF(6, y, 245, 87), Design.Yellow, radius: 12);
            var color = selected ? Design.Ink : Design.White;
            Design.Icon(g, icons[i], 29, y + 27, 32, color);
            Design.Text(g, modes[i], new RectangleF(85, y + 12, 166, 35), 22, color, true);
            Design.Text(g, labels[i], new RectangleF(85, y + 47, 166, 29), 15, color);
            Add(new RectangleF(7, y, 243, 87), modes[i], () => {
                if (busy) return;
                // Create Profile here saves the profile, and Advanced switches to the full event
                // table.
                if (n == 0) view = "home"; else if (n == 1) EnterPreview(); else if (n == 2) Save(); else view = "events";
                Invalidate();
            });
        }
        // Seven bars form a peak: height is 12 + (3 − |i − 3|) × 12, so 12 at the ends and 48 at
        // the middle bar.
        for (int i = 0; i < 7; i++) { float h = 12 + (3 - Math.Abs(i - 3)) * 12; Design.Box(g, new RectangleF(26 + i * 9, H - 89 - h / 2, 5, h), Design.Yellow, radius: 2); }
        Design.Text(g, "CalvaTo", new RectangleF(94, H - 125, 163, 57), 32, Design.White, true);
        Design.Text(g, "S P A T I A L  A U D I O  E N G I N E", new RectangleF(98, H - 73, 146, 20), 8, Design.White, true);
        Button(g, new RectangleF(1370, 9, 42, 36), "−", () => WindowState = FormWindowState.Minimized, false, true, 25);
        Button(g, new RectangleF(1422, 9, 42, 36), "□", () => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized, false, true, 23);
        Button(g, new RectangleF(1474, 9, 42, 36), "×", Close, false, true, 26);
    }

    /// <summary>
    /// Draws the hero text, the drop area with its choose or cancel button, the car summary with a
    /// readiness card, and three action tiles.
    /// </summary>
    private void DrawHome(Graphics g) {
        var p = session.Profile;
        var artworkPath = Path.Combine(AppContext.BaseDirectory, "Assets", "approved-home.png");
        // The artwork is loaded once and copied into a Bitmap so the file can be released; a
        // missing file just leaves the area plain.
        if (approvedArtwork is null && File.Exists(artworkPath)) { using var loaded = Image.FromFile(artworkPath); approvedArtwork = new Bitmap(loaded); }
        if (approvedArtwork is not null) {
            // Only a 760×245 crop of the source image is drawn, stretched into the 916×300 target,
            // and a fade to the background colour blends its left edge.
            g.DrawImage(approvedArtwork, new RectangleF(620, 58, 916, 300), new RectangleF(650, 58, 760, 245), GraphicsUnit.Pixel);
            using var fade = new LinearGradientBrush(new RectangleF(619, 58, 580, 300), Design.Ink, Color.Transparent, 0f);
            g.FillRectangle(fade, 619, 58, 580, 300);
        }
        Design.Text(g, "Drop in a car", new RectangleF(306, 105, 640, 86), 64, Design.White, true);
        Design.Text(g, "and let DropFlip do the rest.", new RectangleF(308, 190, 670, 54), 31, Color.FromArgb(192, 195, 210));
        Add(new RectangleF(1410, 71, 110, 35), "Settings", Settings);
        Design.Text(g, "⚙ Settings", new RectangleF(1410, 71, 110, 35), 16);

        // Fixed workflow layout. The drop target and analysis panel must remain the
        // same size and position in every phase; only their status text changes.
        float analysisBottom = H - 174;
        // The drop area keeps its position and size whether idle or busy. At H = 1024,
        // analysisBottom is 850, so it is 611 × 454 units.
        var drop = new RectangleF(302, 376, 611, analysisBottom - 396);
        Design.Box(g, drop, Color.FromArgb(10, 16, 15), Design.Line, 20);
        var dashed = new RectangleF(drop.X + 30, drop.Y + 28, drop.Width - 60, drop.Height - 85);
        using (var pen = new Pen(Color.FromArgb(165, 171, 192), 1.6f) { DashStyle = DashStyle.Dash })
        using (var path = Design.Round(dashed, 14)) g.DrawPath(pen, path);
        float y = dashed.Y + 65;
        if (busy) {
            Design.Text(g, "ANALYSING YOUR CAR", new RectangleF(dashed.X + 10, dashed.Y + 25, dashed.Width - 20, 47), 29, Design.White, true, StringAlignment.Center);
            Design.Text(g, status, new RectangleF(dashed.X + 20, dashed.Y + 80, dashed.Width - 40, 58), 18, Design.Muted, false, StringAlignment.Center);
            DrawAnalysisProgress(g, new RectangleF(dashed.X + 35, dashed.Y + 151, dashed.Width - 70, 14));
        }
        else {
            Design.Icon(g, "upload", 551, y - 7, 112, Color.FromArgb(182, 186, 205));
            Design.Text(g, "DROP ASSETTO CAR HERE", new RectangleF(dashed.X + 10, y + 100, dashed.Width - 20, 47), 31, Design.White, true, StringAlignment.Center);
            Design.Text(g, "or choose a car from your installed content", new RectangleF(dashed.X + 20, y + 149, dashed.Width - 40, 51), 20, Design.Muted, false, StringAlignment.Center);
        }
        // The same button cancels a running analysis or opens the folder picker.
        Button(g, new RectangleF(dashed.X + 61, dashed.Bottom - 104, dashed.Width - 122, 70), busy ? "CANCEL ANALYSIS" : "CHOOSE CAR", () => { if (busy) scanCancel?.Cancel(); else Choose(); }, true, true, 24);
        Design.Text(g, "Assetto Corsa car folder or sfx folder", new RectangleF(drop.X + 20, drop.Bottom - 43, drop.Width - 40, 29), 16, Design.Muted, false, StringAlignment.Center);

        var analysis = new RectangleF(953, 305, 558, analysisBottom - 305);
        Design.Box(g, analysis, Design.Ink, Design.Line, 17);
        if (photo != null) g.DrawImage(photo, new RectangleF(975, 322, 218, 115));
        else { Design.Box(g, new RectangleF(975, 322, 218, 115), Design.Field, Design.Line, 9); Design.Icon(g, "car", 1061, 355, 46, Design.Muted); }
        Design.Text(g, p?.Name ?? "Your next car", new RectangleF(1221, 327, 268, 64), p?.Name.Length > 18 ? 25 : 33, Design.White, true);
        Design.Text(g, p is null ? "Choose a car to begin" : string.IsNullOrEmpty(p.Author) ? "Assetto Corsa" : "by " + p.Author, new RectangleF(1223, 393, 264, 36), 18, Design.Muted);
        var values = p == null ? new[] { "Discover your car’s sounds", "Position the sounds you choose", "Keep wheel anchors grounded", "Preserve the complete mix" } : new[] { $"{p.Events.Count} sounds found", $"{p.Events.Count(e => e.Role == SoundRole.MovableSpatial)} sounds can be positioned in Spatial", $"{p.Events.Count(e => e.Role == SoundRole.AutomaticPositional)} wheel/ground candidates", $"{p.Events.Count(e => e.Role == SoundRole.SharedDefault)} sounds remain in the normal mix" };
        var labels = new[] { "Original sound inventory", "Recommended for CalvaTo", "Shared fallback until live routing is verified", "Unknown sounds are always preserved" };
        for (int i = 0; i < 4; i++) {
            float offset = i * 64;
            Design.Icon(g, i == 0 ? "profile" : i == 1 ? "sliders" : i == 2 ? "car" : "play", 982, offset + 450 + 5, 29, i == 1 ? Design.Yellow : Design.White);
            Design.Text(g, values[i], new RectangleF(1037, offset + 450, 450, 32), 20, i == 2 ? Green : (i == 1 ? Design.Yellow : Design.White), true);
            Design.Text(g, labels[i], new RectangleF(1038, offset + 481, 443, 27), 15, Design.Muted);
        }
        // Ready requires a profile the session allows a profile to be created from, a state other
        // than LowConfidence, and no running scan.
        var ready = p is not null && session.CanCreate && session.State != WorkflowState.LowConfidence && !busy;
        var card = new RectangleF(975, analysis.Bottom - 124, 514, 110);
        Design.Box(g, card, Color.FromArgb(8, 23, 12), ready ? Green : Design.Line, 12);
        Design.Text(g, ready ? "✓" : "○", new RectangleF(989, card.Y + 11, 50, 61), 42, ready ? Green : Design.Muted, true);
        Design.Text(g, busy ? "Analysing…" : p is null ? "Ready when you are" : ready ? "Scanned · ready to edit" : "Review needed", new RectangleF(1048, card.Y + 4, 426, 42), 25, ready ? Green : Design.White, true);
        Design.Text(g, ready ? "Preview and profile creation are available.\nFive-stem live compatibility is not yet verified." : busy ? "Inspecting the original sound package safely." : p is null ? "Drop a car to discover its sound and build\nyour own Spatial profile." : "Open Advanced to review unresolved evidence.\nAll discovered sounds are retained.", new RectangleF(1048, card.Y + 48, 425, 57), 17, Design.Muted);

        float bottom = H - 164;
        string[] actions = { "PREVIEW SPATIAL", "CREATE PROFILE", "ADVANCED / PRO DEV" };
        string[] subtitles = { "Hear the suggested sounds\nand shape your layout", "Use DropFlip’s recommendations\nand build your car profile", "View and edit all events,\nparameters and spatial settings" };
        for (int i = 0; i < 3; i++) {
            int action = i; var r = new RectangleF(278 + i * 413, bottom, 399, 121);
            Design.Box(g, r, Design.Ink, i < 2 ? Design.Yellow : Design.Line, 10);
            using (var b = new SolidBrush(Design.Yellow)) g.FillEllipse(b, r.X + 24, r.Y + 20, 75, 75);
            Design.Icon(g, i == 0 ? "play" : i == 1 ? "profile" : "sliders", r.X + 48, r.Y + 42, 30, Design.Ink);
            Design.Text(g, actions[i], new RectangleF(r.X + 125, r.Y + 20, 260, 31), 20, i < 2 ? Design.Yellow : Design.White, true);
            Design.Text(g, subtitles[i], new RectangleF(r.X + 125, r.Y + 57, 263, 53), 16, Design.Muted);
            // Advanced is clickable whenever not busy, Preview needs a profile, and Create Profile
            // also needs the ready state; tiles without a hit are still drawn.
            if (!busy && (i == 2 || (p is not null && (i != 1 || ready)))) {
                Add(r, actions[i], () => { if (action == 0) EnterPreview(); else if (action == 1) Save(); else { view = "events"; Invalidate(); } });
            }
        }
        if (session.Error is not null) Design.Text(g, session.Error, new RectangleF(307, 268, 622, 89), 17, Color.Salmon, true);
    }

    /// <summary>
    /// Prepares the session for preview, shows the map and selects the first movable event when
    /// there is one, leaving the selection unchanged otherwise.
    /// </summary>
    private void EnterPreview() {
        if (session.Profile is null) return;
        session.ConfigurePreview(); view = "preview";
        var automatic = session.Profile.Events.FirstOrDefault(x => x.Role == SoundRole.MovableSpatial);
        if (automatic != null) SelectEvent(automatic);
        Invalidate();
    }

    /// <summary>
    /// Converts car metres to design units at 95 units per metre around (687, 550), with Y pointing
    /// up: (1, 1) maps to (782, 455).
    /// </summary>
    private PointF MapPoint(double x, double y) => new(687 + (float)x * 95, 550 - (float)y * 95);
    /// <summary>
    /// Draws a 7×7 grid of one-metre lines, a car outline, the geometry's wheel anchors and a
    /// draggable dot for each movable event, plus a card for editing the selected event.
    /// </summary>
    private void DrawSpatialMap(Graphics g) {
        var p = session.Profile!; mapObjects.Clear();
        Design.Text(g, "Preview Spatial", new RectangleF(304, 82, 800, 64), 45, Design.White, true);
        Design.Text(g, "Drag a sound to place it. Wheel anchors stay fixed to the car.", new RectangleF(306, 151, 1100, 41), 23, Design.Muted);
        var map = new RectangleF(304, 217, 767, H - 350); Design.Box(g, map, Design.Card, Design.Line, 15);
        for (int i = -3; i <= 3; i++) { var a = MapPoint(i, -3); var b = MapPoint(i, 3); Design.LineAt(g, a.X, a.Y, b.X, b.Y, Design.Field); a = MapPoint(-3, i); b = MapPoint(3, i); Design.LineAt(g, a.X, a.Y, b.X, b.Y, Design.Field); }
        Design.Box(g, new RectangleF(625, 375, 124, 329), Color.FromArgb(33, 44, 39), Design.Muted, 38);
        Design.Box(g, new RectangleF(639, 429, 96, 72), Design.Ink, Design.Line, 15); Design.Box(g, new RectangleF(639, 573, 96, 73), Design.Ink, Design.Line, 15);
        Design.Text(g, "FRONT ↑", new RectangleF(601, 316, 177, 40), 19, Design.Muted, true, StringAlignment.Center);
        foreach (var a in p.Geometry.Anchors()) { var c = MapPoint(a.X, a.Y); Design.Box(g, new RectangleF(c.X - 19, c.Y - 22, 38, 44), Design.Ink, Green, 5); Design.Text(g, a.Id, new RectangleF(c.X - 21, c.Y - 19, 42, 38), 16, Green, true, StringAlignment.Center); }
        foreach (var ev in p.Events.Where(x => x.Role == SoundRole.MovableSpatial)) {
            var c = MapPoint(ev.X, ev.Y);
            // Dots are pinned 25 units inside the map frame so a position far outside the grid
            // remains visible and draggable.
            c.X = Math.Clamp(c.X, map.Left + 25, map.Right - 25); c.Y = Math.Clamp(c.Y, map.Top + 25, map.Bottom - 25);
            using (var b = new SolidBrush(ev == selected ? Design.White : Design.Yellow)) g.FillEllipse(b, c.X - 13, c.Y - 13, 26, 26);
            Design.Text(g, ev.Name, new RectangleF(c.X + 18, c.Y - 17, 162, 34), 15, ev == selected ? Design.White : Design.Yellow, true);
            mapObjects.Add((new RectangleF(c.X - 20, c.Y - 20, 40, 40), ev));
        }
        var selectedCard = new RectangleF(1093, 218, 417, H - 351); Design.Box(g, selectedCard, Design.Ink, Design.Line, 12);
        Design.Text(g, selected?.Name ?? "Select a sound", new RectangleF(1114, 235, 375, 51), 28, Design.Yellow, true);
        if (selected != null) {
            Design.Text(g, $"X  {selected.X:0.00} m    Y  {selected.Y:0.00} m\nZ  {selected.Z:0.00} m    Level  {selected.LevelDb:0.0} dB", new RectangleF(1116, 303, 373, 91), 23, Design.White);
            // The Z buttons step height by 0.1 m through the session and leave X, Y and level
            // unchanged.
            Button(g, new RectangleF(1117, 413, 170, 49), "Lower Z", () => session.Edit(selected, selected.X, selected.Y, selected.Z - .1, selected.LevelDb), false, true, 19);
            Button(g, new RectangleF(1301, 413, 183, 49), "Raise Z", () => session.Edit(selected, selected.X, selected.Y, selected.Z + .1, selected.LevelDb), false, true, 19);
            Button(g, new RectangleF(1117, 480, 170, 49), "Audition", StartPreview, true, selected.Resolved, 19);
            Button(g, new RectangleF(1301, 480, 183, 49), "Stop", StopPreview, false, true, 19);
            Design.Text(g, "Audition plays the original event through the default Windows output. Physical speaker positioning is verified in CalvaTo Spatial.", new RectangleF(1118, 550, 366, 114), 19, Design.Muted);
            Button(g, new RectangleF(1117, 692, 368, 49), "Parameters & evidence", () => { view = "events"; Invalidate(); }, false, true, 18);
        }
        Design.Text(g, "FL / FR / RL / RR • logical ground anchors • Z −0.35 m", new RectangleF(331, H - 188, 716, 37), 18, Green, false, StringAlignment.Center);
        Button(g, new RectangleF(305, H - 104, 210, 57), "← Home", () => { StopPreview(); view = "home"; Invalidate(); }, false, true, 20);
        // Create Profile saves the profile and is enabled only when the session allows creation.
        Button(g, new RectangleF(1182, H - 104, 325, 57), "Create Profile →", () => Save(), true, session.CanCreate, 21);
    }

    /// <summary>
    /// Returns true and starts a drag when the point is on a dot, selecting its event; the default
    /// tuple from LastOrDefault has a null Event, which means no dot was hit.
    /// </summary>
    private bool BeginMapDrag(PointF point) {
        var hit = mapObjects.LastOrDefault(x => x.Rect.Contains(point));
        if (hit.Event is null) return false;
        SelectEvent(hit.Event); dragObject = hit.Event; Capture = true; return true;
    }
    /// <summary>
    /// Inverts MapPoint and clamps to ±3.6 m across and ±3 m front to back: a pointer at (782, 455)
    /// sets X = 1 and Y = 1, keeping Z and level.
    /// </summary>
    private void MoveMapObject(PointF point) {
        if (dragObject is null) return;
        session.Edit(dragObject, Math.Clamp((point.X - 687) / 95.0, -3.6, 3.6), Math.Clamp((550 - point.Y) / 95.0, -3, 3), dragObject.Z, dragObject.LevelDb);
    }

    /// <summary>
    /// Writes the current profile to session/last.dropflip.json in the application directory, after
    /// SourceProtection.EnsureOutput checks the target folder; failures are only logged so scanning
    /// and dragging are never interrupted.
    /// </summary>
    private void RememberSession() {
        if (session.Profile is null) return;
        try {
            var directory = Path.Combine(AppContext.BaseDirectory, "session");
            SourceProtection.EnsureOutput(session.Profile, directory);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "last.dropflip.json");
            Profiles.Save(session.Profile, path);
        } catch (Exception ex) { Log.Write("session.save", ex.Message); }
    }

    /// <summary>
    /// Reopens the automatic recovery file at startup when it exists; otherwise the form stays on
    /// its empty state.
    /// </summary>
    private void RestoreSession() {
        var path = Path.Combine(AppContext.BaseDirectory, "session", "last.dropflip.json");
        if (!File.Exists(path)) return;
        LoadSavedProfile(path, true);
    }

    /// <summary>
    /// Loads a profile file through the session, marking it as a recovery load when asked, then
    /// sets the path box, the first event and the car photo; any failure becomes the status text.
    /// </summary>
    private void LoadSavedProfile(string path, bool recovery = false) {
        try {
            session.LoadProfile(path, recovery);
            var profile = session.Profile!;
            pathBox.Text = profile.Source; selected = profile.Events.FirstOrDefault();
            if (profile.ImagePath != null && File.Exists(profile.ImagePath)) {
                using var image = Image.FromFile(profile.ImagePath);
                photo = new Bitmap(image);
            }
            status = "Previous session restored. Rescan to check for changed source banks.";
        } catch (Exception ex) { status = "Previous session could not be restored: " + ex.Message; }
    }
}

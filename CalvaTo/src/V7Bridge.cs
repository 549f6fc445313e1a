/*
 * Drives a WinForms MainForm from a WebView2 page that stands in front of it. The form's private
 * controls and labels are read by reflection and watched. Their changes start a short coalescing
 * timer, and a 100 ms poll also runs. Both end in Push, which serialises Snapshot to JSON and
 * posts it only when it differs from the last one sent, or when forced. Page messages are noted on
 * arrival for sequence ordering, then handled on the UI thread, where they are checked and applied
 * to the form's controls. The same class also runs the mini player window (style bits, shape,
 * saved position, automatic entry), the resize snapshot, and the source delay, muted source and
 * rear stereo modes. Nothing is posted until the page's first hello sets pageReady.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalvaTo;

/// Runs a real MainForm behind the V7 page. The form keeps every behaviour
/// and the page is a new skin owned by V7Shell.
internal sealed partial class V7Bridge
{
    /// <summary>
    /// The form whose behaviour is kept; every control and field it owns is reached through
    /// reflection on its private fields.
    /// </summary>
    private readonly MainForm form;
    internal readonly WebView2 Web;
    /// <summary>
    /// Keyed by the form's field name; these names are exactly the ids the page uses in its
    /// messages and finds in the snapshot.
    /// </summary>
    private readonly Dictionary<string, Control> controls = [];
    private readonly Dictionary<string, Label> labels = [];
    private readonly Label[] rowLabels;
    private readonly Label statusDot;
    /// <summary>
    /// One-shot 15 ms timer: Changed starts it only when it is idle, and its tick stops it before
    /// pushing, so a burst of control events inside 15 ms produces a single snapshot.
    /// </summary>
    private readonly System.Windows.Forms.Timer coalesce = new() { Interval = 15 };
    /// <summary>
    /// Keyed "op:id" and bumped for every message that parses, whether it is later handled,
    /// superseded or rejected.
    /// </summary>
    internal readonly Dictionary<string, int> OpCounts = [];
    /// <summary>
    /// An unforced push every 100 ms. It posts only when the JSON differs, so it carries state that
    /// raises no watched event, such as the status lamp colour or whether the router runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 100 };
    private readonly string userDataFolder;
    /// <summary>
    /// JSON of the last snapshot posted; an unforced Push that would send the same string sends
    /// nothing.
    /// </summary>
    private string lastSent = "";
    /// <summary>
    /// Set by the page's hello. Until then Push is silent, and neither the resize snapshot nor
    /// automatic mini entry will start.
    /// </summary>
    private bool pageReady;
    /// <summary>
    /// A near-black panel kept above the page until the page reports "shown", the 1.5 s limit
    /// passes, or the WebView fails to start; null once removed.
    /// </summary>
    private Panel cover;
    private readonly System.Windows.Forms.Timer coverLimit = new() { Interval = 1500 };
    /// <summary>
    /// Every external open in this class ends here, and the delegate can be swapped.
    /// </summary>
    internal Action<string> OpenExternal = uri =>
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    /// <summary>
    /// Awaited once the WebView is configured and before the first navigation; an exception from it
    /// lands in StartAsync's fallback.
    /// </summary>
    internal Func<CoreWebView2, Task> BeforeNavigate;
    internal bool SilentPage;
    internal bool CoalesceRunningForTest => coalesce.Enabled;
    internal int MessagesHandled;
    internal int MessagesRejected;
    /// <summary>
    /// A set that is superseded counts only here, not as rejected. A "shown" message is counted in
    /// none of the three.
    /// </summary>
    internal int MessagesSuperseded;
    /// <summary>
    /// True on the first hello, false when the WebView cannot start. Continuations run
    /// asynchronously, so awaiting code does not run inside Handle or StartAsync.
    /// </summary>
    internal TaskCompletionSource<bool> PageReady { get; } = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The highest seq per control id seen on arrival, before the queued Handle runs, so a queued
    /// older set can tell that a newer one is already waiting.
    /// </summary>
    private readonly Dictionary<string, long> newestSeq = [];
    /// <summary>
    /// The highest seq per control id that Handle has processed, superseded ones included; it is
    /// sent to the page under "acks".
    /// </summary>
    private readonly Dictionary<string, long> acks = [];

    /// <summary>
    /// Runs inside WebMessageReceived, ahead of the Handle call queued with BeginInvoke. Example:
    /// sets for "frontDelay" with seq 4 and 5 arrive back to back, so newestSeq becomes 5 before
    /// either is handled; Handle then drops seq 4 and applies seq 5.
    /// </summary>
    private void NoteArrival(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var op = root.TryGetProperty("op", out var c) ? c.GetString() ?? "" : "";
            // A hello means the page has restarted its numbering, so old sequence numbers must not
            // outrank new ones.
            if (op == "hello")
            {
                newestSeq.Clear();
                acks.Clear();
            }
            else if (op == "set" && root.TryGetProperty("id", out var id) && id.GetString()
                     is string control && Seq(root) is long seq)
                newestSeq[control] = Math.Max(seq,
                    newestSeq.GetValueOrDefault(control));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null when seq is missing, is not a number, or does not fit in a long; a value such as 1.5
    /// fails TryGetInt64 and gives null.
    /// </summary>
    private static long? Seq(JsonElement m) =>
        m.TryGetProperty("seq", out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var seq)
            ? seq
            : null;
    /// <summary>
    /// The PNG of the page taken when a drag-resize begins, and the picture box that shows it while
    /// the real page stays at its old size.
    /// </summary>
    private Bitmap shotImage;
    private PictureBox dragShot;
    private Size dragStartSize;
    /// <summary>
    /// How long the picture stays in front after sizing ends, which gives the re-docked page time
    /// to lay out again.
    /// </summary>
    private readonly System.Windows.Forms.Timer dragShotEnd = new() { Interval = 300 };
    internal int DragShotsShown;

    internal const string GuideWebUrl = "https://vendor.example/assets/calvato-user-guide.pdf";

    /// <summary>
    /// Window state saved on entering the mini player and put back on leaving it. fullBounds being
    /// non-null is what makes MiniOn true.
    /// </summary>
    private Rectangle? fullBounds;
    private FormWindowState fullState;
    private bool fullTopMost;
    private Size fullMinimum;
    private FormBorderStyle fullBorder;
    /// <summary>
    /// Height over width for the portrait mini shape. It starts at 460/660 ≈ 0.697 and is replaced
    /// only by portrait miniSize messages.
    /// </summary>
    private double tallMiniK;
    /// <summary>
    /// 0.5625 is 9/16. WideOn and WideOff form a band: a width/height ratio of 1.62 or more turns
    /// wide on, and once wide it holds down to just above 1.48.
    /// </summary>
    internal const double WideMiniK = 0.5625;
    internal const double WideOn = 1.62;
    internal const double WideOff = 1.48;
    /// <summary>
    /// Client size when a page grip drag began; each resizeBy dx and dy is applied to this, not to
    /// the current size.
    /// </summary>
    private Size resizeStart;

    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_NOACTIVATE = 0x08000000L;
    private const int GWL_STYLE = -16;
    private const long WS_MAXIMIZEBOX = 0x00010000L;
    /// <summary>
    /// Whether the style had a maximize box before mini removed it, so leaving mini can restore it.
    /// </summary>
    private bool hadMaximizeBox;
    /// <summary>
    /// Same values as WS_EX_NOACTIVATE and WS_MAXIMIZEBOX, exposed outside the class.
    /// </summary>
    internal const long NoActivateBit = 0x08000000L;
    internal const long MaximizeBoxBit = 0x00010000L;

    /// <summary>
    /// The last panel size the page reported through miniSize; when set, it fixes the mini client
    /// aspect.
    /// </summary>
    private SizeF? miniPanel;
    /// <summary>
    /// Saved mini position and client width; the height slot is always 0 and is never read.
    /// </summary>
    private Rectangle? savedMini;
    private bool savedMiniLoaded;
    /// <summary>
    /// When true, the one-second check may switch to the mini player on its own.
    /// </summary>
    internal bool AutoMini;
    private readonly System.Windows.Forms.Timer autoMiniCheck;
    internal int AutoMiniCount;

    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// Subclasses the form's window once a handle exists, so mini and no-activate rules apply to
    /// raw window messages.
    /// </summary>
    private readonly WindowHook hook;

    /// <summary>
    /// Form settings taken just before muted source turns on, restored when it turns off; null
    /// otherwise.
    /// </summary>
    private (string Additional, int FifthLocation, int FifthLevel, bool FifthMuted, int FrontLocation)? beforeMuted;

    /// <summary>
    /// Called to run the one-time source delay setup with the owner window, device id, muted flag
    /// and requested ms; it returns true when setup completed.
    /// </summary>
    internal static Func<IWin32Window, string, bool, int, bool> SourceDelaySetupRequested;
    internal const string SetupUnavailableNote = "Source Delay needs a one-time setup on this output. Not available in this version yet.";
    internal const string WriteFailedNote = "Windows did not accept the new Source Delay.";
    /// <summary>
    /// Static and guarded by sdLock: the device and ms being set up while the setup callback runs,
    /// so the page can show that request meanwhile.
    /// </summary>
    private static (string DeviceId, int Ms)? sdPending;
    /// <summary>
    /// Bumped on every note, so the page can tell a repeated note from the one it has already
    /// shown.
    /// </summary>
    private static int sdNoteSeq;
    /// <summary>
    /// Source delay state cached for one second per source device and muted flag, because Snapshot
    /// runs on every push and poll.
    /// </summary>
    private Dictionary<string, object> sdCache;
    private long sdAt;
    private (string Device, bool Muted) sdFor;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(nint h, int i);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint h, int i, nint v);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint h);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint h, out RECT r);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint h, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint m, ref MONITORINFO i);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, StringBuilder s, int n);

    /// <summary>
    /// Puts the page over the form: every control the page mirrors is watched, the cover hides the
    /// classic screen until the page says it is shown, and the WebView starts. If it cannot start,
    /// StartAsync falls back to the classic screen.
    /// </summary>
    internal V7Bridge(MainForm form, string userDataFolder)
    {
        this.form = form;
        this.userDataFolder = userDataFolder;
        Web = new WebView2 { Dock = DockStyle.Fill };
        // Field throws MissingFieldException when a name is absent or of the wrong type, so a form
        // without the expected fields stops the constructor here.
        rowLabels = Field<Label[]>(form, "rowLabels");
        statusDot = Field<Label>(form, "statusDot");
        MiniOpacity = 1;
        tallMiniK = 460 / 660.0;
        foreach (var name in ControlFields)
        {
            controls[name] = Field<Control>(form, name);
            Watch(controls[name]);
        }
        foreach (var name in LabelFields)
        {
            labels[name] = Field<Label>(form, name);
            Watch(labels[name]);
        }
        // The tick stops the timer first, so a Changed raised during Push starts a new coalescing
        // window rather than being lost.
        coalesce.Tick += (_, _) => { coalesce.Stop(); Push(false); };
        poll.Tick += (_, _) => Push(false);
        coverLimit.Tick += (_, _) => RemoveCover();
        autoMiniCheck = new System.Windows.Forms.Timer { Interval = 1000 };
        autoMiniCheck.Tick += (_, _) => CheckAutoMini();
        autoMiniCheck.Start();
        hook = new WindowHook { Bridge = this };
        // The hook needs a window handle; if the form has none yet, it is attached when one is
        // created.
        if (form.IsHandleCreated) hook.AssignHandle(form.Handle);
        else form.HandleCreated += (_, _) => hook.AssignHandle(form.Handle);
        cover = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(3, 3, 3) };
        // Web is added before the cover and KeepOnTop then reorders them, so the cover sits above
        // the page and hides the classic controls underneath.
        form.Controls.Add(Web);
        form.Controls.Add(cover);
        KeepOnTop();
        coverLimit.Start();
        // Resize start takes a picture of the page, each resize step may swap the picture in, and
        // the end of sizing swaps the live page back.
        form.ResizeBegin += (_, _) => _ = BeginDragShot();
        form.Resize += (_, _) => MaybeEnterDragShot();
        form.SizingEnded += EndDragShot;
        form.DeferLayoutWhileSizing = true;
        // Sized and centred before StartAsync, so the page first lays out at its starting size.
        FitWindow();
        // Not awaited; StartAsync catches every failure itself and falls back to the classic
        // screen.
        _ = StartAsync();
    }

    /// <summary>SetMini keeps the full-size bounds exactly while the mini player is on.</summary>
    internal bool MiniOn => fullBounds.HasValue;

    /// <summary>
    /// Looks up a private instance field on owner's runtime type. A field that is missing, null or
    /// of another type throws rather than returning null.
    /// </summary>
    internal static T Field<T>(object owner, string name) where T : class =>
        owner.GetType()
            .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(owner) as T
        ?? throw new MissingFieldException(owner.GetType().Name, name);

    /// <summary>
    /// Like Field, but returns null when the field is missing, and the value is not cast.
    /// </summary>
    internal static object FieldValue(object owner, string name) =>
        owner.GetType()
            .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(owner);

    private void FitWindow()
    {
        // The client size comes from StartClientSize; the window is then centred in the working
        // area, with its top-left corner never placed left of or above that area.
        var area = Screen.FromControl(form).WorkingArea;
        var frame = form.Size - form.ClientSize;
        var scale = form.ScreenDpi / 96.0;
        form.ClientSize = StartClientSize(area.Size, frame, scale);
        form.Location = new Point(
            area.Left + Math.Max(0, (area.Width - form.Width) / 2),
            area.Top + Math.Max(0, (area.Height - form.Height) / 2));
    }

    /// Starts at 1350x1265 scaled for the display, shrunk to fit the working
    /// area while keeping the same aspect.
    internal static Size StartClientSize(Size workingArea, Size frame, double displayScale = 1)
    {
        // Example: a 1920x1040 working area, a 16x39 frame, scale 1. Height = min(1265, 1040-39-24
        // = 977) = 977; width = round(977*1350/1265) = 1043. This is under 1920-16-24 = 1880, so
        // the result is 1043x977.
        var height = Math.Min((int)Math.Round(1265 * displayScale), workingArea.Height - frame.Height - 24);
        var width = (int)Math.Round(height * 1350.0 / 1265.0);
        // Only when the aspect-kept width is too wide is the width capped to the area and the
        // height derived from it again.
        if (width > workingArea.Width - frame.Width - 24)
        {
            width = workingArea.Width - frame.Width - 24;
            height = (int)Math.Round(width * 1265.0 / 1350.0);
        }
        return new Size(width, height);
    }

    private void Watch(Control c)
    {
        // Every watched control reports text and enabled changes, plus its own value event, all
        // into the same coalescing call.
        EventHandler changed = (_, _) => Changed();
        switch (c)
        {
            case ComboBox b:
                b.SelectedIndexChanged += changed;
                break;
            case NumericUpDown n:
                n.ValueChanged += changed;
                break;
            case TrackBar t:
                t.ValueChanged += changed;
                break;
            case CheckBox ch:
                ch.CheckedChanged += changed;
                break;
            case RadioButton r:
                r.CheckedChanged += changed;
                break;
        }
        c.TextChanged += changed;
        c.EnabledChanged += changed;
    }

    /// One refresh per burst, not one per field. This is what the page
    /// handler asks when picking a device changes ten fields at once.
    private void Changed()
    {
        // A running timer is left alone, so the push happens 15 ms after the first change of a
        // burst, not after the last.
        if (!coalesce.Enabled)
            coalesce.Start();
    }

    private void KeepOnTop()
    {
        // Z-order from bottom to top: page, cover, resize picture.
        Web.BringToFront();
        cover?.BringToFront();
        dragShot?.BringToFront();
    }

    /// <summary>
    /// Runs at ResizeBegin. The capture is awaited, so sizing may already be over when it
    /// completes; the picture is kept only if the form is still sizing then.
    /// </summary>
    private async Task BeginDragShot()
    {
        dragStartSize = form.ClientSize;
        // The image from the previous drag is still on screen, so it is kept for this drag.
        if (dragShot != null)
            return;
        shotImage?.Dispose();
        shotImage = null;
        // No picture is taken in mini mode, before the page exists, or before its hello.
        if (MiniOn || Web.CoreWebView2 == null || !pageReady)
            return;
        try
        {
            using var ms = new MemoryStream();
            await Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            ms.Position = 0;
            // The decoded bitmap is copied so the kept image does not depend on the stream that is
            // disposed on leaving.
            using var shot = new Bitmap(ms);
            if (form.Sizing)
                shotImage = new Bitmap(shot);
        }
        catch
        {
            // A failed capture just means this drag shows the live page.
            shotImage = null;
        }
    }

    private void MaybeEnterDragShot()
    {
        // The picture is shown only once per drag, only with a captured image, and only after the
        // client size really differs from its size at drag start.
        if (dragShot != null || shotImage == null || !form.Sizing || MiniOn
            || form.ClientSize == dragStartSize)
            return;
        var bounds = Web.Bounds;
        // Undocking at the current bounds freezes the page at its old size, so it does not lay out
        // again on every resize step; the zoomed picture covers the change.
        Web.Dock = DockStyle.None;
        Web.Bounds = bounds;
        dragShot = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(3, 3, 3),
            Image = shotImage,
        };
        form.Controls.Add(dragShot);
        dragShot.BringToFront();
        // The cover, if still present, stays above the picture.
        cover?.BringToFront();
        DragShotsShown++;
    }

    private void EndDragShot()
    {
        // A drag that never showed the picture just drops any captured image.
        if (dragShot == null)
        {
            shotImage?.Dispose();
            shotImage = null;
            return;
        }
        // Re-docking lets the page lay out once at the final size while the picture stays in front
        // for the 300 ms timer.
        Web.Dock = DockStyle.Fill;
        dragShot.BringToFront();
        dragShotEnd.Stop();
        // Removing the handler before adding it keeps exactly one subscription however many drags
        // end.
        dragShotEnd.Tick -= DragShotEndTick;
        dragShotEnd.Tick += DragShotEndTick;
        dragShotEnd.Start();
    }

    private void DragShotEndTick(object s, EventArgs e)
    {
        dragShotEnd.Stop();
        // If a new drag has begun, the picture stays; BeginDragShot keeps it for that drag, and
        // the next sizing end restarts this timer.
        if (form.Sizing)
            return;
        if (dragShot != null)
        {
            form.Controls.Remove(dragShot);
            dragShot.Dispose();
            dragShot = null;
        }
        shotImage?.Dispose();
        shotImage = null;
        KeepOnTop();
    }

    private void RemoveCover()
    {
        // Called from the timer, the "shown" message and the failure path; the null check makes
        // repeated calls do nothing.
        coverLimit.Stop();
        if (cover == null)
            return;
        form.Controls.Remove(cover);
        cover.Dispose();
        cover = null;
    }

    private async Task StartAsync()
    {
        try
        {
            // Chromium switches that turn off background network traffic, component updates, pings
            // and the SmartScreen feature inside the WebView.
            var options = new CoreWebView2EnvironmentOptions(
                "--disable-background-networking --disable-component-update --disable-domain-reliability --no-pings --disable-features=msSmartScreenProtection");
            var env = await CoreWebView2Environment.CreateAsync(null,
                userDataFolder ?? Path.Combine(AppContext.BaseDirectory, "V7WebView2Data"), options);
            await Web.EnsureCoreWebView2Async(env);
            var core = Web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsReputationCheckingRequired = false;
            try
            {
                // Setting this property can throw, and the page still starts without it.
                core.Settings.IsNonClientRegionSupportEnabled = true;
            }
            catch
            {
            }
            // Only the page folder is served, on the calvato.v7 host. Deny keeps other origins
            // from loading its files.
            core.SetVirtualHostNameToFolderMapping("calvato.v7", V7Shell.PageFolder,
                CoreWebView2HostResourceAccessKind.Deny);
            // Only pages on the mapped host load in place; every other navigation is cancelled,
            // and it opens outside only if IsExternalLink accepts it.
            core.NavigationStarting += (_, e) =>
            {
                if (e.Uri.StartsWith("https://calvato.v7/", StringComparison.OrdinalIgnoreCase))
                    return;
                e.Cancel = true;
                if (IsExternalLink(e.Uri))
                    Open(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Marking every new-window request handled means no popup window is ever created;
                // accepted links go to the shell instead.
                e.Handled = true;
                if (IsExternalLink(e.Uri))
                    Open(e.Uri);
            };
            core.WebMessageReceived += (_, e) =>
            {
                var json = e.WebMessageAsJson;
                NoteArrival(json);
                // Handle is queued on the form's thread after NoteArrival has already recorded the
                // message's seq.
                form.BeginInvoke(new Action(() => Handle(json)));
            };
            if (BeforeNavigate != null)
                await BeforeNavigate(core);
            if (SilentPage)
                core.IsMuted = true;
            // Navigation begins only after all handlers above are attached, so the first hello
            // cannot be missed.
            core.Navigate("https://calvato.v7/v7.html" + (SilentPage ? "?mute=1" : ""));
            // The poll starts with navigation, but Push stays silent until the hello arrives.
            poll.Start();
        }
        catch (Exception ex)
        {
            // Any failure, including one from BeforeNavigate, removes the page and the cover so
            // the classic form is visible and usable.
            form.Controls.Remove(Web);
            RemoveCover();
            MessageBox.Show(form,
                "The new CalvaTo V7 screen could not start, so CalvaTo is showing its classic screen instead. Everything works the same.\n\nTo get the new screen back, install or repair the Microsoft Edge WebView2 Runtime, then restart CalvaTo.\n\nDetails: " + ex.Message,
                "CalvaTo V7 screen unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
            PageReady.TrySetResult(false);
        }
    }

    /// <summary>
    /// Case-insensitive prefix checks: mailto links, and two web hosts where only a trailing slash
    /// or exact equality matches, so a longer host name that merely begins the same way is refused.
    /// </summary>
    internal static bool IsExternalLink(string uri) =>
        uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("https://www.vendor.example/", StringComparison.OrdinalIgnoreCase)
        || uri.Equals("https://www.vendor.example", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("https://vendor.example/", StringComparison.OrdinalIgnoreCase);

    internal static string GuidePath =>
        Path.Combine(AppContext.BaseDirectory, "Guide", "CalvaTo User Guide.html");

    internal void OpenGuide() => OpenGuide(null);

    internal void OpenGuide(string section)
    {
        try
        {
            // Without a local guide file, the web copy opens, and any section is dropped.
            if (!File.Exists(GuidePath))
            {
                Open(GuideWebUrl);
                return;
            }
            // A section that is null or outside 1–32 lowercase letters, digits and hyphens opens
            // the guide at its top. The pattern keeps the section usable both in the temp file
            // name and in the fragment.
            if (section == null || !Regex.IsMatch(section, "^[a-z0-9-]{1,32}$"))
            {
                OpenExternal(GuidePath);
                return;
            }
            // A file URL drops its fragment when opened by the shell, so a
            // small redirect page carries the section anchor.
            var target = new Uri(GuidePath).AbsoluteUri + "#" + section;
            var redirect = Path.Combine(Path.GetTempPath(), "CalvaTo-guide-" + section + ".html");
            // A meta refresh page with the HTML-encoded target; the browser then follows it with
            // the fragment intact.
            File.WriteAllText(redirect,
                "<!doctype html><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"0;url="
                + WebUtility.HtmlEncode(target) + "\"><title>CalvaTo guide</title>");
            OpenExternal(redirect);
        }
        catch
        {
        }
    }

    private void Open(string uri)
    {
        // Checked again here because the "open" message passes a page-supplied string straight in.
        if (!IsExternalLink(uri))
            return;
        try
        {
            OpenExternal(uri);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on the UI thread. Dispatches by "op": hello and the named special ops are handled
    /// first. All else must name a known, writable, enabled and visible control, and then acts as a
    /// click or a set. Every path that changes state calls Changed or forces a push, so the page is
    /// resynced even when its request is refused.
    /// </summary>
    private void Handle(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var op = root.TryGetProperty("op", out var c) ? c.GetString() ?? "" : "";
            var id = root.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            // Missing op or id count under empty strings, for example ":" for a message with
            // neither.
            OpCounts[op + ":" + id] = OpCounts.GetValueOrDefault(op + ":" + id) + 1;
            // Newest wins:
            //  (1) 'hello' resets the map - after a navigation numbering
            //      starts over.
            //  (2) a set older than the newest one seen for its control
            //      loses and only triggers a resync.
            //  (3) set-path only.
            if (op == "hello")
            {
                pageReady = true;
                // Forced, so a reloaded page gets the full state even when it matches the JSON
                // sent to the earlier page.
                Push(force: true);
                PageReady.TrySetResult(true);
                MessagesHandled++;
                return;
            }

            if (op == "set" && Seq(root) is long seq && id.Length > 0)
            {
                // The ack records the newest seq seen even when this message is then dropped, so
                // the page learns its older set was consumed.
                acks[id] = Math.Max(seq, acks.GetValueOrDefault(id));
                if (seq < newestSeq.GetValueOrDefault(id))
                {
                    MessagesSuperseded++;
                    // The dropped set still schedules a push, so the page is shown the state the
                    // newer set will produce.
                    Changed();
                    return;
                }
            }

            if (op == "shown")
            {
                // The cover's only job ends once the page has painted; this message is counted in
                // none of the totals.
                RemoveCover();
                return;
            }
            else if (op == "update")
            {
                var action = root.TryGetProperty("action", out var a)
                    ? a.GetString() ?? ""
                    : "";
                // Update actions: "now" needs a current update service, "mode" needs a boolean
                // "auto", and "guide" takes an optional string section; anything else is rejected.
                if (action == "now" && UpdateService.Current is { } svc)
                {
                    _ = svc.UpdateNowAsync();
                    MessagesHandled++;
                }
                else if (action == "mode"
                         && root.TryGetProperty("auto", out var v1)
                         && v1.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    UpdateService.SetMode(v1.ValueKind == JsonValueKind.True);
                    MessagesHandled++;
                }
                else if (action == "guide")
                {
                    // Section ids anchor a matching element in the guide.
                    OpenGuide(root.TryGetProperty("section", out var sec)
                              && sec.ValueKind == JsonValueKind.String
                              ? sec.GetString()
                              : null);
                    MessagesHandled++;
                }
                else
                {
                    MessagesRejected++;
                }

                // Pushes after every update message, accepted or not, so the page shows the
                // service's current state.
                Changed();
                return;
            }
            else if (op == "mini")
            {
                if (!root.TryGetProperty("value", out var v)
                    || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    MessagesRejected++;
                    return;
                }

                // SetMini ignores a request that matches the current mode, yet it still counts as
                // handled.
                SetMini(v.ValueKind == JsonValueKind.True);
                MessagesHandled++;
                Changed();
                return;
            }
            else if (op == "ontop")
            {
                var v = ParseOnTop(root);
                if (v is null)
                {
                    MessagesRejected++;
                    return;
                }
                // Pin state is stored even when mini is off, and applies the next time mini opens.
                SetMiniOnTop(v == true);
                MessagesHandled++;
                return;
            }
            else if (op == "miniSize")
            {
                // Accepted only for sizes strictly between 50 and 4000 wide and 30 and 4000 high;
                // a non-number w or h fails TryGetDouble and is rejected.
                if (root.TryGetProperty("w", out var w)
                    && root.TryGetProperty("h", out var h)
                    && w.TryGetDouble(out var width) && h.TryGetDouble(out var height)
                    && width > 50 && height > 30 && width < 4000 && height < 4000)
                {
                    MiniWide = root.TryGetProperty("wide", out var wv)
                               && wv.ValueKind == JsonValueKind.True;
                    MiniDrawer = root.TryGetProperty("drawer", out var dv)
                                 && dv.ValueKind == JsonValueKind.True;
                    // Only a PORTRAIT shape joins it; triggering wide must not
                    // overwrite the height it falls back to when it unchecks.
                    if (!MiniWide && !MiniDrawer) tallMiniK = height / width;
                    // Stored even when mini is off, so the next mini window opens at this panel's
                    // aspect.
                    FitMiniToPanel(width, height);
                    MessagesHandled++;
                }
                else
                {
                    MessagesRejected++;
                }
                return;
            }
            else if (op == "opacity")
            {
                // The page may send 0.2 to 1; SetMiniOpacity then raises anything below 0.25 to
                // 0.25.
                if (root.TryGetProperty("value", out var v)
                    && v.TryGetDouble(out var o) && o >= 0.2 && o <= 1)
                {
                    SetMiniOpacity(o);
                    MessagesHandled++;
                }
                else
                    MessagesRejected++;
                return;
            }
            else if (op == "resizeBy")
            {
                // dx/dy from the grip's mousedown origin, not per mousemove:
                // per-event deltas drift behind a slowly responding window.
                if (root.TryGetProperty("dx", out var dx)
                    && root.TryGetProperty("dy", out var dy)
                    && dx.TryGetDouble(out var ddx) && dy.TryGetDouble(out var ddy)
                    && Math.Abs(ddx) < 10000 && Math.Abs(ddy) < 10000)
                {
                    // Offsets of 10000 or more in either direction are rejected; "start" true
                    // re-bases on the current client size.
                    ResizeBy((int)Math.Round(ddx), (int)Math.Round(ddy),
                        root.TryGetProperty("start", out var st)
                        && st.ValueKind == JsonValueKind.True);
                    MessagesHandled++;
                }
                else
                    MessagesRejected++;
                return;
            }
            else if (op == "open")
            {
                // Counted as handled even when the value is missing or Open refuses it.
                if (root.TryGetProperty("value", out var u)
                    && u.ValueKind == JsonValueKind.String)
                    Open(u.GetString());
                MessagesHandled++;
                return;
            }
            else if (op == "sourceDelay")
            {
                // It follows whatever the Source box is on NOW, checked
                // against the form's own state rather than the page's
                // muted flag.
                if (Accepted(HandleSourceDelay(
                        root, DeviceOf(Box("sourceBox")), MutedSourceOn, form)))
                    MessagesHandled++;
                else
                    MessagesRejected++;
                // Dropping the cache makes the next snapshot read the delay state the request just
                // changed.
                sdCache = null;
                Changed();
                return;
            }
            else if (op == "keepAwake")
            {
                // The Keep speakers awake checkbox, kept on the form.
                if (!root.TryGetProperty("value", out var kv)
                    || kv.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    MessagesRejected++;
                    return;
                }

                // A missing or non-boolean value is rejected before this setter is reached.
                form.KeepSpeakersAwake = kv.ValueKind == JsonValueKind.True;
                MessagesHandled++;
                Changed();
                return;
            }
            else if (op == "rearStereo")
            {
                // Anything other than JSON true, including a missing value, asks for rear stereo
                // off.
                var v = root.TryGetProperty("value", out var iv)
                        && iv.ValueKind == JsonValueKind.True;
                if (SetRearStereo(v))
                {
                    MessagesHandled++;
                    Changed();
                }
                else
                {
                    // Same rule as the whole table: a rejected interaction
                    // still resyncs the page, so a box disabled while it
                    // was enabled corrects in one push.
                    MessagesRejected++;
                    // Forced because the page's optimistic toggle may match nothing in the form's
                    // state, and an unforced push could be skipped as a duplicate.
                    Push(force: true);
                }
                return;
            }
            else if (op == "mutedSource")
            {
                var v = root.TryGetProperty("value", out var iv)
                        && iv.ValueKind == JsonValueKind.True;
                if (SetMutedSource(v))
                {
                    MessagesHandled++;
                    Changed();
                }
                else
                {
                    MessagesRejected++;
                    Push(force: true);
                }
                return;
            }

            // An unknown id, or the read-only status label, is rejected without a resync.
            if (!controls.TryGetValue(id, out var ctrl) || ReadOnly.Contains(id))
            {
                MessagesRejected++;
                return;
            }

            // Disabled and hidden controls are not interactive. Checked at
            // the boundary so the rule holds for every kind of control, not
            // just the ones the page remembered to disable.
            if (MutedSourceOn && MutedSourceLocked.Contains(id))
            {
                MessagesRejected++;
                Push(force: true);
                return;
            }

            if (!ctrl.Enabled || !ctrl.Visible)
            {
                MessagesRejected++;
                Push(force: true);
                return;
            }

            switch (op)
            {
                // A click is understood only on a Button or CheckBox; a CheckBox click flips its
                // current state.
                case "click":
                    switch (ctrl)
                    {
                        case Button b:
                            b.PerformClick();
                            break;
                        case CheckBox ch:
                            ch.Checked = !ch.Checked;
                            break;
                        default:
                            MessagesRejected++;
                            return;
                    }

                    break;
                // A set with no "value" property falls to the default branch and is rejected.
                case "set" when root.TryGetProperty("value", out var v):
                    switch (ctrl)
                    {
                        case ComboBox b:
                        {
                            // A non-integer value makes GetInt32 throw, and the catch counts that
                            // as rejected.
                            var index = v.GetInt32();
                            if (index < 0 || index >= b.Items.Count)
                            {
                                MessagesRejected++;
                                Push(force: true);
                                return;
                            }

                            // Setting the index raises SelectedIndexChanged on the form, which
                            // runs the form's own handler for that box.
                            b.SelectedIndex = index;
                            break;
                        }
                        case NumericUpDown n:
                            // Out-of-range numbers are clamped rather than rejected: 5000 on a box
                            // with a maximum of 1000 sets 1000.
                            n.Value = Math.Clamp((decimal)v.GetDouble(), n.Minimum, n.Maximum);
                            break;
                        case TrackBar t:
                            // Rounded, then clamped to the slider's range: 42.6 becomes 43.
                            t.Value = Math.Clamp((int)Math.Round(v.GetDouble()), t.Minimum, t.Maximum);
                            break;
                        case CheckBox ch:
                            // Anything other than JSON true unchecks.
                            ch.Checked = v.ValueKind == JsonValueKind.True;
                            break;
                        case RadioButton r:
                            r.Checked = v.ValueKind == JsonValueKind.True;
                            break;
                        default:
                            MessagesRejected++;
                            return;
                    }

                    break;
                default:
                    MessagesRejected++;
                    return;
            }

            // Every accepted click or set ends with one coalesced push.
            MessagesHandled++;
            Changed();
        }
        catch (Exception ex)
        {
            // Observable: counted, kept and noted.
            MessagesRejected++;
            // The last failure is kept for inspection along with the counted rejection.
            LastHandleError = ex;
            FocusWatch.Note("page message failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    internal Exception LastHandleError { get; private set; }

    internal bool MiniWide { get; private set; }

    internal bool MiniDrawer { get; private set; }

    internal double MiniOpacity { get; private set; }

    internal void SetMiniOpacity(double o)
    {
        // The stored opacity is applied only while mini is on; leaving mini always restores 1.
        MiniOpacity = Math.Clamp(o, 0.25, 1);
        if (MiniOn)
        {
            form.Opacity = MiniOpacity;
            // Re-applies the style bits after the opacity change so the no-activate state still
            // follows the pin.
            SetNoActivate(true);
        }
    }

    /// Height over width for the mini player at the given client size.
    internal double MiniShapeFor(int cw, int ch)
    {
        // In drawer mode, the panel's own aspect wins over the wide/portrait choice.
        if (MiniDrawer && miniPanel is SizeF panel)
            return panel.Height / panel.Width;
        var ratio = (double)cw / Math.Max(1, ch);
        // Example: 800x500 is a ratio of 1.6, which is below 1.62, so it is wide only if MiniWide
        // is already set (1.6 > 1.48); otherwise it gets tallMiniK.
        return ratio >= WideOn || (MiniWide && ratio > WideOff) ? WideMiniK : tallMiniK;
    }

    internal void ResizeBy(int dx, int dy, bool start)
    {
        // A missing start flag on the first message still sets the base, because resizeStart is
        // empty then.
        if (start || resizeStart.IsEmpty)
            resizeStart = form.ClientSize;
        if (MiniOn)
        {
            // The mini player is at least 240 wide; its height is derived from the shape, not from
            // dy. Example: start 660x460 with dx 100 gives 760 wide and a ratio of 1.65, so it is
            // wide at 0.5625 and round(427.5) = 428 high.
            var width = Math.Max(240, resizeStart.Width + dx);
            var height = Math.Max(60, resizeStart.Height + dy);
            var shape = MiniShapeFor(width, height);
            var area = Screen.FromControl(form).WorkingArea;
            var clientHeight = (int)Math.Round(width * shape);
            // A derived height above the working area is capped, and the width shrinks to keep the
            // shape.
            if (clientHeight > area.Height)
            {
                clientHeight = area.Height;
                width = (int)Math.Round(clientHeight / shape);
            }
            form.ClientSize = new Size(width, clientHeight);
            return;
        }

        // A maximised or minimised full window ignores grip drags.
        if (form.WindowState != FormWindowState.Normal)
            return;
        var frameWidth = form.Width - form.ClientSize.Width;
        var frameHeight = form.Height - form.ClientSize.Height;
        // The full window keeps at least 400x300 client and never goes below the form's
        // MinimumSize less the frame.
        form.ClientSize = new Size(
            Math.Max(form.MinimumSize.Width - frameWidth, Math.Max(400, resizeStart.Width + dx)),
            Math.Max(form.MinimumSize.Height - frameHeight, Math.Max(300, resizeStart.Height + dy)));
    }

    internal static Size MiniClientSize(double displayScale) =>
        new((int)Math.Round(660 * displayScale), (int)Math.Round(460 * displayScale));

    /// <summary>
    /// Without an active flag, no-activate applies only to a pinned mini player.
    /// </summary>
    internal static bool NoActivateFor(bool mini, bool pin) => mini && pin;

    internal bool MiniStyle { get; private set; }

    internal bool NoActivate { get; private set; }

    internal bool NoActivateBitForTest =>
        form.IsHandleCreated
        && (GetWindowLongPtr(form.Handle, GWL_EXSTYLE).ToInt64() & WS_EX_NOACTIVATE) != 0;

    /// <summary>
    /// Reads both style words, computes new ones, and writes both back. It then records what the
    /// window actually has: NoActivate comes from the written bits, which WindowHook reads.
    /// </summary>
    private void SetNoActivate(bool on, bool holdNoActivate = false)
    {
        if (!form.IsHandleCreated)
            return;
        var bits = MiniStyleBits(new WindowBits(
                GetWindowLongPtr(form.Handle, GWL_EXSTYLE).ToInt64(),
                GetWindowLongPtr(form.Handle, GWL_STYLE).ToInt64(),
                hadMaximizeBox),
            on, MiniOnTop, holdNoActivate);
        SetWindowLongPtr(form.Handle, GWL_EXSTYLE, new IntPtr(bits.Ex));
        SetWindowLongPtr(form.Handle, GWL_STYLE, new IntPtr(bits.Style));
        hadMaximizeBox = bits.HadMaximizeBox;
        MiniStyle = on;
        NoActivate = (bits.Ex & WS_EX_NOACTIVATE) != 0;
    }

    internal static WindowBits MiniStyleBits(WindowBits now, bool mini, bool pin, bool holdNoActivate)
    {
        // No-activate is set for mini when it is held or pinned, and cleared in every other case,
        // including leaving mini.
        var ex = mini && (holdNoActivate || NoActivateFor(true, pin))
            ? now.Ex | WS_EX_NOACTIVATE
            : now.Ex & ~WS_EX_NOACTIVATE;
        var style = now.Style;
        var hadMax = now.HadMaximizeBox;
        // Example: a style with the maximize box gives hadMax true and the bit cleared on entering
        // mini; on leaving, the bit comes back and hadMax resets to false. A second mini call
        // finds the bit already gone and leaves hadMax true.
        if (mini)
        {
            if ((style & WS_MAXIMIZEBOX) != 0)
                hadMax = true;
            style &= ~WS_MAXIMIZEBOX;
        }
        else if (hadMax)
        {
            style |= WS_MAXIMIZEBOX;
            hadMax = false;
        }
        return new WindowBits(ex, style, hadMax);
    }

    internal void SetMini(bool on) => SetMini(on, false);

    internal void SetMini(bool on, bool auto)
    {
        // A request for the current mode does nothing, so state saved on entry is never
        // overwritten by a repeat.
        if (on == MiniOn)
            return;
        if (on)
        {
            fullState = form.WindowState;
            fullTopMost = form.TopMost;
            fullMinimum = form.MinimumSize;
            var topMost = TopMostFor(true, MiniOnTop, fullTopMost);
            // Made topmost before any change when pinned, so it does not sink behind other windows
            // mid-change.
            if (topMost && form.IsHandleCreated)
                SetWindowPos(form.Handle, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            // No-activate is held on while the state, border, opacity and size change, so none of
            // those steps takes focus from the window in front.
            SetNoActivate(true, holdNoActivate: true);
            if (form.WindowState != FormWindowState.Normal)
                form.WindowState = FormWindowState.Normal;
            // Bounds are recorded only after the window is made Normal, so leaving mini returns to
            // the normal-state rectangle before maximising again.
            fullBounds = form.Bounds;
            form.MinimumSize = Size.Empty;
            fullBorder = form.FormBorderStyle;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Opacity = MiniOpacity;
            SetNoActivate(true, holdNoActivate: true);
            LoadMiniBounds();
            // A saved client width under 200, or none, gives the standard mini size.
            form.ClientSize = MiniClientFor(savedMini?.Width ?? 0);
            var at = savedMini is Rectangle saved ? new Point(saved.X, saved.Y) : form.Location;
            // A saved spot that no longer overlaps any screen's working area falls back to the
            // current spot, which is then clamped inside the working area of the screen under it.
            if (!Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(new Rectangle(at, form.Size))))
                at = form.Location;
            var area = Screen.FromPoint(at).WorkingArea;
            form.Location = new Point(
                Math.Clamp(at.X, area.Left, Math.Max(area.Left, area.Right - form.Width)),
                Math.Clamp(at.Y, area.Top, Math.Max(area.Top, area.Bottom - form.Height)));
            form.TopMost = topMost;
            if (form.IsHandleCreated)
                SetWindowPos(form.Handle, topMost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
                    SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            // The final call drops the held no-activate unless the pin keeps it.
            SetNoActivate(true);
            AutoMiniActive = auto;
            FocusWatch.Note(auto
                ? "mini player on (auto, a full-screen window took this screen)"
                : "mini player on");
        }
        else
        {
            // Saved while still mini and before the bounds are restored, so the file gets the mini
            // position and width.
            SaveMiniBounds();
            SetNoActivate(false);
            var bounds = fullBounds.Value;
            fullBounds = null;
            form.Opacity = 1;
            form.FormBorderStyle = fullBorder;
            MiniDrawer = false;
            form.TopMost = TopMostFor(false, MiniOnTop, fullTopMost);
            form.MinimumSize = fullMinimum;
            // The saved Normal bounds are set first; maximising afterwards keeps them as the
            // restore bounds.
            form.Bounds = bounds;
            if (fullState == FormWindowState.Maximized)
                form.WindowState = FormWindowState.Maximized;
            AutoMiniActive = false;
            FocusWatch.Note("mini player off: full window back (CalvaTo takes focus)");
            try
            {
                // Activation can throw, for example as the form closes; leaving mini still
                // completes.
                form.Activate();
            }
            catch
            {
            }
        }
        KeepOnTop();
    }

    internal bool MiniOnTop { get; private set; }

    internal static bool TopMostFor(bool mini, bool pin, bool fullTopMost) =>
        mini ? pin : fullTopMost;

    internal static bool? ParseOnTop(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty("value", out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.ValueKind == JsonValueKind.True
            : null;

    internal void SetMiniOnTop(bool on)
    {
        var was = MiniOnTop;
        // Recorded even with mini off, so the next SetMini picks it up; the window is touched only
        // while mini is on and the form is alive.
        MiniOnTop = on;
        if (!MiniOn || form.IsDisposed)
            return;
        var topMost = TopMostFor(true, on, fullTopMost);
        if (form.IsHandleCreated)
            SetWindowPos(form.Handle, topMost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        form.TopMost = topMost;
        SetNoActivate(true);
        // Only a real change is noted.
        if (was != on)
            FocusWatch.Note(on
                ? "mini player pin on (kept on top)"
                : "mini player pin off (other windows may cover it)");
    }

    internal bool AutoMiniActive { get; private set; }

    private string MiniFile =>
        Path.Combine(userDataFolder ?? Path.Combine(AppContext.BaseDirectory, "V7WebView2Data"),
            "fw7-mini-window.json");

    /// <summary>
    /// Client size for a mini width. Example at 96 DPI: the standard size is 660x460; 800 with no
    /// panel gives round(800*460/660) = 558 high, and with a 400x225 panel it gives 450; 150 falls
    /// back to 660.
    /// </summary>
    private Size MiniClientFor(int width)
    {
        var standard = MiniClientSize(form.ScreenDpi / 96.0);
        if (width < 200)
            width = standard.Width;
        if (miniPanel is SizeF panel)
            return new Size(width, Math.Max(100, (int)Math.Round(width * panel.Height / panel.Width)));
        return width != standard.Width
            ? new Size(width, (int)Math.Round((double)(width * standard.Height) / standard.Width))
            : standard;
    }

    internal void FitMiniToPanel(double w, double h)
    {
        miniPanel = new SizeF((float)w, (float)h);
        if (!MiniOn)
            return;
        var size = MiniClientFor(form.ClientSize.Width);
        var frameHeight = form.Height - form.ClientSize.Height;
        var maxHeight = Screen.FromControl(form).WorkingArea.Height - frameHeight;
        // When the panel aspect would make the window taller than the screen, the height is capped
        // and the width follows; a 400x800 panel with a cap of 1000 gives 500x1000.
        if (size.Height > maxHeight)
            size = new Size((int)Math.Round(maxHeight * w / h), maxHeight);
        if (form.ClientSize != size)
            form.ClientSize = size;
    }

    /// Keeps the mini player's shape while its border is dragged. The edge
    /// is the WM_SIZING edge code.
    internal void KeepMiniShape(nint rectPtr, int edge)
    {
        // Does nothing outside mini or before any panel size is known, so the first mini drag may
        // be free-form.
        if (!MiniOn || miniPanel is null || rectPtr == IntPtr.Zero)
            return;
        var r = Marshal.PtrToStructure<RECT>(rectPtr);
        var frameWidth = form.Width - form.ClientSize.Width;
        var frameHeight = form.Height - form.ClientSize.Height;
        var width = Math.Max(160, r.R - r.L - frameWidth);
        var height = Math.Max(100, r.B - r.T - frameHeight);
        var shape = MiniShapeFor(width, height);
        // Top or bottom edge: the height leads.
        if (edge is 3 or 6)
            width = (int)Math.Round(height / shape);
        else
            height = (int)Math.Round(width * shape);
        // Left, top-left and bottom-left move the left side.
        if (edge is 1 or 4 or 7)
            r.L = r.R - width - frameWidth;
        else
            r.R = r.L + width + frameWidth;
        // Top, top-left and top-right move the top side.
        if (edge is >= 3 and <= 5)
            r.T = r.B - height - frameHeight;
        else
            r.B = r.T + height + frameHeight;
        Marshal.StructureToPtr(r, rectPtr, false);
    }

    private void LoadMiniBounds()
    {
        // The file is read once per bridge; later entries reuse savedMini, which SaveMiniBounds
        // keeps current.
        if (savedMiniLoaded)
            return;
        savedMiniLoaded = true;
        try
        {
            if (!File.Exists(MiniFile))
                return;
            using var doc = JsonDocument.Parse(File.ReadAllText(MiniFile));
            var root = doc.RootElement;
            savedMini = new Rectangle(root.GetProperty("x").GetInt32(), root.GetProperty("y").GetInt32(),
                root.GetProperty("width").GetInt32(), 0);
        }
        catch
        {
            // A missing property or a malformed file means no saved position.
            savedMini = null;
        }
    }

    private void SaveMiniBounds()
    {
        // Nothing is saved outside mini or while minimised, so a minimised window's bounds never
        // reach the file.
        if (!MiniOn || form.WindowState != FormWindowState.Normal)
            return;
        savedMini = new Rectangle(form.Left, form.Top, form.ClientSize.Width, 0);
        savedMiniLoaded = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MiniFile));
            File.WriteAllText(MiniFile, JsonSerializer.Serialize(new
            {
                x = form.Left,
                y = form.Top,
                width = form.ClientSize.Width,
            }));
        }
        catch
        {
        }
    }

    private void CheckAutoMini()
    {
        // Runs every second, but only while auto mini is enabled, the full window is shown and not
        // minimised, and the page is live.
        if (!AutoMini || MiniOn || !pageReady || form.IsDisposed || !form.Visible
            || form.WindowState == FormWindowState.Minimized || Web.CoreWebView2 == null)
            return;
        if (!IsOtherFullScreenOnOurScreen(GetForegroundWindow()))
            return;
        AutoMiniCount++;
        SetMini(true, true);
        // The page is told it was put into mini automatically, so its own mini state matches the
        // form's.
        Web.CoreWebView2.PostWebMessageAsJson("{\"op\":\"mini\",\"value\":true,\"auto\":true}");
        Changed();
    }

    /// True when another program's window covers the whole monitor this
    /// form is on. The page's own browser process, the desktop and the
    /// taskbar never count.
    internal bool IsOtherFullScreenOnOurScreen(nint fg)
    {
        if (fg == IntPtr.Zero || !form.IsHandleCreated || !IsWindowVisible(fg) || IsIconic(fg))
            return false;
        GetWindowThreadProcessId(fg, out var pid);
        // This process's own windows, including dialogs, never trigger mini.
        if ((int)pid == Environment.ProcessId)
            return false;
        try
        {
            if (Web.CoreWebView2 is { } core && pid == core.BrowserProcessId)
                return false;
        }
        catch
        {
        }
        try
        {
            using var process = Process.GetProcessById((int)pid);
            // Also catches WebView browser processes other than this page's own.
            if (process.ProcessName.StartsWith("msedgewebview2", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        catch
        {
        }
        var className = new StringBuilder(64);
        GetClassName(fg, className, className.Capacity);
        if (className.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
            return false;
        // 2: the nearest monitor.
        var monitor = MonitorFromWindow(fg, 2);
        if (monitor != MonitorFromWindow(form.Handle, 2))
            return false;
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref info) || !GetWindowRect(fg, out var rect))
            return false;
        // Compared against the full monitor rectangle, not the working area, so a merely maximised
        // window that leaves the taskbar visible does not count.
        return rect.L <= info.rcMonitor.L && rect.T <= info.rcMonitor.T
               && rect.R >= info.rcMonitor.R && rect.B >= info.rcMonitor.B;
    }

    private ComboBox Ch02Location => (ComboBox)controls["rearLeftLocationBox"];

    private ComboBox Ch03Device => (ComboBox)controls["rightBox"];

    internal bool RearStereoOn => Ch02Location.SelectedIndex == RearStereoIndex;

    private int Ch03NoneIndex =>
        Enumerable.Range(0, Ch03Device.Items.Count)
            .FirstOrDefault(i => Ch03Device.Items[i] is string s && s == "NONE", -1);

    private bool Usable(Control c) => c.Enabled && c.Visible;

    /// <summary>
    /// Turning on needs both boxes usable, a NONE item in the Ch03 box, and a rear stereo index
    /// that exists in the location list beyond item 0.
    /// </summary>
    private bool RearStereoCanOn =>
        Usable(Ch02Location) && Usable(Ch03Device) && Ch03NoneIndex >= 0
        && RearStereoIndex > 0 && RearStereoIndex < Ch02Location.Items.Count;

    private bool RearStereoCanOff => Usable(Ch02Location);

    private bool SetRearStereo(bool on)
    {
        if (on)
        {
            if (!RearStereoCanOn)
                return false;
            // The Ch03 device is cleared to NONE before the location moves to the pair, and each
            // assignment runs only when it changes something, so no extra change events fire.
            if (Ch03Device.SelectedIndex != Ch03NoneIndex)
                Ch03Device.SelectedIndex = Ch03NoneIndex;
            if (!RearStereoOn)
                Ch02Location.SelectedIndex = RearStereoIndex;
            return true;
        }

        if (!RearStereoCanOff)
            return false;
        if (RearStereoOn)
            Ch02Location.SelectedIndex = 0;
        return true;
    }

    private ComboBox Box(string name) => (ComboBox)controls[name];

    internal bool MutedSourceOn =>
        Box("captureInputBox").SelectedItem is AudioEndpoint || CaptureMissing;

    private bool CaptureMissing =>
        Box("captureInputBox").SelectedItem is string s
        && s.StartsWith("UNAVAILABLE • ", StringComparison.Ordinal);

    /// <summary>
    /// Mode changes are refused while the router runs, spatial audio is active, or a diagnostic
    /// player exists.
    /// </summary>
    private bool QuietForModeChange =>
        FieldValue(form, "router") is AudioRouter router && !router.IsRunning
        && FieldValue(form, "spatialAudioActive") is not true
        && FieldValue(form, "diagnosticPlayer") == null;

    private static int IndexOfDevice(ComboBox b, string id) =>
        Enumerable.Range(0, b.Items.Count)
            .FirstOrDefault(i => b.Items[i] is AudioEndpoint e && e.Device.ID == id, -1);

    private static string DeviceOf(ComboBox b) => (b.SelectedItem as AudioEndpoint)?.Device.ID;

    /// <summary>
    /// The first device in the source list that none of the five output boxes uses, as an index
    /// into that list, or -1.
    /// </summary>
    private int FreeFrontLeftIndex()
    {
        var used = new[] { "sourceBox", "leftBox", "rightBox", "underseatBox", "additionalBox" }
            .Select(n => DeviceOf(Box(n)))
            .Where(x => x != null)
            .ToHashSet();
        var source = Box("sourceBox");
        return Enumerable.Range(0, source.Items.Count)
            .FirstOrDefault(i => source.Items[i] is AudioEndpoint e && !used.Contains(e.Device.ID), -1);
    }

    /// <summary>
    /// On needs: currently off, quiet, both boxes usable, the source device also present in the
    /// capture list, a free device to become the new source, and valid front left and right
    /// location indexes.
    /// </summary>
    private bool MutedSourceCanOn =>
        !MutedSourceOn && QuietForModeChange
        && Usable(Box("captureInputBox")) && Usable(Box("sourceBox"))
        && DeviceOf(Box("sourceBox")) is string source
        && IndexOfDevice(Box("captureInputBox"), source) >= 0
        && FreeFrontLeftIndex() >= 0 && FrontLeftIndex > 0 && FrontRightIndex > 0;

    private bool MutedSourceCanOff =>
        MutedSourceOn && QuietForModeChange
        && Usable(Box("captureInputBox")) && Usable(Box("sourceBox"))
        && (CaptureMissing || IndexOfDevice(Box("sourceBox"), DeviceOf(Box("captureInputBox"))) >= 0);

    private bool SetMutedSource(bool on)
    {
        var capture = Box("captureInputBox");
        var source = Box("sourceBox");
        var additional = Box("additionalBox");
        var frontLocation = Box("frontLocationBox");
        var fifthLocation = Box("fifthLocationBox");
        var fifthLevel = (TrackBar)controls["fifthLevelSlider"];
        var fifthMute = (CheckBox)controls["fifthMute"];
        if (on)
        {
            if (!MutedSourceCanOn)
                return false;
            // Taken before any box changes, since the steps below overwrite every value kept here.
            beforeMuted = (DeviceOf(additional), fifthLocation.SelectedIndex, fifthLevel.Value,
                fifthMute.Checked, frontLocation.SelectedIndex);
            var free = FreeFrontLeftIndex();
            // Order matters: capture takes the old source device before the source box moves to
            // the free device, and the index is read before that move.
            capture.SelectedIndex = IndexOfDevice(capture, DeviceOf(source));
            source.SelectedIndex = free;
            if (frontLocation.Items.Count > FrontLeftIndex)
                frontLocation.SelectedIndex = FrontLeftIndex;
            additional.SelectedIndex = 0;
            if (fifthLocation.Items.Count > FrontRightIndex)
                fifthLocation.SelectedIndex = FrontRightIndex;
            // The fifth channel is set to 100, clamped to the slider, and unmuted; while on, the
            // page cannot change these two controls.
            fifthLevel.Value = Math.Clamp(100, fifthLevel.Minimum, fifthLevel.Maximum);
            fifthMute.Checked = false;
            return true;
        }

        if (!MutedSourceCanOff)
            return false;
        if (!CaptureMissing)
            source.SelectedIndex = IndexOfDevice(source, DeviceOf(capture));
        var before = beforeMuted;
        var front = before?.FrontLocation ?? -1;
        frontLocation.SelectedIndex = front >= 0 && front < frontLocation.Items.Count ? front : 0;
        // The additional device is found again by id, since list positions may have moved; if it
        // is absent, item 0 is used.
        var savedAdditional = before?.Additional is string device ? IndexOfDevice(additional, device) : -1;
        additional.SelectedIndex = savedAdditional >= 0 ? savedAdditional : 0;
        var fifth = before?.FifthLocation ?? -1;
        fifthLocation.SelectedIndex = fifth >= 0 && fifth < fifthLocation.Items.Count ? fifth : 0;
        if (before is { } saved)
        {
            fifthLevel.Value = Math.Clamp(saved.FifthLevel, fifthLevel.Minimum, fifthLevel.Maximum);
            fifthMute.Checked = saved.FifthMuted;
        }
        // The capture box returns to item 0 last, which makes MutedSourceOn false.
        capture.SelectedIndex = 0;
        beforeMuted = null;
        return true;
    }

    /// <summary>
    /// Renumbers "Channel 01"–"Channel 05" for the page. Off: "Channel 01" becomes "the Source
    /// channel" and "Channel 03" becomes "Channel 02". On: the digit's position in MutedPageOrder
    /// plus one, so "Channel 05" (channel 4) becomes "Channel 02".
    /// </summary>
    internal string PageChannelNames(string text) =>
        Regex.Replace(text, "Channel 0([1-5])", m =>
        {
            var channel = m.Groups[1].Value[0] - '1';
            if (MutedSourceOn)
                return $"Channel {Array.IndexOf(MutedPageOrder, channel) + 1:00}";
            return channel != 0 ? $"Channel {channel:00}" : "the Source channel";
        });

    /// <summary>
    /// Builds the whole state the page draws from: one entry per watched control, label texts, row
    /// labels, lamp and run flags, mode toggles with whether they can flip now, acks and the mini
    /// flag. Service states are included as well. Push serialises it and compares the JSON text.
    /// </summary>
    internal Dictionary<string, object> Snapshot()
    {
        var state = new Dictionary<string, object>();
        foreach (var (name, c) in controls)
        {
            var entry = new Dictionary<string, object>
            {
                ["enabled"] = c.Enabled && (!MutedSourceOn || !MutedSourceLocked.Contains(name)),
                ["text"] = c.Text,
            };
            switch (c)
            {
                case ComboBox b:
                    entry["value"] = b.SelectedIndex;
                    // Items are sent as display strings, with null items as empty strings;
                    // "device" tells whether the selection is an endpoint rather than a text
                    // entry.
                    entry["items"] = b.Items.Cast<object>().Select(x => x?.ToString() ?? "").ToArray();
                    entry["device"] = b.SelectedItem is AudioEndpoint;
                    break;
                case NumericUpDown n:
                    // Numeric boxes are sent truncated to int.
                    entry["value"] = (int)n.Value;
                    entry["min"] = (int)n.Minimum;
                    entry["max"] = (int)n.Maximum;
                    break;
                case TrackBar t:
                    entry["value"] = t.Value;
                    entry["min"] = t.Minimum;
                    entry["max"] = t.Maximum;
                    break;
                case CheckBox ch:
                    entry["value"] = ch.Checked;
                    break;
                case RadioButton r:
                    entry["value"] = r.Checked;
                    break;
            }
            state[name] = entry;
        }

        var spatial = FieldValue(form, "spatialMixer") as Form;
        var router = FieldValue(form, "router") as AudioRouter;
        return new Dictionary<string, object>
        {
            ["controls"] = state,
            ["labels"] = labels.ToDictionary(x => x.Key, x => (object)x.Value.Text),
            ["rowLabels"] = rowLabels.Select(l => l?.Text ?? "").ToArray(),
            ["lamp"] = statusDot.ForeColor.ToArgb() != TextMuted.ToArgb(),
            ["running"] = router?.IsRunning ?? false,
            ["spatialActive"] = FieldValue(form, "spatialAudioActive") is true,
            ["spatialOpen"] = spatial != null && !spatial.IsDisposed && spatial.Visible,
            ["diag"] = (FieldValue(form, "diagnosticPlayer") as OutputDiagnosticPlayer)?.Mode.ToString(),
            ["rearStereo"] = RearStereoOn,
            ["rearStereoCanToggle"] = RearStereoOn ? RearStereoCanOff : RearStereoCanOn,
            ["mutedSource"] = MutedSourceOn,
            ["mutedSourceCanToggle"] = MutedSourceOn ? MutedSourceCanOff : MutedSourceCanOn,
            ["acks"] = new Dictionary<string, long>(acks),
            ["mini"] = MiniOn,
            ["version"] = "8.6.2",
            ["update"] = UpdateService.Current?.PageState(),
            ["dial"] = (FieldValue(form, "dial") as V8Dial)?.PageState(),
            ["sourceDelay"] = SourceDelayCached(),
            ["keepAwake"] = form.KeepSpeakersAwake,
            ["shaker"] = ShakerRule.PageState(MutedSourceOn),
        };
    }

    /// <summary>
    /// Callers hold sdLock; the note and its counter change together.
    /// </summary>
    private static void SdNote(string note)
    {
        sdNote = note;
        sdNoteSeq++;
    }

    internal static void ResetSourceDelaySetup()
    {
        lock (sdLock)
        {
            sdPending = null;
            sdNote = "";
            sdNoteSeq = 0;
        }
    }

    /// <summary>
    /// Reads the patch and pending request under the lock. Example: while setup for device "d" at
    /// 300 ms is pending and the patch is not yet on "d", needsSetup is true and ms reports 300.
    /// Once patched at 0, "on" is false.
    /// </summary>
    internal static Dictionary<string, object> SourceDelayState(string sourceDeviceId, bool mutedSourceOn)
    {
        lock (sdLock)
        {
            var patched = !mutedSourceOn && SourceDelayPatch.IsOnDevice(sourceDeviceId);
            var ms = patched ? SourceDelayPatch.DelayMs : 0;
            var needsSetup = !mutedSourceOn && !patched && sdPending is { } pending
                             && string.Equals(pending.DeviceId, sourceDeviceId, StringComparison.OrdinalIgnoreCase);
            return new Dictionary<string, object>
            {
                ["on"] = patched && ms >= 1,
                ["patched"] = patched,
                ["ms"] = needsSetup ? sdPending.Value.Ms : ms,
                ["needsSetup"] = needsSetup,
                ["running"] = patched && SourceDelayPatch.Running,
                ["note"] = sdNote,
                ["noteSeq"] = sdNoteSeq,
            };
        }
    }

    private Dictionary<string, object> SourceDelayCached()
    {
        // Re-read when the source device or the muted flag changes, or after more than 1000 ms.
        var key = (DeviceOf(Box("sourceBox")), MutedSourceOn);
        var now = Environment.TickCount64;
        if (sdCache == null || key.Item1 != sdFor.Device || key.Item2 != sdFor.Muted || now - sdAt > 1000)
        {
            sdCache = SourceDelayState(key.Item1, key.Item2);
            sdFor = key;
            sdAt = now;
        }
        return sdCache;
    }

    internal static bool Accepted(SourceDelayResult r) =>
        r is SourceDelayResult.Written or SourceDelayResult.Off
            or SourceDelayResult.SetupDone or SourceDelayResult.SetupDeclined;

    internal static int? ParseSourceDelay(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty("value", out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var ms)
            ? ms
            : null;

    /// <summary>
    /// Validates and applies a source delay request. With the patch on this device and either a
    /// zero request or a current patch, it writes directly. A zero request otherwise just clears.
    /// Any other request runs the setup callback while the request is pending. Each outcome maps to
    /// one SourceDelayResult.
    /// </summary>
    internal static SourceDelayResult HandleSourceDelay(JsonElement m, string sourceDeviceId,
        bool mutedSourceOn, IWin32Window owner = null)
    {
        if (ParseSourceDelay(m) is not int requested)
            return SourceDelayResult.Malformed;
        if (mutedSourceOn || string.IsNullOrEmpty(sourceDeviceId))
            return SourceDelayResult.NotOnSource;
        // The request is clamped: -5 becomes 0 and 1500 becomes 1000.
        var ms = Math.Clamp(requested, 0, 1000);
        // An outdated patch still takes 0 directly, but a nonzero delay goes through setup again.
        if (SourceDelayPatch.IsOnDevice(sourceDeviceId) && (ms <= 0 || !SourceDelayPatch.IsOutdated()))
        {
            lock (sdLock)
                sdPending = null;
            // A pending setup is cleared first, so the page stops showing it whether or not the
            // write succeeds.
            if (SourceDelayPatch.SetDelay(ms))
                return SourceDelayResult.Written;
            lock (sdLock)
                SdNote(WriteFailedNote);
            return SourceDelayResult.WriteFailed;
        }

        if (ms == 0)
        {
            lock (sdLock)
                sdPending = null;
            return SourceDelayResult.Off;
        }

        var setup = SourceDelaySetupRequested;
        var done = false;
        // Visible to SourceDelayState from the moment it is set; the finally clears it however the
        // callback ends.
        lock (sdLock)
            sdPending = (sourceDeviceId, ms);
        try
        {
            if (setup != null)
                done = setup(owner, sourceDeviceId, mutedSourceOn, ms);
        }
        catch
        {
            done = false;
        }
        finally
        {
            lock (sdLock)
                sdPending = null;
        }

        if (done)
            return SourceDelayResult.SetupDone;
        lock (sdLock)
            SdNote(setup == null ? SetupUnavailableNote : "");
        return SourceDelayResult.SetupDeclined;
    }

    internal void Push(bool force)
    {
        // Nothing is sent before the hello or without a WebView.
        if (!pageReady || Web.CoreWebView2 == null)
            return;
        var json = JsonSerializer.Serialize(Snapshot());
        if (!force && json == lastSent)
            return;
        lastSent = json;
        Web.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Private field names on MainForm; each must exist or the constructor throws. They double as
    /// the page's control ids.
    /// </summary>
    internal static readonly string[] ControlFields =
    [
        "sourceBox", "leftBox", "rightBox", "underseatBox", "additionalBox",
        "frontDelay", "rearLeftDelay", "rearRightDelay", "verticalDelay", "additionalDelay",
        "frontLocationBox", "rearLeftLocationBox", "rearRightLocationBox", "underLocationBox", "fifthLocationBox",
        "frontSolo", "rearLeftSolo", "rearRightSolo", "verticalSolo", "additionalSolo",
        "captureInputBox", "latencyBox", "masterVolumeSlider", "balanceSlider", "fifthLevelSlider",
        "fifthMute", "verticalVolumeSlider", "rearVolumeSlider", "startButton", "spatialButton",
        "toneButton", "clickButton", "saveCalibrationButton", "loadCalibrationButton", "refreshButton",
        "statusLabel",
    ];

    private static readonly string[] LabelFields =
    [
        "masterVolumeValue", "balanceValue", "fifthLevelValue", "verticalVolumeValue", "rearVolumeValue",
    ];

    /// <summary>
    /// Reported in the snapshot but never written from the page.
    /// </summary>
    private static readonly HashSet<string> ReadOnly = ["statusLabel"];
    private static readonly Color TextMuted = Color.FromArgb(150, 146, 138);
    private static readonly nint HWND_TOPMOST = new IntPtr(-1);
    private static readonly nint HWND_NOTOPMOST = new IntPtr(-2);
    /// <summary>
    /// Indexes into SpeakerLocations.All; the location boxes' items are indexed in that array's
    /// order. A location not found gives -1, which the toggle checks refuse.
    /// </summary>
    internal static readonly int RearStereoIndex = Array.IndexOf(SpeakerLocations.All, SpeakerLocation.RearStereoPair);
    private static readonly int FrontLeftIndex = Array.IndexOf(SpeakerLocations.All, SpeakerLocation.FrontLeft);
    private static readonly int FrontRightIndex = Array.IndexOf(SpeakerLocations.All, SpeakerLocation.FrontRight);
    /// <summary>
    /// Controls the page may not change while muted source is on.
    /// </summary>
    private static readonly HashSet<string> MutedSourceLocked = ["fifthLevelSlider", "fifthMute"];
    /// <summary>
    /// Display order of channels 0–4 in muted source mode: channel 4 is shown second.
    /// </summary>
    private static readonly int[] MutedPageOrder = [0, 4, 1, 2, 3];
    /// <summary>
    /// Static, so it guards the static source delay state across all bridges and the static
    /// handler.
    /// </summary>
    private static readonly object sdLock = new();
    private static string sdNote = "";

    /// <summary>
    /// The two style words plus the remembered maximize-box flag, passed into MiniStyleBits and
    /// back out.
    /// </summary>
    internal readonly record struct WindowBits(long Ex, long Style, bool HadMaximizeBox);

    private sealed class WindowHook : NativeWindow
    {
        internal V7Bridge Bridge;

        protected override void WndProc(ref Message m)
        {
            // Read once, so the checks below use the same bridge even if the field changes.
            var bridge = Bridge;
            if (bridge != null && bridge.MiniStyle)
            {
                // WM_SYSCOMMAND / SC_MAXIMIZE: the mini player never maximizes.
                if (m.Msg == 0x0112 && (m.WParam.ToInt64() & 0xFFF0) == 0xF030)
                    return;
                // WM_SIZING: keep the shape while the border is dragged.
                if (m.Msg == 0x0214)
                {
                    // The default sizing runs first, then KeepMiniShape rewrites the proposed
                    // rectangle, and returning 1 tells Windows the rectangle was changed.
                    base.WndProc(ref m);
                    bridge.KeepMiniShape(m.LParam, m.WParam.ToInt32());
                    m.Result = (nint)1;
                    return;
                }
            }
            if (bridge != null && bridge.NoActivate)
            {
                // WM_MOUSEACTIVATE: MA_NOACTIVATE.
                if (m.Msg == 0x0021)
                {
                    m.Result = (nint)3;
                    return;
                }
                // WM_WINDOWPOSCHANGING: add SWP_NOACTIVATE to WINDOWPOS.flags.
                if (m.Msg == 0x0046 && m.LParam != IntPtr.Zero)
                {
                    // In WINDOWPOS, flags follows two handles and four ints (x, y, cx, cy), so its
                    // offset is two pointer sizes plus 16 bytes: 32 on 64-bit, 24 on 32-bit.
                    var flagsOffset = 2 * IntPtr.Size + 16;
                    var flags = Marshal.ReadInt32(m.LParam, flagsOffset);
                    Marshal.WriteInt32(m.LParam, flagsOffset, flags | (int)SWP_NOACTIVATE);
                }
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Laid out like the Win32 MONITORINFO; cbSize must be set before GetMonitorInfo.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Left, top, right and bottom in screen pixels, in the Win32 RECT order; also used for the
    /// WM_SIZING rectangle.
    /// </summary>
    internal struct RECT
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }

    /// <summary>
    /// Accepted treats Written, Off, SetupDone and SetupDeclined as success; the rest are
    /// rejections.
    /// </summary>
    internal enum SourceDelayResult
    {
        Written = 0,
        Malformed = 1,
        NotOnSource = 2,
        WriteFailed = 3,
        Off = 4,
        SetupDone = 5,
        SetupDeclined = 6,
    }
}

// net48 compatibility: the .NET 5+ members and WinForms types that the code calls and that net48,
// Polyfill and Microsoft.Bcl.Numerics lack. Compiled into DropFlip only; CalvaTo and Tests see it
// through InternalsVisibleTo. Each member does what its .NET namesake does, in its plainest form.
using System.ComponentModel;

internal static class Net48Compat
{
    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => true;
    }

    // IncrementalHash.GetCurrentHash: net48 cannot read the running digest without
    // ending it, so a copy of the running algorithm (its state arrays and inner algorithms copied
    // too) is finished instead, and the running one carries on untouched.
    extension(System.Security.Cryptography.IncrementalHash hash)
    {
        public byte[] GetCurrentHash()
        {
            var running = typeof(System.Security.Cryptography.IncrementalHash).GetField("_hash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(hash);
            var copy = (System.Security.Cryptography.HashAlgorithm)CopyState(running!);
            copy.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return copy.Hash!;
        }
    }

    static object CopyState(object state)
    {
        const System.Reflection.BindingFlags Fields = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly;
        var copy = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(state, null)!;
        for (var type = state.GetType(); type != null; type = type.BaseType)
            foreach (var field in type.GetFields(Fields))
                if (field.GetValue(state) is Array array) field.SetValue(copy, array.Clone());
                else if (field.GetValue(state) is System.Security.Cryptography.HashAlgorithm inner) field.SetValue(copy, CopyState(inner));
        return copy;
    }

    // [licence] TextBox.PlaceholderText: grey cue text shown while the box is empty and unfocused,
    // as .NET's TextBox draws it; here a label inside the box (EM_SETCUEBANNER is Windows-only).
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var cue) ? cue.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var cue))
                {
                    cue = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam };
                    cue.Click += (_, _) => box.Focus();
                    void Sync(object? s, EventArgs e) => cue.Visible = box.TextLength == 0 && !box.Focused;
                    box.TextChanged += Sync;
                    box.GotFocus += Sync;
                    box.LostFocus += Sync;
                    box.Controls.Add(cue);
                    Placeholders.Add(box, cue);
                }
                cue.Text = value;
                cue.Visible = box.TextLength == 0 && !box.Focused;
            }
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

    internal sealed class TaskDialogIcon
    {
        public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);
        public static readonly TaskDialogIcon ShieldBlueBar = new(SystemIcons.Shield);
        internal TaskDialogIcon(Icon icon) => Icon = icon;
        internal Icon Icon { get; }
    }

    internal sealed class TaskDialogButton
    {
        public static TaskDialogButton OK => new("OK", DialogResult.OK);
        public static TaskDialogButton Yes => new("Yes", DialogResult.Yes);
        public static TaskDialogButton No => new("No", DialogResult.No);

        readonly DialogResult? standard;
        TaskDialogButton(string text, DialogResult standard) { Text = text; this.standard = standard; }
        public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true) { Text = text; Enabled = enabled; AllowCloseDialog = allowCloseDialog; }

        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AllowCloseDialog { get; set; } = true;
        public event EventHandler? Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);

        // The standard buttons compare equal by their result, as WinForms' do.
        public override bool Equals(object? obj) => obj is TaskDialogButton b && (standard is null ? ReferenceEquals(this, b) : standard == b.standard);
        public override int GetHashCode() => standard?.GetHashCode() ?? base.GetHashCode();
        public static bool operator ==(TaskDialogButton? a, TaskDialogButton? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(TaskDialogButton? a, TaskDialogButton? b) => !(a == b);
    }

    internal sealed class TaskDialogPage
    {
        public string? Caption { get; set; }
        public string? Heading { get; set; }
        public string? Text { get; set; }
        public TaskDialogIcon? Icon { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new();
        public TaskDialogButton? DefaultButton { get; set; }
        public bool AllowCancel { get; set; }
    }

    internal sealed class Collection<T> : List<T> { }

    internal static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner) =>
            ShowDialog(null, page, startupLocation);

        // A small modal form with the page's heading, text and buttons; returns the button clicked.
        // Closing the form without a button gives a Cancel button, as WinForms does.
        public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        {
            TaskDialogButton result = new("Cancel");
            using var form = new Form
            {
                Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, Width = 460, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = owner is null || startupLocation == TaskDialogStartupLocation.CenterScreen ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            };
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12), MaximumSize = new Size(460, 0) };
            if (page.Icon is not null) layout.Controls.Add(new PictureBox { Image = page.Icon.Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
            if (!string.IsNullOrEmpty(page.Heading)) layout.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(430, 0), Font = new Font(Control.DefaultFont.FontFamily, 11f, FontStyle.Bold) });
            if (!string.IsNullOrEmpty(page.Text)) layout.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(430, 0) });
            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
            foreach (var button in page.Buttons)
            {
                var control = new Button { Text = button.Text, Enabled = button.Enabled, AutoSize = true };
                control.Click += (_, _) =>
                {
                    button.PerformClick();
                    control.Text = button.Text;
                    if (!button.AllowCloseDialog) return;
                    result = button;
                    form.DialogResult = DialogResult.OK;
                };
                row.Controls.Add(control);
                if (button == page.DefaultButton) form.AcceptButton = control;
            }
            layout.Controls.Add(row);
            form.Controls.Add(layout);
            if (owner is null) form.ShowDialog(); else form.ShowDialog(owner);
            return result;
        }
    }
}

// Volatile.Read(in int): net48 has only the ref overload.
internal static class Net48CompatDevices
{
    extension(System.Threading.Volatile)
    {
        public static int Read(in int location)
        {
            var value = location;
            System.Threading.Interlocked.MemoryBarrier();
            return value;
        }
    }
}

// Members DropFlip's services call.
internal static class Net48CompatDropFlipCore
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(System.Security.Cryptography.IncrementalHash hash)
    {
        public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
    }
}

// Members DropFlip's editor calls.
internal static class Net48CompatDropFlipUi
{
    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// net48's folder dialog selects its SelectedPath when it opens, which is where it starts.
        /// </summary>
        public string? InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value ?? ""; }

        /// <summary>
        /// net48's folder dialog has no title of its own to put the description in; it shows the
        /// description above the folder tree either way.
        /// </summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Control control)
    {
        /// <summary>
        /// Control.DeviceDpi, which Mono's WinForms lacks (a call to it binds to the net48 member and
        /// fails there at run time, so callers name this one). In the SystemAware mode the programs
        /// set, a control's DPI is the screen's.
        /// </summary>
        public int ScreenDpi { get { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)graphics.DpiX; } }
    }
}

// Array.Clear(array), which clears every element.
internal static class Net48CompatSpatial
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}

// Members the start-up path and its self-tests call.
internal static class Net48CompatStart
{
    // Control.Invoke<T>(Func<T>): runs the function on the control's thread and returns its result.
    extension(Control control)
    {
        public T Invoke<T>(Func<T> method) => (T)control.Invoke(method);
    }
}

// Mono's WinForms paints a control alone in Control.DrawToBitmap, not the controls on it; this
// paints each visible child over it, as Windows does. On .NET Framework the base call already did.
internal static class DrawToBitmapCompat
{
    static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

    extension(Control control)
    {
        public void DrawToBitmapWithChildren(Bitmap bitmap, Rectangle targetBounds)
        {
            control.DrawToBitmap(bitmap, targetBounds);
            if (!Mono) return;
            using var graphics = Graphics.FromImage(bitmap);
            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                var child = control.Controls[i];
                if (!child.Visible || child.Width <= 0 || child.Height <= 0) continue;
                using var part = new Bitmap(child.Width, child.Height);
                child.DrawToBitmapWithChildren(part, new Rectangle(Point.Empty, part.Size));
                graphics.DrawImage(part, targetBounds.X + child.Left, targetBounds.Y + child.Top);
            }
        }
    }
}

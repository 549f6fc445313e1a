/*
 * Registers global hotkeys on a message-only window and turns each WM_HOTKEY into a dial action:
 * step the selected slider by Step, toggle which slider is selected, or call Solo with a position
 * index. Start must run before any key works; it sets Current, which stays on that instance until
 * it is disposed. Release unregisters the keys but keeps the window, while Dispose also destroys
 * it. Every Dial path ends in exactly one call to changed, including presses that move nothing.
 */
using System.Runtime.InteropServices;

namespace CalvaTo;

/// <summary>Global hotkeys that act as a dial: they step the front/rear slider or the master slider,
/// swap between the two, or pick a SOLO position.</summary>
internal sealed class V8Dial : NativeWindow, IDisposable
{
    /// <summary>
    /// Slider units per step, clamped to the range: at Value 98 with Maximum 100, Up gives 100.
    /// </summary>
    internal const int Step = 4;

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    /// <summary>
    /// MOD_NOREPEAT stops Windows repeating the hotkey while the key is held; Swap and SOLO keys
    /// use it, while the step keys do not, so holding one keeps stepping.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint VK_F13 = 0x7C;
    private const uint VK_F14 = 0x7D;
    private const uint VK_F15 = 0x7E;
    private const uint VK_F16 = 0x7F;
    private const uint VK_F17 = 0x80;
    private const uint VK_F18 = 0x81;
    private const uint VK_PRIOR = 0x21;
    private const uint VK_NEXT = 0x22;
    private const uint VK_HOME = 0x24;

    private readonly TrackBar frontRear;
    private readonly TrackBar master;
    private readonly System.Action changed;
    /// <summary>
    /// Environment.TickCount64 at the last Dial call, reported by PageState; 0 until the dial is
    /// first used.
    /// </summary>
    private long lastUse;

    /// <summary>
    /// Receives 0, 1 or 2 for the three SOLO positions, in Action order.
    /// </summary>
    internal System.Action<int>? Solo;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    internal static V8Dial? Current { get; private set; }

    internal Target Mode { get; private set; }

    /// <summary>
    /// Holds only the ids that registered, so Release and Dispose never unregister a key that
    /// failed.
    /// </summary>
    private readonly List<int> registered = new();

    /// <summary>
    /// Each failed registration is recorded as "id:VK" with the key code in two hex digits.
    /// </summary>
    internal List<string> Skipped { get; } = new();

    internal V8Dial(TrackBar frontRear, TrackBar master, System.Action changed)
    {
        this.frontRear = frontRear;
        this.master = master;
        this.changed = changed;
    }

    /// <summary>Creates the message-only window and registers every hotkey it can; returns how many
    /// were registered.</summary>
    internal int Start()
    {
        CreateHandle(new CreateParams { Caption = "CalvaTo dial", Parent = new IntPtr(-3) }); // HWND_MESSAGE
        foreach (var (id, mods, vk) in Keys)
        {
            if (RegisterHotKey(Handle, id, mods, vk))
                registered.Add(id);
            else
                Skipped.Add($"{id}:{vk:X2}");
        }
        // Current is set even when no key registered.
        Current = this;
        return registered.Count;
    }

    protected override void WndProc(ref Message m)
    {
        // WParam carries the hotkey id, and integer division by 10 gives the Action: id 32 becomes
        // 3, Swap.
        if (m.Msg == WM_HOTKEY)
            Dial((Action)((int)m.WParam / 10));
        base.WndProc(ref m);
    }

    /// <summary>
    /// Lets callers dial by enum value as well as by number.
    /// </summary>
    internal void Dial(Action a) => Dial((int)a);

    internal void Dial(int action)
    {
        lastUse = Environment.TickCount64;
        // Actions 4 to 6 map to 0 to 2; with no Solo handler, changed still runs.
        if (action >= (int)Action.SoloRearLeft && action <= (int)Action.SoloRearRight)
        {
            Solo?.Invoke(action - (int)Action.SoloRearLeft);
            changed();
            return;
        }
        if (action == (int)Action.Swap)
        {
            // Mode starts at FrontRear, its default value 0, and each Swap toggles it.
            Mode = Mode != Target.FrontRear ? Target.FrontRear : Target.Master;
        }
        else
        {
            TrackBar bar = Mode == Target.FrontRear ? frontRear : master;
            // A disabled slider is left alone, but changed still runs.
            if (!bar.Enabled)
            {
                changed();
                return;
            }
            // Any action other than Up that reaches here steps down, including numbers outside the
            // enum.
            int delta = action == (int)Action.Up ? Step : -Step;
            bar.Value = Math.Clamp(bar.Value + delta, bar.Minimum, bar.Maximum);
        }
        changed();
    }

    /// <summary>
    /// A snapshot of mode, last use and number of live hotkeys for a status page.
    /// </summary>
    internal object PageState() => new Dictionary<string, object>
    {
        ["mode"] = Mode == Target.FrontRear ? "fr" : "master",
        ["used"] = lastUse,
        ["keys"] = registered.Count,
    };

    /// <summary>Unregisters the hotkeys but keeps the window; returns how many were released.</summary>
    internal int Release()
    {
        int released = 0;
        // Without a handle nothing can be unregistered, but the list is cleared anyway and 0 is
        // returned.
        if (Handle != IntPtr.Zero)
        {
            foreach (int id in registered)
            {
                if (UnregisterHotKey(Handle, id))
                    released++;
            }
        }
        registered.Clear();
        return released;
    }

    /// <summary>
    /// Unregisters before destroying the handle, and clears Current only if it still points here.
    /// </summary>
    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            foreach (int id in registered)
                UnregisterHotKey(Handle, id);
            DestroyHandle();
        }
        registered.Clear();
        if (Current == this)
            Current = null;
    }

    // Hotkey id / 10 is the Action it triggers.
    private static readonly (int Id, uint Mods, uint Vk)[] Keys =
    {
        (11, 0, VK_F13),
        (21, 0, VK_F14),
        (31, MOD_NOREPEAT, VK_F15),
        (12, MOD_ALT | MOD_CONTROL | MOD_SHIFT, VK_NEXT),
        (22, MOD_ALT | MOD_CONTROL | MOD_SHIFT, VK_PRIOR),
        (32, MOD_NOREPEAT | MOD_ALT | MOD_CONTROL | MOD_SHIFT, VK_HOME),
        (41, MOD_NOREPEAT, VK_F16),
        (51, MOD_NOREPEAT, VK_F17),
        (61, MOD_NOREPEAT, VK_F18),
    };

    /// <summary>
    /// Values must equal hotkey id / 10, and the SOLO values must stay contiguous for the range
    /// check in Dial.
    /// </summary>
    internal enum Action
    {
        Down = 1,
        Up = 2,
        Swap = 3,
        SoloRearLeft = 4,
        SoloCentre = 5,
        SoloRearRight = 6,
    }

    internal enum Target
    {
        FrontRear = 0,
        Master = 1,
    }
}

/*
 * Checks UI state for a bridge test and drives a native file dialog. The WiringScope checks ask
 * the owner test for DOM classes, text or script values and return false at the first unmet
 * condition. ClickRecorder adds a name to the scope's shared hits list on each click, and
 * DomToggle runs the same on/off check for any selector. DriveFileDialog marks the title as
 * expected, then FileDialogDriver waits for the dialog, types the path, tries ways to confirm it
 * and returns a status string. The expected-dialog list is cleared when the driver finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    private sealed partial class WiringScope
    {
        internal async Task<bool> SpatialOffAndCardHidden()
        {
            if (await owner.DomHas("#spatial", "on")) return false;
            if (!await owner.JsVal<bool>("document.getElementById('spCard').hidden")) return false;
            return true;
        }

        internal async Task<bool> StartOn()
        {
            if (!await owner.DomHas("#start", "on")) return false;
            return true;
        }

        internal async Task<bool> StoppedAndNotLive()
        {
            if (await owner.DomHas("#start", "on")) return false;
            // Both conditions must hold: the status text reads exactly "Stopped" and #status lacks
            // the "live" class; any other text gives false.
            if (await owner.DomText("#statusText") == "Stopped") return !await owner.DomHas("#status", "live");
            return false;
        }

        /// <summary>
        /// Looks up the button named by the tuple's second item and compares its current Click
        /// handler with the one stored in originals under the same name.
        /// </summary>
        internal bool HandlerChanged((string, string) b) =>
            !Equals(Events(owner.F<Button>(b.Item2))[ClickKey], originals[b.Item2]);
    }

    private sealed class ClickRecorder
    {
        public string name;
        public WiringScope scope;

        /// <summary>
        /// Each click appends one entry, so the order of hits follows the order of clicks.
        /// </summary>
        internal void OnClick(object a, EventArgs b) => scope.hits.Add(name);
    }

    private sealed class DomToggle
    {
        public string dom;
        public WiringScope scope;

        internal async Task<bool> IsOn()
        {
            if (!await scope.owner.DomHas(dom, "on")) return false;
            return true;
        }

        internal async Task<bool> IsOff()
        {
            if (await scope.owner.DomHas(dom, "on")) return false;
            return true;
        }
    }

    // Drives the V6 file dialog titled title: types path into its file-name box and confirms it.
    // The dialog is expected while this runs, so the watchdog does not report it.
    Task<string> DriveFileDialog(string title, string path)
    {
        // Replaces the expected list with just this title before polling starts.
        expectedDialogs = [title];
        return new FileDialogDriver { title = title, path = path, test = this }.RunAsync();
    }

    private sealed class FileDialogDriver
    {
        public string title;
        public string path;
        public V7BridgeTest test;
        public Func<(nint H, string Title, string Cls), bool> isDialog;

        internal async Task<string> RunAsync()
        {
            const int WM_SETTEXT = 12;
            const int WM_CLOSE = 16;
            const int BM_CLICK = 245;
            const int WM_KEYDOWN = 256;
            const int WM_KEYUP = 257;
            const int WM_CHAR = 258;
            const int WM_COMMAND = 273;
            try
            {
                var end = Environment.TickCount64 + 10000;
                while (Environment.TickCount64 < end)
                {
                    var own = OwnWindows();
                    var dlg = own.FirstOrDefault(isDialog ??= w => w.Title == title && w.Cls == "#32770");
                    if (dlg.H != IntPtr.Zero)
                    {
                        // Building the OpenFileDialog's nested file-name box can
                        // beat the window match by a frame: bail early and the
                        // pending PostMessages land on a destroyed window.
                        var edit = IntPtr.Zero;
                        var findEnd = Environment.TickCount64 + 4000;
                        while (edit == IntPtr.Zero && Environment.TickCount64 < findEnd)
                        {
                            await Task.Delay(250);
                            // Retried every 250 ms for up to 4 seconds before giving up.
                            edit = FileNameBox(dlg.H);
                        }
                        if (edit == IntPtr.Zero)
                        {
                            // The control tree is captured before closing, so the failure message
                            // lists what the dialog contained.
                            var tree = Tree(dlg.H);
                            PostMessage(dlg.H, WM_CLOSE, default, default);
                            return "file-name box not found; dialog closed. Controls: " + tree;
                        }
                        // Clears any prefilled name synchronously, so the posted characters are
                        // not appended to it.
                        SendMessage(edit, WM_SETTEXT, default, "");
                        foreach (var ch in path) PostMessage(edit, WM_CHAR, ch, default);
                        // Lets the queued WM_CHAR messages be processed before any confirm action.
                        await Task.Delay(400);
                        // Three ways to confirm: click control ID 1, send WM_COMMAND for ID 1,
                        // then press Enter. They run in order.
                        Action[] confirms =
                        [
                            () => PostMessage(GetDlgItem(dlg.H, 1), BM_CLICK, default, default),
                            () => PostMessage(dlg.H, WM_COMMAND, 1, default),
                            // Real Enter straight to the edit control.
                            () => { PostMessage(edit, WM_KEYDOWN, 13, default); PostMessage(edit, WM_KEYUP, 13, default); },
                        ];
                        foreach (var act in confirms)
                        {
                            act();
                            // Each action gets up to 1.5 seconds for the dialog handle to leave
                            // the list of windows; the loop stops at the first action that closes
                            // it.
                            var gone = Environment.TickCount64 + 1500;
                            while (Environment.TickCount64 < gone && OwnWindows().Any(w => w.H == dlg.H)) await Task.Delay(100);
                            if (!OwnWindows().Any(w => w.H == dlg.H)) break;
                        }
                        return OwnWindows().Any(w => w.H == dlg.H) ? "dialog did not close" : "ok";
                    }
                    await Task.Delay(100);
                }
                return "dialog did not appear";
            }
            finally
            {
                // Runs on every return path and on exceptions, so the expectation never outlives
                // this call.
                test.expectedDialogs = [];
            }
        }
    }
}

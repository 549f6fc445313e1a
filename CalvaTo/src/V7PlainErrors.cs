using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace CalvaTo
{
    /// <summary>Plain-language error explanations.</summary>
    internal static class V7PlainErrors
    {
        /// <summary>
        /// Keyed weakly by owner window, so an entry never keeps its window alive and goes away
        /// with it.
        /// </summary>
        internal static readonly ConditionalWeakTable<object, Func<string, string>> PageNamesFor =
            new ConditionalWeakTable<object, Func<string, string>>();

        /// <summary>
        /// what and affects are caller phrases, e.g. "Playback" and "the speakers" give "Playback
        /// stopped because an audio device was not ready.\n\nThis affects the speakers.\n\n…".
        /// </summary>
        internal static string AudioText(Exception ex, string what, string affects)
        {
            // These exception types carry their own message, which is returned unchanged without
            // HRESULT mapping.
            if (ex is InvalidOperationException || ex is NotSupportedException || ex is System.IO.InvalidDataException) return ex.Message;
            // HResult is a signed int. The cast lets it match the 0x8…-style constants below.
            uint code = (uint)ex.HResult;
            string reason;
            // Only the exclusive-mode code gets the close-the-other-program advice. Every other
            // code gets the generic check-and-refresh advice.
            string solution = code == 0x8889000A
                ? "Close the other program, or in Windows Sound settings turn off \"Allow applications to take exclusive control\" for that device, then try again."
                : "Check your speakers are plugged in and switched on, click Refresh, then try again.";
            switch (code)
            {
                case 0x80070005: reason = "Windows did not allow CalvaTo to use an audio device"; break;
                case 0x88890001:
                case 0x88890002: reason = "an audio device was not ready"; break;
                case 0x80070490: reason = "an audio device could not be found (it may have been unplugged)"; break;
                case 0x88890008: reason = "an audio device does not accept the sound format CalvaTo needs"; break;
                case 0x88890004: reason = "an audio device was unplugged, switched off or disabled in Windows"; break;
                case 0x8889000A: reason = "another program is using an audio device on its own (exclusive mode)"; break;
                default: reason = "Windows reported a problem with an audio device"; break;
            }
            return $"{what} stopped because {reason}.\n\nThis affects {affects}.\n\n{solution}";
        }

        internal static string ForPage(IWin32Window owner, string text)
        {
            // ConditionalWeakTable rejects a null key, so a null owner skips the lookup.
            if (owner != null && PageNamesFor.TryGetValue(owner, out Func<string, string> rename)) return rename(text);
            return text;
        }

        internal static void Show(IWin32Window owner, string title, string text, Exception ex)
        {
            text = ForPage(owner, text);
            try
            {
                // Shows the explanation, still offers the complete diagnostic text, and lets one click copy that text.
                var copy = new TaskDialogButton("Copy diagnostics", enabled: true, allowCloseDialog: true);
                var page = new TaskDialogPage
                {
                    Caption = title,
                    Heading = title,
                    Text = text,
                    Icon = TaskDialogIcon.Warning,
                    Buttons = { TaskDialogButton.OK, copy },
                    AllowCancel = true
                };
                // Keeps the dialog open after Copy, so the explanation stays visible.
                copy.AllowCloseDialog = false;
                copy.Click += (_, _) =>
                {
                    // The label changes only if the clipboard write succeeded. A failure is
                    // swallowed.
                    try { Clipboard.SetText(Diagnostics(title, ex)); copy.Text = "Copied"; }
                    catch (Exception) { /* the visible explanation is still here */ }
                };
                if (owner != null) TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner);
                else TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);
            }
            catch (Exception)
            {
                // Fallback when the task dialog cannot be shown. It has no copy option.
                MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal static string Diagnostics(string title, Exception ex)
        {
            var report = new StringBuilder();
            report.AppendLine($"CalvaTo V{V7Shell.AppVersion} diagnostics {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine(title);
            report.AppendLine($"Windows {Environment.OSVersion.VersionString}, {(Environment.Is64BitProcess ? "64" : "32")}-bit, .NET {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
            report.AppendLine($"Error 0x{(uint)ex.HResult:X8}: {ex.GetType().FullName}: {ex.Message}");
            // StackTrace is null for an exception never thrown. AppendLine then writes only a
            // newline.
            report.AppendLine(ex.StackTrace);
            return report.ToString();
        }

        internal static void InstallUnexpectedHandler()
        {
            // Each call adds another handler. ActiveForm may be null, which gives an unowned
            // dialog.
            Application.ThreadException += (_, e) => Show(Form.ActiveForm,
                "CalvaTo hit an unexpected problem",
                "Something went wrong inside CalvaTo, so the last thing you did may not have worked.\n\n"
                + "CalvaTo is still running. If the sound has stopped, click Refresh, then start it again; "
                + "if it keeps happening, restart CalvaTo.\n\n"
                + "Copy diagnostics and send them to contact@support.example to help us fix it.",
                e.Exception);
        }
    }
}

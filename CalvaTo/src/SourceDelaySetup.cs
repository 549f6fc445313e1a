using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalvaTo;

/// <summary>
/// Sets up Source Delay on the chosen output when a delay is about to start.
///
/// When a delay is asked for on an output that is not patched yet, CalvaTo asks
/// once per output per run. It then runs the elevated helper, and reads back from
/// Windows whether the change really stuck. The delay is kept only if it did.
/// Otherwise the delay goes back to 0 and the person is told why.
///
/// <see cref="Decide"/> reads nothing and runs nothing, and is what the tests drive.
/// </summary>
static class SourceDelaySetup
{
    internal const string Title = "Source Delay";

    internal static int RealExecutorCalls;

    static int busy;

    /// <summary>
    /// The braced GUID at the end of a sound device's id, lower-cased, or null.
    ///
    /// Anything that is not exactly one braced GUID is null, so a wrongly cut id
    /// never names some other device.
    /// </summary>
    internal static string? GuidOf(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        // The device id is cut at its last dot, so "{0.0.0.00000000}.{guid}" yields "{guid}". A
        // braced GUID is 38 characters: 32 hex digits, 4 hyphens and 2 braces.
        var last = deviceId.Split('.')[^1].Trim().ToLowerInvariant();
        // Exactly one id.
        if (last.Length != 38 || last[0] != '{' || last[^1] != '}'
            || !Guid.TryParse(last, out _))
            return null;
        return last;
    }

    internal enum Kind { Nothing, AlreadyOk, Offer }

    internal enum PatchStep { Install, Move }

    /// <summary>
    /// Step matters only when Kind is Offer.
    /// </summary>
    internal readonly record struct Decision(Kind Kind, string? DeviceGuid = null, PatchStep Step = PatchStep.Install);

    internal readonly record struct RunResult(bool Ok, string? Problem = null);

    internal static Decision Decide(string? patchEndpoint, string? sourceDeviceId, bool mutedSource, int ms)
    {
        if (ms <= 0 | mutedSource) return new(Kind.Nothing);
        var guid = GuidOf(sourceDeviceId);
        if (guid is null) return new(Kind.Nothing);
        var patched = GuidOf(patchEndpoint);
        // Both being null cannot match here, because guid is already non-null.
        if (patched == guid) return new(Kind.AlreadyOk, guid);
        // Nothing patched yet: install.
        // Patched on another device: move it to this one.
        return new(Kind.Offer, guid, patched is null ? PatchStep.Install : PatchStep.Move);
    }

    /// <summary>What the person is asked.</summary>
    internal static string OfferText(string deviceName) =>
        "Set up Source Delay on " + deviceName + "? Windows will ask for permission; " +
        "sound drops for about 2 seconds.";

    /// <summary>A refusal is never blamed on the device.</summary>
    internal static string DeclinedText(string deviceName) =>
        "Source Delay was not set up on " + deviceName + ", so the delay is back to 0.\n\n" +
        "Your speakers play as before. To use Source Delay later, restart CalvaTo and enter a delay again.";

    /// <summary>The problem, if there is one, is named in brackets.</summary>
    internal static string FailedText(string deviceName, string? problem) =>
        "Source Delay could not be set up on " + deviceName + (string.IsNullOrEmpty(problem) ? "" : " (" + problem + ")") +
        ", so the delay is back to 0.\n\n" +
        "Your speakers play as before. Check the output is plugged in and switched on, then restart CalvaTo and try again. " +
        "If it keeps happening, email support@calvato.example.";

    /// <summary>
    /// Restores every hook and forgets earlier offers, but leaves RealExecutorCalls as it is.
    /// </summary>
    internal static void ResetForTest()
    {
        asked.Clear();
        busy = 0;
        Ask = AskDialog;
        Tell = TellDialog;
        Execute = RunScriptElevated;
        ReadEndpoint = () => SourceDelayPatch.ReadEndpoint();
        WriteDelay = ms => SourceDelayPatch.WriteDelay(ms);
        NameOf = DeviceName;
    }

    /// <summary>
    /// These hooks are swapped out by tests so that no dialog, process or device is touched.
    /// </summary>
    internal static Func<IWin32Window?, string, bool> Ask = AskDialog;
    internal static Action<IWin32Window?, string> Tell = TellDialog;
    internal static Func<string, int, RunResult> Execute = RunScriptElevated;
    internal static Func<string?> ReadEndpoint = () => SourceDelayPatch.ReadEndpoint();
    internal static Func<int, bool> WriteDelay = ms => SourceDelayPatch.WriteDelay(ms);
    internal static Func<string?, string> NameOf = DeviceName;

    /// <summary>
    /// Holds the lower-cased GUIDs that GuidOf returns.
    /// </summary>
    static readonly HashSet<string> asked = new(StringComparer.OrdinalIgnoreCase);

    internal enum Outcome
    {
        NotNeeded,
        AlreadyOk,
        Done,
        Declined,
        AskedBefore,
        Busy,
        Failed,
    }

    /// <summary>True when the delay is in place.</summary>
    internal static bool Request(IWin32Window? owner, string? sourceDeviceId, bool mutedSource, int ms) =>
        RequestOutcome(owner, sourceDeviceId, mutedSource, ms) is Outcome.Done or Outcome.AlreadyOk;

    /// <summary>
    /// One decided outcome. The offer's "not again this run" flag is taken before
    /// the executor runs, so a person who declines the Windows prompt is never
    /// asked twice.
    /// </summary>
    internal static Outcome RequestOutcome(IWin32Window? owner, string? sourceDeviceId, bool mutedSource, int ms)
    {
        // Out-of-range delays are pulled in: 1500 becomes 1000, and -5 becomes 0, which returns
        // NotNeeded.
        ms = Math.Clamp(ms, 0, 1000);
        var decision = Decide(ReadEndpoint(), sourceDeviceId, mutedSource, ms);
        if (decision.Kind == Kind.Nothing) return Outcome.NotNeeded;

        // An outdated patch on this device is offered again as a move.
        if (decision.Kind == Kind.AlreadyOk && SourceDelayPatch.IsOutdated())
            decision = decision with { Kind = Kind.Offer, Step = PatchStep.Move };

        // Already patched here: only the delay is written, with no prompt.
        if (decision.Kind == Kind.AlreadyOk)
        {
            // This path takes neither the busy flag nor an offer, so a patched device can always
            // have its delay rewritten.
            if (!WriteDelay(ms))
                return Fail(owner, decision.DeviceGuid!, "the delay could not be saved");
            return Outcome.AlreadyOk;
        }

        // Decide returns Offer only with a GUID, so this is never null.
        var guid = decision.DeviceGuid!;

        // Taken before the offer is recorded, so a call that overlaps a running setup returns Busy
        // without using up that device's one offer.
        if (Interlocked.Exchange(ref busy, 1) == 1) return Outcome.Busy;
        try
        {
            // Recorded before the question, so a device asked once is never asked again this run,
            // whether the person declined, the prompt was cancelled or the setup failed.
            if (!asked.Add(guid)) return Outcome.AskedBefore;

            var name = NameOf(sourceDeviceId);
            if (!Ask(owner, OfferText(name)))
            {
                Tell(owner, DeclinedText(name));
                return Outcome.Declined;
            }

            RunResult result;
            // GetAwaiter().GetResult() rethrows the executor's own exception rather than an
            // AggregateException, so its message becomes the problem shown to the person.
            try { result = Task.Run(() => Execute(guid, ms)).GetAwaiter().GetResult(); }
            catch (Exception ex) { result = new RunResult(false, ex.Message); }

            // Fail also puts the delay back to 0.
            if (!result.Ok) return Fail(owner, guid, result.Problem, name);

            // Reading this back is the whole point. Exiting 0 is not proof that
            // Windows kept the change. Hold the delay if, and only if, Windows agrees.
            if (GuidOf(ReadEndpoint()) != guid)
                return Fail(owner, guid, "Windows did not keep the change", name);

            return WriteDelay(ms) ? Outcome.Done : Fail(owner, guid, "the delay could not be saved", name);
        }
        finally
        {
            // Cleared on every way out.
            Volatile.Write(ref busy, 0);
        }
    }

    static Outcome Fail(IWin32Window? owner, string guid, string? problem, string? name = null)
    {
        // A delay that was not set up is not kept.
        try { WriteDelay(0); } catch { }
        // Falls back to looking the name up by GUID; DeviceName adds the device-id prefix to a
        // bare GUID.
        Tell(owner, FailedText(name ?? NameOf(guid), problem));
        return Outcome.Failed;
    }

    internal static string ScriptPath => Path.Combine(AppContext.BaseDirectory, "SourceDelay", "sourcedelay.ps1");

    static RunResult RunScriptElevated(string guid, int ms)
    {
        // Counts every call, including those that stop before a process starts.
        Interlocked.Increment(ref RealExecutorCalls);
        if (!File.Exists(ScriptPath))
            return new RunResult(false, "the Source Delay files are not part of this CalvaTo install");
        // Here so a bad value never reaches a command line.
        var safeGuid = GuidOf(guid);
        if (safeGuid is null) return new RunResult(false, "the output has no usable id");
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = true,                 // required for runas; no shell is shown
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{ScriptPath}\" move {safeGuid} {Math.Clamp(ms, 0, 1000)}",
            };
            using var p = Process.Start(psi);
            if (p is null) return new RunResult(false, "Windows did not start the setup");
            // Waits at most 60 seconds, which covers the time spent on the Windows permission
            // prompt.
            if (!p.WaitForExit(60000)) return new RunResult(false, "the setup took too long");
            return p.ExitCode == 0
                ? new RunResult(true)
                : new RunResult(false, $"the setup stopped with code {p.ExitCode}");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)  // cancelled the UAC prompt
        {
            return new RunResult(false, "permission was not given");
        }
        catch (Win32Exception ex)
        {
            return new RunResult(false, ex.Message);
        }
    }

    /// <summary>The device's friendly name, or a general one.</summary>
    static string DeviceName(string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // A null id throws here and is caught, so it gets the general name.
            var full = deviceId!.Contains('.') ? deviceId : "{0.0.0.00000000}." + deviceId;
            using var d = enumerator.GetDevice(full);
            return string.IsNullOrWhiteSpace(d.FriendlyName) ? "your Source output" : d.FriendlyName;
        }
        catch { return "your Source output"; }
    }

    static bool AskDialog(IWin32Window? owner, string text)
    {
        try
        {
            var page = new TaskDialogPage
            {
                Caption = Title,
                Heading = Title,
                Text = text,
                Icon = TaskDialogIcon.ShieldBlueBar,
            };
            page.Buttons.Add(TaskDialogButton.Yes);
            page.Buttons.Add(TaskDialogButton.No);
            page.DefaultButton = TaskDialogButton.Yes;
            // Closing the dialog or pressing Escape does not give Yes, so it counts as a refusal.
            page.AllowCancel = true;
            var answer = owner is not null
                ? TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner)
                : TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);
            return answer == TaskDialogButton.Yes;
        }
        catch
        {
            return MessageBox.Show(owner, text, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }

    static void TellDialog(IWin32Window? owner, string text)
    {
        text = V7PlainErrors.ForPage(owner, text);
        try
        {
            MessageBox.Show(owner, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch { }
    }
}

/*
 * Holds the predicates and small state holders that a test of a WinForms form bridged to a
 * WebView2 page polls to decide whether each step has taken effect. Each predicate reads one of
 * three places: form controls through F or V7Bridge.FieldValue, the router and diagnostic state,
 * or the page DOM through JsVal, DomHas and DomDisabled. The nested scope classes keep values
 * captured before an action, such as a saved delay, a control snapshot or a rejection count, so a
 * later check can compare against them. SilentCapture and SilentOutput implement NAudio's IWaveIn
 * and IWavePlayer without opening any device.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using CalvaTo.Live;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private async Task<bool> ToneLit() => await DomHas("#tone", "on");       // active
    private bool DiagnosticStopped() => Diag == null;
    /// <summary>
    /// A null Diag makes the left side null, which never equals Tone, so a stopped diagnostic reads
    /// as not restored.
    /// </summary>
    private bool ToneRestored() => Diag?.Mode == DiagnosticMode.Tone;         // tone restored
    private bool BalanceAt50() => F<TrackBar>("balanceSlider").Value == 50;   // dragged to centre
    private bool DiagnosticStaysStopped() => Diag == null;                    // stays stopped
    /// <summary>
    /// This is the exact negation of ToneLit, so it is true whenever the #tone element lacks the
    /// "on" marker.
    /// </summary>
    private async Task<bool> ToneUnlit() => !await DomHas("#tone", "on");     // genuinely not toned
    /// <summary>
    /// Both conditions must hold, and a null Diag yields false without touching Router.
    /// </summary>
    private bool ClickWithRouter() => Diag?.Mode == DiagnosticMode.Click && Router.IsRunning;
    private bool DiagnosticAndRouterStopped() => Diag == null && !Router.IsRunning;
    /// <summary>
    /// Other control types snapshot as 0, and IsUnchanged never compares them.
    /// </summary>
    private object? ControlValue(string n) => V7Bridge.FieldValue(form, n) switch // control value snapshot
    {
        ComboBox c => c.SelectedIndex,
        TrackBar t => t.Value,
        NumericUpDown updown => updown.Value,
        CheckBox b => b.Checked,
        _ => 0
    };
    private ComboBox Combo(string n) => F<ComboBox>(n);

    // ---- structural and mode checks ----

    private async Task<bool> StandardRowsShown()        // row count and tags
    {
        // Standard mode expects exactly five rows and no #rowSrc element at all.
        bool ok = await JsVal<int>("document.querySelectorAll('#rows .row').length") == 5
            && await JsVal<bool>("!document.getElementById('rowSrc')");
        // firstChild reads only the label's leading text node, so the nested small subtitle is
        // left out of the comparison.
        ok = ok && await JsVal<string>("document.querySelector('#row0 .lab').firstChild.textContent") == "Source channel";
        // The ||{} and ||'' fallbacks turn a missing small element into an empty string, so the
        // check fails instead of the script throwing.
        ok = ok && await JsVal<string>("(document.querySelector('#row0 .lab small')||{}).textContent||''") == "Windows output";
        return ok;
    }
    private async Task<bool> ModeChoiceShown()          // radiogroup wording and default selection
    {
        // innerText is collapsed to single spaces and trimmed, and the options are joined with " |
        // ", so line breaks in the markup compare as spaces.
        bool ok = await JsVal<string>(
            "[...document.querySelectorAll('#modeRow .mode')].map(m=>m.innerText.replace(/\\s+/g,' ').trim()).join(' | ')")
            == "STANDARD Your monitor or TV plays the front. | MUTED SOURCE (Use when wanting front left and right on separate channels)";
        // The default is the radio button whose value is "0".
        ok = ok && await JsVal<bool>("document.querySelector('input[name=fwmode][value=\"0\"]').checked");
        return ok;
    }
    private async Task<bool> FifthFreeMuteLocked()
    {
        // Passes only while the fifth row is enabled and the mute control is disabled at the same
        // time.
        return !await DomDisabled("#fifth") && await DomDisabled("#mute");
    }
    private bool RouterStarted() => Router.IsRunning;
    private async Task<bool> StandardLocked() => await DomDisabled("input[name=fwmode][value=\"0\"]"); // standard locked while running
    private bool RouterIdle() => !Router.IsRunning;
    private async Task<bool> FiveRowIds()
    {
        // join() with no argument separates the ids with commas, which is why the expected string
        // has no spaces.
        string sub = await JsVal<string>(
            "[...document.querySelectorAll('#rows .row')].map(r=>r.id).join()");
        return sub == "row0,row1,row2,row3,row4";
    }
    private async Task<bool> SourceRowHasSelect()
    {
        // The double negation turns the element or null into a bool.
        return await JsVal<bool>("!!document.querySelector('#rowSrc select')");
    }
    private async Task<bool> MissingMonitorUnavailable() // a disconnected target offered as UNAVAILABLE
    {
        // Returns the text of the selected option, or an empty string when #rowSrc has no select,
        // so a missing row fails the comparison.
        return await JsVal<string>(
            "(()=>{const s=document.querySelector('#rowSrc select');return s?s.options[s.selectedIndex].textContent:''})()")
            == "UNAVAILABLE • {test-missing-monitor}";
    }
    private async Task<bool> StandardFreed() => !await DomDisabled("input[name=fwmode][value=\"0\"]"); // standard freed
    private async Task<bool> MutedSourceFreed() => !await DomDisabled("input[name=fwmode][value=\"1\"]"); // muted source freed
    private async Task<bool> FifthLocationBassShaker()
    {
        // Yields the first option's text only while index 0 is selected; any other selection gives
        // an empty string and fails.
        return await JsVal<string>("(()=>{const s=document.querySelector('#row4 .dd.loc select');return s&&s.selectedIndex===0?s.options[0].textContent:''})()")
            == "Bass Shaker";
    }
    private async Task<bool> MutedSourceAvailableAgain() => !await DomDisabled("input[name=fwmode][value=\"1\"]"); // muted available again
    private bool BridgeMutedSourceOn() => bridge.MutedSourceOn;

    private async Task<bool> ShakerKnobDrivesUnderseat()
    {
        // RANGES is a page-side object; only the first entry for the fifth row is checked.
        return await JsVal<string>("RANGES.fifth[0]") == "verticalVolumeSlider";
    }

    /// <summary>
    /// Audio reaches subscribers only through Feed; StartRecording and StopRecording just flip the
    /// flag. The empty RecordingStopped accessors discard subscriptions, so that event is never
    /// raised.
    /// </summary>
    private sealed class SilentCapture : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public bool Recording { get; private set; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public void StartRecording() { Recording = true; }
        public void StopRecording() { Recording = false; }
        public void Dispose() { Recording = false; }

        public void Feed(float left, float right, int frames)
        {
            // Eight bytes per frame: a 4-byte left float followed by a 4-byte right float. With
            // frames = 3 the buffer is 24 bytes, left at offsets 0, 8 and 16, right at 4, 12 and
            // 20.
            byte[] bytes = new byte[frames * 8];
            for (int i = 0; i < frames; i++)
            {
                // Each span is exactly four bytes, so the write fits and the returned bool is not
                // needed.
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 8, 4), left);
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 8 + 4, 4), right);
            }
            // Raised synchronously on the caller's thread, whether or not Recording is true.
            DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
        }
    }

    /// <summary>
    /// Init stores the provider, but Play only changes state and never reads from it. The output
    /// format follows that provider, or is 48 kHz stereo float before Init.
    /// </summary>
    private sealed class SilentOutput : IWavePlayer
    {
        public IWaveProvider? Source;
        public PlaybackState PlaybackState { get; private set; }
        public WaveFormat OutputWaveFormat => Source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public float Volume { get; set; } = 1f;
        public event EventHandler<StoppedEventArgs>? PlaybackStopped { add { } remove { } }

        public void Init(IWaveProvider waveProvider) { Source = waveProvider; }
        public void Play() { PlaybackState = PlaybackState.Playing; }
        public void Stop() { PlaybackState = PlaybackState.Stopped; }
        public void Pause() { PlaybackState = PlaybackState.Paused; }
        public void Dispose() { PlaybackState = PlaybackState.Stopped; }
    }

    private sealed class LiveScope
    {
        /// <summary>
        /// Savedelay is a decimal because it comes from a numeric control; RearLeftDelayRestored
        /// casts it to int before comparing.
        /// </summary>
        public ComboBox cap = null!;
        public decimal savedDelay;
        public V7BridgeTest test = null!;

        public bool IsNoneItem(int i)
        {
            // Items mix the plain string "NONE" with other objects, so the type test comes before
            // the string comparison.
            return cap.Items[i] is string s && s == "NONE";
        }
        public bool RearLeftDelayRestored()
        {
            // Looks for a rear-left entry whose delay, the second tuple element, equals the saved
            // value.
            return test.Router.DelaysForTest().Any(d => d.Item1 == "rear-left" && d.Item2 == (int)savedDelay);
        }
    }
    private sealed class LiveRunScope
    {
        public int target;
        public int tonesBefore;
        public List<string> endpoints = null!;
        public OutputDiagnosticPlayer click = null!;
        public LiveScope live = null!;

        public bool RearLeftDelayAtTarget()
        {
            return live.test.Router.DelaysForTest().Any(IsRearLeftAtTarget);
        }
        public bool IsRearLeftAtTarget((string, int, int) d)
        {
            return d.Item1 == "rear-left" && d.Item2 == target;
        }
        public bool ToneRestarted()
        {
            // StartCount is a static counter captured earlier as tonesBefore. The check needs both
            // a new start and Diag back in tone mode.
            return OutputDiagnosticPlayer.StartCount > tonesBefore
                && live.test.Diag?.Mode == DiagnosticMode.Tone;
        }
        public bool IsSecondEndpoint(DiagnosticTarget t)
        {
            // Indexes the second endpoint, so the list must hold at least two entries.
            return t.Device.ID == endpoints[1];
        }
        public bool IsSecondEndpoint2(DiagnosticTarget t)
        {
            return t.Device.ID == endpoints[1];
        }

        public float[] ClickLeftSamples(int frames)
        {
            // The buffer is interleaved stereo, so even indexes are left samples. For frames = 4,
            // ReadForTest fills 8 floats and indexes 0, 2, 4 and 6 are returned.
            float[] audio = new float[frames * 2];
            click.ReadForTest(0, audio);
            return audio.Where((_, i) => i % 2 == 0).ToArray();
        }
    }
    private sealed class RouterLevelChange
    {
        /// <summary>
        /// The name of the slider being moved; SliderAtValue reads it back and compares it with
        /// value.
        /// </summary>
        public string @field = null!;
        public int value;
        public LiveRunScope run = null!;

        public bool SliderAtValue()
        {
            return run.live.test.F<TrackBar>(@field).Value == value;
        }
    }
    private sealed class SampleBuffer
    {
        public byte[] bytes = null!;

        public float LeftSample(int i)
        {
            // Matches Feed's layout: frame i's left float starts at byte i * 8, so i * 8 + 4 must
            // not exceed the array length.
            return BitConverter.ToSingle(bytes, i * 8);
        }
    }
    private sealed class ToneLevelChange
    {
        public string @field = null!;
        public int value;
        public LiveRunScope run = null!;

        public bool SliderAtValue()
        {
            return run.live.test.F<TrackBar>(@field).Value == value;
        }
    }
    private sealed class ClickLevelChange
    {
        public string @field = null!;
        public int value;
        public LiveRunScope run = null!;

        public bool SliderAtValue()
        {
            return run.live.test.F<TrackBar>(@field).Value == value;
        }
    }
    private sealed class FastDelaySteps
    {
        public int d0;
        public LiveRunScope run = null!;

        public bool RearLeftDelayStepped()
        {
            // Expects rear-left exactly eight above the starting delay; for d0 = 20 that is 28.
            return run.live.test.Router.DelaysForTest().Any(d => d.Item1 == "rear-left" && d.Item2 == d0 + 8);
        }
    }

    private sealed class MutedSourceScope
    {
        public List<AudioEndpoint> endpoints = null!;
        public ComboBox cap = null!, fifth = null!;
        /// <summary>
        /// Filled from ControlValue before the test changes anything; IsUnchanged reads it back by
        /// the same field name.
        /// </summary>
        public Dictionary<string, object?> original = null!;
        public List<AudioEndpoint> added = null!;
        public V7BridgeTest test = null!;

        public bool IsThirdEndpoint(AudioEndpoint e)
        {
            // Refers to the third endpoint, so the list needs at least three entries.
            return e.Device.ID == endpoints[2].Device.ID;
        }
        public bool CaptureIsFirstEndpoint()
        {
            return cap.SelectedItem is AudioEndpoint e && e.Device.ID == endpoints[0].Device.ID;
        }
        public async Task<bool> MutedMonitorRowShown()
        {
            // In muted mode the source row must be the first child of #rows.
            bool ok = await test.JsVal<string>("document.querySelector('#rows').firstElementChild.id") == "rowSrc";
            // The page's select index must mirror the WinForms capture combo's SelectedIndex.
            ok = ok && await test.JsVal<int>("document.querySelector('#rowSrc select').selectedIndex") == cap.SelectedIndex;
            ok = ok && await test.DomText("#rowSrc .locfix") == "Muted source";
            // The LCD is checked for visibility hidden, which hides it but keeps its layout space.
            ok = ok && await test.JsVal<string>("getComputedStyle(document.querySelector('#rowSrc .lcd')).visibility") == "hidden";
            ok = ok && await test.JsVal<int>("document.querySelectorAll('#rowSrc .solo').length") == 0;
            ok = ok && await test.JsVal<string>("document.querySelector('#rowSrc .lab small').textContent") == "Muted · mute monitor with its buttons";
            return ok;
        }
        public bool IsThirdEndpoint2(AudioEndpoint e)
        {
            return e.Device.ID == endpoints[2].Device.ID;
        }
        public bool NotOnFirstEndpoint(PhysicalOutputTarget t)
        {
            return t.Device.ID != endpoints[0].Device.ID;
        }
        public bool CaptureIsNone()
        {
            // Checks only that position 0 is selected, not which item sits there.
            return cap.SelectedIndex == 0;
        }
        public bool CaptureIsEndpoint()
        {
            return cap.SelectedItem is AudioEndpoint;
        }
        public bool CaptureIsNone2()
        {
            return cap.SelectedIndex == 0;
        }
        public bool CaptureIsNone3()
        {
            return cap.SelectedIndex == 0;
        }
        public bool MutedSourceOn()
        {
            // Both must hold: the combo has an endpoint selected and the bridge reports muted
            // source on.
            return cap.SelectedItem is AudioEndpoint && test.bridge.MutedSourceOn;
        }
        public bool CaptureIsNone4()
        {
            return cap.SelectedIndex == 0;
        }
        public bool CaptureIsNone5()
        {
            return cap.SelectedIndex == 0;
        }
        public bool IsThirdEndpoint3(AudioEndpoint e)
        {
            return e.Device.ID == endpoints[2].Device.ID;
        }
        public bool CaptureSetFifthDefault()
        {
            // The fifth combo must be back at index 0 while the capture combo holds an endpoint.
            return cap.SelectedItem is AudioEndpoint && fifth.SelectedIndex == 0;
        }
        public bool CaptureIsNone6()
        {
            return cap.SelectedIndex == 0;
        }
        public bool CaptureIsEndpoint2()
        {
            return cap.SelectedItem is AudioEndpoint;
        }
        public bool CaptureIsNone7()
        {
            return cap.SelectedIndex == 0;
        }
        /// <summary>
        /// The original[n] lookup throws if n was never snapshotted, so only names captured through
        /// ControlValue may be passed.
        /// </summary>
        public bool IsUnchanged(string n)
        {
            // Each cast unboxes the value ControlValue captured and must match its type exactly: int for
            // combo boxes and sliders, decimal for numeric fields, bool for check boxes. Otherwise
            // it throws. Other control types always count as unchanged.
            return V7Bridge.FieldValue(test.form, n) switch
            {
                ComboBox c => c.SelectedIndex == (int)original[n]!,
                TrackBar t => t.Value == (int)original[n]!,
                NumericUpDown nup => nup.Value == (decimal)original[n]!,
                CheckBox b => b.Checked == (bool)original[n]!,
                _ => true
            };
        }
        public bool OffersNoAddedEndpoint(ComboBox b)
        {
            // A combo with no endpoint items at all also passes.
            return b.Items.OfType<AudioEndpoint>().All(e => !added.Contains(e));
        }
    }
    private sealed class DeviceMatch
    {
        /// <summary>
        /// Matching is by device ID string, not by object identity.
        /// </summary>
        public MMDevice device = null!;

        public bool IsDevice(AudioEndpoint e)
        {
            return e.Device.ID == device.ID;
        }
        public bool IsDevice2(AudioEndpoint e)
        {
            return e.Device.ID == device.ID;
        }
    }

    private sealed class MutedLevels
    {
        public TrackBar underLevel = null!;
        /// <summary>
        /// Baseline values of the bridge's MessagesRejected count, taken before sending messages
        /// that should be refused.
        /// </summary>
        public int rejLock, rejMissing;
        public MutedSourceScope scope = null!;

        public bool UnderseatAt37()
        {
            return underLevel.Value == 37;
        }
        public bool LockedSetsRefused()
        {
            // Needs at least two more rejections since the baseline: with rejLock = 3 the count
            // must reach 5.
            return scope.test.bridge.MessagesRejected >= rejLock + 2;
        }
        public bool MissingRefused()
        {
            // Any single new rejection since rejMissing is enough.
            return scope.test.bridge.MessagesRejected > rejMissing;
        }
    }
    private sealed class RefusalCheck
    {
        public int rej;
        public MutedLevels levels = null!;

        public bool Refused()
        {
            // Compares against its own baseline rej, reaching the bridge through the shared
            // MutedLevels scope.
            return levels.scope.test.bridge.MessagesRejected > rej;
        }
    }
    private sealed class ResetSliders
    {
        public TrackBar fifthLvl = null!, underLvl = null!;

        public bool StandardResetDone()
        {
            // Standard-mode reset expects the fifth level at 50 and the underseat level at 75;
            // muted mode checks only the underseat level, at 50.
            return fifthLvl.Value == 50 && underLvl.Value == 75;
        }
        public bool MutedResetDone()
        {
            return underLvl.Value == 50;
        }
    }
    private sealed partial class DelaysScope
    {
        public V7BridgeTest test = null!;
        /// <summary>
        /// Shared with the other part of this partial class, which is defined elsewhere.
        /// </summary>
        public bool off;
    }
}

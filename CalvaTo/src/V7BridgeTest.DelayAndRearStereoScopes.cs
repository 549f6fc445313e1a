/*
 * Small predicate and action helpers let a bridge test compare WinForms controls with a web page's
 * DOM. DelayField types text into the page, waits for both the native NumericUpDown and the page
 * input to reach the expected value, and records one check. RearStereoScope reads shared combo
 * boxes, a reflected form method and a file path to answer yes/no questions about rear stereo pair
 * routing.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    private sealed partial class DelaysScope
    {
        /// <summary>
        /// True when the page's "off" state on the first row's spin element equals this scope's off
        /// flag.
        /// </summary>
        internal async Task<bool> SpinStateMatchesAsync() =>
            await test.DomHas("#row0 .spin", "off") == off;
    }

    private sealed class ChannelRow
    {
        public int r;
        public DelaysScope outer;
    }

    private sealed class DelayField
    {
        public string id;
        public NumericUpDown nud;
        public string inp;
        public ChannelRow channel;

        internal async Task TypeAndCheck(string text, decimal expect)
        {
            var test = channel.outer.test;
            await test.PageType(id, text);
            // Both waits get up to 3000 ms each, and the page wait runs only after the native
            // value matched. The expected page text comes from decimal.ToString(), so it follows
            // the current culture's number format.
            bool ok = await V7BridgeTest.Until(() => nud.Value == expect, 3000)
                && await V7BridgeTest.UntilAsync(async () => await test.DomValue(inp) == expect.ToString(), 3000);
            // channel.r is zero-based, so r = 0 prints "Channel 01".
            string what = $"page types {text} into Channel {channel.r + 1:00} delay -> V6 {id} = {expect}";
            // Both values are read again after waiting, so the check detail shows what each side
            // held even when ok is false.
            object native = nud.Value;
            string page = await test.DomValue(inp);
            test.Check(what, ok, $"V6 {native}, page {page}");
        }

        internal bool NudIsOne() => nud.Value == 1m;

        internal async Task<bool> PageShowsMaximumAsync() =>
            await channel.outer.test.DomValue(inp) == nud.Maximum.ToString();

        internal async Task<bool> PageShows77Async() =>
            await channel.outer.test.DomValue(inp) == "77";
    }

    private sealed partial class RearStereoScope
    {
        public ComboBox dev3;
        public V7BridgeTest test;
        public int pair;
        public ComboBox loc2;
        public MethodInfo routingTargets;
        public ComboBox dev2;
        public string dev3Id;
        public string srcId;
        public int none;
        public string @file;

        internal bool IsNoneItem(int i) => dev3.Items[i] is string s && s == "NONE";

        internal bool IsRearPairBox(string id)
        {
            // A box counts as a location list only when its item count equals
            // SpeakerLocations.All.Length. Its item at index pair must then read "Rear Stereo
            // Pair".
            if (test.F<ComboBox>(id).Items.Count == SpeakerLocations.All.Length)
                return test.F<ComboBox>(id).Items[pair]?.ToString() == "Rear Stereo Pair";
            return false;
        }

        internal bool IsEndpointItem(int i) => dev3.Items[i] is AudioEndpoint;

        internal bool LocationIsPair() => loc2.SelectedIndex == pair;

        internal async Task<bool> RearStereoOnAsync() =>
            await test.DomHas("#rearStereo", "on")
            && await test.JsVal<string>("document.getElementById('rearStereo').getAttribute('aria-checked')") == "true"
            && await test.DomHas("#advLed", "on");

        /// <summary>
        /// The ||{} and ||'' fallbacks turn a missing element into an empty string instead of a
        /// script error.
        /// </summary>
        internal async Task<bool> RowShowsRearStereoAsync() =>
            await test.JsVal<string>("(document.querySelector('#row1 .lab small')||{}).textContent||''") == "Rear stereo"
            && await test.DomSelected("rearLeftLocationBox") == pair;

        internal string? RoutingTargetsError()
        {
            // Returns null when the reflected method runs without throwing, or the inner
            // exception's message when it throws. Exceptions other than TargetInvocationException
            // propagate.
            try
            {
                routingTargets.Invoke(test.form, null);
                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException?.Message;
            }
        }

        /// <summary>
        /// Non-endpoint items such as strings give false.
        /// </summary>
        internal bool IsOtherEndpoint(int i) =>
            dev2.Items[i] is AudioEndpoint ep && ep.Device.ID != dev3Id && ep.Device.ID != srcId;

        internal bool LocationCleared() => loc2.SelectedIndex == 0;

        /// <summary>
        /// True only with the pair location chosen while dev3 sits at the none index.
        /// </summary>
        internal bool PairWithNoDevice() => loc2.SelectedIndex == pair && dev3.SelectedIndex == none;

        internal bool FileWritten() => File.Exists(@file);

        internal bool LocationClearedAgain() => loc2.SelectedIndex == 0;

        internal bool LocationBackToPair() => loc2.SelectedIndex == pair;

        internal bool LocationPairAgain() => loc2.SelectedIndex == pair;
    }
}

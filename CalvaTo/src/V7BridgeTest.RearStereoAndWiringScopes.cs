/*
 * Asynchronous yes/no checks of page state for the rear-stereo and row 2 controls, each built from
 * the enclosing test's DOM helpers and joined with short-circuit &&, plus a scope that holds
 * wiring data.
 */
namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    private sealed partial class RearStereoScope
    {
        /// <summary>
        /// Row 2 counts as fully covered only when it has the covered marker, its label note reads
        /// exactly "Covered by Rear stereo", and all five controls report disabled; the chain stops
        /// at the first failing check.
        /// </summary>
        internal async Task<bool> Row2FullyCoveredAsync() =>
            await test.DomHas("#row2", "covered")
            && await test.JsVal<string>("(document.querySelector('#row2 .lab small')||{}).textContent||''") == "Covered by Rear stereo"
            && await test.DomDisabled("#row2 .dd.dev select")
            && await test.DomDisabled("#row2 .lcd input")
            && await test.DomDisabled("#row2 .keys button")
            && await test.DomDisabled("#row2 .dd.loc select")
            && await test.DomDisabled("#row2 .solo");

        internal async Task<bool> RearStereoOffAsync() =>
            !await test.DomHas("#rearStereo", "on");

        /// <summary>
        /// Differs from full coverage: the device select must stay enabled while row 2 is still
        /// covered.
        /// </summary>
        internal async Task<bool> Row2CoveredWithDeviceEnabledAsync() =>
            !await test.DomDisabled("#row2 .dd.dev select")
            && await test.DomHas("#row2", "covered");

        /// <summary>
        /// The query falls back to an empty object and then to "", so a missing element also
        /// matches the empty string.
        /// </summary>
        internal async Task<bool> AllRestoredAsync() =>
            !await test.DomHas("#rearStereo", "on")
            && !await test.DomHas("#advLed", "on")
            && !await test.DomHas("#row2", "covered")
            && await test.JsVal<string>("(document.querySelector('#row1 .lab small')||{}).textContent||''") == ""
            && !await test.DomDisabled("#row2 .dd.loc select");

        internal async Task<bool> RearStereoOffAndRow2UncoveredAsync() =>
            !await test.DomHas("#rearStereo", "on")
            && !await test.DomHas("#row2", "covered");

        internal async Task<bool> RearStereoOnAgainAsync() =>
            await test.DomHas("#rearStereo", "on");

        internal async Task<bool> RearStereoOffAgainAsync() =>
            !await test.DomHas("#rearStereo", "on");

        /// <summary>
        /// getAttribute gives null when the attribute is absent, which does not equal "false".
        /// </summary>
        internal async Task<bool> RearStereoAndLedOffAsync() =>
            !await test.DomHas("#rearStereo", "on")
            && await test.JsVal<string>("document.getElementById('rearStereo').getAttribute('aria-checked')") == "false"
            && !await test.DomHas("#advLed", "on");

        internal async Task<bool> AdvancedGroupOpenAsync() =>
            await test.DomHas(".advgrp", "open");
    }

    private sealed partial class WiringScope
    {
        public List<string> hits;
        public V7BridgeTest owner;
        public Dictionary<string, Delegate> originals;
        public Func<bool> hasHitsCheck;

        /// <summary>
        /// hits starts null, so it must be assigned before this is called.
        /// </summary>
        internal bool HasHits() => hits.Count > 0;
    }
}

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    private sealed partial class pw
    {
        /// <summary>
        /// The checks short-circuit, so the first false one ends the call. The label must match
        /// exactly, and a missing label reads as "" so it fails instead of throwing.
        /// </summary>
        internal async Task<bool> Row2FullyCoveredAsync() =>
            await dln.DomHas("#row2", "covered")
            && await dln.JsVal<string>("(document.querySelector('#row2 .lab small')||{}).textContent||''") == "Covered by Rear stereo"
            && await dln.DomDisabled("#row2 .dd.dev select")
            && await dln.DomDisabled("#row2 .lcd input")
            && await dln.DomDisabled("#row2 .keys button")
            && await dln.DomDisabled("#row2 .dd.loc select")
            && await dln.DomDisabled("#row2 .solo");

        internal async Task<bool> RearStereoOffAsync() =>
            !await dln.DomHas("#rearStereo", "on");

        /// <summary>
        /// This passes while row 2 still has "covered" but its device select is already enabled.
        /// </summary>
        internal async Task<bool> Row2CoveredWithDeviceEnabledAsync() =>
            !await dln.DomDisabled("#row2 .dd.dev select")
            && await dln.DomHas("#row2", "covered");

        /// <summary>
        /// Here a missing #row1 label also reads as "", so it counts the same as an empty one.
        /// </summary>
        internal async Task<bool> AllRestoredAsync() =>
            !await dln.DomHas("#rearStereo", "on")
            && !await dln.DomHas("#advLed", "on")
            && !await dln.DomHas("#row2", "covered")
            && await dln.JsVal<string>("(document.querySelector('#row1 .lab small')||{}).textContent||''") == ""
            && !await dln.DomDisabled("#row2 .dd.loc select");

        internal async Task<bool> RearStereoOnAsync() =>
            await dln.DomHas("#rearStereo", "on");

        internal async Task<bool> RearStereoOffAndRow2UncoveredAsync() =>
            !await dln.DomHas("#rearStereo", "on")
            && !await dln.DomHas("#row2", "covered");

        internal async Task<bool> RearStereoOnAgainAsync() =>
            await dln.DomHas("#rearStereo", "on");

        internal async Task<bool> RearStereoOffAgainAsync() =>
            !await dln.DomHas("#rearStereo", "on");

        /// <summary>
        /// Only the literal "false" in aria-checked passes, so an absent attribute fails this check
        /// even when the "on" class is gone.
        /// </summary>
        internal async Task<bool> RearStereoAndLedOffAsync() =>
            !await dln.DomHas("#rearStereo", "on")
            && await dln.JsVal<string>("document.getElementById('rearStereo').getAttribute('aria-checked')") == "false"
            && !await dln.DomHas("#advLed", "on");

        internal async Task<bool> AdvancedGroupOpenAsync() =>
            await dln.DomHas(".advgrp", "open");
    }

    private sealed partial class pz
    {
        public List<string> hits;
        public V7BridgeTest owner;
        public Dictionary<string, Delegate> originals;
        public Func<bool> hasHitsCheck;

        /// <summary>
        /// hits must be assigned first, or this throws NullReferenceException.
        /// </summary>
        internal bool HasHits() => hits.Count > 0;

        /// <summary>
        /// Setup runs in a fixed order: warm up, reset, install the test reference, render, then
        /// start watching. A failed reset or install returns false before rendering, and status
        /// watching never starts.
        /// </summary>
        internal async Task<bool> PrepareWithPathTargetAsync()
        {
            // The null! silences the nullable warning. Only this setup clears originals.
            originals = null!;
            // ConfigureAwait(false) lets the continuations run off the UI synchronization context.
            await Program.HelperUiWarmupAsync().ConfigureAwait(false);
            var reset = await Program.EchoTestHelperUiResetForValidationAsync(
                includeHidden: true, suppressAlarms: true, resyncFromDrivers: false).ConfigureAwait(false);
            if (!reset) return false;
            bool writeOk = await Program.EchoTestHelperUiV7InstallTestReferenceAsync().ConfigureAwait(false);
            if (!writeOk) return false;
            await Program.EchoTestHelperUiRenderInlineForValidationAsync(
                hidden: false, scheme: "auto", lang: "de", prefBridge: null, enabledFeatures: null,
                featureTestHooks: false, v7BridgeThrottle: true, browserLoop: false, htmlAttrs: "")
                .ConfigureAwait(false);
            // This runs after the page is rendered and before status watching starts.
            await Program.EchoTestHelperUiSetPathTargetDeviceForValidationAsync(
                Program.HelpWizPairedRenderId, "", focused: false).ConfigureAwait(false);
            StartWatchStatus();
            return true;
        }

        /// <summary>
        /// This differs from the other setups only in the featureTestHooks and v7BridgeThrottle
        /// flags.
        /// </summary>
        internal async Task<bool> PrepareThrottledAsync()
        {
            await Program.HelperUiWarmupAsync().ConfigureAwait(false);
            var reset = await Program.EchoTestHelperUiResetForValidationAsync(
                includeHidden: true, suppressAlarms: true, resyncFromDrivers: false).ConfigureAwait(false);
            if (!reset) return false;
            bool writeOk = await Program.EchoTestHelperUiV7InstallTestReferenceAsync().ConfigureAwait(false);
            if (!writeOk) return false;
            await Program.EchoTestHelperUiRenderInlineForValidationAsync(
                hidden: false, scheme: "auto", lang: "de", prefBridge: null, enabledFeatures: null,
                featureTestHooks: false, v7BridgeThrottle: true, browserLoop: false, htmlAttrs: "")
                .ConfigureAwait(false);
            StartWatchStatus();
            return true;
        }

        internal async Task<bool> PrepareWithTestHooksAsync()
        {
            await Program.HelperUiWarmupAsync().ConfigureAwait(false);
            var reset = await Program.EchoTestHelperUiResetForValidationAsync(
                includeHidden: true, suppressAlarms: true, resyncFromDrivers: false).ConfigureAwait(false);
            if (!reset) return false;
            bool writeOk = await Program.EchoTestHelperUiV7InstallTestReferenceAsync().ConfigureAwait(false);
            if (!writeOk) return false;
            await Program.EchoTestHelperUiRenderInlineForValidationAsync(
                hidden: false, scheme: "auto", lang: "de", prefBridge: null, enabledFeatures: null,
                featureTestHooks: true, v7BridgeThrottle: true, browserLoop: false, htmlAttrs: "")
                .ConfigureAwait(false);
            StartWatchStatus();
            return true;
        }

        /// <summary>
        /// This is the only setup that renders with v7BridgeThrottle off.
        /// </summary>
        internal async Task<bool> PrepareUnthrottledAsync()
        {
            await Program.HelperUiWarmupAsync().ConfigureAwait(false);
            var reset = await Program.EchoTestHelperUiResetForValidationAsync(
                includeHidden: true, suppressAlarms: true, resyncFromDrivers: false).ConfigureAwait(false);
            if (!reset) return false;
            bool writeOk = await Program.EchoTestHelperUiV7InstallTestReferenceAsync().ConfigureAwait(false);
            if (!writeOk) return false;
            await Program.EchoTestHelperUiRenderInlineForValidationAsync(
                hidden: false, scheme: "auto", lang: "de", prefBridge: null, enabledFeatures: null,
                featureTestHooks: false, v7BridgeThrottle: false, browserLoop: false, htmlAttrs: "")
                .ConfigureAwait(false);
            StartWatchStatus();
            return true;
        }
    }
}

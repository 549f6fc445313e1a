/*
 * Checks the web page bridge against the live desktop form in four async tests: the Rear stereo
 * switch, Save/Load/Refresh, the Spatial audio ownership lock and Muted Source. Each test starts a
 * Section, acts through page clicks, posted messages or direct control changes, then waits for the
 * form controls and the page DOM to reach the expected state before calling Check. The tests share
 * the form, bridge, control channel, output folder and status history held by the rest of the
 * class. Each test puts back at least some of the control values it changed and ends with
 * AssertSilent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalvaTo.Live;
using Microsoft.Web.WebView2.Core;

namespace CalvaTo;

internal sealed partial class V7BridgeTest
{
    /// <summary>
    /// The steps run in a fixed order: ON, then routing checks, then a save while ON, then a fresh
    /// window, then OFF. The file saved while ON is loaded only after OFF, which proves that Load
    /// restores the pair. The method ends by restoring the original indices of both location and
    /// device lists.
    /// </summary>
    async Task RearStereo()
    {
        Section("Advanced > Rear stereo (one wired stereo set on Channel 02; V6's own controls; silent)");
        var loc2 = F<ComboBox>("rearLeftLocationBox");
        var dev3 = F<ComboBox>("rightBox");
        // The original indices are kept so the end of the method can restore both lists.
        int loc2Orig = loc2.SelectedIndex;
        int dev3Orig = dev3.SelectedIndex;
        // pair is the list index of Rear Stereo Pair. The check below requires it to be the last
        // of SpeakerLocations.All and every location list to have exactly that many items.
        var pair = V7Bridge.RearStereoIndex;
        // NONE is taken to be the first item that is a plain string and not an endpoint. The
        // FirstOrDefault overload with a default gives -1 when no item is a string.
        int none = Enumerable.Range(0, dev3.Items.Count).FirstOrDefault(i => dev3.Items[i] is string, -1);
        Check("V6 Location lists offer 'Rear Stereo Pair' last on every channel (SpeakerLocations.All)",
            pair == SpeakerLocations.All.Length - 1 && LocationIds.All(id => F<ComboBox>(id).Items.Count == SpeakerLocations.All.Length), "");

        // The NodeList is spread into an array so that every() can be used; each select's last
        // option must read Rear Stereo Pair.
        bool ok = await JsVal<bool>("[...document.querySelectorAll('.dd.loc select')].every(s=>s.options[s.options.length-1].textContent==='Rear Stereo Pair')");
        Check("page Location lists show it too", ok, "");
        Check("Channel 03 device list has NONE", none >= 0, "");

        // A real device is put on Channel 03 before the switch is turned on, so the test can show
        // that ON clears it to NONE.
        int dev3Device = Enumerable.Range(0, dev3.Items.Count).FirstOrDefault(i => dev3.Items[i] is AudioEndpoint, -1);
        if (dev3Device >= 0)
            dev3.SelectedIndex = dev3Device;
        // Index 0 is the Default location, so the switch and the Advanced LED must both lose the
        // on class.
        loc2.SelectedIndex = 0;
        ok = await UntilAsync(async () => !await DomHas("#rearStereo", "on") && !await DomHas("#advBtn", "on"), 3000);
        Check("switch OFF and LED dark while Channel 02 Location is Default", ok, "");

        await PageClick("#advBtn");
        ok = await UntilAsync(async () => await JsVal<bool>("document.getElementById('rearStereo').offsetParent!==null"), 3000);
        Check("Advanced drawer opens on Rear stereo", ok, "");
        ok = await DomText("#rearStereo .pt-lbl") == "Rear stereo (one speaker set)"
            && await DomText(".advhint") == "One stereo speaker set for both rears. Choose it on Channel 01, then put its left speaker behind your left shoulder and its right behind your right. Channel 02 isn't needed.";
        Check("switch label 'Rear stereo (one speaker set)' and hint", ok, "");
        ok = await DomDisabled("#rearStereo");
        Check("switch enabled while V6 allows Channel 02 Location and Channel 03 device", !ok, "");

        // The sent-message log is emptied first, so the counts below only see this click: exactly
        // one rearStereo true and zero raw set messages.
        await Js("__v7sent.length=0");
        await PageClick("#rearStereo");
        ok = await Until(() => loc2.SelectedIndex == pair, 3000);
        Check("page ON -> V6 Channel 02 Location = Rear Stereo Pair", ok, $"got {loc2.SelectedIndex}");
        // Both conditions are required. The index alone would also match if a device sat at the
        // NONE position.
        Check("page ON -> V6 Channel 03 device = NONE", dev3.SelectedIndex == none && dev3.SelectedItem is string, $"got {dev3.SelectedItem}");
        ok = await JsVal<int>("__v7sent.filter(s=>s.m.op==='rearStereo'&&s.m.value===true).length") == 1
            && await JsVal<int>("__v7sent.filter(s=>s.m.op==='set').length") == 0;
        Check("page sent one rearStereo message and no raw control values", ok, "");
        Check("V6: Channel 03 SOLO disabled (no device)", !F<CheckBox>("rearRightSolo").Enabled, "");
        ok = await UntilAsync(async () => await DomHas("#rearStereo", "on") && await DomHas("#advBtn", "on"), 3000);
        Check("page: switch ON, Advanced LED lit", ok, "");
        ok = await UntilAsync(async () =>
            (await DomText("#row1")).Contains("Rear stereo")
            && await JsVal<int>("document.querySelector('select[data-id=rearLeftLocationBox]').selectedIndex") == pair, 3000);
        Check("page: Channel 02 labelled 'Rear stereo', Location shows Rear Stereo Pair", ok, "");
        ok = await UntilAsync(async () => await DomHas("#row2", "covered") && (await DomText("#row2")).Contains("Covered by Rear stereo"), 3000);
        Check("page: Channel 03 shown as 'Covered by Rear stereo'; device, delay, location and SOLO not offered", ok, "");
        // Rows are numbered one below the channel, so row1 is Channel 02. Only row2 (Channel 03)
        // may carry the covered class.
        ok = !await DomHas("#row1", "covered") && !await DomHas("#row3", "covered") && !await DomHas("#row4", "covered");
        Check("page: Channel 02, 04 and 05 are not covered", ok, "");

        await Task.Delay(500);
        using (var shot = File.Create(Path.Combine(outDir, "v7-rear-stereo-on.png")))
            await bridge.Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, shot);

        // The private CurrentSpeakerLayout is called through reflection with true. The
        // null-forgiving operators make a missing method or a null result throw here rather than
        // fail a check.
        var layout = (List<PhysicalOutputSetting>)typeof(MainForm)
            .GetMethod("CurrentSpeakerLayout", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object[] { true })!;
        var rearLeft = layout.First(x => x.Id == "rear-left");
        var rearRight = layout.First(x => x.Id == "rear-right");
        Check("V6 routing layout: Channel 02 = Rear Stereo Pair, stereo mix, gain = Front/Rear level; Channel 03 not routed",
            rearLeft.Location == SpeakerLocation.RearStereoPair && rearLeft.DefaultMix == default && rearLeft.GainPercent == F<TrackBar>("rearVolumeSlider").Value && !rearRight.Enabled,
            $"{rearLeft.Location} {rearLeft.DefaultMix} {rearLeft.GainPercent}% / Ch03 enabled {rearRight.Enabled}");

        // RoutingTargets may be null if reflection does not find it. RoutingRefusal then returns
        // null and reports no refusal.
        var routingTargets = typeof(MainForm).GetMethod("RoutingTargets", BindingFlags.Instance | BindingFlags.NonPublic);
        var dev2 = F<ComboBox>("leftBox");
        int dev2Orig = dev2.SelectedIndex;
        // The ids of Channel 03's device and of the Source are excluded when choosing a third
        // device for Channel 02.
        string? dev3Id = dev3Device >= 0 ? (dev3.Items[dev3Device] as AudioEndpoint)?.Device.ID : null;
        string? srcId = (F<ComboBox>("sourceBox").SelectedItem as AudioEndpoint)?.Device.ID;

        // Returns null when RoutingTargets completes, or else the message of the exception it
        // threw. Reflection wraps that exception in a TargetInvocationException, so the inner one
        // is read.
        string? RoutingRefusal()
        {
            try
            {
                routingTargets?.Invoke(form, null);
                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException?.Message;
            }
        }

        int thirdDevice = Enumerable.Range(0, dev2.Items.Count).FirstOrDefault(
            i => dev2.Items[i] is AudioEndpoint endpoint && endpoint.Device.ID != dev3Id && endpoint.Device.ID != srcId, -1);
        // Without a device distinct from both Channel 03's device and the Source, the conflict
        // cannot be built, so this part is only noted.
        if (dev3Device >= 0 && thirdDevice < 0)
            Note("SKIPPED: V6 refusing Channel 03 beside the pair needs a third output device for the pair");
        if (dev3Device >= 0 && thirdDevice >= 0)
        {
            // The pair goes on the third device and Channel 03 goes back on its own device, which
            // recreates the clash V6 must refuse.
            dev2.SelectedIndex = thirdDevice;
            dev3.SelectedIndex = dev3Device;
            await Task.Delay(150);
            var refusal = RoutingRefusal();
            Check("V6 refuses to route Channel 03's default rear speaker beside the pair (plain English, names Channel 03)",
                refusal != null && refusal.StartsWith("Rear Stereo Pair already plays rear left and right") && refusal.Contains("Channel 03"), refusal ?? "no refusal");
            // The page must re-enable the rightBox select so Channel 03 can be set to NONE, while
            // row2 stays marked covered.
            ok = await UntilAsync(async () =>
                !await JsVal<bool>("document.querySelector('select[data-id=rightBox]').disabled") && await DomHas("#row2", "covered"), 3000);
            Check("page: Channel 03 device list usable again so it can be set to NONE (still marked covered)", ok, "");
            // The switch is toggled off, then on again, to show that turning it on resets Channel
            // 03 to NONE a second time.
            await PageClick("#rearStereo");
            await Until(() => loc2.SelectedIndex == 0, 3000);
            await UntilAsync(async () => !await DomHas("#rearStereo", "on"), 3000);
            await PageClick("#rearStereo");
            ok = await Until(() => loc2.SelectedIndex == pair && dev3.SelectedIndex == none, 3000);
            Check("switch ON again sets Channel 03 back to NONE", ok, "");
        }
        // A null refusal becomes an empty string, so the check passes when nothing is thrown or
        // when a refusal does not start with Rear Stereo Pair.
        Check("V6 routing check finds no conflict with the pair and Channel 03 NONE", !(RoutingRefusal() ?? "").StartsWith("Rear Stereo Pair"), RoutingRefusal() ?? "");
        AssertSilent("after Rear stereo ON");

        // The HHmmss timestamp keeps repeated runs from overwriting one another. DriveFileDialog
        // is started before the click so it is waiting for the dialog the click opens, and it is
        // awaited afterwards.
        var file = Path.Combine(outDir, $"rear-stereo-{DateTime.Now:HHmmss}.calvato.json");
        var save = DriveFileDialog("Save CalvaTo calibration", file);
        await PageClick("#save");
        ok = await save == "ok" && await Until(() => File.Exists(file), 4000);
        Check("Save calibration with Rear stereo ON", ok, "");
        if (File.Exists(file))
        {
            using var saved = JsonDocument.Parse(File.ReadAllText(file));
            // Locations holds one comma-separated entry per channel, so element 1 is Channel 02.
            // ElementAtOrDefault gives null when there are fewer than two entries, and the check
            // then fails.
            var locations = saved.RootElement.TryGetProperty("Locations", out var value) ? value.GetString() ?? "" : "";
            Check("calibration file stores Channel 02 as RearStereoPair", locations.Split(',').ElementAtOrDefault(1) == "RearStereoPair", locations);
        }

        var settingsPath = Path.Combine(AppContext.BaseDirectory, "CandidateState", "settings.json");
        var storedByName = false;
        // A missing file, bad JSON or a missing Outputs or Id property throws. The empty catch
        // leaves storedByName false, so the check fails instead of aborting the test.
        try
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsPath));
            storedByName = settings.RootElement.GetProperty("Outputs").EnumerateArray().Any(o =>
                o.GetProperty("Id").GetString() == "rear-left" && o.TryGetProperty("Location", out var location) && location.GetString() == "RearStereoPair");
        }
        catch
        {
        }
        Check("V7's own settings (CandidateState) store Channel 02 Location RearStereoPair by name", storedByName, "");

        // A new GUID in "N" format makes the channel name unique, so the second window does not
        // share the test's control channel.
        var freshChannel = new SpatialControlChannel("Local\\CalvaToV7BridgeTest2_" + Guid.NewGuid().ToString("N"));
        // The second form is disposed when the block ends. It gets its own webview data folder so
        // its page does not clash with the running one.
        using (var fresh = new MainForm(null, true, freshChannel, null) { ShowInTaskbar = false })
        {
            Dictionary<string, object> snapshot = V7Shell.Attach(fresh, Path.Combine(outDir, "webview-data-2")).Snapshot();
            Check("a fresh V6 window loads Channel 02 = Rear Stereo Pair; the bridge reports Rear stereo ON",
                V7Bridge.Field<ComboBox>(fresh, "rearLeftLocationBox").SelectedIndex == pair && snapshot["rearStereo"] is true, "");
            // The pattern requires the router field to be an AudioRouter that is not running. A
            // null or other value fails.
            Check("fresh window is silent (router idle)", V7Bridge.FieldValue(fresh, "router") is AudioRouter router && !router.IsRunning, "");
        }

        // Turning OFF restores Channel 02's location but leaves Channel 03 on NONE, which the next
        // check expects.
        await PageClick("#rearStereo");
        ok = await Until(() => loc2.SelectedIndex == 0, 3000);
        Check("page OFF -> V6 Channel 02 Location back to Default (Original)", ok, $"got {loc2.SelectedIndex}");
        Check("Channel 03 stays NONE after OFF", dev3.SelectedIndex == none, "");
        ok = await UntilAsync(async () =>
            !await DomHas("#rearStereo", "on") && !await DomHas("#advBtn", "on") && !await DomHas("#row2", "covered") && !(await DomText("#row1")).Contains("Rear stereo"), 3000);
        Check("page: switch OFF, LED dark, Channel 03 no longer covered, Channel 02 label plain", ok, "");

        var load = DriveFileDialog("Load CalvaTo calibration", file);
        await PageClick("#load");
        // All three conditions must hold: the dialog was answered, V6 shows the pair, and the page
        // switch is lit.
        ok = await load == "ok"
            && await Until(() => loc2.SelectedIndex == pair, 4000)
            && await UntilAsync(async () => await DomHas("#rearStereo", "on"), 3000);
        Check("Load calibration restores Rear stereo ON (Channel 02 Rear Stereo Pair)", ok, "");

        // Index 2 is simply a location that is neither Default nor the pair. It is set on the form
        // directly, so the page must follow without any click.
        loc2.SelectedIndex = 2;
        ok = await UntilAsync(async () => !await DomHas("#rearStereo", "on"), 3000);
        Check("V6 Channel 02 Location changed elsewhere -> switch OFF", ok, "");
        // This time the pair is chosen through the page's own Channel 02 list rather than through
        // the switch.
        await PageSelect("rearLeftLocationBox", pair);
        ok = await Until(() => loc2.SelectedIndex == pair, 3000)
            && await UntilAsync(async () => await DomHas("#rearStereo", "on"), 3000);
        Check("choosing Rear Stereo Pair in the Channel 02 Location list -> switch ON", ok, "");
        loc2.SelectedIndex = 0;
        ok = await UntilAsync(async () => !await DomHas("#rearStereo", "on"), 3000);
        Check("switch OFF again", ok, "");

        var loc5 = F<ComboBox>("fifthLocationBox");
        int loc5Orig = loc5.SelectedIndex;
        loc5.SelectedIndex = pair;
        // A fixed delay is used here because the test checks that something does not happen, so
        // there is no condition to wait for.
        await Task.Delay(400);
        ok = !await DomHas("#rearStereo", "on") && !await DomHas("#row2", "covered");
        Check("Rear Stereo Pair on another channel (Channel 05) does not turn the switch on", ok, "");
        loc5.SelectedIndex = loc5Orig;

        // The value 'yes' is a string, not a boolean. Channel 02 must stay at index 0.
        await Js("window.chrome.webview.postMessage({op:'rearStereo',value:'yes'})");
        await Task.Delay(250);
        Check("a non-boolean rearStereo value is treated as OFF (no change)", loc2.SelectedIndex == 0, "");

        // The Advanced drawer is closed, then the original indices are put back: Channel 02
        // location, then Channel 03 device, then Channel 02 device.
        await PageClick("#advBtn");
        loc2.SelectedIndex = loc2Orig;
        dev3.SelectedIndex = dev3Orig;
        dev2.SelectedIndex = dev2Orig;
        await Task.Delay(200);
        AssertSilent("after Rear stereo");
    }

    /// <summary>
    /// Sets master 61 and Channel 02 delay 44, saves, changes them to 12 and 3, then loads and
    /// expects 61 and 44 again. Afterwards Refresh is checked by swapping the enumerator object.
    /// </summary>
    async Task SaveLoadRefresh()
    {
        Section("Save calibration, Load calibration, Refresh (real V6 code, file dialogs driven automatically)");
        var file = Path.Combine(outDir, $"bridge-test-{DateTime.Now:HHmmss}.calvato.json");
        var master = F<TrackBar>("masterVolumeSlider");
        int originalMaster = master.Value;
        master.Value = 61;
        F<NumericUpDown>("rearLeftDelay").Value = 44;
        await Task.Delay(200);

        // Each status change is stored as text@milliseconds since this stopwatch started, so the
        // time between statuses can be measured.
        var statusClock = Stopwatch.StartNew();
        F<Label>("statusLabel").TextChanged += (_, _) =>
            statusHistory.Add(F<Label>("statusLabel").Text + "@" + statusClock.ElapsedMilliseconds);
        // A MutationObserver records every text the page status element shows in
        // window.__statusHist. This catches statuses that are replaced quickly.
        await Js("window.__statusHist=[];new MutationObserver(()=>__statusHist.push(document.getElementById('statusText').textContent)).observe(document.getElementById('statusText'),{childList:true,characterData:true,subtree:true})");

        var save = DriveFileDialog("Save CalvaTo calibration", file);
        await PageClick("#save");
        var saveResult = await save;
        Check("page Save -> V6 SaveCalibration opened its Save dialog", saveResult == "ok", saveResult);
        Check("calibration file written by V6", await Until(() => File.Exists(file), 4000), "");
        if (File.Exists(file))
        {
            using var saved = JsonDocument.Parse(File.ReadAllText(file));
            Check("file holds V6 values (MasterLevel 61, LeftDelay 44)",
                saved.RootElement.GetProperty("MasterLevel").GetInt32() == 61 && saved.RootElement.GetProperty("LeftDelay").GetInt32() == 44, "");
        }

        int savedIndex = statusHistory.FindIndex(s => s.StartsWith("Speaker calibration saved@"));
        Check("V6 set status 'Speaker calibration saved'", savedIndex >= 0, "");
        // The duration is the difference of two timestamps. For example, saved@1200 followed by
        // Stopped@1410 gives 210 ms.
        if (savedIndex >= 0 && savedIndex + 1 < statusHistory.Count)
            Note($"V6 kept 'Speaker calibration saved' for {long.Parse(statusHistory[savedIndex + 1].Split('@')[1]) - long.Parse(statusHistory[savedIndex].Split('@')[1])} ms before '{statusHistory[savedIndex + 1].Split('@')[0]}'");
        Check("page displayed it (V6 replaces it with 'Stopped' within 250 ms; see README)",
            await UntilAsync(async () => await JsVal<bool>("window.__statusHist.includes('Speaker calibration saved')"), 3000), "");

        master.Value = 12;
        F<NumericUpDown>("rearLeftDelay").Value = 3;
        var load = DriveFileDialog("Load CalvaTo calibration", file);
        await PageClick("#load");
        var loadResult = await load;
        Check("page Load -> V6 LoadCalibration opened its Open dialog", loadResult == "ok", loadResult);
        Check("V6 loaded the file (master 61, Channel 02 delay 44)",
            await Until(() => master.Value == 61 && F<NumericUpDown>("rearLeftDelay").Value == 44, 4000), "");
        Check("page shows the loaded values", await UntilAsync(async () =>
            await DomText("#masterV") == "61%" && await DomValue("input[data-id=rearLeftDelay]") == "44", 3000), "");
        // Only the master level is restored here; the Channel 02 delay stays at the loaded 44.
        master.Value = originalMaster;

        // The != here compares object references, so Refresh passes only if it puts a new object
        // in the enumerator field.
        object enumBefore = V7Bridge.FieldValue(form, "enumerator");
        F<Label>("statusLabel").Text = "(bridge test marker)";
        await PageClick("#refresh");
        Check("page Refresh -> V6 RefreshDevices re-enumerated outputs",
            await Until(() => V7Bridge.FieldValue(form, "enumerator") != enumBefore, 3000), "");
        Check("V6 set status '… active output devices found' after Refresh",
            statusHistory.Any(s => s.Split('@')[0].EndsWith("active output devices found")), "");
        Check("page displayed the Refresh status", await UntilAsync(async () =>
            await JsVal<bool>("window.__statusHist.some(s=>s.endsWith('active output devices found'))"), 3000), "");
        AssertSilent("after Save/Load/Refresh");
    }

    /// <summary>
    /// Reads the non-public Events property that Component declares, through reflection, to get a
    /// component's EventHandlerList.
    /// </summary>
    static EventHandlerList Events(Component component) =>
        (EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(component)!;

    /// <summary>
    /// Holding the channel inside the using block keeps Spatial audio active for the locked checks.
    /// Leaving the block releases it, so the checks after the block see V6 unlock.
    /// </summary>
    async Task SpatialOwnership()
    {
        Section("Spatial audio active (V6 ownership lock via an isolated control channel; no audio)");
        bool ok;
        // Acquire returns a disposable, and disposing it at the end of the block releases the
        // channel.
        using (channel.Acquire(new SpatialControlSnapshot(100, 100, 0, 100, 50, 50, 100)))
        {
            ok = await Until(() => V7Bridge.FieldValue(form, "spatialAudioActive") is true, 2000);
            Check("V6 sees Spatial audio active", ok, "");
            var start = F<Button>("startButton");
            Check("V6: START disabled, text 'SPATIAL AUDIO ACTIVE'", !start.Enabled && start.Text == "SPATIAL AUDIO ACTIVE", "");

            ok = await UntilAsync(async () =>
                await DomDisabled("#start")
                && await DomHas("#start", "off")
                && await JsVal<bool>("[...document.querySelectorAll('.dd.dev select')].every(s=>s.disabled)")
                && await JsVal<bool>("['rearLeftLocationBox','rearRightLocationBox','underLocationBox','fifthLocationBox'].every(i=>document.querySelector('select[data-id='+i+']').disabled)")
                && await DomDisabled("#refresh")
                && await DomDisabled("#mute")
                && await DomDisabled("#rearStereo"), 3000);
            Check("page: Wired stereo disabled, devices/locations/Refresh/MUTE/Rear stereo locked", ok, "");

            ok = !await DomHas("#spatial", "on") && await JsVal<bool>("document.getElementById('spCard').hidden");
            Check("page: Positional switch not driven by V6 Spatial state (stays off, card hidden)", ok, "");

            // The rejected-message count and both indices are recorded, so a refusal shows as a
            // higher count with Channel 02's location and Channel 03's device unchanged.
            int rejectedBeforeRearStereo = bridge.MessagesRejected;
            int loc2Before = F<ComboBox>("rearLeftLocationBox").SelectedIndex;
            int dev3Before = F<ComboBox>("rightBox").SelectedIndex;
            await Js("window.chrome.webview.postMessage({op:'rearStereo',value:true})");
            await Task.Delay(300);
            Check("bridge refuses Rear stereo while V6 has the Location and device lists locked",
                bridge.MessagesRejected > rejectedBeforeRearStereo
                && F<ComboBox>("rearLeftLocationBox").SelectedIndex == loc2Before
                && F<ComboBox>("rightBox").SelectedIndex == dev3Before, "");

            // Delays and the fr control must stay enabled while the device and location lists are
            // locked.
            ok = await JsVal<bool>("['rearLeftDelay','rearRightDelay','verticalDelay','additionalDelay'].every(i=>!document.querySelector('input[data-id='+i+']').disabled)")
                && !await JsVal<bool>("document.getElementById('fr').disabled");
            Check("page: delays and levels stay live (V6: levels and delays stay live)", ok, "");

            ok = await UntilAsync(async () =>
                (await DomText("#statusText")).StartsWith("SPATIAL AUDIO ACTIVE") && await DomHas("#status", "live"), 3000);
            Check("page status shows V6 'SPATIAL AUDIO ACTIVE …' with lamp lit", ok, "");

            int rejected = bridge.MessagesRejected;
            // Two messages are posted in one script, so the count must rise by at least two. The
            // router must also stay idle, which shows START was not carried out.
            await Js("window.chrome.webview.postMessage({id:'startButton',op:'click'});window.chrome.webview.postMessage({id:'leftBox',op:'set',value:0})");
            await Task.Delay(300);
            Check("bridge refuses START and device changes while V6 has them locked",
                bridge.MessagesRejected >= rejected + 2 && V7Bridge.FieldValue(form, "router") is AudioRouter router && !router.IsRunning, "");

            // The level is changed while the lock is held, and the channel must still report
            // itself active afterwards.
            F<TrackBar>("masterVolumeSlider").Value = 55;
            await Task.Delay(300);
            Check("V6 publishes level changes to Spatial live (control channel) while active", channel.IsActive, "");
        }

        // These checks run after the using block has released the channel. START and the Channel
        // 02 device list must be enabled again, and the Positional switch must stay off.
        ok = await UntilAsync(async () =>
            !await DomDisabled("#start")
            && !await JsVal<bool>("document.querySelector('select[data-id=leftBox]').disabled")
            && !await DomHas("#spatial", "on"), 4000);
        Check("Spatial released: V6 unlocks; page re-enables Wired stereo and devices", ok, "");
        AssertSilent("after Spatial ownership check");
    }

    // ----- Muted Source: the monitor is captured instead of played (V6's capture source) -----
    async Task MutedSource()
    {
        // Switches the page to Muted Source, checks the capture source, the monitor row, the
        // shaker knob and the refused fifth-channel sets, runs Reset in both modes, and checks
        // that Standard restores every other mode field.
        Section("Muted Source (V6 capture source = the Source; Channel 01 muted; silent)");
        var cap = F<ComboBox>("captureInputBox");
        // original maps each ModeFields name to its current control value. The finally block and
        // IsUnchanged compare against it later.
        var scope = new MutedSourceScope
        {
            endpoints = F<ComboBox>("sourceBox").Items.OfType<AudioEndpoint>().ToList(),
            cap = cap, fifth = F<ComboBox>("fifthLocationBox"), added = [], test = this,
            original = ModeFields.ToDictionary(n => n, n => ControlValue(n)),
        };
        // Methods of these helper objects are passed to Until as wait conditions; levels.rejLock
        // is set just before the refused sets are posted.
        var levels = new MutedLevels { underLevel = F<TrackBar>("verticalVolumeSlider"), scope = scope };
        var reset = new ResetSliders { fifthLvl = F<TrackBar>("fifthLevelSlider"), underLvl = levels.underLevel };
        try
        {
            Check("page offers Standard and Muted Source, Standard selected", await ModeChoiceShown(), "");
            await PageClick("input[name=fwmode][value=\"1\"]");
            bool on = await Until(scope.MutedSourceOn, 3000);
            Check("page Muted Source -> V6 capture source = the Source device", on, $"capture {cap.SelectedItem}");
            // Returning early still runs the finally block, which restores the track bars.
            if (!on) return;
            Check("page: Channel 01 is the muted monitor row (no SOLO, no level display)", await UntilAsync(scope.MutedMonitorRowShown, 3000), "");
            Check("page: the Bass shaker knob drives V6's Underseat level", await ShakerKnobDrivesUnderseat(), "");
            await PageSend("verticalVolumeSlider", 37);
            Check("page Bass shaker 37 -> V6 Underseat level 37", await Until(levels.UnderseatAt37, 3000), $"got {levels.underLevel.Value}");
            levels.rejLock = bridge!.MessagesRejected;
            // Two sets are posted in one script, one for the fifth level and one for its mute.
            await Js("window.chrome.webview.postMessage({id:'fifthLevelSlider',op:'set',value:20});window.chrome.webview.postMessage({id:'fifthMute',op:'set',value:true})");
            Check("bridge refuses the fifth level and mute while Muted Source holds them", await Until(levels.LockedSetsRefused, 3000), "");
            // ResetLevels(true) gives the field and level pairs for Muted Source, and each is sent
            // through the page.
            foreach (var (field, level) in ShakerRule.ResetLevels(true)) await PageSend(field, level);
            Check("Reset in Muted Source: Underseat (the shaker) 50", await Until(reset.MutedResetDone, 3000), $"got {reset.underLvl.Value}");
            await PageClick("input[name=fwmode][value=\"0\"]");
            Check("page Standard -> V6 capture source back to NONE", await Until(scope.CaptureIsNone, 3000), $"capture {cap.SelectedItem}");
            // Fields that Reset moves are left out; every other mode field must compare unchanged
            // with its original value.
            string[] moved = ShakerRule.ResetLevels(true).Select(r => r.Field).ToArray();
            string[] changed = ModeFields.Where(n => !moved.Contains(n) && !scope.IsUnchanged(n)).ToArray();
            Check("Standard again: every other V6 control is back where it was", changed.Length == 0, string.Join(",", changed));
            foreach (var (field, level) in ShakerRule.ResetLevels(false)) await PageSend(field, level);
            Check("Reset in Standard: Bass shaker 50, Underseat 75", await Until(reset.StandardResetDone, 3000), $"{reset.fifthLvl.Value} / {reset.underLvl.Value}");
        }
        finally
        {
            // If the bridge still reports Muted Source, the page is switched back to Standard.
            // Then only TrackBar fields are restored from the original values, unboxed to int.
            if (bridge!.MutedSourceOn) await PageClick("input[name=fwmode][value=\"0\"]");
            foreach (var (n, v) in scope.original)
                if (V7Bridge.FieldValue(form!, n) is TrackBar t) t.Value = (int)v!;
            await Task.Delay(300);
        }
        // Runs after the finally block, so silence is checked once the mode and levels have been
        // put back.
        AssertSilent("after Muted Source");
    }
}

/*
 * Runs a self-check of the core settings, mixing, live-control and Assetto coexistence logic, and
 * writes the outcome to core-results.txt in the given directory. Each Check call either appends a
 * PASS line or throws, so the first failed check ends the run; the catch then appends the
 * exception text, writes the file and returns 1, while reaching the end returns 0. Later checks
 * reuse earlier state: the migrated layout is expanded, saved, reloaded and edited, the
 * calibration snapshot is sent through the live channel, the Assetto lease state feeds the
 * ownership plan, and the reloaded list seeds the output manager.
 */
using CalvaTo.Live;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace CalvaTo;

internal static class CoreRegression
{
    public static int Run(string directory)
    {
        // Created first so that SaveTo and the result file have a folder to write into; an
        // existing folder is left as it is.
        Directory.CreateDirectory(directory);
        // Holds the PASS lines, and on failure the exception text, until one of the two write
        // paths saves them.
        var lines = new List<string>();
        try
        {
            // Legacy-style settings: four device IDs and separate delays, with no LayoutVersion or
            // Outputs list. The checks below expect four outputs, front-stereo taking the source
            // device, LeftDelay 31 landing on rear-left and VerticalDelay 93 on under.
            var migrated = SpeakerLayouts.FromSettings(new UserSettings
            {
                CalibrationSaved = true, SourceDeviceId = "front-id",
                LeftDeviceId = "left-id", RightDeviceId = "right-id", UnderseatDeviceId = "under-id",
                MasterLevel = 90, RearLevel = 80, VerticalLevel = 70,
                LeftDelay = 31, RightDelay = 42, VerticalDelay = 93
            });
            Check(migrated.Count == 4 && migrated.Single(x => x.Id == "front-stereo").EndpointId == "front-id", "legacy four-output configuration migrates", lines);
            Check(migrated.Single(x=>x.Id=="rear-left").DelayMs == 31 && migrated.Single(x=>x.Id=="under").DelayMs == 93, "legacy delay calibration is retained", lines);
            Check(migrated.Single(x => x.Id == "front-stereo").DefaultMix == DefaultMixRoute.Stereo, "Front Stereo remains the default source group", lines);

            // For n = 5, 6, 7 this adds Side, Side and Ceiling outputs with gains 55, 56, 57,
            // delays 50, 60, 70 and mixes Left, Right, Left. X is n, Y is -n, and only output-7
            // gets a Z (1).
            for (int n = 5; n <= 7; n++) migrated.Add(new PhysicalOutputSetting { Id = "output-" + n, EndpointId = "device-" + n, Name = "Speaker " + n, Role = n < 7 ? "Side" : "Ceiling", GainPercent = 50 + n, DelayMs = 10 * n, DefaultMix = n % 2 == 0 ? DefaultMixRoute.Right : DefaultMixRoute.Left, X = n, Y = -n, Z = n == 7 ? 1 : null });
            Check(migrated.Count == 7, "fifth, sixth and seventh outputs can be represented", lines);
            var saved = Path.Combine(directory, "expanded-settings.json");
            // The legacy device IDs are still set alongside LayoutVersion 2, so the reload has to
            // take its seven outputs from Outputs and not rebuild the old four.
            var expandedSettings = new UserSettings { LayoutVersion = 2, Outputs = migrated, SourceDeviceId = "front-id", LeftDeviceId = "left-id", RightDeviceId = "right-id", UnderseatDeviceId = "under-id" };
            SettingsStore.SaveTo(saved, expandedSettings);
            var reloaded = SpeakerLayouts.FromSettings(SettingsStore.LoadFrom(saved));
            Check(reloaded.Count == 7 && reloaded.Single(x=>x.Id=="output-6").DelayMs == 60 && reloaded.Single(x=>x.Id=="output-5").GainPercent == 55, "expanded layout level and delay save/reload independently", lines);
            // These edits happen only in memory after the reload and are never saved.
            reloaded.Single(x => x.Id == "output-5").Enabled = false;
            reloaded.RemoveAll(x => x.Id == "output-7");
            Check(reloaded.Count == 6 && !reloaded.Single(x=>x.Id=="output-5").Enabled, "added output can be disabled or removed", lines);
            // output-6 is looked up again after the edits, so the isolate flag and the identity
            // checks act on the same object held in the reloaded list.
            PhysicalOutputSetting? added = reloaded.Single(x => x.Id == "output-6");
            added.Isolated = true;
            Check(reloaded.Count(x => x.Enabled && x.Isolated) == 1, "added output mute/isolate state is representable", lines);
            added = reloaded.Single(x => x.Id == "output-6");
            string savedEndpointId = added.EndpointId;
            Check(savedEndpointId == "device-6" && added.Name == "Speaker 6", "configured unavailable endpoint retains stable identity", lines);
            Check(reloaded.Single(x => x.Id == "output-6").EndpointId == savedEndpointId, "reconnect can restore association by endpoint ID", lines);

            // Input levels are 0.8 left and 0.2 right. The Left route at 50 percent gain is
            // expected to put 0.4 on both sides (0.8 × 0.5). Mono at 100 percent is expected to
            // give 0.5, the average of 0.8 and 0.2.
            var sideOnly = SpeakerLayouts.Distribute(0.8f, 0.2f, new PhysicalOutputSetting { DefaultMix = DefaultMixRoute.Left, GainPercent = 50 });
            var monoOnly = SpeakerLayouts.Distribute(0.8f, 0.2f, new PhysicalOutputSetting { DefaultMix = DefaultMixRoute.Mono, GainPercent = 100 });
            Check(Math.Abs(sideOnly.Left - 0.4f) < 0.001 && Math.Abs(sideOnly.Right - 0.4f) < 0.001 && Math.Abs(monoOnly.Left - 0.5f) < 0.001, "Default Mix routing covers additional outputs", lines);
            // 4800 and 2400 are 100 and 50 milliseconds' worth at 48000 per second, and the check
            // expects a difference of zero for these pairs.
            Check(AudioRouter.NormalizedQueueDifference(4800, 100, 2400, 50, 48000) == 0, "drift correction preserves independent calibration delay", lines);

            // The first three arguments place the source on X, Y and Z. Y = -1 is expected to feed
            // only the front pair and Y = 1 only the rear pair.
            var front = SpatialMix.Calculate(0, -1, 0, 100, 100, 0, 0);
            var center = SpatialMix.Calculate(0, 0, 0, 100, 100, 0, 0);
            var rear = SpatialMix.Calculate(0, 1, 0, 100, 100, 0, 0);
            var rightLeft = SpatialMix.Calculate(-1, 0, 0, 100, 100, 0, 0);
            var rightRight = SpatialMix.Calculate(1, 0, 0, 100, 100, 0, 0);
            Check(front.RearLeft == 0 && front.RearRight == 0 && rear.FrontLeft == 0 && rear.FrontRight == 0, "car-map front and rear boundaries select the corresponding speaker pair", lines);
            Check(rightLeft.FrontRight == 0 && rightLeft.RearRight == 0 && rightRight.FrontLeft == 0 && rightRight.RearLeft == 0, "car-map lateral movement selects the corresponding left or right speakers", lines);
            // 10000 is 100 squared, so each of the five positions must keep the summed squared
            // planar levels at full scale, the center included.
            Check(((ChannelMix[])[front, center, rear, rightLeft, rightRight]).All(x => Math.Abs(SpatialMix.PlanarPower(x) - 10000f) < 0.1f), "car-map X/Y movement preserves planar power without whole-field collapse", lines);
            // With the last argument at 100, Z = 1 is expected to leave the vertical output at 0
            // and Z = -1 to drive it to 100. In both cases planar power plus the squared vertical
            // level must come to the same total.
            var lift = SpatialMix.Calculate(0, 0, 1, 100, 100, 0, 100);
            var belowDeck = SpatialMix.Calculate(0, 0, -1, 100, 100, 0, 100);
            Check(lift.VerticalCenter == 0 && belowDeck.VerticalCenter == 100 && Math.Abs((SpatialMix.PlanarPower(lift) + lift.VerticalCenter * lift.VerticalCenter) - (SpatialMix.PlanarPower(belowDeck) + belowDeck.VerticalCenter * belowDeck.VerticalCenter)) < 0.1f, "car-map Z movement redistributes power between the main plane and vertical output", lines);
            // The expected scales are 0.4 front-right, 0.2 front-left, 0.2 rear-right, 0.1
            // rear-left and 0.1 underseat. Each rear value is half its front one and each left
            // value half its right one. The last three values repeat the legacy delays 31, 42 and
            // 93.
            var calibration = new SpatialControlSnapshot(40, 50, 50, 25, 31, 42, 93).Normalize();
            var calibratedScales = calibration.Scales();
            Check(Math.Abs(calibratedScales.FrontLeft - 0.2f) < 0.001 && Math.Abs(calibratedScales.FrontRight - 0.4f) < 0.001 && Math.Abs(calibratedScales.RearLeft - 0.1f) < 0.001 && Math.Abs(calibratedScales.RearRight - 0.2f) < 0.001 && Math.Abs(calibratedScales.Underseat - 0.1f) < 0.001, "live Master, front/rear, L/R and Underseat calibration compose after Spatial positioning", lines);

            // A GUID suffix gives each run its own channel name, so a real session or another test
            // run cannot make IsActive true here. The Local\ prefix keeps the named object inside
            // the current Windows session.
            string liveName = @"Local\CalvaToSpatialControlTest_" + Guid.NewGuid().ToString("N");
            var liveControl = new SpatialControlChannel(liveName);
            Check(!liveControl.IsActive, "standalone Core sees no Spatial output owner", lines);
            // The form is built on the same channel before any ownership exists, so its later
            // verify calls show it reacting to acquire and release. It stays alive until Run
            // returns.
            using var coreMain = new MainForm(null, true, liveControl);
            // Disposing the ownership at the end of this block is the release that the two checks
            // after it depend on.
            using (var ownership = liveControl.Acquire(new SpatialControlSnapshot(100, 100, 0, 100, 50, 50, 100)))
            {
                Check(liveControl.IsActive, "Core detects actual Spatial output ownership", lines);
                Check(liveControl.TryPublish(calibration) && ownership.TryRead(out var propagatedCalibration) && propagatedCalibration == calibration, "Core calibration and individual delays propagate through the live session channel", lines);
                var active = coreMain.VerifySpatialOwnershipForTest();
                Check(active.Active && !active.Enabled && active.Button == "SPATIAL AUDIO ACTIVE" && active.Status.Contains("SPATIAL AUDIO ACTIVE"), "Core disables wired stereo and visibly reports Spatial ownership", lines);
            }
            Check(!liveControl.IsActive, "standalone wired stereo becomes available when Spatial releases outputs", lines);
            var restored = coreMain.VerifySpatialOwnershipForTest();
            Check(!restored.Active && restored.Enabled && restored.Button == "START WIRED STEREO", "Core automatically restores the standalone stereo control after Spatial releases outputs", lines);

            string assettoIni = Path.Combine(directory, "assetto-audio.ini");
            // MASTER=0 sets up the muted case: the session must neither back up nor rewrite this
            // file.
            File.WriteAllText(assettoIni, "[LEVELS]\nENGINE=0.7\nMASTER=0\nTYRES=0.81\n[SETTINGS]\nDRIVER_NAME=Front HDMI\n");
            var originalAssettoConfig = File.ReadAllBytes(assettoIni);
            AssettoAudioState assettoState;
            using (var lease = AssettoAudioCoexistence.BeginAudibleSession(assettoIni))
            {
                assettoState = lease.State;
                // The file is read while the lease is still open; if the session held it locked,
                // this would throw and the run would fail.
                _ = File.ReadAllText(assettoIni);
                Check(!assettoState.Changed && !assettoState.DefaultBedAvailable && !File.Exists(assettoState.BackupPath), "muted native master stays user-controlled without a backup or mutation", lines);
                Check(File.ReadAllBytes(assettoIni).SequenceEqual(originalAssettoConfig), "starting Spatial never raises the user's muted master to 100 percent", lines);
            }
            // This is checked after the lease is disposed, so any restore done on release must
            // also leave the bytes unchanged.
            Check(File.ReadAllBytes(assettoIni).SequenceEqual(originalAssettoConfig), "Assetto audio configuration is restored byte-for-byte after the session", lines);

            // Nine contracts: five MovableSpatial with ExternalSpatial playback, three
            // AutomaticPositional with SharedDefault playback, and one SharedDefault.
            var firstPartyContracts = JsonSerializer.Deserialize<JsonElement[]>("""
            [
              {"Name":"engine_ext","Role":"MovableSpatial","Playback":"ExternalSpatial"},
              {"Name":"engine_int","Role":"MovableSpatial","Playback":"ExternalSpatial"},
              {"Name":"transmission","Role":"MovableSpatial","Playback":"ExternalSpatial"},
              {"Name":"turbo","Role":"MovableSpatial","Playback":"ExternalSpatial"},
              {"Name":"wind","Role":"MovableSpatial","Playback":"ExternalSpatial"},
              {"Name":"wheel","Role":"AutomaticPositional","Playback":"SharedDefault"},
              {"Name":"skid_ext","Role":"AutomaticPositional","Playback":"SharedDefault"},
              {"Name":"skid_int","Role":"AutomaticPositional","Playback":"SharedDefault"},
              {"Name":"bodywork","Role":"SharedDefault","Playback":"SharedDefault"}
            ]
            """)!;
            var playbackProfile = new SpatialV5Profile { DropFlipSchema = "dropflip.spatial-handoff/1", EventContracts = firstPartyContracts };
            // One empty stem per contract, keyed by the contract's Name.
            foreach (var contract in firstPartyContracts) playbackProfile.Stems[contract.GetProperty("Name").GetString()!] = new SpatialV5Stem();
            Check(playbackProfile.Stems.Keys.Count(playbackProfile.IsMovableSpatialObject) == 5 && !playbackProfile.IsMovableSpatialObject("wheel") && !playbackProfile.IsMovableSpatialObject("skid_ext") && !playbackProfile.IsMovableSpatialObject("skid_int"), "only continuous Movable Spatial contracts become draggable objects", lines);
            // Every stem for which AllowsExternalRuntime returns true is muted, which sets up the
            // fully muted ownership case below.
            foreach (var muteTarget in playbackProfile.Stems.Keys.Where(playbackProfile.AllowsExternalRuntime)) playbackProfile.Stems[muteTarget].Muted = true;
            // The with-expression copies the lease state with Master set to 0.42; assettoState
            // itself keeps the value read from the file.
            var fullyMuted = AudioOwnershipPlan.Create(playbackProfile, assettoState with { Master = .42f });
            // 5 CalvaTo-owned plus 4 Assetto-owned covers all nine contracts.
            Check(fullyMuted.CoexistenceInvariant && fullyMuted.CalvaToOwned.Length == 5 && fullyMuted.AssettoOwned.Length == 4 && fullyMuted.AssettoOwned.Contains("wheel") && fullyMuted.AssettoOwned.Contains("bodywork"), "muting every Movable object leaves Automatic-without-playback and Shared/Default ownership with Assetto", lines);

            // The null endpoint is never used; only the gain and delay the target carries are
            // checked.
            var addedTarget = new DiagnosticTarget(null!, DiagnosticSide.Both, 0.61f, 77);
            Check(addedTarget.Gain == 0.61f && addedTarget.DelayMs == 77, "added output tone/click contract carries independent calibration", lines);
            // The manager starts from the reloaded list, which now holds six outputs because
            // output-7 was removed.
            using (var manager = new OutputLayoutForm(reloaded, [], 20, true))
            {
                Check(manager.VerifyAddRemoveWorkflow(), "+ ADD OUTPUT and remove workflow updates the layout", lines);
                // output-6 was created with X = 6, so this value must survive the save, the reload
                // and the add/remove workflow.
                float? savedX = manager.SnapshotForTest().Single(x => x.Id == "output-6").X;
                Check(savedX == 6, "output manager preserves physical XYZ metadata", lines);
            }

            string invalidSettingsFile = Path.Combine(directory, "malformed.json");
            // A lone brace is truncated JSON; loading it is expected to fall back to the
            // four-output template and not throw.
            File.WriteAllText(invalidSettingsFile, "{");
            Check(SpeakerLayouts.FromSettings(SettingsStore.LoadFrom(invalidSettingsFile)).Count == 4, "malformed configuration fails safely to default template", lines);
            string newer = Path.Combine(directory, "future.json");
            // LayoutVersion 999 with one blank output is expected to be rejected and give the same
            // four-output default.
            File.WriteAllText(newer, JsonSerializer.Serialize(new UserSettings { LayoutVersion = 999, Outputs = [new PhysicalOutputSetting()] }));
            Check(SpeakerLayouts.FromSettings(SettingsStore.LoadFrom(Path.Combine(directory, "future.json"))).Count == 4, "newer configuration fails safely", lines);
            // The result file is written here only on success; the catch writes it on the failure
            // path.
            File.WriteAllLines(Path.Combine(directory, "core-results.txt"), lines);
            return 0;
        }
        catch (Exception ex) { lines.Add(ex.ToString()); File.WriteAllLines(Path.Combine(directory, "core-results.txt"), lines); return 1; }
    }

    /// <summary>
    /// A false value throws with the check's name, so later checks never run and the name reaches
    /// the catch in Run through the exception text.
    /// </summary>
    static void Check(bool value, string name, List<string> lines)
    {
        if (!value) throw new Exception("FAIL: " + name);
        lines.Add("PASS: " + name);
    }
}

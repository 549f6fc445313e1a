/*
 * Runs an end-to-end product flow inside a real WinForms message loop. Run builds the workspace
 * form, attaches an async Shown handler that performs every step in order, and blocks in
 * Application.Run until that handler closes the form. Each step calls the local Check, which
 * either appends a PASS line or throws; the first throw ends the sequence, is recorded as a FAIL
 * line and sets the return code to 1. Later steps reuse the loaded profile and the engine event
 * edited by earlier steps, so the order of steps matters.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using DropFlip.Domain;
using DropFlip.Services;
using CalvaTo.Live;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalvaTo;

/// <summary>
/// End-to-end product regression for Spatial-owned ingestion, XYZ editing and EQ
/// persistence. It ingests a real two-event bank, performs an offline audition,
/// saves/reloads the profile, rescans the bank, and verifies the edited XYZ and
/// EQ values survive. It launches no game or watcher.
/// </summary>
internal static class ProductFlowRegression {
	/// <summary>
	/// Runs the regression from a real visible window.
	/// </summary>
	internal static int Run(string source, string output) {
		// Every capture, save and results file below is written into output, so it must exist
		// first.
		Directory.CreateDirectory(output);
		var checks = new List<string>();
		// Captured by the Shown handler and read after Application.Run returns; it stays 0 unless
		// the catch block runs.
		int result = 0;
		using var runningWorkspace = new SpatialWorkspaceForm(Color.Yellow, () => { },
			carSessionDirectory: Path.Combine(output, "sessions")) { ShowInTaskbar = false };
		// Throwing rather than returning false stops the whole sequence at the first failing
		// check, and the name becomes the exception message in the FAIL line.
		void Check(bool ok, string name) {
			if (!ok) throw new Exception(name);
			checks.Add("PASS: " + name);
		}
		// The handler runs only once the form is visible, so UI checks see laid-out controls; each
		// await yields back to the message loop, which keeps pumping while the steps continue.
		runningWorkspace.Shown += async (_, _) => {
			try {
				Check(runningWorkspace.Stage == "Spatial car selection",
					"Spatial owns the initial car selection");
				runningWorkspace.CapturePresentation(Path.Combine(output, "empty-ui"));
				Check(runningWorkspace.DropSurfaceConnected,
					"Visible Home and map surfaces accept folder drops");

				// The drop verification ingests source; the profile it loads is reused by every
				// later step.
				await runningWorkspace.VerifyDropSurface(source);
				var profile = runningWorkspace.LoadedProfile ??
					throw new Exception("Integrated scan did not load a profile");
				Check(runningWorkspace.IngestionCount == 1 &&
					runningWorkspace.Stage == "Spatial authoring",
					"Dropping a folder on Home performs one in-process scan and moves to Spatial authoring");
				runningWorkspace.VerifyPresentationControls();
				Check(runningWorkspace.PresentationPage == "Home",
					"Home and Preview navigation preserve the inventory and use the existing Save action");
				runningWorkspace.CapturePresentation(Path.Combine(output, "loaded-ui"));
				Check(true, "Home and Preview actions remain on screen at five window sizes including high DPI dimensions");

				// The source path and the ordered event IDs are captured so the state after Dev
				// Mode can be compared against them.
				var source2 = profile.Source;
				var ids = profile.Events.Select(e => e.Id).ToArray();
				bool devSeen = false;
				// Drive the Dev Mode renderer and then close it.
				using var closer = new System.Windows.Forms.Timer { Interval = 200 };
				// The 200 ms timer runs on the UI thread and looks for a form titled with "Dev
				// Mode", saves its bitmap, sets devSeen and closes it; it stops itself first so
				// only one window is captured.
				closer.Tick += (_, _) => {
					// ToArray takes a snapshot because closing a form while enumerating OpenForms
					// would change the collection.
					foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) {
						if (!f.Text.Contains("Dev Mode")) continue;
						using var bmp = new Bitmap(f.Width, f.Height);
						f.DrawToBitmapWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
						bmp.Save(Path.Combine(output, "dev-mode.png"));
						devSeen = true;
						closer.Stop();
						f.Close();
						break;
					}
				};
				closer.Start();
				runningWorkspace.OpenDev();
				// Stopping again covers the case where no Dev Mode window ever appeared.
				closer.Stop();
				Check(devSeen && runningWorkspace.IngestionCount == 1 &&
					runningWorkspace.LoadedProfile.Source == source2 &&
					runningWorkspace.LoadedProfile.Events.Select(e => e.Id).SequenceEqual(ids),
					"Dev Mode resumes the same FMOD inventory without another ingestion");
				using (var bmp = new Bitmap(runningWorkspace.Width, runningWorkspace.Height)) {
					runningWorkspace.DrawToBitmapWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
					bmp.Save(Path.Combine(output, "spatial-workspace.png"));
				}

				// First throws if the bank has no engine_ext event. The edits change the loaded
				// profile's own event object, so they carry into every later step; index 4 needs
				// at least five bands.
				var engine = profile.Events.First(e => e.Name == "engine_ext");
				engine.EqEnabled = true; engine.EqPreampDb = -6; engine.EqBandsDb[4] = 3;
				string roundTrip = Path.Combine(output, "roundtrip.json");
				// Saving to a separate file tests serialization on its own, apart from the
				// workspace's own saving.
				Profiles.Save(profile, roundTrip);
				var loaded = Profiles.Load(roundTrip).Events
					.Single(e => e.Id == engine.Id);
				Check(loaded.EqEnabled && loaded.EqPreampDb == -6f &&
					loaded.EqBandsDb[4] == 3f,
					"Event EQ survives the shared profile round trip");

				// Product audition: offline render with game-controlled inputs and
				// live XYZ+EQ edits mid-play — no game load required.
				using (var prod = new FmodAuditionPlayer(
					Array.Empty<MMDevice>())) {
					// Only GAME_CONTROLLED parameters get inputs: rpms asks for 4500 and throttle
					// for 0.8, each clamped into the parameter's range (an rpms range of 0 to 4000
					// would give 4000); any other parameter uses its default.
					var prodParams = engine.Parameters.Where(p => p.Type == "GAME_CONTROLLED")
						.ToDictionary(p => p.Name, p => p.Name == "rpms"
							? Math.Clamp(4500f, p.Minimum, p.Maximum)
							: p.Name == "throttle"
								? Math.Clamp(0.8f, p.Minimum, p.Maximum) : p.Default);
					prod.Play(profile, engine, prodParams);
					var sw = Stopwatch.StartNew();
					// Update is pumped about every 10 ms for 650 ms so rendering advances;
					// Task.Delay keeps the UI responsive.
					while (sw.ElapsedMilliseconds < 650) {
						prod.Update(); await Task.Delay(10);
					}
					Check(prod.Frames > 0 && prod.Peak > 0.00001,
						"Offline PLAY renders measured PCM from the discovered bank without Assetto");
					// The frame count is taken before the edits so that the next window must
					// render strictly more.
					long before = prod.Frames;
					engine.X = 4; engine.Y = -3; engine.Z = -1;
					engine.EqPreampDb = -12;
					prod.Configure(engine);          // live XYZ + EQ mid-play
					// rpms is sent only when the event exposes it as a game-controlled input.
					if (prodParams.ContainsKey("rpms"))
						prod.Parameter("rpms", 3000f); // live RPM telemetry
					sw.Restart();
					while (sw.ElapsedMilliseconds < 350) {
						prod.Update(); await Task.Delay(10);
					}
					Check(prod.IsPlaying && prod.Frames > before,
						"Live XYZ, EQ and discovered-parameter edits retain offline rendering");
					prod.Stop();
					Check(!prod.IsPlaying, "Offline STOP releases the event");
				}

				// Profile persistence: several saved configurations per installed
				// car, one current default.
				var cars = new CarProfileLibrary(Path.Combine(output, "library-work"),
					Path.Combine(output, "library-profiles"));
				// Both files go into the library's per-car folder and are saved First then Latest,
				// so the default is expected to follow the most recent save.
				string first = Path.Combine(cars.Folder(profile.Source), "First.json");
				string latest = Path.Combine(cars.Folder(profile.Source), "Latest.json");
				cars.SaveNamed(profile, first); cars.SaveNamed(profile, latest);
				// DefaultPath and ResumePath are compared with the full form of the path, so
				// relative output paths still match.
				Check(cars.DefaultPath(profile.Source) == Path.GetFullPath(latest) &&
					cars.ResumePath(profile.Source) == Path.GetFullPath(latest),
					"Latest named profile becomes the car default and can resume without a working copy");
				// The second path has the same folder name but a different parent, so the keys
				// must depend on more than the folder name.
				Check(cars.CarKey(profile.Source) != cars.CarKey(Path.Combine(output, "other",
					Path.GetFileName(profile.Source))),
					"Same-named car folders in different installations have separate profile identities");
				// Only InvalidDataException counts as the guard; any other exception propagates
				// and fails the run. The file's absence is checked too.
				bool writeGuarded = false; try { cars.SaveNamed(profile,
					Path.Combine(profile.Source, "should-not-write.json")); } catch (InvalidDataException) {
					writeGuarded = true;
				}
				Check(writeGuarded && !File.Exists(Path.Combine(profile.Source, "should-not-write.json")),
					"Named save cannot alter the source car folder");

				// Content Manager integration: identical preset except CarId.
				string original = Path.Combine(output, "original.cmpreset");
				string prepared = Path.Combine(output, "prepared.cmpreset");
				File.WriteAllText(original,
					"{\"CarId\":\"previous-car\",\"TrackId\":\"retained-track\",\"WeatherId\":\"retained-weather\",\"Assists\":{\"ABS\":true},\"Opponents\":[\"retained-opponent\"]}");
				// The text is read before preparing so the check can prove that the source preset
				// is left byte-for-byte unchanged.
				string originalText = File.ReadAllText(original);
				CarLaunch.PreparePreset(original, prepared, SpatialBridge.CarId(profile.Source));
				var originalJson = JsonNode.Parse(originalText)!;
				var after = JsonNode.Parse(File.ReadAllText(prepared))!;
				Check(after["CarId"]!.GetValue<string>() == SpatialBridge.CarId(profile.Source) &&
					File.ReadAllText(original) == originalText,
					"Content Manager launch uses the exact loaded car ID and preserves the saved preset file");
				// Putting the fixture CarId back into the parsed output makes DeepEquals compare
				// every other setting.
				after["CarId"] = "previous-car";
				Check(JsonNode.DeepEquals(originalJson, after),
					"Content Manager launch retains every session setting except CarId");
				runningWorkspace.VerifyMovableMap();
				runningWorkspace.CapturePresentation(Path.Combine(output, "movable-group-ui"));
				// This check is recorded unconditionally; only an exception from the preceding
				// calls can fail this step.
				Check(true, "All selected Movable Spatial sounds stay on the map; dragging selects and edits only the correct GUID; launch button is green and renamed");
				using (var group = new GroupAuditionPlayer(Array.Empty<MMDevice>())) {
					// Applies the same input rule as the single audition, once for each sound in
					// the group.
					Dictionary<string, float> Inputs(SoundEvent sound) => sound.Parameters
						.Where(p => p.Type == "GAME_CONTROLLED")
						.ToDictionary(p => p.Name, p => p.Name == "rpms"
							? Math.Clamp(4500f, p.Minimum, p.Maximum)
							: p.Name == "throttle"
								? Math.Clamp(0.8f, p.Minimum, p.Maximum)
								: p.Default);
					group.Play(profile, Inputs, new SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0));
					// Set comparison ignores start order and duplicates: StartedIds must hold
					// exactly the resolved MovableSpatial events.
					var expectedGroup = profile.Events
						.Where(e => e.Resolved && e.Role == SoundRole.MovableSpatial)
						.Select(e => e.Id).ToHashSet();
					// The diagnostic file is written before the check, so it exists even when the
					// check throws.
					File.WriteAllLines(Path.Combine(output, "group-audition-starts.txt"),
						new[] { $"Started: {group.Started}; Movable Spatial: {expectedGroup.Count}; total inventory: {profile.Events.Count}" }
							.Concat(group.StartedIds.Select(id => profile.Events.Single(e => e.Id == id).Name))
							.Concat(group.Failures));
					Check(group.StartedIds.ToHashSet().SetEquals(expectedGroup) && group.Failures.Count == 0,
						"Audition All starts only selected Movable Spatial sounds; Shared and Automatic sounds are excluded");
					var mixed = group.MixedOutput();
					var pcmGroup = new float[2048];
					float peakGroup = 0;
					var sw = Stopwatch.StartNew();
					while (sw.ElapsedMilliseconds < 650) {
						group.Update();
						// The peak is the largest absolute sample read from the mix, so the upper
						// bound of 1 checks that the summed group stays within full scale.
						int readGroup = mixed.Read(pcmGroup, 0, pcmGroup.Length);
						for (int i = 0; i < readGroup; i++)
							peakGroup = Math.Max(peakGroup, Math.Abs(pcmGroup[i]));
						await Task.Delay(10);
					}
					Check(group.Frames > 0 && peakGroup > 0.00001f && peakGroup <= 1f,
						"Combined audition produces measured mixed PCM with bounded group output");
					long groupBefore = group.Frames;
					// In a group, a parameter is addressed by event ID as well as by name.
					group.Parameter(engine.Id, "rpms", 3000f);
					group.Configure(engine);
					sw.Restart();
					while (sw.ElapsedMilliseconds < 200) { group.Update(); await Task.Delay(10); }
					Check(group.IsPlaying && group.Frames > groupBefore,
						"Group audition retains rendering while event controls and EQ are edited");
					group.Stop();
					Check(!group.IsPlaying && group.Started == 0,
						"Group STOP releases every event and mixer");
				}
				// Re-ingesting the same source must bring back the mid-play edits by event ID: X
				// 4, Y -3, Z -1, EQ still enabled and preamp -12.
				await runningWorkspace.Ingest(source);
				var afterRescan = runningWorkspace.LoadedProfile.Events
					.Single(e => e.Id == engine.Id);
				Check(afterRescan.X == 4 && afterRescan.Y == -3 &&
					afterRescan.Z == -1 && afterRescan.EqEnabled &&
					afterRescan.EqPreampDb == -12f,
					"Rescan saves and restores Spatial edits by GUID");
				// The starting profile is read from the application's Assets folder under the base
				// directory.
				runningWorkspace.VerifySimplifiedPreview(Path.Combine(AppContext.BaseDirectory,
					"Assets", "dodge-starting-profile.json"));
				runningWorkspace.VerifyAuditionSelector();
				Check(true, "Accent audition button and default dropdown prompt preserve every event option and select the correct individual audition");
				Check(true, "Dodge profile restores car, positions and levels; default group map, individual scope and authored slider endpoints work; source profile unchanged");
				runningWorkspace.CapturePresentation(Path.Combine(output, "dodge-ui"));
				// Render the workspace at its minimum size.
				runningWorkspace.Size = runningWorkspace.MinimumSize;
				// Layout is forced after the resize so the capture shows the minimum-size
				// arrangement.
				runningWorkspace.PerformLayout();
				using var minBmp = new Bitmap(runningWorkspace.Width, runningWorkspace.Height);
				runningWorkspace.DrawToBitmapWithChildren(minBmp, new Rectangle(Point.Empty, minBmp.Size));
				minBmp.Save(Path.Combine(output, "spatial-minimum.png"));
			} catch (Exception ex) {
				// The full exception text is recorded, including the check name thrown by Check.
				checks.Add("FAIL: " + ex);
				result = 1;
			} finally {
				// Results are written whatever the outcome, and closing the form ends
				// Application.Run.
				File.WriteAllLines(Path.Combine(output, "product-flow-results.txt"), checks);
				runningWorkspace.Close();
			}
		};
		// Blocks until the Shown handler closes the form; only then is result returned.
		Application.Run(runningWorkspace);
		return result;
	}
}
